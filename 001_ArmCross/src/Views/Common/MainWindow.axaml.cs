/*
 * Code-behind for the main application window. It loads the XAML, maximizes and centres the
 * window, and puts the application version in the title. Closing the window logs the user out
 * unless a reconnect is in progress. Pressing Enter in the search bar starts a search on the bound
 * MainWindowViewModel. It also holds a code-built TabControl template: tab headers and the
 * selected tab's content sit side by side, with a thin black frame around the content.
 */
using System;
using Avalonia.ReactiveUI;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using ArmCross.ViewModels;

namespace ArmCross.Views
{
    public class MainWindow : ReactiveWindow<MainWindowViewModel>
    {
        // Шаблон вкладок: заголовки и содержимое выбранной вкладки в рамке
        private static readonly FuncControlTemplate<TabControl> TabControlTemplate = new FuncControlTemplate<TabControl>((tabControl, scope) =>
        {
            // The PART_ names are registered in the template scope so that TabControl can find its
            // headers presenter and its content host.
            var itemsPresenter = new ItemsPresenter { Name = "PART_ItemsPresenter" };
            scope.Register("PART_ItemsPresenter", itemsPresenter);
            itemsPresenter.Bind(ItemsPresenter.ItemsPanelProperty, new TemplateBinding(ItemsControl.ItemsPanelProperty));

            var contentPresenter = new ContentPresenter { Name = "PART_SelectedContentHost" };
            scope.Register("PART_SelectedContentHost", contentPresenter);
            contentPresenter.Bind(Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
            contentPresenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(TabControl.HorizontalContentAlignmentProperty));
            contentPresenter.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(TabControl.VerticalContentAlignmentProperty));
            // Content and ContentTemplate follow the selected tab, so switching tabs swaps only
            // what this presenter shows.
            contentPresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(TabControl.SelectedContentProperty));
            contentPresenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(TabControl.SelectedContentTemplateProperty));

            var contentBorder = new Border
            {
                BorderBrush = Brush.Parse("#000000"),
                BorderThickness = new Thickness(0.5, 0.5, 0.5, 0.5),
                Child = contentPresenter
            };

            var dockPanel = new DockPanel();
            dockPanel.Children.Add(itemsPresenter);
            // The content border is added last, so with the panel's default last-child fill it
            // takes the space left beside the headers.
            dockPanel.Children.Add(contentBorder);

            var root = new Border { Child = dockPanel };
            // The outer border copies the TabControl's own margin, border, background and
            // alignment, so those properties still work when set on the control.
            root.Bind(Layoutable.MarginProperty, new TemplateBinding(Layoutable.MarginProperty));
            root.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
            root.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
            root.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            root.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(Layoutable.HorizontalAlignmentProperty));
            root.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(Layoutable.VerticalAlignmentProperty));
            return root;
        });

        public MainWindow()
        {
            InitializeComponent();
            Closed += OnMainWindowClosed;
        }

        /// <summary>
        /// Если главное окно закрывают, то завершаем работу програмы
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnMainWindowClosed(object? sender, EventArgs e)
        {
            // A pending reconnect closes this window without logging out. The flag is cleared and
            // the handler detached, so the skip happens once and a later close of this instance
            // does nothing here.
            if (App.NetService.HasReconnect)
            {
                App.NetService.HasReconnect = false;
                Closed -= OnMainWindowClosed;
            }
            else
                App.ShellService.Logout();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);

            // Аттрибуты окна
            WindowStartupLocation = WindowStartupLocation.CenterScreen; // По центру экрана
            WindowState = WindowState.Maximized;

            Title = "АРМ ПАК Астра - Cross Edition. Версия: " + App.AppInfoService.Version;
        }

        public void SearchBarLostFocus(object sender, RoutedEventArgs routedEventArgs)
        {
        }

        private void SearchBar_OnKeyDown(object? sender, KeyEventArgs e)
        {
            // Only Enter starts a search, and only when the DataContext is a MainWindowViewModel;
            // other keys are ignored.
            if (e.Key == Key.Enter)
            {
                if (DataContext is MainWindowViewModel llvm)
                {
                    llvm.SearchButtonPressed();
                }
            }
        }
    }
}
