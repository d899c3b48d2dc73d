/*
 * Lets the user name a site scheme page: when the window opens, the name field's text is selected
 * and focused, and pressing Enter calls Save on the SiteSchemePageNamingViewModel in DataContext.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using ArmCross.ViewModels;

namespace ArmCross.Views.SiteScheme
{
    public class SiteSchemePageNamingWindow : Window
    {
        public SiteSchemePageNamingWindow()
        {
            InitializeComponent();
            // Looked up only after the XAML is loaded, because the control does not exist before
            // that.
            nameField = this.FindControl<TextBox>("nameField");
            Opened += (s, e) => SelectAll();
            KeyDown += SiteSchemePageNamingWindow_KeyDown;
        }

        private void SiteSchemePageNamingWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                (DataContext as SiteSchemePageNamingViewModel).Save();
            }
        }

        public TextBox nameField;

        public void SelectAll()
        {
            if (nameField.Text != null)
            {
                nameField.SelectionStart = 0;
                // For the text "Room 1" the selection runs from 0 to 6, covering the whole name.
                nameField.SelectionEnd = nameField.Text.Length;
                nameField.Focus();
            }
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
