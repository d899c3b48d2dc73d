/*
 * Enumerates section detector kinds with codes 1 through 7 and Russian description text. No member
 * has value 0, so default(SectionDetector) matches no name.
 */
using System.ComponentModel;

namespace ArmCross.Models
{
    public enum SectionDetector
    {
        [Description("охранный")]
        Guard = 1,

        [Description("тревожный")]
        Alarming = 2,

        [Description("пожарный")]
        Fire = 3,

        [Description("пожарный с двойной сработкой")]
        FireDoubleRun = 4,

        [Description("технологический")]
        Technologic = 5,

        [Description("технологический отключаемый")]
        TechnologicDeactivate = 6,

        [Description("пожарная автоматика")]
        FireFighter = 7,
    }
}
