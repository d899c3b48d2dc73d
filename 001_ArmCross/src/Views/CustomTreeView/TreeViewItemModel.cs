/*
 * Wraps a site, device, section or zone object as a tree node and builds the whole subtree by
 * following each object's Childrens collection. It subscribes to those collections and mirrors
 * additions and removals into Children. It then raises OnTreeItemsChanged, which each parent
 * re-raises one level up. It also holds a bound DataGridRow and toggles that row's details
 * together with the arrow image.
 */
using System.Collections.ObjectModel;
using ArmCross.Models;
using Avalonia.Controls;
using ReactiveUI;
using System;
using System.Linq;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
namespace ArmCross.Views.CustomTreeView
{
    public class TreeViewItemModel : ReactiveObject, IDetailed
    {
        public event TreeItemsChangedHandler OnTreeItemsChanged;
        private static string closeImage = "icon_arrow_right_down12.png";
        public bool DetailsVisible { get; set; } = false;
        private static string openImage = "icon_arrow_right12.png";
        /// <summary>
        /// Flips DetailsVisible, swaps the arrow image, then pushes the new state to the bound row.
        /// </summary>
        public void ShowHideDetails()
        {
            DetailsVisible = !DetailsVisible;
            DetailsImage = DetailsVisible ? closeImage : openImage;
            ShowHideViewDetails();
        }
        /// <summary>
        /// Starts with openImage, which matches DetailsVisible being false.
        /// </summary>
        private string detailsImage = openImage;
        private ObservableCollection<TreeViewItemModel> chlidren;
        private TreeViewItemModel parent;

        public object BindedObject { get; set; }
        public ObservableCollection<TreeViewItemModel> Children { get => chlidren; set => this.RaiseAndSetIfChanged(ref chlidren, value); }
        public TreeViewItemModel Parent { get => parent; set => this.RaiseAndSetIfChanged(ref parent, value); }

        public DataGridRow BindedRow { get; set; } = null;

        public delegate void TreeItemsChangedHandler(TreeItemsChangedEventArgs args);
        
        public string DetailsImage
        {
            get => detailsImage; set => this.RaiseAndSetIfChanged(ref detailsImage, value);
        }

        /// <summary>
        /// Chosen from the runtime type of BindedObject; any other type gives an empty string.
        /// </summary>
        public string TypeImage
        {
            get
            {
                string typeImage = "";
                if (BindedObject is SiteModel)
                    typeImage = "icon_site.png";
                if (BindedObject is DeviceModel)
                    typeImage = "icon_dev.png";
                if (BindedObject is SectionModel)
                    typeImage = "icon_section.png";
                if (BindedObject is ZoneModel)
                    typeImage = "icon_zone.png";
                return typeImage;
            }
        }

        public double? OldHeight { get; set; } = null;

        private StackPanel _DetailsStackPanel;
        
        public StackPanel DetailsStackPanel
        {
            get => _DetailsStackPanel;
            set =>_DetailsStackPanel = value;
        }

        /// <summary>
        /// True only when at least one child node exists.
        /// </summary>
        public bool HaveDetails
        {
            get => Children is not null && Children.Count > 0;
        }
        public double RowHeight { get; set; }
        public double CellsHeight { get; set; }
        

        public double DetailsHeight { get; set; }
        public double InitHeight { get; set; }

        /// <summary>
        /// Each AddChild constructs a child node, which adds its own children in turn, so creating
        /// a site node builds every level down to its zones. Zones have no branch here and become
        /// leaves.
        /// </summary>
        public TreeViewItemModel(object binded)
        {
            BindedObject = binded;
            Children = new ObservableCollection<TreeViewItemModel>();
            if (binded is SiteModel site)
            {
                site.Childrens.CollectionChanged += Childrens_CollectionChanged;
                foreach (var device in site.Childrens)
                {
                    AddChild(device);
                }
            }
            if (binded is DeviceModel device2)
            {
                device2.Childrens.CollectionChanged += Childrens_CollectionChanged;
                foreach (var section in device2.Childrens)
                {
                    AddChild(section);
                }
            }
            if (binded is SectionModel section2)
            {
                section2.Childrens.CollectionChanged += Childrens_CollectionChanged;
                foreach (var zone in section2.Childrens)
                {
                    AddChild(zone);
                }
            }
        }

