/*
 * Ten immutable card background brushes, one for each of five arrival outcomes on the source side
 * and the same five on the destination side.
 */
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace ArmCross.Utils.BrushConverters;

/// <summary>
/// Цвета отметок карточек прихода: Src - источник, Dst - приёмник
/// </summary>
public static class ColorsForCards
{
    public class CardColor
    {
        public IBrush Bg { get; }

        /// <summary>
        /// Color.Parse fails on a malformed string, which surfaces as a type initialization error
        /// the first time ColorsForCards is used.
        /// </summary>
        public CardColor(string color)
        {
            Bg = new ImmutableSolidColorBrush(Color.Parse(color));
        }
    }

    public static readonly CardColor CardArrivedWithinPeriodSrc = new("#C8E6C9");
    public static readonly CardColor CardArrivedLateSrc = new("#FFE0B2");
    public static readonly CardColor CardArrivedNotInPeriodSrc = new("#FFF9C4");
    public static readonly CardColor CardArrivedNeverInSamePeriodSrc = new("#E1BEE7");
    public static readonly CardColor CardNotArrivedWithinPeriodSrc = new("#FFCDD2");
    /// <summary>
    /// The Dst entries list the same outcomes in the same order as the Src ones, matching codes 6
    /// to 10 in SomeSql3.StSyncBookForm.
    /// </summary>
    public static readonly CardColor CardArrivedWithinPeriodDst = new("#A5D6A7");
    public static readonly CardColor CardArrivedLateDst = new("#FFCC80");
    public static readonly CardColor CardArrivedNotInPeriodDst = new("#FFF59D");
    public static readonly CardColor CardArrivedNeverInSamePeriodDst = new("#CE93D8");
    public static readonly CardColor CardNotArrivedWithinPeriodDst = new("#EF9A9A");
}
