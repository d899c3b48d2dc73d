/*
 * A text box for a scenario parameter's time, whose TimeSpan is a styled property that binds two
 * ways by default, so a binding written without a mode still sends the value back.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;

namespace ArmCross.Utils.CustomControls.ScriptParameters
{
    /// <summary>
    /// Поле ввода времени "чч:мм" параметра сценария; TimeSpan - введённое время
    /// </summary>
    public class TimeField : TextBox
    {
        public static readonly StyledProperty<TimeSpan> TimeSpanProperty =
            AvaloniaProperty.Register<TimeField, TimeSpan>(nameof(TimeSpan), defaultBindingMode: BindingMode.TwoWay);

        public TimeSpan TimeSpan
        {
            get => GetValue(TimeSpanProperty);
            set => SetValue(TimeSpanProperty, value);
        }

        /// <summary>
        /// The control takes the plain TextBox style key, so it gets the TextBox theme rather than
        /// needing a theme of its own.
        /// </summary>
        protected override Type StyleKeyOverride => typeof(TextBox);
    }
}
