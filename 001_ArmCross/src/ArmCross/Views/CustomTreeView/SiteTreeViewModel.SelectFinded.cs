/*
 * Moves to a search result by chaining layout passes. Each step subscribes a handler to a
 * LayoutUpdated event, invalidates measure, and goes on only once the expanded row's nested grid
 * exists. The target and the rows to expand are kept in fields shared across the steps, so only
 * one navigation should be in progress at a time. The order is fixed: scroll to and expand the
 * site, then the device, then the section, stopping at the level of the found item.
 */
using ArmCross.Interfaces;
using ArmCross.Models;
using Avalonia.Controls;
using Avalonia.Threading;
using System;
using System.Linq;

namespace ArmCross.Views.CustomTreeView
{
    /// <summary>
    /// Переход к найденному элементу дерева: раскрыть его объект, устройство и раздел, прокрутить и подсветить
    /// </summary>
    public partial class SiteTreeViewModel
    {
        public void SelectFinded(ISearchable finded)
        {
            // tempSel is stored even when the method returns early below.
            tempSel = finded;
            tempTreeItemSel = GetTreeViewItemModel(SitesTree, finded);
            if (tempTreeItemSel == null || tree == null)
                return;

            // The climb ends at the top-level site item.
            siteToExp = tempTreeItemSel;
            while (siteToExp.Parent != null)
                siteToExp = siteToExp.Parent;
            // For a zone, the section is its parent and the device is the section's parent; for a
            // section, the device is its parent; otherwise both stay null. Example: zone → section
            // → device → site.
            secToExp = finded is ZoneModel ? tempTreeItemSel.Parent : null;
            devToExp = finded is ZoneModel ? secToExp.Parent : finded is SectionModel ? tempTreeItemSel.Parent : null;

            // Scrolling first makes the grid load the site row, and OnLoadingRow then gives the
            // item its BindedRow.
            tree.ScrollIntoView(siteToExp, tree.Columns.FirstOrDefault());
            if (finded is SiteModel)
            {
                tree.LayoutUpdated += Tree_LayoutUpdated;
                return;
            }
            // ShowHideDetails is called only when the details are hidden, so a site that is
            // already open stays open.
            if (!siteToExp.DetailsVisible)
                siteToExp.ShowHideDetails();
            tree.LayoutUpdated += SiteRow_LayoutUpdated;
            tree.InvalidateMeasure();
        }

        // the site's row is loaded (scrolled into view) and shows its devices
        private void SiteRow_LayoutUpdated(object sender, EventArgs e)
        {
            // This handler stays subscribed through as many layout passes as it takes for the row
            // to be bound and its details grid to appear, then removes itself so that it continues
            // only once.
            if (siteToExp.BindedRow == null || GetDataGridFromRow(siteToExp.BindedRow) == null)
                return;
            tree.LayoutUpdated -= SiteRow_LayoutUpdated;
            ExpandSite(tempRow = siteToExp.BindedRow);
        }

        private void ExpandSite(DataGridRow row)
        {
            devicesGrid = row == null ? null : GetDataGridFromRow(row);
            if (devicesGrid == null)
                return;
            // A found device already sits in devicesGrid, so there is nothing left to expand; for
            // anything deeper, the device row comes next.
            if (tempSel is DeviceModel)
                tree.LayoutUpdated += Tree_LayoutUpdated;
            else
                tree.LayoutUpdated += DevicesGrid_LayoutUpdatedToExpandDevice;
            tree.InvalidateMeasure();
        }

        // called from a layout pass that has just shown the row's details: their grid is there after the next one
        private void ExpandDevice(DataGridRow row) => Dispatcher.UIThread.Post(() =>
        {
            tree.UpdateLayout();
            sectionsGrid = row == null ? null : GetDataGridFromRow(row);
            if (sectionsGrid == null)
                return;
            // A found section is already in sectionsGrid, so the wait is on that grid's own
            // layout; a zone needs its section expanded first.
            if (tempSel is SectionModel)
                sectionsGrid.LayoutUpdated += SectionsGrid_LayoutUpdated;
            else
                tree.LayoutUpdated += SectionsGrid_LayoutUpdatedToExpandSection;
            sectionsGrid.InvalidateMeasure();
        }, DispatcherPriority.Background);

        /// <summary>
        /// Works the same way as ExpandDevice, one level down; zones are the deepest level, so its
        /// zones grid is always the last wait.
        /// </summary>
        private void ExpandSection(DataGridRow row) => Dispatcher.UIThread.Post(() =>
        {
            tree.UpdateLayout();
            zonesGrid = row == null ? null : GetDataGridFromRow(row);
            if (zonesGrid == null)
                return;
            zonesGrid.LayoutUpdated += ZonesGrid_LayoutUpdated;
            zonesGrid.InvalidateMeasure();
        }, DispatcherPriority.Background);
    }
}