        /// <summary>
        /// Only Add and Remove change Children; every action then ends in Update.
        /// </summary>
        private void Childrens_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                foreach (var item in e.NewItems)
                {
                    var newChild = AddChild(item);
                    // Current starts as the new child, so the first hop through a parent's handler
                    // lands back on this node.
                    OnTreeItemsChanged?.Invoke(new TreeItemsChangedEventArgs(newChild, newChild, TreeItemsChangedAction.Added));
                }
            }
            else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
            {
                foreach (var item in e.OldItems)
                {
                    // Children are found by reference equality between BindedObject and the
                    // removed item.
                    var child = Children.FirstOrDefault(c=> c.BindedObject == item);
                    child.OnTreeItemsChanged -= NewChild_OnTreeItemsChanged;
                    // Raised before Parent is cleared, with Current already set to this node.
                    OnTreeItemsChanged?.Invoke(new TreeItemsChangedEventArgs(child, child.Parent, TreeItemsChangedAction.Removed));
                    child.Parent = null;
                    child.BindedRow = null;
                    Children.Remove(child);
                }
            }
            Update();
        }
        private TreeViewItemModel AddChild(object item)
        {
            // Parent is set before the subscription, because NewChild_OnTreeItemsChanged reads
            // Current.Parent to pick the next level.
            var newChild = new TreeViewItemModel(item);
            newChild.Parent = this;
            Children.Add(newChild);
            newChild.OnTreeItemsChanged += NewChild_OnTreeItemsChanged;
            return newChild;
        }

        private void NewChild_OnTreeItemsChanged(TreeItemsChangedEventArgs args)
        {
            // Re-raises the event on the parent of args.Current with Current moved up to that
            // parent, keeping the same Item and Action. Bubbling stops at a node with no parent.
            if (args.Current.Parent != null)
            {
                args.Current.Parent.OnTreeItemsChanged?.Invoke(new TreeItemsChangedEventArgs(args.Item, args.Current.Parent, args.Action));
            }
        }

        /// <summary>
        /// Resets only the flag and the image; unlike ShowHideDetails, it leaves BindedRow
        /// untouched.
        /// </summary>
        public void HideDetails()
        {
            DetailsVisible = false;
            DetailsImage = openImage;
        }

        private void ShowHideViewDetails()
        {
            if (BindedRow is not null)
            {
                BindedRow.AreDetailsVisible = DetailsVisible;
                BindedRow.InvalidateMeasure();
                BindedRow.InvalidateVisual();
            }
        }

        /// <summary>
        /// Tells bindings that Children and HaveDetails changed. If the last child has gone while
        /// details are open, it toggles them closed, which also collapses the row.
        /// </summary>
        public void Update()
        {
            this.RaisePropertyChanged(nameof(Children));
            this.RaisePropertyChanged(nameof(HaveDetails));
            if (!HaveDetails)
            {
                if (DetailsVisible)
                    ShowHideDetails();
            }
        }

        public bool AlreadyFixed { get; set; } = false;
    }

    /// <summary>
    /// Item is the node that changed, Current is the node the event is passing through, and Action
    /// says whether the node was added or removed.
    /// </summary>
    public class TreeItemsChangedEventArgs : EventArgs
    {
        public TreeViewItemModel Item { get; }
        public TreeViewItemModel Current { get; }
        public TreeItemsChangedAction Action { get; }

        public TreeItemsChangedEventArgs(TreeViewItemModel item, TreeViewItemModel current, TreeItemsChangedAction action)
        {
            Item = item;
            Current = current;
            Action = action;
        }
    }
}
