using System;

namespace ArmCross.Utils.CacheController.Marshalers
{
    public interface IMarshaler
    {
        /// <summary>
        /// Native function freeing one object (freeX)
        /// </summary>
        delegate Result FreePtrFunction(IntPtr ptr);

        /// <summary>
        /// Native function freeing an array of objects (freeXsArray)
        /// </summary>
        delegate Result FreeArrayFunction(IntPtr arrayPtr, uint arraySize);
    }
}
