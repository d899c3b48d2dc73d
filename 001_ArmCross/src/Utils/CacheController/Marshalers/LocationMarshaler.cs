/*
 * Converts Structures.Location objects to and from a native record of a 32-bit id plus two
 * pointers. Each pointer leads to a separate 8-byte double cell that exists only when that
 * coordinate is set. It stores no free delegates: Init ignores its arguments, CleanUpNativeData
 * does nothing, and FreeArray reports Result.Success without touching memory. ArrayToPtr writes
 * arrays back to back, and the base class's PtrToArray reads them with the same stride.
 */
using System;
using System.Runtime.InteropServices;

namespace ArmCross.Utils.CacheController.Marshalers
{
    internal partial class LocationMarshaler : Marshaler
    {
        //static members
        private readonly static int dataSize = Marshal.SizeOf<DataLayout>();

        private static LocationMarshaler staticInstance = null;

        //constructors
        protected LocationMarshaler() { }

        /// <summary>
        /// Has the same signature as the other marshalers' Init, but both delegates are discarded.
        /// </summary>
        public static void Init(IMarshaler.FreePtrFunction dummy0, IMarshaler.FreeArrayFunction dummy1) { }

        //marshaling functions
        static DataLayout ToData(object ManagedObj)
        {
            // Null input gives id 0 with both coordinate pointers zero; a non-Location object
            // makes obj null, and the id read then throws.
            if (ManagedObj == null) return default;
            Structures.Location obj = ManagedObj as Structures.Location;
            DataLayout data = new()
            {
                id = obj!.id,
                latitudePtr = IntPtr.Zero,
                longitudePtr = IntPtr.Zero
            };
            // A set coordinate gets its own 8-byte CoTaskMem cell, and an unset one stays
            // IntPtr.Zero. PtrToStruct turns each pointer back into a value through
            // StructHelper.PtrToNullable.
            if (obj.latitude != null)
            {
                data.latitudePtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<double>());
                Marshal.StructureToPtr(obj.latitude, data.latitudePtr, false);
            }
            if (obj.longitude != null)
            {
                data.longitudePtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<double>());
                Marshal.StructureToPtr(obj.longitude, data.longitudePtr, false);
            }
            return data;
        }
        static IntPtr StructToPtr(object ManagedObj)
        {
            if (ManagedObj == null) return IntPtr.Zero;
            // The record block is a separate allocation from the coordinate cells that ToData may
            // have created.
            IntPtr nativeData = Marshal.AllocCoTaskMem(Marshal.SizeOf<DataLayout>());
            DataLayout data = ToData(ManagedObj);
            Marshal.StructureToPtr(data, nativeData, false);
            return nativeData;
        }
        static Structures.Location PtrToStruct(IntPtr pNativeData)
        {
            // The pointer must address a full record; only MarshalNativeToManaged checks it for
            // zero before calling this.
            DataLayout data = Marshal.PtrToStructure<DataLayout>(pNativeData);
            Structures.Location obj = new()
            {
                id = data.id,
                latitude = null,
                longitude = null
            };
            obj.latitude = StructHelper.PtrToNullable<double>(data.latitudePtr);
            obj.longitude = StructHelper.PtrToNullable<double>(data.longitudePtr);
            return obj;
        }

        //overriden functions
        public override int GetNativeDataSize()
        {
            return dataSize;
        }

        /// <summary>
        /// The body is empty, so neither the record block nor any coordinate cell is released here.
        /// </summary>
        public override void CleanUpNativeData(IntPtr pNativeData)
        {
           
        }

        public override object MarshalNativeToManaged(IntPtr pNativeData)
        {
            if (pNativeData == IntPtr.Zero) return null;
            return PtrToStruct(pNativeData);
        }
        public override IntPtr ObjectToPtr(object ManagedObj)
        {
            return StructToPtr(ManagedObj);
        }

        public override object PtrToObject(IntPtr pNativeData)
        {
            return PtrToStruct(pNativeData);
        }
        /// <summary>
        /// Unlike the other GetInstance methods, the cookie has no default value, so callers must
        /// pass a string, which is then ignored.
        /// </summary>
        public static ICustomMarshaler GetInstance(string cookie)
        {
            if (staticInstance == null)
            {
                return staticInstance = new LocationMarshaler();
            }
            return staticInstance;
        }

        /// <summary>
        /// With dataSize 24 on a 64-bit process (a 4-byte id padded to 8, plus two 8-byte
        /// pointers), three locations take 72 bytes, and element 2 starts at arrayPtr + 48.
        /// </summary>
        public override IntPtr ArrayToPtr(object[] array)
        {
            IntPtr arrayPtr = Marshal.AllocCoTaskMem(dataSize * array.Length);
            for (int i = 0; i < array.Length; i++)
                Marshal.StructureToPtr(ToData(array[i]), arrayPtr + i * dataSize, false);
            return arrayPtr;
        }

        /// <summary>
        /// Same stride as ArrayToPtr, so PtrToArray visits exactly the slots written there.
        /// </summary>
        protected override IntPtr ToNextElement(IntPtr current) =>
            current + dataSize;

        public Structures.Location[] GetArray(IntPtr pNativeData, uint arraySize)
        {
            object[] objects = PtrToArray(pNativeData, arraySize);
            return Array.ConvertAll(objects, loc => (Structures.Location)loc);
        }

        /// <summary>
        /// Returns success without freeing anything or calling any delegate.
        /// </summary>
        public override Result FreeArray(IntPtr arrayPtr, uint arraySize)
        {
            return Result.Success;
        }

        /// <summary>
        /// Field order sets the native offsets: on a 64-bit process, id at 0, latitudePtr at 8 and
        /// longitudePtr at 16.
        /// </summary>
        [ComVisible(true)]
        private struct DataLayout
        {
            [MarshalAs(UnmanagedType.U4)]
            public uint id;
            public IntPtr latitudePtr;
            public IntPtr longitudePtr;
        }
    }
}
