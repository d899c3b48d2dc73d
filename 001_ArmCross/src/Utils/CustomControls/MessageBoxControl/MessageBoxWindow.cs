/*
 * Builds a fixed-size dialog entirely in code: a round icon chosen by image kind, the wrapped
 * message, an optional extra control, and a right-aligned row of buttons appended afterwards. Each
 * button stores its callback's value in Result and closes the window. The caller presets Result
 * and reads it once the window has closed, so Result ends with whatever was set last. The window
 * sizes itself to its content, is at least 300 wide, and is centred on its owner when shown as a
 * dialog.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;

namespace ArmCross.Utils.CustomControls.MessageBoxControl
{
    /// <summary>
    /// Окно MB: значок, текст, необязательный элемент (список выбора) и ряд кнопок
    /// </summary>
    public class MessageBoxWindow : Window
    {
        /// <summary>
        /// Kept as a field so AddButton can append to it after construction. It is the last child
        /// of root, so buttons sit under the content in the order they are added.
        /// </summary>
        private readonly StackPanel buttonsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8
        };

        public MessageBoxWindow(string caption, string title, MessageBoxImage image, Control content)
        {
            Title = title;
            SizeToContent = SizeToContent.WidthAndHeight;
            CanResize = false;
            ShowInTaskbar = false;
            MinWidth = 300;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // Error, Question and Warning/Exclamation each pick their own glyph and colour string.
            // Warning and Exclamation share one pair, and Information or any other value takes the
            // default.
            var (glyph, color) = image switch
            {
                MessageBoxImage.Error => ("✕", "#D32F2F"),
                MessageBoxImage.Question => ("?", "#1976D2"),
                MessageBoxImage.Warning or MessageBoxImage.Exclamation => ("!", "#F57C00"),
                _ => ("i", "#1976D2")
            };
            // A 32 by 32 border with corner radius 16, half its side, is drawn as a circle.
            var icon = new Border
            {
                Width = 32,
                Height = 32,
                CornerRadius = new CornerRadius(16),
                Background = Brush.Parse(color),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = glyph,
                    Foreground = Brushes.White,
                    FontSize = 18,
                    FontWeight = FontWeight.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };

            var body = new StackPanel { Spacing = 10 };
            // The MaxWidth of 500 makes long messages wrap and grow downwards instead of widening
            // the window.
            body.Children.Add(new TextBlock { Text = caption, TextWrapping = TextWrapping.Wrap, MaxWidth = 500 });
            if (content != null)
                body.Children.Add(content);

            var top = new DockPanel();
            // The icon is docked left. The body, added last, fills the remaining space of the
            // DockPanel.
            DockPanel.SetDock(icon, Avalonia.Controls.Dock.Left);
            top.Children.Add(icon);
            body.Margin = new Thickness(12, 0, 0, 0);
            top.Children.Add(body);

            var root = new StackPanel { Margin = new Thickness(16), Spacing = 16 };
            root.Children.Add(top);
            root.Children.Add(buttonsPanel);
            Content = root;
        }

        /// <summary>
        /// Результат окна: нажатая кнопка или выбранный элемент
        /// </summary>
        public object Result { get; set; }

        /// <summary>
        /// Кнопка с текстом строкового ресурса key: закрывает окно с результатом result()
        /// </summary>
        public void AddButton(string key, Func<object> result, bool isDefault, bool isCancel)
        {
            // The label is looked up in the string resources by key, e.g. "ok" or "cancel" as
            // passed by MB.
            var button = new Button
            {
                Content = App.StringResourcesService[key],
                MinWidth = 80,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                IsDefault = isDefault,
                IsCancel = isCancel
            };
            // The callback runs at click time, so a selection callback returns the item selected
            // at that moment. Result is set before Close, so code awaiting the close reads the new
            // value.
            button.Click += (s, e) =>
            {
                Result = result();
                Close();
            };
            buttonsPanel.Children.Add(button);
        }
    }
}
