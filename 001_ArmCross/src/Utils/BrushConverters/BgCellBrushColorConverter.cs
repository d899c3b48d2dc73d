/*
 * Turns a cell's color-mark value into a background brush for data binding. Convert compares the
 * value against each known mark in turn with object.Equals and returns the result for the first
 * match. Source and destination arrival states take the Bg brush of their card color set, and the
 * added, corrected, not-sent and unified marks take soft system brushes. Anything unmatched gets
 * white, and converting back is not supported.
 */
using System;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace ArmCross.Utils.BrushConverters;

public class BgCellBrushColorConverter : IValueConverter
{
    /// <summary>
    /// A shared instance lets bindings reference the converter statically. The class has no other
    /// fields, so every binding that uses it behaves the same.
    /// </summary>
    public static readonly BgCellBrushColorConverter Instance = new();

    /// <summary>
    /// targetType, parameter and culture are ignored, so the result depends only on value. The
    /// static Equals call means a null value does not throw; it simply goes on through the checks.
    /// </summary>
    public object Convert(object? value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (Equals(value, SomeSql3.StSyncBookForm.StColorMarksSrcArrivedWithinPeriod))
            return ColorsForCards.CardArrivedWithinPeriodSrc.Bg;
        
        if (Equals(value, SomeSql3.StSyncBookForm.StColorMarksSrcArrivedLate))
            return ColorsForCards.CardArrivedLateSrc.Bg;
        
        if (Equals(value, SomeSql3.StSyncBookForm.StColorMarksSrcArrivedNotInPeriod))
            return ColorsForCards.CardArrivedNotInPeriodSrc.Bg;
        
        if (Equals(value, SomeSql3.StSyncBookForm.StColorMarksSrcArrivedNeverInSamePeriod))
            return ColorsForCards.CardArrivedNeverInSamePeriodSrc.Bg;
        
        if (Equals(value, SomeSql3.StSyncBookForm.StColorMarksSrcNotArrivedWithinPeriod))
            return ColorsForCards.CardNotArrivedWithinPeriodSrc.Bg;
        
        // The destination marks mirror the five source marks above and use the Dst color sets in
        // the same order.
        if (Equals(value, SomeSql3.StSyncBookForm.StColorMarksDstArrivedWithinPeriod))
            return ColorsForCards.CardArrivedWithinPeriodDst.Bg;
        
        if (Equals(value, SomeSql3.StSyncBookForm.StColorMarksDstArrivedLate))
            return ColorsForCards.CardArrivedLateDst.Bg;
        
        if (Equals(value, SomeSql3.StSyncBookForm.StColorMarksDstArrivedNotInPeriod))
            return ColorsForCards.CardArrivedNotInPeriodDst.Bg;
        
        if (Equals(value, SomeSql3.StSyncBookForm.StColorMarksDstArrivedNeverInSamePeriod))
            return ColorsForCards.CardArrivedNeverInSamePeriodDst.Bg;
        
        if (Equals(value, SomeSql3.StSyncBookForm.StColorMarksDstNotArrivedWithinPeriod))
            return ColorsForCards.CardNotArrivedWithinPeriodDst.Bg;
        
        if (Equals(value, SomeSql3.StSyncBookForm.StColorMarkAdded))
            return BrushSamples.Bg_GreenSysSoft;
        
        if (Equals(value, SomeSql3.StSyncBookForm.StColorMarkDeleted))
            return value;
        
        if (Equals(value, SomeSql3.StSyncBookForm.StColorMarkCorrected))
            return BrushSamples.Bg_OrangeSysSoft;
        
        if (Equals(value, SomeSql3.StSyncBookForm.StColorMarkNotSent))
            return BrushSamples.Bg_YellowSysSoft;
        
        if (Equals(value, SomeSql3.StSyncBookForm.StColorMarkValueUnified))
            return BrushSamples.Bg_GraySysSoft;
            

        // This is the default for any value not listed above, such as an unknown mark.
        return BrushSamples.Bg_White;
    }

    public object ConvertBack(object? value, Type targetType, object parameter,
        System.Globalization.CultureInfo culture)
    {
        // Always throws, so any binding that uses this converter must be one-way; a two-way
        // binding would fail when writing back.
        throw new NotSupportedException();
    }
}
