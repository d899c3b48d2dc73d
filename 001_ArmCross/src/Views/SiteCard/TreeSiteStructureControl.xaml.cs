/*
 * Code-behind for the site card's nested structure grids. It passes clicks and selections to
 * CardWindowViewModel and keeps each tree item linked to the DataGridRow that currently shows it.
 * A click is recorded on pointer press and acted on at release only when the release is over the
 * same item. Row loading and unloading keep BindedRow current, so AdjustAfterChange can re-measure
 * the rows of a changed item and all of its parents.
 */
using ArmCross.Models;
using ArmCross.ViewModels;
using ArmCross.Views.CustomTreeView;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;

namespace ArmCross.Views.SiteCard
{
    /// <summary>
    /// Структура объекта в карточке: устройства, разделы и зоны вложенными таблицами (как дерево объектов)
    /// </summary>
    public class TreeSiteStructureControl : UserControl
    {
        public TreeSiteStructureControl()
        {
            AvaloniaXamlLoader.Load(this);
        }

        private CardWindowViewModel VM => DataContext as CardWindowViewModel;

        private void Tree_CellPointerPressed(object sender, DataGridCellPointerPressedEventArgs e)
        {
            // Stores null when the pressed row holds anything other than a tree item; the release
            // handler then does nothing.
            VM.clickedItem = e.Row.DataContext as TreeViewItemModel;
        }

        private void Tree_PointerReleased(object sender, PointerReleasedEventArgs e)
        {
            // A press dragged onto another row before release does not change the selection.
            if (VM?.clickedItem != null && (e.Source as Control)?.DataContext == VM.clickedItem)
                VM.ChangeSelection();
        }

        private void Inner_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0 && e.AddedItems[0] is TreeViewItemModel item && VM != null)
            {
                // Anything that is neither a device nor a section is taken as a zone.
                if (item.BindedObject is DeviceModel)
                    VM.SelectedTreeDevice = item;
                else if (item.BindedObject is SectionModel)
                    VM.SelectedTreeSection = item;
                else
                    VM.SelectedTreeZone = item;
            }
        }

        private void OnLoadingRow(object sender, DataGridRowEventArgs e)
        {
            if (e.Row.DataContext is TreeViewItemModel item)
            {
                item.BindedRow = e.Row;
                // Rows are reused, so the details visibility is restored from the item each time a
                // row is loaded for it.
                e.Row.AreDetailsVisible = item.DetailsVisible;
            }
        }

        private void OnUnloadingRow(object sender, DataGridRowEventArgs e)
        {
            // Cleared only while the item still points to this row, so a row the item has already
            // been given is kept.
            if (e.Row.DataContext is TreeViewItemModel item && item.BindedRow == e.Row)
                item.BindedRow = null;
        }

        public void AdjustAfterChange(TreeItemsChangedEventArgs args)
        {
            // Walks from the changed item up through Parent, so each enclosing row re-measures its
            // height around the resized nested grid.
            for (var item = args.Current; item != null; item = item.Parent)
                item.BindedRow?.InvalidateMeasure();
        }
    }
}
