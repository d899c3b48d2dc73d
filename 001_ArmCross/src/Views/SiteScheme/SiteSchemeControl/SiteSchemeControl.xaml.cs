/*
 * Wraps the site scheme PageControl and links it to a SiteSchemeViewModel in both directions. The
 * view model gets the PageControl when it becomes the DataContext and gets the control through its
 * UserControl property. Double taps and context-menu opening both go through the view model.
 */
using ArmCross.Models;
using ArmCross.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System;
using System.ComponentModel;

namespace ArmCross.Views.SiteScheme.SiteSchemeControl;

public class SiteSchemeControl : UserControl
{
    public PageControl pageControl;

    public static SiteSchemeControl CreateControl(SiteModel _site, Models.SiteSchemeGetModel.SiteSchemeGetModel _model = null, bool? IsEditMode = false)
    {
        var control = new SiteSchemeControl();
        SiteSchemeViewModel siteView = new SiteSchemeViewModel(_site, _model, IsEditMode);
        // Setting DataContext fires the handler that the constructor subscribed, so the view model
        // receives pageControl at this point.
        control.DataContext = siteView;
        siteView.UserControl = control;
        return control;
    }

    public SiteSchemeControl()
    {
        // The XAML must be loaded first, because Find searches the loaded tree for the element
        // named Tile.
        InitializeComponent();
        DataContextChanged += SiteSchemeControl_DataContextChanged;
        pageControl = this.Find<PageControl>("Tile");
        pageControl.ContextMenu.Opening += ContextMenu_ContextMenuOpening;
        pageControl.DoubleTapped += PageControl_DoubleTapped;
    }

    public void CloseContextMenu()
    {
        pageControl.ContextMenu.Close();
    }

    private void SiteSchemeControl_DataContextChanged(object sender, EventArgs e)
    {
        if (DataContext is SiteSchemeViewModel)
            (DataContext as SiteSchemeViewModel).PageControl = pageControl;
    }

    private void PageControl_DoubleTapped(object sender, RoutedEventArgs e)
    {
        (DataContext as SiteSchemeViewModel).DoubleTapped();
    }

    private void ContextMenu_ContextMenuOpening(object sender, CancelEventArgs e)
    {
        // The menu opens only when IsMenuVisible and IsArmVisible are both true; if either flag is
        // false, opening is cancelled.
        if (!(DataContext as SiteSchemeViewModel).IsMenuVisible) e.Cancel = true;
        if (!(DataContext as SiteSchemeViewModel).IsArmVisible) e.Cancel = true;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
