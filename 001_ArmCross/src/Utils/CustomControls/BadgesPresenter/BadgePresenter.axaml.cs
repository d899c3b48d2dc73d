using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace ArmCross.Utils.CustomControls.BadgesPresenter;

/// <summary>
/// Templated badge whose look comes from its control template. The properties below are styled, so
/// styles and template bindings can set them.
/// </summary>
public class BadgePresenter : TemplatedControl
{
    /// <summary>
    /// Registered with no default, so Background and BorderBrush start as null and BorderThickness
    /// as zero until a style or the user sets them.
    /// </summary>
    public static readonly StyledProperty<Brush> BackgroundProperty =
        AvaloniaProperty.Register<BadgePresenter, Brush>(nameof(Background));

    public static readonly StyledProperty<Brush> BorderBrushProperty =
        AvaloniaProperty.Register<BadgePresenter, Brush>(nameof(BorderBrush));

    public static readonly StyledProperty<Thickness> BorderThicknessProperty =
        AvaloniaProperty.Register<BadgePresenter, Thickness>(nameof(BorderThickness));

    /// <summary>
    /// String holds the badge text. Header is a separate object for the header area, and setting
    /// one does not change the other.
    /// </summary>
    public static readonly StyledProperty<string?> StringProperty =
        AvaloniaProperty.Register<BadgePresenter, string?>(nameof(String));

    /// <summary>
    /// Defines the <see cref="Header"/> property.
    /// </summary>
    public static readonly StyledProperty<object?> HeaderProperty =
        AvaloniaProperty.Register<BadgePresenter, object?>(nameof(Header));

    /// <summary>
    /// Gets or sets the content to display in the badge.
    /// </summary>
    public string? String
    {
        get => GetValue(StringProperty);
        set => SetValue(StringProperty, value);
    }

    /// <summary>
    /// Gets or sets the brush used to paint the dbadge background.
    /// </summary>
    public Brush Background
    {
        get => GetValue(BackgroundProperty);
        set => SetValue(BackgroundProperty, value);
    }

    /// <summary>
    /// Gets or sets the brush used to paint the dbadge border.
    /// </summary>
    public Brush BorderBrush
    {
        get => GetValue(BorderBrushProperty);
        set => SetValue(BorderBrushProperty, value);
    }

    /// <summary>
    /// Gets or sets the thickness of the dbadge border.
    /// </summary>
    public Thickness BorderThickness
    {
        get => GetValue(BorderThicknessProperty);
        set => SetValue(BorderThicknessProperty, value);
    }

    /// <summary>
    /// Gets or sets the content to display in the header area of the badge.
    /// </summary>
    public object? Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }
}
