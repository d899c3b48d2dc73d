/*
 * Three preloader item stages, NonSending, Sending and Finish, with implicit values 0–2.
 */
namespace ArmCross.Services.PreloaderService
{
    public enum LoaderItemState
    {
        NonSending,

        Sending,

        Finish
    }
}
