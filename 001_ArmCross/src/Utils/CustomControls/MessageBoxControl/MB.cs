// Callers in other namespaces write MessageBoxControl.MB / MessageBoxControl.MessageBoxButton
global using MessageBoxControl = ArmCross.Utils.CustomControls.MessageBoxControl;
using Avalonia.Controls;
using Avalonia.Threading;
using System.Collections;
using System.Threading.Tasks;

namespace ArmCross.Utils.CustomControls.MessageBoxControl
{
    public enum MessageBoxButton
    {
        OK,
        OKCancel,
        YesNo,
        YesNoCancel
    }

    public enum MessageBoxImage
    {
        Error,
        Information,
        Question,
        Warning,
        Exclamation
    }

    public enum MessageBoxResult
    {
        OK,
        Cancel,
        Yes,
        No
    }

    /// <summary>
    /// Модальное окно сообщения (поверх parent, иначе поверх главного окна): текст, заголовок, значок и кнопки;
    /// возвращает нажатую кнопку (закрытие окна без кнопки: OK для OK, No для YesNo, иначе Cancel)
    /// </summary>
    public static class MB
    {
        /// <summary>
        /// Builds the window, adds the buttons for the chosen set, and presets Result to the value
        /// to report when the window closes without a button press. It then waits for the window
        /// and casts Result back. For the four named button sets, both the preset and every button
        /// callback yield a MessageBoxResult.
        /// </summary>
        public static async Task<MessageBoxResult> Show(string caption, string title, MessageBoxButton buttons = MessageBoxButton.OK,
            MessageBoxImage image = MessageBoxImage.Information, Window parent = null)
        {
            var box = new MessageBoxWindow(caption, title, image, null);
            switch (buttons)
            {
                case MessageBoxButton.OK:
                    // The two flags are isDefault and isCancel. A lone OK button takes both roles,
                    // so Enter and Escape both press it.
                    box.AddButton("ok", () => MessageBoxResult.OK, true, true);
                    box.Result = MessageBoxResult.OK;
                    break;
                case MessageBoxButton.OKCancel:
                    box.AddButton("ok", () => MessageBoxResult.OK, true, false);
                    box.AddButton("cancel", () => MessageBoxResult.Cancel, false, true);
                    // The preset matches the cancel button, so Escape and closing the window both
                    // report Cancel.
                    box.Result = MessageBoxResult.Cancel;
                    break;
                case MessageBoxButton.YesNo:
                    box.AddButton("yes", () => MessageBoxResult.Yes, true, false);
                    box.AddButton("no", () => MessageBoxResult.No, false, true);
                    // YesNo has no cancel button, so "no" takes the cancel role and is also the
                    // result when the window is closed.
                    box.Result = MessageBoxResult.No;
                    break;
                case MessageBoxButton.YesNoCancel:
                    box.AddButton("yes", () => MessageBoxResult.Yes, true, false);
                    box.AddButton("no", () => MessageBoxResult.No, false, false);
                    box.AddButton("cancel", () => MessageBoxResult.Cancel, false, true);
                    box.Result = MessageBoxResult.Cancel;
                    break;
            }
            await ShowWindow(box, parent);
            return (MessageBoxResult)box.Result;
        }

        /// <summary>
        /// Выбор одного из элементов (например, объекта устройства): выбранный элемент или null
        /// </summary>
        public static async Task<object> Show(string caption, string title, IEnumerable items)
        {
            // SelectedIndex 0 preselects the first item, so OK returns it without a click. With no
            // items, SelectedItem is null.
            var list = new ListBox { ItemsSource = items, SelectedIndex = 0, MaxHeight = 300 };
            var box = new MessageBoxWindow(caption, title, MessageBoxImage.Question, list);
            box.AddButton("ok", () => list.SelectedItem, true, false);
            box.AddButton("cancel", () => null, false, true);
            // A double tap skips the buttons and closes the window with the item selected at that
            // moment.
            list.DoubleTapped += (s, e) =>
            {
                box.Result = list.SelectedItem;
                box.Close();
            };
            // Result is never preset here and stays null, so closing the window from its frame
            // returns null, just as cancel does.
            await ShowWindow(box, null);
            return box.Result;
        }

        /// <summary>
        /// Show из любого потока (окно создаётся в потоке интерфейса)
        /// </summary>
        public static Task<MessageBoxResult> ShowAsync(string caption, string title, MessageBoxButton buttons, MessageBoxImage image)
        {
            // Passes no parent, so the main window is the owner when it is visible. The returned
            // task completes when the dialog closes, not when it first appears.
            return Dispatcher.UIThread.InvokeAsync<MessageBoxResult>(() => Show(caption, title, buttons, image));
        }

        /// <summary>
        /// Shows the box modally over a visible owner. Otherwise it shows a modeless window centred
        /// on the screen and waits for its Closed event, so the caller resumes only after the
        /// window is gone in both cases.
        /// </summary>
        private static async Task ShowWindow(MessageBoxWindow box, Window parent)
        {
            var owner = parent ?? App.MainWindow;
            // An owner that is null or hidden is not used. The window then falls back to the
            // modeless path.
            if (owner != null && owner.IsVisible)
            {
                await box.ShowDialog(owner);
                return;
            }
            var closed = new TaskCompletionSource();
            box.Closed += (s, e) => closed.SetResult();
            box.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            box.Show();
            await closed.Task;
        }
    }
}
