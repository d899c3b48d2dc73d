/*
 * Keeps a table of function-key slots, one per button and modifier value, and fills it with fixed
 * keys, role-dependent view shortcuts and keys supplied by whichever IHotkeyRoot owns the focused
 * control. Start hooks tunnelling key handlers and focus tracking on App.MainWindow, so
 * App.MainWindow must exist before it is called. The constructor binds keys through
 * App.StringResourcesService and App.DataService, so those must be ready first. Key events track
 * the held modifiers in currentMod and run slots when a function key is released. After each
 * change, CurrentHotkeys is rebuilt for the current modifier and HotkeyChanged is raised.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using ArmCross.ViewModels;
using ArmCross.Views;
using ArmCross.Views.CustomTreeView;
using ArmCross.Models;
using ArmCross.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using ArmCross.Extentions.EnumExtensions;
using ReactiveUI;

namespace ArmCross.Services.HotkeyService
{
    public class HotkeyService : ModelBase
    {
        public delegate void HotkeyChangedDelegate();
        /// <summary>
        /// Raised after CurrentHotkeys has been rebuilt, so handlers read the new set.
        /// </summary>
        public event HotkeyChangedDelegate HotkeyChanged;
        private HotkeyBarViewModel vm;
        /// <summary>
        /// The modifier flags currently held, built up from key events and focus changes. This
        /// value selects which slots appear in CurrentHotkeys.
        /// </summary>
        private FMod currentMod;

        /// <summary>
        /// BindHotkey replaces this with a new sorted collection rather than editing it in place,
        /// so listeners must follow the property change, not the old instance.
        /// </summary>
        public ObservableCollection<HotkeyEntry> HotkeyCollection
        {
            get => _hotKeyCollection;
            private set => this.RaiseAndSetIfChanged(ref _hotKeyCollection, value);
        }
        private ObservableCollection<HotkeyEntry> _hotKeyCollection;

        public ObservableCollection<HotkeyEntry> CurrentHotkeys
        {
            get => _CurrentHotkeys;
            set => this.RaiseAndSetIfChanged(ref _CurrentHotkeys, value);
        }

        private ObservableCollection<HotkeyEntry> _CurrentHotkeys = new ObservableCollection<HotkeyEntry>();

        public void Start()
        {
            // Tunnel routing lets the window see each key before the focused control does.
            App.MainWindow.AddHandler(InputElement.KeyDownEvent, (s, e) => OnRawInput(e, true), RoutingStrategies.Tunnel);
            App.MainWindow.AddHandler(InputElement.KeyUpEvent, (s, e) => OnRawInput(e, false), RoutingStrategies.Tunnel);
            App.MainWindow.GotFocus += FocusChanged;
            // currentMod starts as FMod.None, so the first view shows the unmodified slots.
            CurrentHotkeys = new ObservableCollection<HotkeyEntry>(HotkeyCollection.Where(t => t.Mod == currentMod).ToList());
            CurrentHotkeys.OrderBy(t => t.Button);
            HotkeyChanged?.Invoke();
        }

        private void FocusChanged(object sender, GotFocusEventArgs e)
        {
            // The root is found before the reset below, because the search may move focus through
            // CustomFocus.
            var c = FindHotkeysRoot(e.Source as Visual);
            // Wipes every slot and rebinds the fixed keys, so the previous root's keys do not
            // carry over to the new focus.
            ClearHotkeys();
            // currentMod is rebuilt from the modifiers held at focus time, so it matches the
            // keyboard again.
            currentMod = FMod.None;
            if (e.KeyModifiers.HasFlag(KeyModifiers.Alt))
            {
                currentMod |= FMod.Alt;
            }
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                currentMod |= FMod.Ctrl;
            }
            if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                currentMod |= FMod.Shift;
            }
            if (e.KeyModifiers.HasFlag(KeyModifiers.Meta))
            {
                currentMod |= FMod.Windows;
            }
            // The root's keys are bound after the reset, so one that shares a button and modifier
            // with a fixed key, such as F1, replaces it.
            if (c != null)
            {
                foreach (var item in c.GetHotkeys())
                {
                    BindHotkey(item);
                }
            }
        }

        /// <summary>
        /// A TabItem is first swapped for its content, and a ContentControl whose DataContext is an
        /// IHotkeyWrap is swapped for its inner content. The search then walks up visual parents
        /// until a ContentControl whose DataContext is an IHotkeyRoot is found. It returns null
        /// when nothing up the tree matches.
        /// </summary>
        private IHotkeyRoot FindHotkeysRoot(Visual focused)
        {
            Visual e = focused;
            IHotkeyRoot controlViewModel = null;
            bool stop = false;
            if (e is TabItem)
            {
                e = (e as TabItem).Content as Visual;
            }
            if (e is ContentControl && (e as ContentControl).DataContext is IHotkeyWrap)
            {
                if (e is ContentControl wrap)
                {
                    e = wrap.Content as Visual;
                }
            }
            while (!stop && e is not null)
            {
                if (e is ContentControl contentControl)
                {
                    if (contentControl.DataContext is IHotkeyRoot hr)
                    {
                        controlViewModel = hr;
                        stop = true;
                        // With stop set, the loop ends with e still pointing at the matching
                        // control, which the ICustomFocus check below relies on.
                        continue;
                    }
                }

                e = e.GetVisualParent();
            }

            // If no match was found, e is null and this check is skipped. Because the walk may
            // have started from a tab's or wrapper's content, the found control may not contain
            // the focused visual; only then does it receive CustomFocus.
            if (e is ICustomFocus icf && !e.IsVisualAncestorOf(focused))
            {
                icf.CustomFocus();
            }
            return controlViewModel;
        }

        public void InvokeKeyChanged()
        {
            HotkeyChanged?.Invoke();
        }

        public HotkeyService()
        {

            // One unused slot is created for every FButton and FMod value, with an empty caption
            // and a no-op action. Enum.GetValues lists only named values, so a modifier
            // combination gets a slot only if FMod names it.
            HotkeyCollection = new ObservableCollection<HotkeyEntry>();
            foreach (FButton b in Enum.GetValues(typeof(FButton)))
            {
                foreach (FMod m in Enum.GetValues(typeof(FMod)))
                {
                    HotkeyEntry entry = new HotkeyEntry("", () => { }, b, m, () => true, false);
                    HotkeyCollection.Add(entry);
                }
            }

            BindPersistKeys();
        }

        /// <summary>
        /// Registers one view under two free slots: Ctrl selects the first matching tab, and
        /// Windows finds or opens its dock. MainWindowViewModel is fetched when the key fires, not
        /// now.
        /// </summary>
        private void BindFreeKeys<T1, T2>(string caption, TabLocation loc)
            where T1 : UserControl, new()
            where T2 : ViewModelBase, new()
        {
            //bind Ctrl
            BindFreeCtrlKey(caption, () => { (App.MainWindow.DataContext as MainWindowViewModel).FindAndSelectFirst<T1, T2>(true, caption); });
            //bind win and open
            BindFreeWinKey(caption, () => { (App.MainWindow.DataContext as MainWindowViewModel).FindDock<T1, T2>(true, caption); });
        }

        /// <summary>
        /// F1, F7, F8 and F10 are always rebound without a modifier. Role flags then decide which
        /// views get Ctrl and Windows slots. Each view takes the lowest free button, so the slots
        /// follow the call order. For example, a user with SuperAdmin and OrgAdmin gets
        /// organizations on the lowest free Ctrl button, then domains, then users.
        /// </summary>
        public void BindPersistKeys()
        {
            BindHotkey(new HotkeyEntry(App.StringResourcesService["main"], () => { (App.MainWindow.DataContext as MainWindowViewModel).ToMain(); }, FButton.F10, FMod.None, null, true));
            BindHotkey(new HotkeyEntry(App.StringResourcesService["help"], () => { (App.MainWindow.DataContext as MainWindowViewModel).OpenHelp(); }, FButton.F1, FMod.None, null, true));
            BindHotkey(new HotkeyEntry(App.StringResourcesService["mute"], () => { (App.MainWindow.DataContext as MainWindowViewModel).Mute(); }, FButton.F7, FMod.None, null, true));
            BindHotkey(new HotkeyEntry(App.StringResourcesService["openCardByCN"], () => { (App.MainWindow.DataContext as MainWindowViewModel).OpenSiteCardByIdOpener(); }, FButton.F8, FMod.None, null, true));

            // Without roles, only the four fixed keys are bound.
            if (App.DataService.Roles == null) return;

            if (App.DataService.Roles.Roles.HasFlag(RolesEnum.SuperAdmin))
            {
                BindFreeKeys<OrganizationsControl, OrganizationsControlViewModel>(App.StringResourcesService["organizations"], TabLocation.Left);
            }
            if (App.DataService.Roles.Roles.HasFlag(RolesEnum.OrgAdmin))
            {
                BindFreeKeys<DomainsControl, DomainsControlViewModel>(App.StringResourcesService["domains"], TabLocation.Left);
            }
            if (App.DataService.Roles.Roles.HasFlag(RolesEnum.DomainAdmin) ||
                    App.DataService.Roles.Roles.HasFlag(RolesEnum.CrmAdmin) ||
                  App.DataService.Roles.Roles.HasFlag(RolesEnum.OrgAdmin) ||
                        App.DataService.Roles.Roles.HasFlag(RolesEnum.SuperAdmin))
            {

                BindFreeKeys<UsersControl, UsersControlViewModel>(App.StringResourcesService["users"], TabLocation.Left);
            }
            if (App.DataService.Roles.Roles.HasFlag(RolesEnum.Lawyer))
            {
                BindFreeKeys<ContractsControl, ContractsControlViewModel>(App.StringResourcesService["contracts"], TabLocation.Left);
                BindFreeKeys<ContragentsCotrol, ContragentsControlViewModel>(App.StringResourcesService["contragents"], TabLocation.Left);
            }
            if (App.DataService.Roles.Roles.HasFlag(RolesEnum.Engineer) ||
                App.DataService.Roles.Roles.HasFlag(RolesEnum.Lawyer) ||
           App.DataService.Roles.Roles.HasFlag(RolesEnum.NotDomainEngineer) ||
           App.DataService.Roles.Roles.HasFlag(RolesEnum.LawyerDom) ||
              App.DataService.Roles.Roles.HasFlag(RolesEnum.Operator) ||
              App.DataService.Roles.Roles.HasFlag(RolesEnum.Officer) ||
              App.DataService.Roles.Roles.HasFlag(RolesEnum.PoliceSquad) ||
              App.DataService.Roles.Roles.HasFlag(RolesEnum.CrmAdmin))
            {
                BindFreeKeys<SiteTreeViewGrid, SiteTreeViewModel>(App.StringResourcesService["sites"], TabLocation.Left);
                BindFreeKeys<DevicesTreeViewGrid, DevicesTreeViewModel>(App.StringResourcesService["devices"], TabLocation.Left);
            }
            // Trinket removes events and monitor even when an operator-type role is present.
            if ((App.DataService.Roles.Roles.HasFlag(RolesEnum.Operator) ||
               App.DataService.Roles.Roles.HasFlag(RolesEnum.Officer) ||
               App.DataService.Roles.Roles.HasFlag(RolesEnum.PoliceSquad)) && !App.DataService.Roles.Roles.HasFlag(RolesEnum.Trinket))
            {
                BindFreeKeys<EventsControl, EventsControlViewModel>(App.StringResourcesService["events"], TabLocation.Bottom);
                BindFreeKeys<AlarmManagerControl, AlarmManagerControlViewModel>(App.StringResourcesService["monitor"], TabLocation.Right);
            }
        }

        private void BindFreeCtrlKey(string caption, Action action)
        {
            // Picks the free Ctrl slot with the lowest button. If every Ctrl slot is in use, the
            // view gets no key.
            HotkeyEntry h = this.HotkeyCollection.Where(t => t.Mod == FMod.Ctrl && !t.InUse).OrderBy(t => t.Button).FirstOrDefault();
            if (h != null)
            {
                HotkeyEntry h1 = new HotkeyEntry(caption, action, h.Button, FMod.Ctrl, null, true);
                BindHotkey(h1);
            }
        }
        private void BindFreeWinKey(string caption, Action action)
        {
            HotkeyEntry h = this.HotkeyCollection.Where(t => t.Mod == FMod.Windows && !t.InUse).OrderBy(t => t.Button).FirstOrDefault();
            if (h != null)
            {
                HotkeyEntry h1 = new HotkeyEntry(caption, action, h.Button, FMod.Windows, null, true);
                BindHotkey(h1);
            }
        }

        /// <summary>
        /// Implement routing of hotkey invoke
        /// </summary>
        public void InvokeHotkey(FMod mod, FButton button)
        {
            // The modifier must match exactly: Ctrl+Shift+F2 looks up the Ctrl|Shift slot, never
            // the Ctrl one.
            HotkeyEntry e = HotkeyCollection.FirstOrDefault(t => t.Mod == mod && t.Button == button);
            if (e == null) return;
            // A slot that is not in use does nothing, so cleared slots keep their action but never
            // run it. CanExecute is not checked here.
            if (e.InUse) e.Action.Invoke();
        }

        /// <summary>
        /// With no argument every slot is cleared; with a modifier, only that modifier's slots are
        /// cleared. Slots are marked unused and given empty captions but stay in the table. The
        /// fixed and role keys are rebound afterwards, so they survive any clear.
        /// </summary>
        public void ClearHotkeys(FMod? mod = null)
        {
            if (mod is not null)
            {
                foreach (HotkeyEntry hk in HotkeyCollection.Where(t => t.Mod == mod).ToList())
                {
                    hk.InUse = false;
                    hk.Caption = "";
                }
            }
            else
            {
                foreach (HotkeyEntry hk in HotkeyCollection)
                {
                    hk.InUse = false;
                    hk.Caption = "";
                }
            }
            BindPersistKeys();
        }

        /// <summary>
        /// Swaps out the slot with the same modifier and button, or just adds the entry if there is
        /// none, since removing null changes nothing. The table is then re-sorted by button; the
        /// stable sort keeps the order among slots that share a button. CurrentHotkeys is
        /// recomputed and listeners are notified.
        /// </summary>
        public void BindHotkey(HotkeyEntry hk)
        {
            HotkeyEntry hkOld = HotkeyCollection.FirstOrDefault(t => t.Mod == hk.Mod && t.Button == hk.Button);
            HotkeyCollection.Remove(hkOld);
            HotkeyCollection.Add(hk);

            HotkeyCollection = new ObservableCollection<HotkeyEntry>(HotkeyCollection.OrderBy(t => t.Button));
            CurrentHotkeys = new ObservableCollection<HotkeyEntry>(HotkeyCollection.Where(t => t.Mod == currentMod).ToList());
            CurrentHotkeys.OrderBy(t => t.Button);
            HotkeyChanged?.Invoke();
        }

        public void RegisterHotkeyBar(HotkeyBarViewModel hotkeyBarViewModel)
        {
            this.vm = hotkeyBarViewModel;
        }

        /// <summary>
        /// Ignores events whose source is not under MainWindow. Left Alt, left Ctrl, left Shift and
        /// either Windows key update currentMod on press and release. Other keys act only on
        /// release.
        /// </summary>
        private void OnRawInput(KeyEventArgs rke, bool down)
        {
            if (rke != null)
            {
                var focused = (rke.Source as Visual)?.GetVisualRoot();
                if (focused is not MainWindow) return;
                bool change = false;
                if (rke.Key == Key.LeftAlt) //alt
                {
                    if (down) currentMod |= FMod.Alt;
                    else currentMod &= ~FMod.Alt;
                    change = true;
                    // Only left Alt is marked handled, which keeps it from going on to the focused
                    // control.
                    rke.Handled = true;
                }
                else if (rke.Key == Key.LeftCtrl)
                {
                    if (down)
                    {
                        currentMod |= FMod.Ctrl;

                        FButton? fb = rke.Key switch
                        {
                            Key.F1 => FButton.F1,
                            Key.F2 => FButton.F2,
                            Key.F3 => FButton.F3,
                            Key.F4 => FButton.F4,
                            Key.F5 => FButton.F5,
                            Key.F6 => FButton.F6,
                            Key.F7 => FButton.F7,
                            Key.F8 => FButton.F8,
                            Key.F9 => FButton.F9,
                            Key.F10 => FButton.F10,
                            Key.F11 => FButton.F11,
                            Key.F12 => FButton.F12,
                            _ => null,
                        };
                        if (fb != null)
                        {
                            InvokeHotkey(currentMod, fb.Value);
                        }
                    }
                    else
                    {
                        currentMod &= ~FMod.Ctrl;
                    }
                    change = true;
                }
                else if (rke.Key == Key.LeftShift)
                {
                    if (down) currentMod |= FMod.Shift;
                    else currentMod &= ~FMod.Shift;
                    change = true;
                }
                else if (rke.Key == Key.LWin || rke.Key == Key.RWin)
                {
                    if (down) currentMod |= FMod.Windows;
                    else currentMod &= ~FMod.Windows;
                    change = true;
                }
                else if (!down)
                {
                    // On the release of a function key, the modifiers come from the event's own
                    // flags rather than currentMod. For example, releasing F3 while Ctrl is held
                    // runs the Ctrl+F3 slot.
                    FButton? fb = rke.Key switch
                    {
                        Key.F1 => FButton.F1,
                        Key.F2 => FButton.F2,
                        Key.F3 => FButton.F3,
                        Key.F4 => FButton.F4,
                        Key.F5 => FButton.F5,
                        Key.F6 => FButton.F6,
                        Key.F7 => FButton.F7,
                        Key.F8 => FButton.F8,
                        Key.F9 => FButton.F9,
                        Key.F10 => FButton.F10,
                        Key.F11 => FButton.F11,
                        Key.F12 => FButton.F12,
                        _ => null,
                    };
                    FMod m = FMod.None;
                    if (fb != null)
                    {
                        m = FMod.None;
                        if (rke.KeyModifiers.HasFlag(KeyModifiers.Shift)) m |= FMod.Shift;
                        if (rke.KeyModifiers.HasFlag(KeyModifiers.Control)) m |= FMod.Ctrl;
                        if (rke.KeyModifiers.HasFlag(KeyModifiers.Alt)) m |= FMod.Alt;
                        if (rke.KeyModifiers.HasFlag(KeyModifiers.Meta)) m |= FMod.Windows;
                        InvokeHotkey(m, fb.Value);
                    }
                }
                // Only modifier keys set change. Holding a modifier therefore switches
                // CurrentHotkeys to that modifier's slots, and releasing it switches back.
                if (change)
                {
                    CurrentHotkeys = new ObservableCollection<HotkeyEntry>(HotkeyCollection.Where(t => t.Mod == currentMod).ToList());
                    CurrentHotkeys.OrderBy(t => t.Button);
                    HotkeyChanged?.Invoke();
                }
            }
        }
    }
}
