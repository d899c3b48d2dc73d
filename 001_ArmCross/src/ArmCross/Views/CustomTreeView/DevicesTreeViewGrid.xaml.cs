/*
 * Hosts a three-level tree drawn as a DataGrid whose row details hold a nested DataGrid, whose
 * rows in turn hold another nested grid, and keeps the levels aligned. On every layout pass of the
 * main grid, the widths of its columns from index 2 on are recorded and pushed down to the nested
 * grids at both levels. The code finds those grids by walking the row templates' visual children.
 * Row heights are refreshed lazily: AdjustAfterChange hooks one-shot LayoutUpdated handlers on the
 * changed item's row and its ancestors' rows, then invalidates the main grid so those handlers run
 * on the next pass. Pointer handlers forward clicks to the DevicesTreeViewModel, which receives
 * this control when it becomes the DataContext, and a scroll bar hook scrolls to the last item
 * when the scroll value reaches 0 after a wheel delta of -1.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ArmCross.Interfaces;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;

namespace ArmCross.Views.CustomTreeView;

public partial class DevicesTreeViewGrid : UserControl, IWithGrid
{
    /// <summary>
    /// Cached reference to the named MainDataGrid, taken once in the constructor after the XAML is
    /// loaded.
    /// </summary>
    private DataGrid mainDataGrid;
    /// <summary>
    /// Vertical scroll bar from the main grid's template; it stays null until the first layout
    /// pass, when the template's visual children can be searched.
    /// </summary>
    private ScrollBar? scrollBar;
    /// <summary>
    /// Last seen widths of the main grid's columns, offset so that grid column 2 is entry 0;
    /// entries start at 0 and are appended as AdjustColumnsSizes reaches new columns.
    /// </summary>
    private ObservableCollection<double> devicesGridColSizes = new();
    /// <summary>
    /// Widths applied to the first nested grid's columns from index 2 on; entries 2, 3 and 4 of
    /// devicesGridColSizes collapse into a single entry here.
    /// </summary>
    private ObservableCollection<double> sectionsGridColSizes = new();
    /// <summary>
    /// Widths applied to the innermost grids' columns from index 1 on, filled in step with
    /// sectionsGridColSizes except for a different narrowing of the first column.
    /// </summary>
    private ObservableCollection<double> zonesGridColSizes = new();
    /// <summary>
    /// Integer part of the Y delta of the last wheel event on the main grid's inner Grid, read by
    /// ScrollBar_PropertyChanged.
    /// </summary>
    private int wheelDirection = 0;

    public DevicesTreeViewGrid()
    {
        InitializeComponent();
        // The property looks the grid up by name, so it has to be read after InitializeComponent
        // has loaded the XAML.
        mainDataGrid = GridInControl;
    }

    public DataGrid GridInControl
    {
        get
        {
            // Performs a name lookup on every access; internal code uses the copy cached in
            // mainDataGrid instead.
            return this.FindControl<DataGrid>("MainDataGrid");
        }
    }

    private void Tree_PointerReleased(object? sender, Avalonia.Input.PointerReleasedEventArgs e)
    {
        // Selection changes only when the release lands on the same item that
        // Tree_CellPointerPressed recorded on the press.
        if ((e.Source as Control).DataContext ==
            (object)((DataContext as DevicesTreeViewModel).clickedItem))
        {
            (DataContext as DevicesTreeViewModel).ChangeSelection();
        }
    }

    private void Tree_CellPointerPressed(object? sender, Avalonia.Controls.DataGridCellPointerPressedEventArgs e)
    {
        // A right-button press also makes the pressed row the grid's selected item; every press
        // records the row's item for Tree_PointerReleased to compare against.
        if (e.PointerPressedEventArgs.GetCurrentPoint(this).Properties.IsRightButtonPressed)
        {
            (sender as DataGrid).SelectedItem = (e.Row.DataContext as TreeViewItemModel);
        }

        (DataContext as DevicesTreeViewModel).clickedItem = (e.Row.DataContext as TreeViewItemModel);
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
        DataContextChanged += DevicesTreeViewGrid_DataContextChanged;
    }

    private void DevicesTreeViewGrid_DataContextChanged(object? sender, System.EventArgs e)
    {
        if (DataContext is DevicesTreeViewModel viewModel)
        {
            // Gives the view model a reference back to this control before SetUiEvents runs; both
            // steps repeat whenever a new DevicesTreeViewModel is assigned.
            viewModel.UserControl = this;
            viewModel.SetUiEvents();
        }
    }

    private void MainDataGrid_PointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        var value = scrollBar.Value;
    }

    private void MainDataGrid_LayoutUpdated(object? sender, System.EventArgs e)
    {
        // The scroll bar is searched once, and later passes reuse the cached instance and its
        // single PropertyChanged subscription.
        if (scrollBar == null)
        {
            scrollBar = GetScrollBar(mainDataGrid);
            scrollBar.PropertyChanged += ScrollBar_PropertyChanged;
        }

        // Runs on every layout pass, so column resizes reach nested grids that were realized since
        // the last pass.
        AdjustColumnsSizes();
    }

    /// <summary>
    /// Two phases: first record main column widths and derive nested widths, then write them into
    /// every realized nested grid. Only widths that differ from the stored value are written, so
    /// passes with no change touch nothing but the comparisons.
    /// </summary>
    private void AdjustColumnsSizes()
    {
        int indexD = 0, indexS = 0, indexZ = 0;
        for (int i = 2; i < mainDataGrid.Columns.Count; i++)
        {
            var col = mainDataGrid.Columns[i];
            // Grows all three lists so the indexes used below stay in range; a new slot holds 0,
            // so any nonzero width counts as a change the first time it is seen.
            if (devicesGridColSizes.Count < indexD + 1) devicesGridColSizes.Add((double)0);
            if (sectionsGridColSizes.Count < indexS + 1) sectionsGridColSizes.Add((double)0);
            if (zonesGridColSizes.Count < indexZ + 1) zonesGridColSizes.Add((double)0);
            if (col.ActualWidth != devicesGridColSizes[indexD])
            {
                if (indexD == 0)
                {
                    devicesGridColSizes[indexD] = col.ActualWidth;
                    // Example: a 100-wide first column gives 86 at the sections level and 95 at
                    // the zones level; widths at or below the subtracted amount become 1.
                    sectionsGridColSizes[indexS] = col.ActualWidth - 14 > 0 ? col.ActualWidth - 14 : 1;
                    zonesGridColSizes[indexZ] = col.ActualWidth - 5 > 0 ? col.ActualWidth - 5 : 1;
                    indexS++;
                    indexZ++;
                }
                else if (indexD == 1 || indexD == 5)
                {
                    sectionsGridColSizes[indexS] = zonesGridColSizes[indexZ] = devicesGridColSizes[indexD] = col.ActualWidth;
                    indexS++;
                    indexZ++;
                }
                else if (indexD < 4)
                {
                    devicesGridColSizes[indexD] = col.ActualWidth;
                    // The sum needs entry 4, which exists only once the list has five entries, so
                    // on the first pass only the device width is stored here. The nested indexes
                    // are not advanced, so entries 2, 3 and 4 share one nested slot; widths of 80,
                    // 60 and 40 give 180.
                    if (devicesGridColSizes.Count >= 5)
                        sectionsGridColSizes[indexS] = zonesGridColSizes[indexZ] = (devicesGridColSizes[2] +
                                                                                    devicesGridColSizes[3] +
                                                                                    devicesGridColSizes[4]);
                }
                else if (indexD == 4)
                {
                    devicesGridColSizes[indexD] = col.ActualWidth;
                    // Entry 4 closes the merged slot: it writes the final sum and then moves both
                    // nested indexes on.
                    sectionsGridColSizes[indexS] = zonesGridColSizes[indexZ] = (devicesGridColSizes[2] +
                                                                                devicesGridColSizes[3] +
                                                                                devicesGridColSizes[4]);
                    indexS++;
                    indexZ++;
                }
            }
            else if (indexD != 2 && indexD != 3)
            {
                indexS++;
                indexZ++;
            }

            indexD++;
        }

        // Only rows currently realized by the presenter are visited; rows realized later receive
        // widths on a subsequent layout pass.
        DataGridRowsPresenter? presenter = GetRowsPresenter(mainDataGrid);

        if (presenter != null)
        {
            Avalonia.Controls.Controls rowPresenterEnum = presenter.Children;

            foreach (DataGridRow dataGridRow in rowPresenterEnum)
            {
                var nestedGrid = GetDataGridFromRow(dataGridRow);
                if (nestedGrid != null)
                {
                    for (int i = 2; i < nestedGrid.Columns.Count; i++)
                    {
                        var col = nestedGrid.Columns[i];

                        // Nested column i reads sections entry i - 2, so a nested grid may have at
                        // most two more columns than that list has entries. The new width keeps
                        // the column's existing unit type.
                        if (col.ActualWidth != sectionsGridColSizes[i - 2])
                        {
                            var width = new DataGridLength(sectionsGridColSizes[i - 2], col.Width.UnitType);
                            col.Width = width;
                        }
                    }

                    DataGridRowsPresenter? presenter2 = GetRowsPresenter(nestedGrid);
                    if (presenter2 != null)
                    {
                        Avalonia.Controls.Controls rowPresenterTwoEnum = presenter2.Children;

                        foreach (DataGridRow dataGridRowTwo in rowPresenterTwoEnum)
                        {
                            var nestedGridTwo = GetDataGridFromRow(dataGridRowTwo);
                            if (nestedGridTwo != null)
                            {
                                // The innermost grids start at column 1 and read zones entry i -
                                // 1, one offset less than the sections level.
                                for (int i = 1; i < nestedGridTwo.Columns.Count; i++)
                                {
                                    var col = nestedGridTwo.Columns[i];

                                    if (col.ActualWidth != zonesGridColSizes[i - 1])
                                    {
                                        var width = new DataGridLength(zonesGridColSizes[i - 1], col.Width.UnitType);
                                        col.Width = width;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reacts only to Value changes and only when the last wheel delta was -1. At a value of 0 it
    /// scrolls to the last element of ItemsSource, which is first copied into a list so its end can
    /// be reached.
    /// </summary>
    private void ScrollBar_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property.Name == "Value")
        {
            if (wheelDirection == -1)
            {
                if (scrollBar.Value == 0)
                {
                    List<object> items = new List<object>(mainDataGrid.ItemsSource.OfType<object>());
                    mainDataGrid.ScrollIntoView(items.Last(), mainDataGrid.Columns[0]);
                }
            }
        }
    }

    private void Grid_PointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        // Delta.Y is truncated, so a fractional delta such as -0.5 becomes 0 and does not satisfy
        // the -1 test.
        wheelDirection = (int)e.Delta.Y;
    }

    /// <summary>
    /// Climbs from the expander to its row, that row's grid, and the outer row hosting that grid,
    /// then refreshes the outer row's nested height. The handler removes itself, so it runs once
    /// per subscription.
    /// </summary>
    private void Expander_LayoutUpdated(object? sender, System.EventArgs e)
    {
        Expander expander = (sender as Expander);
        DataGridRow dataGridRow = GetRowOfExpander(expander);
        var nestedGrid = GetDataGridOfRow(dataGridRow);
        if (nestedGrid != null)
        {
            DataGridRow dataGridRowClear = GetRowWhereDataGrid(nestedGrid);

            if (dataGridRowClear != null)
            {
                AdjustHeight(dataGridRowClear);
            }
        }

        expander.LayoutUpdated -= Expander_LayoutUpdated;
    }

    private void DataGrid_LayoutUpdated(object? sender, System.EventArgs e)
    {
        DataGrid nestedGrid = (sender as DataGrid);
    }

    private void Row_LayoutUpdated(object? sender, System.EventArgs e)
    {
        // Hooked by AdjustAfterChange and removed after its first call, so each change triggers
        // one height refresh and one last-item check for this row.
        DataGridRow dataGridRow = (sender as DataGridRow);
        if (dataGridRow != null)
        {
            AdjustHeight(dataGridRow);
            ValidateLastItem(dataGridRow);
            var nestedGrid = GetDataGridOfRow(dataGridRow);
            var dataGridRowWhere = GetRowWhereDataGrid(nestedGrid);
            dataGridRow.LayoutUpdated -= Row_LayoutUpdated;
        }

    }

    /// <summary>
    /// Passes the row's item, or null if it is not a TreeViewItemModel, to the view model; nothing
    /// happens without a DevicesTreeViewModel DataContext.
    /// </summary>
    public void ValidateLastItem(DataGridRow row)
    {
        var item = (row.DataContext as TreeViewItemModel);
        (DataContext as DevicesTreeViewModel)?.ValidateLastItem(item);
    }

    /// <summary>
    /// Links each realized row to its IDetailed item and records the row's height at load time as
    /// InitHeight.
    /// </summary>
    private void OnLoadingRow(object? sender, DataGridRowEventArgs e)
    {
        if (e.Row.DataContext is IDetailed detailed)
        {
            detailed.BindedRow = e.Row;
            detailed.InitHeight = e.Row.Bounds.Height;
        }
    }

    /// <summary>
    /// Open details are passed through ShowHideDetails before the row goes. The item then drops its
    /// row reference, so AdjustAfterChange skips it until it is loaded again.
    /// </summary>
    private void OnUnloadingRow(object? sender, DataGridRowEventArgs e)
    {
        if (e.Row.DataContext is IDetailed detailed)
        {
            if (e.Row.AreDetailsVisible)
                detailed.ShowHideDetails();

            detailed.BindedRow = null;
        }
    }

    public void OnLoadingRowDetails(object? sender, DataGridRowDetailsEventArgs e)
    {

        if (e.Row.DataContext is IDetailed detailed)
        {

        }
    }

    public void OnUnloadingRowDetails(object? sender, DataGridRowDetailsEventArgs e)
    {
        if (e.Row.DataContext is IDetailed detailed)
        {

        }
    }

    /// <summary>
    /// Walks from the changed item up through Parent, hooking Row_LayoutUpdated on every item that
    /// has a realized row. Invalidating the main grid's measure then forces the layout pass that
    /// fires those one-shot handlers.
    /// </summary>
    public void AdjustAfterChange(TreeItemsChangedEventArgs args)
    {
        for (var item = args.Current; item != null; item = item.Parent)
            if (item.BindedRow != null)
                item.BindedRow.LayoutUpdated += Row_LayoutUpdated;
        mainDataGrid.InvalidateMeasure();
    }

    /// <summary>
    /// Only grows the layout: a nested grid already at least as tall as its rows is left alone;
    /// otherwise its measure is invalidated so layout resizes it.
    /// </summary>
    private void SetInnerHeightToRow(DataGridRow row, double height)
    {
        var grid = GetDataGridFromRow(row);
        if (grid != null && grid.Bounds.Height < height)
            grid.InvalidateMeasure();
    }

    private void AdjustHeight(DataGridRow row)
    {
        // A height of 0 means there is no nested grid, no items or no realized rows, so nothing is
        // invalidated.
        double height = GetInnerHeight(row);
        if (height != 0)
            SetInnerHeightToRow(row, height);

    }

    /// <summary>
    /// Same two-level climb as Expander_LayoutUpdated, starting from an inner grid and reaching the
    /// row that hosts the grid holding its own host row; the handler unsubscribes itself after one
    /// call.
    /// </summary>
    private void InnerGrid_LayoutUpdated(object? sender, System.EventArgs e)
    {
        DataGrid? grid = (sender as DataGrid);
        if (grid != null)
        {
            DataGridRow? dataGridRow = GetRowWhereDataGrid(grid);
            if (dataGridRow != null)
            {
                DataGrid? nestedGrid = GetDataGridOfRow(dataGridRow);
                if (nestedGrid != null)
                {
                    DataGridRow? dataGridRowClear = GetRowWhereDataGrid(nestedGrid);
                    if (dataGridRowClear != null)
                    {
                        AdjustHeight(dataGridRowClear);
                    }
                }
            }
        }

        grid.LayoutUpdated -= InnerGrid_LayoutUpdated;
    }

    /// <summary>
    /// Expects the row's first visual child to be either a Border wrapping the layout panel or the
    /// panel itself. Returns the first DataGridCellsPresenter directly under that panel, or null.
    /// </summary>
    private DataGridCellsPresenter? GetCellsPresrnter(DataGridRow row)
    {
        IEnumerator<Visual> rowEnum = row.GetVisualChildren().GetEnumerator();
        rowEnum.MoveNext();
        Visual rowTypeControl = (rowEnum.Current as Border)?.Child ?? rowEnum.Current;
        IEnumerator<Visual> rowTypeEnum = rowTypeControl.GetVisualChildren().GetEnumerator();

        while (rowTypeEnum.MoveNext())
        {
            var control = rowTypeEnum.Current as DataGridCellsPresenter;
            if (control != null)
                return control;
        }

        return null;
    }

    /// <summary>
    /// Uses the same template walk as GetCellsPresrnter but returns the DataGridDetailsPresenter,
    /// and yields null when the row has no visual child.
    /// </summary>
    private DataGridDetailsPresenter? GetDetailsPresenter(DataGridRow row)
    {
        IEnumerator<Visual> rowEnum = row.GetVisualChildren().GetEnumerator();
        rowEnum.MoveNext();
        Visual rowTypeControl = (rowEnum.Current as Border)?.Child ?? rowEnum.Current;

        if (rowTypeControl != null)
        {
            IEnumerator<Visual> rowTypeEnum = rowTypeControl.GetVisualChildren().GetEnumerator();
            while (rowTypeEnum.MoveNext())
            {
                var control = rowTypeEnum.Current as DataGridDetailsPresenter;
                if (control != null)
                    return control;
            }


            return null;
        }
        else return null;
    }

    /// <summary>
    /// Returns the first StackPanel among the details presenter's children, which is where the
    /// nested grid is expected to sit.
    /// </summary>
    private StackPanel? GetDetailsPanel(DataGridRow row)
    {
        var detailsPresenter = GetDetailsPresenter(row);
        if (detailsPresenter != null)
        {
            Avalonia.Controls.Controls detailPresenterEnum = detailsPresenter.Children;

            foreach (Control control in detailPresenterEnum)
            {
                var panel = control as StackPanel;
                if (panel != null)
                    return panel;
            }
        }

        return null;
    }

    /// <summary>
    /// Sums the heights of the nested grid's row containers whose DataContext is, by reference, one
    /// of its items; three realized rows of 24 give 72. ItemsSource is expected to enumerate
    /// TreeViewItemModel instances.
    /// </summary>
    private double GetInnerHeight(DataGridRow row)
    {
        double height = 0;
        DataGrid? grid = GetDataGridFromRow(row);
        if (grid != null)
        {
            if (grid.ItemsSource != null)
            {
                var items = new List<TreeViewItemModel>((IEnumerable<TreeViewItemModel>)grid.ItemsSource);
                DataGridRowsPresenter? presenter = GetRowsPresenter(grid);
                if (presenter != null)
                {
                    IEnumerator<Visual> rowPresenterEnum = presenter.GetVisualChildren().GetEnumerator();

                    while (rowPresenterEnum.MoveNext())
                    {
                        if (items.Any(i => i == (rowPresenterEnum.Current as DataGridRow).DataContext))
                            height += rowPresenterEnum.Current.Bounds.Height;
                    }
                }
            }
        }

        return height;
    }

    /// <summary>
    /// Climbs logical parents and returns the nearest DataGrid above the row, so for a nested row
    /// this is the nested grid rather than the main one.
    /// </summary>
    private DataGrid? GetDataGridOfRow(DataGridRow row)
    {

        for (StyledElement control = row; control.Parent is not null; control = control.Parent)
        {

            DataGrid? body = control.Parent as DataGrid;

            if (body is not null)
            {

                return body;
            }
        }
        return null;
    }

    private DataGrid? GetDataGridOfPanel(StackPanel panel)
    {

        for (StyledElement control = panel; control.Parent is not null; control = control.Parent)
        {

            DataGrid? body = control.Parent as DataGrid;

            if (body is not null)
            {

                return body;
            }
        }
        return null;
    }

    /// <summary>
    /// Nearest DataGridRow above a grid through logical parents; for a nested grid this is the
    /// outer row whose details host it.
    /// </summary>
    private DataGridRow? GetRowWhereDataGrid(DataGrid dataGrid)
    {
        for (StyledElement control = dataGrid; control.Parent is not null; control = control.Parent)
        {

            DataGridRow? row = control.Parent as DataGridRow;

            if (row is not null)
            {

                return row;
            }
        }
        return null;
    }

    /// <summary>
    /// Nearest DataGridRow above the expander through logical parents, or null if none.
    /// </summary>
    private DataGridRow? GetRowOfExpander(Expander expander)
    {
        for (StyledElement control = expander; control.Parent is not null; control = control.Parent)
        {

            DataGridRow? body = control.Parent as DataGridRow;

            if (body is not null)
            {

                return body;
            }
        }
        return null;
    }

    private Expander? GetExpanderOfRow(DataGridRow row)
    {
        var cellsPresrnter = GetCellsPresrnter(row);
        if (cellsPresrnter != null)
        {
            IEnumerator<Visual> cellPresenterAndExpanderEnum = cellsPresrnter.GetVisualChildren().GetEnumerator();

            if (cellPresenterAndExpanderEnum != null)
            {

                while (cellPresenterAndExpanderEnum.MoveNext())
                {
                    var cell = cellPresenterAndExpanderEnum.Current as DataGridCell;
                    Expander? expander = cell.Content as Expander;
                    if (expander != null)
                        return expander;
                }
            }

        }

        return null;
    }

    /// <summary>
    /// Resolves the grid hosted in a row's details by going from the details presenter to its
    /// StackPanel and then to the first DataGrid among the panel's visual children. Returns null if
    /// any step is missing.
    /// </summary>
    private DataGrid? GetDataGridFromRow(DataGridRow row)
    {
        var panel = GetDetailsPanel(row);
        if (panel != null)
        {
            IEnumerator<Visual> panelEnum = panel.GetVisualChildren().GetEnumerator();

            while (panelEnum.MoveNext())
            {
                var dataGrid = panelEnum.Current as DataGrid;
                if (dataGrid != null)
                    return dataGrid;
            }
        }

        return null;
    }

    /// <summary>
    /// Takes the template root as the first visual child and keeps the last Grid among its
    /// children. Subscribes the wheel handler on that Grid and returns the first ScrollBar directly
    /// inside it.
    /// </summary>
    private ScrollBar GetScrollBar(DataGrid mainGrid)
    {
        var dataGridChildren = mainGrid.GetVisualChildren().GetEnumerator();
        dataGridChildren.MoveNext();
        var rootGrid = dataGridChildren.Current;

        if (rootGrid == null)
            return null;

        IEnumerator<Visual> mainGridEnum = rootGrid.GetVisualChildren().GetEnumerator();
        Grid resultCG = null;
        while (mainGridEnum.MoveNext())
        {
            if (mainGridEnum.Current is Grid) resultCG = mainGridEnum.Current as Grid;
        }
        if (resultCG == null)
            return null;

        // Subscribed once here; GetRowsPresenter later removes and re-adds the same handler, so
        // the count stays at one.
        resultCG.PointerWheelChanged += Grid_PointerWheelChanged;

        IEnumerator<Visual> cgEnum = resultCG.GetVisualChildren().GetEnumerator();

        while (cgEnum.MoveNext())
        {
            if (cgEnum.Current is ScrollBar) return cgEnum.Current as ScrollBar;
        }

        return null;
    }

    /// <summary>
    /// Uses the same template walk as GetScrollBar, returning the DataGridRowsPresenter inside the
    /// last Grid of the template root.
    /// </summary>
    private DataGridRowsPresenter? GetRowsPresenter(DataGrid mainGrid)
    {
        var dataGridChildren = mainGrid.GetVisualChildren().GetEnumerator();
        dataGridChildren.MoveNext();
        var rootGrid = dataGridChildren.Current;

        if (rootGrid == null)
            return null;

        IEnumerator<Visual> mainGridEnum = rootGrid.GetVisualChildren().GetEnumerator();
        Grid resultCG = null;
        while (mainGridEnum.MoveNext())
        {
            if (mainGridEnum.Current is Grid) resultCG = mainGridEnum.Current as Grid;
        }
        if (resultCG == null)
            return null;

        // This method runs for every grid on every layout pass; removing before adding keeps one
        // subscription instead of adding another per call.
        resultCG.PointerWheelChanged -= Grid_PointerWheelChanged;
        resultCG.PointerWheelChanged += Grid_PointerWheelChanged;

        IEnumerator<Visual> cgEnum = resultCG.GetVisualChildren().GetEnumerator();

        while (cgEnum.MoveNext())
        {
            if (cgEnum.Current is DataGridRowsPresenter) return cgEnum.Current as DataGridRowsPresenter;
        }

        return null;
    }

    private double GetRequiredHeight(DataGrid grid)
    {
        var rowsPresenter = GetRowsPresenter(grid);
        double height = 0;
        if (rowsPresenter != null)
        {
            Avalonia.Controls.Controls rowPresenterEnum = rowsPresenter.Children;

            foreach (Control row in rowPresenterEnum)
            {
                height += row.Bounds.Height;
            }
            height -= rowsPresenter.Bounds.Height;
        }
        return height;
    }
}
