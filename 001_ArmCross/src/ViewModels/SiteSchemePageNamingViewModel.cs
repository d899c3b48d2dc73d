using Avalonia.Controls;
using ReactiveUI;

namespace ArmCross.ViewModels;

/// <summary>
/// Окно ввода названия страницы схемы: возвращает введённое название (проверяет его SiteSchemeViewModel.RenamePage)
/// </summary>
public class SiteSchemePageNamingViewModel : ViewModelBase
{
    string name;
    public string Name
    {
        get => name;
        set => this.RaiseAndSetIfChanged(ref name, value);
    }

    public SiteSchemePageNamingViewModel(string name)
    {
        Name = name;
    }

    /// <summary>
    /// Name is never passed on as null, so the caller reports an empty name instead of a cancel.
    /// Only Cancel returns null.
    /// </summary>
    public void Save()
    {
        (UserControl as Window)?.Close(Name ?? "");
    }

    public void Cancel()
    {
        (UserControl as Window)?.Close(null);
    }
}
