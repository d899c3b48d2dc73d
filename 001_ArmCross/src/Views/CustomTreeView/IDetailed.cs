/*
 * Contract for tree items shown as DataGrid rows with expandable details, plus tree change kinds.
 */
using Avalonia.Controls;

namespace ArmCross.Views.CustomTreeView
{
    public interface IDetailed
    {
        DataGridRow BindedRow { get; set; }

        double InitHeight { get; set; }

        void ShowHideDetails();
    }

    public enum TreeItemsChangedAction
    {
        Added,
        Removed
    }
}
