using ReactiveUI;

namespace ArmCross.Models.SiteFilterModels
{
    /// <summary>
    /// Фильтр площадок в отчётах (тип, категория, район, дата развёртывания...)
    /// </summary>
    public class SiteFilterModel : ModelBase
    {
        public SiteFilterTypes SiteFilterType { get; set; }

        public int Value { get; set; }

        private string name;
        public string Name { get => name; set => this.RaiseAndSetIfChanged(ref name, value); }

        private bool isSelected;
        public bool IsSelected { get => isSelected; set => this.RaiseAndSetIfChanged(ref isSelected, value); }
    }
}
