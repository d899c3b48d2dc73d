using ReactiveUI;

namespace ArmCross.Models.SelectableItemModel
{
    /// <summary>
    /// Элемент списка с отметкой выбора (площадки, пользователи, классы событий в отчётах)
    /// </summary>
    public class SelectableItemModel<T> : ModelBase
    {
        public T Item { get; set; }

        public string Label { get; set; }

        private bool isSelected;
        public bool IsSelected { get => isSelected; set => this.RaiseAndSetIfChanged(ref isSelected, value); }

        public bool IsVisible { get; set; }
    }
}
