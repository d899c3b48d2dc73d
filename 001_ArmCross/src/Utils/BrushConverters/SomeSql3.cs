/*
 * Fixed integer codes for the row colour marks of the sync book form: 1 to 5 for source arrival
 * outcomes, 6 to 10 for the same outcomes on the destination side, and 11 to 15 for marks without
 * a side.
 */
namespace ArmCross.Utils.BrushConverters;

/// <summary>
/// Значения отметок строк формы синхронизации (их цвет даёт BgCellBrushColorConverter)
/// </summary>
public static class SomeSql3
{
    public static class StSyncBookForm
    {
        public const int StColorMarksSrcArrivedWithinPeriod = 1;
        public const int StColorMarksSrcArrivedLate = 2;
        public const int StColorMarksSrcArrivedNotInPeriod = 3;
        public const int StColorMarksSrcArrivedNeverInSamePeriod = 4;
        public const int StColorMarksSrcNotArrivedWithinPeriod = 5;
        /// <summary>
        /// Each Dst code is its Src code plus 5, for example ArrivedLate 2 becomes 7.
        /// </summary>
        public const int StColorMarksDstArrivedWithinPeriod = 6;
        public const int StColorMarksDstArrivedLate = 7;
        public const int StColorMarksDstArrivedNotInPeriod = 8;
        public const int StColorMarksDstArrivedNeverInSamePeriod = 9;
        public const int StColorMarksDstNotArrivedWithinPeriod = 10;
        public const int StColorMarkAdded = 11;
        public const int StColorMarkDeleted = 12;
        public const int StColorMarkCorrected = 13;
        public const int StColorMarkNotSent = 14;
        public const int StColorMarkValueUnified = 15;
    }
}
