/*
 * Hosts a DataGrid whose rows expand into nested grids, and passes pointer, selection and
 * row-loading events on to the SiteTreeViewModel held as DataContext. When the DataContext becomes
 * that view model, the control registers itself with it and asks it to set up its UI events. While
 * a row loads, its item is bound to that DataGridRow, and the row's height and details visibility
 * are taken from or given to the item. AdjustAfterChange remeasures every enclosing row after a
 * branch changes.
 */
using ArmCross.Interfaces;
using ArmCross.Models;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views.CustomTreeView;

/// <summary>
/// Дерево объектов (объект - устройство - раздел - зона): таблица, строки которой раскрываются вложенными таблицами
/// </summary>
public class SiteTreeViewGrid : UserControl, IWithGrid
{
    /// <summary>
    /// Looks the grid up by name on every get instead of caching it.
    /// </summary>
    public DataGrid GridInControl
    {
        get
        {
            return this.FindControl<DataGrid>("MainDataGrid");
        }
    }

    public SiteTreeViewGrid()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Selection changes only when the release lands on the same item that Tree_CellPointerPressed
    /// stored in clickedItem, so pressing on one row and releasing on another does nothing.
    /// </summary>
    private void Tree_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if ((e.Source as Control)?.DataContext ==
            (object)((DataContext as SiteTreeViewModel)?.clickedItem) && (DataContext as SiteTreeViewModel).clickedItem != null)
        {
            (DataContext as SiteTreeViewModel).ChangeSelection();
        }
    }

    /// <summary>
    /// Every press records the row's item. A right press selects the row and changes selection at
    /// once, while a left press waits for the matching release in Tree_PointerReleased.
    /// </summary>
    private void Tree_CellPointerPressed(object? sender, DataGridCellPointerPressedEventArgs e)
    {
        (DataContext as SiteTreeViewModel).clickedItem = (e.Row.DataContext as TreeViewItemModel);
        if (e.PointerPressedEventArgs.GetCurrentPoint(this).Properties.IsRightButtonPressed)
        {
            (sender as DataGrid).SelectedItem = (e.Row.DataContext as TreeViewItemModel);
            (DataContext as SiteTreeViewModel).ChangeSelection();
        }
    }

    /// <summary>
    /// Выбор во вложенной таблице (устройства, разделы, зоны): привязка SelectedItem у них односторонняя,
    /// иначе таблицы других объектов, где этого элемента нет, сбрасывали бы выбор
    /// </summary>
    private void Inner_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Only the first added item is used, and a pure deselection with no added items leaves the
        // view model untouched. A DeviceModel sets the device selection, a SectionModel sets the
        // section selection, and any other bound object is treated as a zone.
        if (e.AddedItems.Count > 0 && e.AddedItems[0] is TreeViewItemModel item && DataContext is SiteTreeViewModel vm)
        {
            if (item.BindedObject is DeviceModel)
                vm.SelectedTreeDevice = item;
            else if (item.BindedObject is SectionModel)
                vm.SelectedTreeSection = item;
            else
                vm.SelectedTreeZone = item;
        }
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
        DataContextChanged += SiteTreeViewGrid_DataContextChanged;
    }

    private void SiteTreeViewGrid_DataContextChanged(object? sender, System.EventArgs e)
    {
        if (DataContext is SiteTreeViewModel vm)
        {
            // The view model gets its UserControl before SetUiEvents is called.
            vm.UserControl = this;
            vm.SetUiEvents();
        }
    }

    /// <summary>
    /// Rows are reused as the grid scrolls, so each load rebinds the item to its current row and
    /// restores the item's own expanded state.
    /// </summary>
    private void OnLoadingRow(object? sender, DataGridRowEventArgs e)
    {
        if (e.Row.DataContext is IDetailed detailed)
        {
            detailed.BindedRow = e.Row;
            // The height is taken when the row loads, before any details are shown for this
            // binding.
            detailed.InitHeight = e.Row.Bounds.Height;
            e.Row.AreDetailsVisible = (detailed as TreeViewItemModel).DetailsVisible;
        }
    }

    private void OnUnloadingRow(object? sender, DataGridRowEventArgs e)
    {
        // The binding is cleared only if the item still points at this row, so an item that is
        // already bound to a newer row keeps that binding.
        if (e.Row.DataContext is IDetailed detailed && detailed.BindedRow == e.Row)
            detailed.BindedRow = null;
    }

    /// <summary>
    /// Ветка дерева изменилась (добавлен или удалён дочерний элемент): пересчитать раскрытые строки
    /// </summary>
    public void AdjustAfterChange(TreeItemsChangedEventArgs args)
    {
        // The walk goes from the changed branch up to the root, because a nested grid's new height
        // has to push out every row that contains it. For example, adding a zone invalidates the
        // section row, then the device row, then the site row.
        for (var item = args.Current; item != null; item = item.Parent)
            item.BindedRow?.InvalidateMeasure();
        (DataContext as SiteTreeViewModel)?.ValidateLastItem(args.Item);
    }
}
