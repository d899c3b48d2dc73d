/*
 * Backs a bit-mask picker dialog: Mask holds options with numeric values and checked flags, and
 * Value holds the resulting number as text. In Multiple mode checked items are summed into Value,
 * and SetMask turns a number back into checks by bit position. In the other mode a single item is
 * matched by Id. Save needs a nonzero Value and closes the window with Result true; Cancel closes
 * it with false. Type and Mask must be filled before SetMask is called.
 */
using ArmCross.Models;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using Avalonia.Media;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace ArmCross.ViewModels
{
    public class BitSelectorViewModel : ViewModelBase
    {
        private string _value;
        private ObservableCollection<BitModel> mask;

        public string Value
        {
            get => _value;
            set => this.RaiseAndSetIfChanged(ref _value, value);
        }
        public ObservableCollection<BitModel> Mask
        {
            get => mask;
            set => this.RaiseAndSetIfChanged(ref mask, value);
        }

        /// <summary>
        /// Decides whether SelectAll, RejectAll and SetMask treat Mask as independent flags.
        /// </summary>
        public SelectorTypeEnum Type { get; set; }

        public string Title { get; set; }
        public bool IsToolbarVisible { get; set; }

        public BitSelectorViewModel(string header)
        {
            Title = header;

            Mask = new ObservableCollection<BitModel>();
        }
        #region Methods
        /// <summary>
        /// Adds the Value of each checked item; checked values 1 and 4 give "5".
        /// </summary>
        public void MakeChange()
        {
            int val = 0;
            foreach (var item in Mask)
            {
                if (item.IsChecked)
                    val += item.Value;
            }
            Value = val.ToString();
        }
        /// <summary>
        /// Overwrites Value with the given number without touching any check marks.
        /// </summary>
        public void BitSelected(int val)
        {
                Value = val.ToString();
        }
        /// <summary>
        /// Outside Multiple mode nothing is checked, and Value is only recomputed from the current
        /// checks.
        /// </summary>
        public void SelectAll()
        {
            if (Type == SelectorTypeEnum.Multiple)
            {
                foreach (var item in Mask)
                {
                    item.IsChecked = true;
                }
            }

            MakeChange();
        }
        /// <summary>
        /// Bit n of val maps to the Mask item at position n; val 5 (binary 101) checks the items at
        /// positions 0 and 2. Items are only checked, never cleared. Mask needs at least as many
        /// items as val has bit positions, or Mask[n] is out of range; zero or negative val checks
        /// nothing.
        /// </summary>
        public void SetMask(int val)
        {
            Value = val.ToString();
            if (Type == SelectorTypeEnum.Multiple)
            {
                int n = 0;
                var vl = val;
                while (vl > 0)
                {
                    var actualId = Mask[n].Id;
                    int q = vl % 2;
                    vl /= 2;
                    if (q == 1)
                    {
                        // Looks the item up again by Id, which yields the first item carrying that
                        // Id.
                        var item = Mask.FirstOrDefault(b => b.Id == actualId);
                        if (item != null)
                            item.IsChecked = true;
                    }
                    n++;
                }
            }
            else
            {
                // In single mode val is treated as an item Id, and an unknown Id checks nothing.
                var fItem = Mask.FirstOrDefault(b => b.Id == val);
                if (fItem != null)
                    fItem.IsChecked = true;
            }
        }
        /// <summary>
        /// Clears the checks in Multiple mode, so MakeChange then yields "0".
        /// </summary>
        public void RejectAll()
        {
            if (Type == SelectorTypeEnum.Multiple)
            {
                foreach (var item in Mask)
                {
                    item.IsChecked = false;
                }
            }

            MakeChange();
        }
        public void Save()
        {
            // "0" or null means nothing was chosen; the error box is shown and the dialog stays
            // open.
            if (Value == "0" || Value == null)
            {
                MessageBoxControl.MB.Show(App.StringResourcesService["chooseSection"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);                
                return;
            }
            (UserControl as Views.BitSelectorWindow).Result = true;
            (UserControl as Views.BitSelectorWindow).Close();
        }
        /// <summary>
        /// Closes the window with Result false, leaving Value as it is.
        /// </summary>
        public void Cancel()
        {
            (UserControl as Views.BitSelectorWindow).Result = false;
            (UserControl as Views.BitSelectorWindow).Close();
        }

        #endregion
    }
}
