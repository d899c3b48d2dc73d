/*
 * Exposes twelve fixed hotkey button slots. Each slot's caption and command are read live from the
 * matching position of App.HotkeyService.CurrentHotkeys. When the service raises HotkeyChanged,
 * the view model raises change notifications for all twenty-four slot properties so bound buttons
 * re-read them.
 */
using ArmCross.Services.HotkeyService;
using DynamicData;
using ReactiveUI;

namespace ArmCross.ViewModels
{
    public class HotkeyBarViewModel : ViewModelBase
    {
        public System.Collections.ObjectModel.ObservableCollection<HotkeyEntry> Hotkeys { get; set; }
        // если я создаю кнопки отдельно, то это выралит жуткое количество кода
        #region Buttons

        public IReactiveCommand GetCommand(int id)
        {
            // Returns the command at position id, or null when the list is shorter. With five
            // hotkeys, for example, B6Command through B12Command are null.
            if (App.HotkeyService.CurrentHotkeys.Count > id)
                return App.HotkeyService.CurrentHotkeys[id].Command;
            return null;
        }

        public string GetCaption(int id)
        {
            // The caption is the entry's ToString. Slots past the end of the list get an empty
            // string, so their buttons show no text.
            if (App.HotkeyService.CurrentHotkeys.Count > id)
                return App.HotkeyService.CurrentHotkeys[id].ToString();
            return "";
        }


        /// <summary>
        /// Each slot uses its button number minus one as the list index. Values are computed on
        /// every read, not stored.
        /// </summary>
        public IReactiveCommand B1Command => GetCommand(0);

        public IReactiveCommand B2Command => GetCommand(1);

        public IReactiveCommand B3Command => GetCommand(2);

        public IReactiveCommand B4Command => GetCommand(3);

        public IReactiveCommand B5Command => GetCommand(4);

        public IReactiveCommand B6Command => GetCommand(5);

        public IReactiveCommand B7Command => GetCommand(6);

        public IReactiveCommand B8Command => GetCommand(7);

        public IReactiveCommand B9Command => GetCommand(8);

        public IReactiveCommand B10Command => GetCommand(9);

        public IReactiveCommand B11Command => GetCommand(10);

        public IReactiveCommand B12Command => GetCommand(11);


        public string B1 => GetCaption(0);

        public string B2 => GetCaption(1);

        public string B3 => GetCaption(2);

        public string B4 => GetCaption(3);

        public string B5 => GetCaption(4);

        public string B6 => GetCaption(5);

        public string B7 => GetCaption(6);

        public string B8 => GetCaption(7);

        public string B9 => GetCaption(8);

        public string B10 => GetCaption(9);

        public string B11 => GetCaption(10);

        public string B12 => GetCaption(11);

        #endregion

        public HotkeyBarViewModel()
        {
            // Subscribes first, then raises all notifications once so bindings pick up the hotkeys
            // present at construction.
            App.HotkeyService.HotkeyChanged += HotkeyService_HotkeyChanged;
            HotkeyService_HotkeyChanged();
        }

        private void HotkeyService_HotkeyChanged()
        {
            // Property names are passed as strings, so they must match B1 to B12 and B1Command to
            // B12Command exactly. A renamed property would stop refreshing.
            this.RaisePropertyChanged("B1");
            this.RaisePropertyChanged("B2");
            this.RaisePropertyChanged("B3");
            this.RaisePropertyChanged("B4");
            this.RaisePropertyChanged("B5");
            this.RaisePropertyChanged("B6");
            this.RaisePropertyChanged("B7");
            this.RaisePropertyChanged("B8");
            this.RaisePropertyChanged("B9");
            this.RaisePropertyChanged("B10");
            this.RaisePropertyChanged("B11");
            this.RaisePropertyChanged("B12");

            this.RaisePropertyChanged("B1Command");
            this.RaisePropertyChanged("B2Command");
            this.RaisePropertyChanged("B3Command");
            this.RaisePropertyChanged("B4Command");
            this.RaisePropertyChanged("B5Command");
            this.RaisePropertyChanged("B6Command");
            this.RaisePropertyChanged("B7Command");
            this.RaisePropertyChanged("B8Command");
            this.RaisePropertyChanged("B9Command");
            this.RaisePropertyChanged("B10Command");
            this.RaisePropertyChanged("B11Command");
            this.RaisePropertyChanged("B12Command");
        }
    }
}
