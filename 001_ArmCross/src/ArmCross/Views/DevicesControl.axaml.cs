/*
 * Code-behind for a device list whose five column headers (domain, site, name, id, devices) drive
 * sorting in a DevicesControlViewModel. A header click clears the other columns' flag pairs, steps
 * its own pair through a three-state cycle, then asks the view model to refresh its devices. When
 * a DevicesControlViewModel becomes the DataContext, the control stores itself in it and has it
 * wire UI events. Through ICustomFocus it queues an action that selects and focuses the first
 * entry of the Tree view.
 */
using Avalonia.Controls;
using System;
using ArmCross.ViewModels;
using Avalonia.Input;
using Avalonia;
using Avalonia.Markup.Xaml;
using ArmCross.Interfaces;
using System.Collections;

namespace ArmCross.Views
{
    public partial class DevicesControl : UserControl, ICustomFocus
    {
        public DevicesControl()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Steps a column's flag pair through a cycle: neither set, then regOrder, then descOrder,
        /// then neither. Trace: (false,false) becomes (true,false); (true,false) becomes
        /// (false,true); (false,true) becomes (false,false); a pair with both true becomes
        /// (false,true). Both are ref, so the view model's own fields change in place; they must
        /// remain fields, since ref cannot bind to a property.
        /// </summary>
        void SetFilter(ref bool regOrder, ref bool descOrder)
        {
            if (!regOrder)
            {
                if (descOrder) { descOrder = false; }
                else { regOrder = true; }
            }
            else
            {
                regOrder = false;
                descOrder = true;
            }
        }
        /// <summary>
        /// Clicking the domain header first clears every other column's flags, so at most one
        /// column sorts at a time, then cycles the domain pair and reloads. Assumes the DataContext
        /// is a DevicesControlViewModel.
        /// </summary>
        private void DomainTextBlock_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            (DataContext as DevicesControlViewModel)!.isOrderedById = false;
            (DataContext as DevicesControlViewModel)!.isOrderedByIdDesc = false;
            (DataContext as DevicesControlViewModel)!.isOrderedByName = false;
            (DataContext as DevicesControlViewModel)!.isOrderedByNameDesc = false;
            (DataContext as DevicesControlViewModel)!.isOrderedBySites = false;
            (DataContext as DevicesControlViewModel)!.isOrderedBySitesDesc = false;
            (DataContext as DevicesControlViewModel)!.isOrderedByDevices = false;
            (DataContext as DevicesControlViewModel)!.isOrderedByDevicesDesc = false;
            SetFilter(ref (DataContext as DevicesControlViewModel)!.isOrderedByDomains,
                ref (DataContext as DevicesControlViewModel)!.isOrderedByDomainsDesc);
            (DataContext as DevicesControlViewModel)!.UpdateDevices();
        }
        /// <summary>
        /// Same pattern for the site column: the four other pairs are cleared before the site pair
        /// is cycled.
        /// </summary>
        private void SiteTextBlock_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            (DataContext as DevicesControlViewModel)!.isOrderedById = false;
            (DataContext as DevicesControlViewModel)!.isOrderedByIdDesc = false;
            (DataContext as DevicesControlViewModel)!.isOrderedByName = false;
            (DataContext as DevicesControlViewModel)!.isOrderedByNameDesc = false;
            (DataContext as DevicesControlViewModel)!.isOrderedByDomains = false;
            (DataContext as DevicesControlViewModel)!.isOrderedByDomainsDesc = false;
            (DataContext as DevicesControlViewModel)!.isOrderedByDevices = false;
            (DataContext as DevicesControlViewModel)!.isOrderedByDevicesDesc = false;
            SetFilter(ref (DataContext as DevicesControlViewModel)!.isOrderedBySites,
                ref (DataContext as DevicesControlViewModel)!.isOrderedBySitesDesc);
            (DataContext as DevicesControlViewModel)!.UpdateDevices();
        }
        /// <summary>
        /// Name header: clears the other four pairs, cycles the name pair, then refreshes through
        /// UpdateDevices.
        /// </summary>
        private void NameTextBlock_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            (DataContext as DevicesControlViewModel)!.isOrderedById = false;
            (DataContext as DevicesControlViewModel)!.isOrderedByIdDesc = false;
            (DataContext as DevicesControlViewModel)!.isOrderedBySites = false;
            (DataContext as DevicesControlViewModel)!.isOrderedBySitesDesc = false;
            (DataContext as DevicesControlViewModel)!.isOrderedByDomains = false;
            (DataContext as DevicesControlViewModel)!.isOrderedByDomainsDesc = false;
            (DataContext as DevicesControlViewModel)!.isOrderedByDevices = false;
            (DataContext as DevicesControlViewModel)!.isOrderedByDevicesDesc = false;
            SetFilter(ref (DataContext as DevicesControlViewModel)!.isOrderedByName,
                ref (DataContext as DevicesControlViewModel)!.isOrderedByNameDesc);
            (DataContext as DevicesControlViewModel)!.UpdateDevices();
        }
        /// <summary>
        /// Id header: the same clearing and cycling, applied to the id pair.
        /// </summary>
        private void IdTextBlock_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            (DataContext as DevicesControlViewModel)!.isOrderedByName = false;
            (DataContext as DevicesControlViewModel)!.isOrderedByNameDesc = false;
            (DataContext as DevicesControlViewModel)!.isOrderedBySites = false;
            (DataContext as DevicesControlViewModel)!.isOrderedBySitesDesc = false;
            (DataContext as DevicesControlViewModel)!.isOrderedByDomains = false;
            (DataContext as DevicesControlViewModel)!.isOrderedByDomainsDesc = false;
            (DataContext as DevicesControlViewModel)!.isOrderedByDevices = false;
            (DataContext as DevicesControlViewModel)!.isOrderedByDevicesDesc = false;
            SetFilter(ref (DataContext as DevicesControlViewModel)!.isOrderedById,
                ref (DataContext as DevicesControlViewModel)!.isOrderedByIdDesc);
            (DataContext as DevicesControlViewModel)!.UpdateDevices();
        }
        /// <summary>
        /// Devices header: the same clearing and cycling, applied to the devices pair;
        /// UpdateDevices runs after the flags settle, so it sees the final order.
        /// </summary>
        private void DevicesTextBlock_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            (DataContext as DevicesControlViewModel)!.isOrderedById = false;
            (DataContext as DevicesControlViewModel)!.isOrderedByIdDesc = false;
            (DataContext as DevicesControlViewModel)!.isOrderedByName = false;
            (DataContext as DevicesControlViewModel)!.isOrderedByNameDesc = false;
            (DataContext as DevicesControlViewModel)!.isOrderedBySites = false;
            (DataContext as DevicesControlViewModel)!.isOrderedBySitesDesc = false;
            (DataContext as DevicesControlViewModel)!.isOrderedByDomains = false;
            (DataContext as DevicesControlViewModel)!.isOrderedByDomainsDesc = false;
            SetFilter(ref (DataContext as DevicesControlViewModel)!.isOrderedByDevices,
                ref (DataContext as DevicesControlViewModel)!.isOrderedByDevicesDesc);
            (DataContext as DevicesControlViewModel)!.UpdateDevices();
        }
        /// <summary>
        /// Subscribing here, inside the constructor's call, means every DataContext assignment made
        /// after construction reaches the handler.
        /// </summary>
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
            DataContextChanged += DevicesControl_DataContextChanged;
        }

        /// <summary>
        /// Ignores any DataContext that is not a DevicesControlViewModel; otherwise stores this
        /// control in the view model's ui field before calling SetUiEvents, and does so again for
        /// each new view model.
        /// </summary>
        private void DevicesControl_DataContextChanged(object? sender, EventArgs e)
        {
            if (DataContext is not DevicesControlViewModel) return;
            (DataContext as DevicesControlViewModel)!.ui = this;
            (DataContext as DevicesControlViewModel)!.SetUiEvents();
        }

        /// <summary>
        /// Explicit interface member, reachable only through an ICustomFocus reference; the work is
        /// handed to App.ShellService.AddAction rather than done inline.
        /// </summary>
        void ICustomFocus.CustomFocus()
        {
            App.ShellService.AddAction(() =>
            {
#nullable enable
                TreeView treeControl = this.FindControl<TreeView>("Tree");
                
                if (treeControl.Items is null) return;

                IEnumerator enumerator = treeControl.Items.GetEnumerator();

                // Only the first item matters, and an empty tree leaves selection and focus
                // untouched.
                if (enumerator.MoveNext())
                {
                    object? value = enumerator.Current;
                    if (value is not null)
                    {
                        // An existing selection is kept; the first item is chosen only when
                        // nothing is selected.
                        if (treeControl.SelectedItem is null)
                            treeControl.SelectedItem = value;
                    }

                    var itemContainerGenerator = treeControl;
                    // The container at index 0 can be null when no control has been generated for
                    // the first item yet, hence the null-conditional Focus.
                    Control container = itemContainerGenerator.ContainerFromIndex(0);

                    container?.Focus();
                }
            });
        }
    }

}
