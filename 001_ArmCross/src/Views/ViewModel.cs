/*
 * Base view model that holds the hosting control and derives four font sizes from the configured
 * app font size. Whenever the configuration is saved, it re-announces those sizes so that bindings
 * read the new value.
 */
using Avalonia.Controls;
using ReactiveUI;
using System;

namespace ArmCross.ViewModels
{
    public class ViewModelBase : ReactiveObject
    {
        private ContentControl userControl;
        public event EventHandler UserControlChanged;
        public event EventHandler<ContentControl> UserControlChange;
        /// <summary>
        /// The new control is passed to UserControlChange before it is stored, and
        /// UserControlChanged fires after. Assigning null when the field is already null returns
        /// early and raises neither event. Assigning the same non-null control again still raises
        /// both.
        /// </summary>
        public virtual ContentControl UserControl { get => userControl; set { if (userControl == null && value == null) return; UserControlChange?.Invoke(this, value); userControl = value; UserControlChanged?.Invoke(this, EventArgs.Empty); } }

        /// <summary>
        /// Gives callers a public way to raise change notices by property name.
        /// </summary>
        public void RaisePropertyChanged(string propertyName) => IReactiveObjectExtensions.RaisePropertyChanged(this, propertyName);

        public ViewModelBase()
        {
            // Every derived view model subscribes here, so all of them refresh their font bindings
            // after a save.
            App.ConfigurationService.SavedConfiguration += ConfigurationService_SavedConfiguration;
        }

        private void ConfigurationService_SavedConfiguration(object sender, string e)
        {
            this.RaisePropertyChanged(nameof(FontSize));
            this.RaisePropertyChanged(nameof(SmallFontSize));
            this.RaisePropertyChanged(nameof(BigFontSize));
            this.RaisePropertyChanged(nameof(HugeFontSize));
        }

        public int FontSize
        {
            get
            {
                return App.ConfigurationService.App_FontSize;
            }
        }
        /// <summary>
        /// The sizes are offsets from the configured size. For example, App_FontSize 14 gives 12,
        /// 16 and 18.
        /// </summary>
        public int SmallFontSize
        {
            get
            {
                return FontSize-2;
            }
        }
        public int BigFontSize
        {
            get
            {
                return FontSize+2;
            }
        }
        public int HugeFontSize
        {
            get
            {
                return FontSize+4;
            }
        }
    }
}
