/*
 * Shared base for the custom marshalers. It turns a null managed object into a zero pointer, and
 * it reads native arrays by calling each subclass's PtrToObject at addresses stepped by
 * ToNextElement. Allocation, layout and freeing are left to the subclasses.
 */
using System;
using System.Runtime.InteropServices;

namespace ArmCross.Utils.CacheController.Marshalers
{
    public abstract class Marshaler : IMarshaler, ICustomMarshaler
    {
        public virtual void CleanUpManagedData(object ManagedObj) { }
        public abstract void CleanUpNativeData(IntPtr pNativeData);
        public abstract int GetNativeDataSize();
        public abstract object MarshalNativeToManaged(IntPtr pNativeData);
        /// <summary>
        /// A null object never reaches ObjectToPtr; the caller gets IntPtr.Zero directly.
        /// </summary>
        public virtual IntPtr MarshalManagedToNative(object ManagedObj)
        {
            if (ManagedObj == null) return IntPtr.Zero;
            return ObjectToPtr(ManagedObj);
        }
        public abstract IntPtr ArrayToPtr(object[] array);
        /// <summary>
        /// For example, arraySize 3 reads elements at pNativeData and then at one and two strides
        /// later. An arraySize of 0 returns an empty array without touching the pointer.
        /// </summary>
        public object[] PtrToArray(IntPtr pNativeData, uint arraySize)
        {
            object[] objects = new object[arraySize];
            IntPtr currentElementPtr = pNativeData;
            for (uint i = 0; i < arraySize; i++)
            {
                objects[i] = PtrToObject(currentElementPtr);
                currentElementPtr = ToNextElement(currentElementPtr);
            }
            return objects;
        }
        public abstract Result FreeArray(IntPtr arrayPtr, uint arraySize);
        public abstract IntPtr ObjectToPtr(object ManagedObj);
        public abstract object PtrToObject(IntPtr pNativeData);
        protected abstract IntPtr ToNextElement(IntPtr currentElementPtr);
    }
}
