/*
 * Represents one hotkey slot: a function key plus modifier flags, a caption, the action to run and
 * whether the slot is bound. Each property except Command raises a change notification through
 * RaiseAndSetIfChanged, so bound views refresh, and ToString builds the label shown for the key.
 */
using ArmCross.Extentions.EnumExtensions;
using ArmCross.Models;
using ReactiveUI;
using System;

namespace ArmCross.Services.HotkeyService
{
    public class HotkeyEntry : ModelBase
    {
        public HotkeyEntry(string caption, Action action, FButton button, FMod mod = FMod.None, Func<bool> canExecute = null, bool inUse = true)
        {
            Button = button;
            Mod = mod;
            Caption = caption;
            Action = action;
            CanExecute = canExecute;
            InUse = inUse;
            // Command is created once, here, from the action given to the constructor.
            Command = ReactiveCommand.Create(Action);
        }

        public string Caption
        {
            get => _caption;
            set => this.RaiseAndSetIfChanged(ref _caption, value);
        }
        private string _caption;

        public FButton Button
        {
            get => _button;
            set => this.RaiseAndSetIfChanged(ref _button, value);
        }
        private FButton _button;

        public FMod Mod
        {
            get => _mod;
            set => this.RaiseAndSetIfChanged(ref _mod, value);
        }
        private FMod _mod;

        public Action Action
        {
            get => _action;
            set => this.RaiseAndSetIfChanged(ref _action, value);
        }
        private Action _action;

        public Func<bool> CanExecute
        {
            get => _canExecute;
            set => this.RaiseAndSetIfChanged(ref _canExecute, value);
        }
        private Func<bool> _canExecute;

        public IReactiveCommand Command { get; set; }

        public bool InUse
        {
            get => _inUse;
            set => this.RaiseAndSetIfChanged(ref _inUse, value);
        }
        private bool _inUse;

        /// <summary>
        /// The label is the modifier's description and "+" (omitted for FMod.None), then the
        /// button's description, then a space and the caption if the caption is not empty. For
        /// example, Ctrl with F3 and "Users" gives the Ctrl description, "+", the F3 description
        /// and " Users". A null caption leaves a trailing space.
        /// </summary>
        public override string ToString()
        {
            var modHotkey = _mod == FMod.None ? "" : (_mod.GetEnumDescription() + "+");
            var caption = Caption == "" ? Caption : (" " + Caption);
            return modHotkey + Button.GetEnumDescription() + caption;
        }
    }


}
