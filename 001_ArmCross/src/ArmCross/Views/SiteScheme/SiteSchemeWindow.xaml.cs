/*
 * Hosts the site scheme page control named Tile and ties it to SiteSchemeViewModel. Whenever a
 * view model becomes the DataContext, it receives this control. Double taps on the control are
 * forwarded to the view model. The control's context menu opens only while the view model reports
 * both the menu and the arm as visible.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;
using ArmCross.ViewModels;
using System;

namespace ArmCross.Views.SiteScheme
{
    public class SiteSchemeWindow : Window
    {
        public SiteSchemeWindow()
        {
            InitializeComponent();

            DataContextChanged += SiteSchemeWindow_DataContextChanged;

            pageControl = this.Find<PageControl>("Tile");
            pageControl.ContextMenu.Opening += ContextMenu_ContextMenuOpening;
            pageControl.DoubleTapped += PageControl_DoubleTapped;
        }

        public PageControl pageControl;

        public void CloseContextMenu()
        {
            pageControl.ContextMenu.Close();
        }



        private void SiteSchemeWindow_DataContextChanged(object sender, EventArgs e)
        {
            // The type check skips any other DataContext value, including null when the context is
            // cleared.
            if (DataContext is SiteSchemeViewModel)
                (DataContext as SiteSchemeViewModel).PageControl = pageControl;
        }

        private void PageControl_DoubleTapped(object sender, RoutedEventArgs e)
        {
            (DataContext as SiteSchemeViewModel).DoubleTapped();
        }

        private void ContextMenu_ContextMenuOpening(object sender, CancelEventArgs e)
        {
            // Either flag being false cancels opening. Neither check ever resets Cancel to false.
            if (!(DataContext as SiteSchemeViewModel).IsMenuVisible)
                e.Cancel = true;
            if (!(DataContext as SiteSchemeViewModel).IsArmVisible)
                e.Cancel = true;
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
