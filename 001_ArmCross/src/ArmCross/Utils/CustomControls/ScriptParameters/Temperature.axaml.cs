/*
 * Steps a scenario parameter's text value by an integer taken from the clicked button's Tag, then
 * writes the sum back as text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ArmCross.Models;

namespace ArmCross.Utils.CustomControls.ScriptParameters;

public partial class Temperature : UserControl
{
    public Temperature()
    {
        InitializeComponent();
    }

    // кнопки "-"/"+": шаг значения параметра сценария (DataContext кнопки)
    private void Step_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.DataContext is ScriptParameterModel parameter)
        {
            // If Value doesn't parse, value stays 0. For example, Tag "-1" turns "21.5" into
            // "20.5", and unparsable text into "-1".
            float.TryParse(parameter.Value, out float value);
            parameter.Value = (value + int.Parse((string)((Button)sender).Tag)).ToString();
        }
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
