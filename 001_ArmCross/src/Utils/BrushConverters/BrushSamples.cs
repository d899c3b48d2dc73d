/*
 * Immutable background brushes created once, on first use of the class, so converters can share
 * the same instances.
 */
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace ArmCross.Utils.BrushConverters;

/// <summary>
/// Кисти фона ячеек по отметкам строк
/// </summary>
public static class BrushSamples
{
    public static readonly IBrush Bg_White = new ImmutableSolidColorBrush(Colors.White);
    /// <summary>
    /// The three SysSoft colours after white repeat the strings of the first three Src card
    /// colours.
    /// </summary>
    public static readonly IBrush Bg_GreenSysSoft = new ImmutableSolidColorBrush(Color.Parse("#C8E6C9"));
    public static readonly IBrush Bg_OrangeSysSoft = new ImmutableSolidColorBrush(Color.Parse("#FFE0B2"));
    public static readonly IBrush Bg_YellowSysSoft = new ImmutableSolidColorBrush(Color.Parse("#FFF9C4"));
    public static readonly IBrush Bg_GraySysSoft = new ImmutableSolidColorBrush(Color.Parse("#E0E0E0"));
}
