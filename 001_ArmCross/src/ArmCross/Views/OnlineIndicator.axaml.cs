/*
 * Control holding an Online flag as an inheritable styled property, with an OnlineIndicatorVM that
 * reads that flag back as its DataContext.
 */
using Avalonia;
using Avalonia.Markup.Xaml;
using ArmCross.ViewModels;
using Avalonia.Controls;

namespace ArmCross.Views
{
    public partial class OnlineIndicator : UserControl
    {
        /// <summary>
        /// Because inherits is true, a control without a local value takes it from its nearest
        /// ancestor that has one.
        /// </summary>
        public static readonly StyledProperty<bool> OnlineProperty = AvaloniaProperty.Register<OnlineIndicator, bool>(nameof(Online),
            inherits: true);
        public OnlineIndicator()
        {
            InitializeComponent();
            DataContext = new OnlineIndicatorVM(this);
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public bool Online
        {
            get { return GetValue(OnlineProperty); }
            set
            {
                bool oldValue = GetValue(OnlineProperty);
                SetValue(OnlineProperty, value);
            }
        }

    }
}
