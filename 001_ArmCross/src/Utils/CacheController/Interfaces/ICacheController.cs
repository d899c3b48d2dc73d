namespace ArmCross.Utils.CacheController.Interfaces
{
    public interface ICacheController
    {
        /// <summary>
        /// State of the native cache (values of libCacheLib's getState)
        /// </summary>
        enum State
        {
            NotStarted = 0,
            Starting = 1,
            Started = 2
        }

        State GetState();
    }
}
