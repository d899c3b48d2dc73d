/*
 * Status kinds numbered 0 to 7 in order, with None set apart at 100.
 */
namespace SchemeManager.Enums
{
    public enum States
    {
        Alarm,
        Sabotage,
        Fault,
        Attention,
        Arming,
        Control,
        Power,
        Communication,
        None = 100
    }
}
