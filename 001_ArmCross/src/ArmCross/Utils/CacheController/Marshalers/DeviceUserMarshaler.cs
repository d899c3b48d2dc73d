/*
 * Marshals Structures.DeviceUser records through a fixed DataLayout with three UTF-16 string
 * fields and a pointer-plus-count pair for section ids. DeviceMarshaler uses one shared instance
 * of it to move device user arrays.
 */
using System;
using System.Runtime.InteropServices;

using ArmCross.Utils.CacheController.Structures;

namespace ArmCross.Utils.CacheController.Marshalers
{
    internal partial class DeviceUserMarshaler : Marshaler
    {
        private static DeviceUserMarshaler staticInstance = null;

        protected DeviceUserMarshaler() { }

        /// <summary>
        /// Accepts the same arguments as the other marshalers' Init but stores nothing, because
        /// this marshaler never calls a release routine.
        /// </summary>
        public static void Init(IMarshaler.FreePtrFunction dummy0, IMarshaler.FreeArrayFunction dummy1) { }

        /// <summary>
        /// Структура для перехода из управляемого состояния в неуправляемое
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DataLayout
        {
            [MarshalAs(UnmanagedType.U4)]
            public uint id;
            /// <summary>
            /// For LPWStr fields, StructureToPtr allocates a separate native UTF-16 string for each
            /// one and stores its pointer in the block.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string name;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string comment;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string phone;
            /// <summary>
            /// The section id list is carried as a pointer and an element count that are read as a
            /// pair.
            /// </summary>
            public IntPtr sectionIdsPtr;
            [MarshalAs(UnmanagedType.U4)]
            public uint sectionIdsSize;
        }

        private static IntPtr StructToPtr(object ManagedObj)
        {
            if (ManagedObj == null) { return IntPtr.Zero; }

            IntPtr buffer = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(DataLayout)));

            var data = ToData(ManagedObj);

            Marshal.StructureToPtr(data, buffer, false);

            return buffer;
        }

        public override int GetNativeDataSize()
        {
            return dataSize;
        }

        /// <summary>
        /// Does nothing, so native memory handed to this marshaler is not released through it.
        /// </summary>
        public override void CleanUpNativeData(IntPtr pNativeData) { }

        public override object MarshalNativeToManaged(IntPtr pNativeData)
        {
            if (pNativeData == IntPtr.Zero) { return null; }

            return PtrToStruct(pNativeData);
        }

        public override object PtrToObject(IntPtr pNativeData)
        {
            return PtrToStruct(pNativeData);
        }

        public override IntPtr ObjectToPtr(object ManagedObj)
        {
            return StructToPtr(ManagedObj);
        }

        protected override IntPtr ToNextElement(IntPtr current)
        {
            return current + dataSize;
        }

        static readonly int dataSize = Marshal.SizeOf(typeof(DataLayout));

        public DeviceUser[] GetArray(IntPtr pNativeData, uint arraySize)
        {
            var result = PtrToArray(pNativeData, arraySize);
            return Array.ConvertAll(result, dUser => (DeviceUser)dUser);
        }

        /// <summary>
        /// Reports success without freeing anything.
        /// </summary>
        public override Result FreeArray(IntPtr arrayPtr, uint arraySize)
        {
            return Result.Success;
        }

        /// <summary>
        /// The cookie is ignored. There is no default value, so callers must pass an argument;
        /// DeviceMarshaler passes "".
        /// </summary>
        public static System.Runtime.InteropServices.ICustomMarshaler GetInstance(string cookie)
        {
            if (staticInstance == null)
                return staticInstance = new DeviceUserMarshaler();
            else
                return staticInstance;
        }
    }
}
