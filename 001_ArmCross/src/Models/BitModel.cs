/*
 * One selectable bit of a mask picker. Only IsChecked raises change notifications, so Id, Index,
 * Value, Type and MaskTemplate must be set before the item is bound.
 */
using Avalonia.Markup.Xaml.Templates;
using ReactiveUI;

namespace ArmCross.Models
{
    /// <summary>
    /// Бит маски в окне выбора (раздел, зона, бит)
    /// </summary>
    public class BitModel : ModelBase
    {
        public int Id { get; set; }
        public string Index { get; set; }
        public int Value { get; set; }
        public SelectorTypeEnum Type { get; set; }
        public DataTemplate MaskTemplate { get; set; }

        private bool isChecked;
        public bool IsChecked { get => isChecked; set => this.RaiseAndSetIfChanged(ref isChecked, value); }
    }
}
