/*
 * Converts Structures.Locale objects to and from a native record holding a 32-bit id and two
 * UTF-16 string pointers. Unlike the other record types, it makes no per-field cell allocations.
 * StructToPtr and ArrayToPtr write records into CoTaskMem and PtrToStruct reads one back. Native
 * memory is released only through the delegates stored by Init, which must run before
 * CleanUpNativeData or FreeArray.
 */
using System;
using System.Runtime.InteropServices;

namespace ArmCross.Utils.CacheController.Marshalers
{
    public partial class LocaleMarshaler : Marshaler
    {
        //static members
        private readonly static int dataSize = Marshal.SizeOf<DataLayout>();

        private static IMarshaler.FreePtrFunction freePtrFunction = null;
        private static IMarshaler.FreeArrayFunction freeArrayFunction = null;

        private static LocaleMarshaler staticInstance = null;

        //constructors
        protected LocaleMarshaler() { }

        /// <summary>
        /// The first non-null delegate for each slot wins; a later call never replaces a stored
        /// one.
        /// </summary>
        public static void Init(IMarshaler.FreePtrFunction freePtrFunc, IMarshaler.FreeArrayFunction freeArrayFunc)
        {
            if (freePtrFunction == null) freePtrFunction = freePtrFunc;
            if (freeArrayFunction == null) freeArrayFunction = freeArrayFunc;
        }

        //marshaling functions
        static DataLayout ToData(object ManagedObj)
        {
            // Null input gives a record with id 0 and both string pointers zero, which is what
            // ArrayToPtr writes for a null entry. A non-Locale object makes obj null, and the id
            // read then throws.
            if (ManagedObj == null) return default;
            Structures.Locale obj = ManagedObj as Structures.Locale;
            return new DataLayout { id = obj!.id, iso = obj.iso, description = obj.description };
        }
        static IntPtr StructToPtr(object ManagedObj)
        {
            if (ManagedObj == null) return IntPtr.Zero;
            // The block holds only the record. The two strings are separate native buffers that
            // StructureToPtr allocates when it marshals the LPWStr fields.
            IntPtr nativeData = Marshal.AllocCoTaskMem(Marshal.SizeOf<DataLayout>());
            DataLayout data = ToData(ManagedObj);
            Marshal.StructureToPtr(data, nativeData, false);
            return nativeData;
        }
        static Structures.Locale PtrToStruct(IntPtr pNativeData)
        {
            DataLayout data = Marshal.PtrToStructure<DataLayout>(pNativeData);
            Structures.Locale obj = new()
            {
                id = data.id,
                iso = data.iso,
                description = data.description
            };
            return obj;
        }

        //overriden functions
        public static ICustomMarshaler GetInstance(string cookie = "")
        {
            // The cookie is ignored; one shared instance serves every caller.
            if (staticInstance == null)
            {
                return staticInstance = new LocaleMarshaler();
            }
            return staticInstance;
        }

        /// <summary>
        /// Releases the pointer through the delegate from Init, and throws if Init has not stored
        /// one.
        /// </summary>
        public override void CleanUpNativeData(IntPtr pNativeData)
        {
            freePtrFunction(pNativeData);
        }
        public Structures.Locale[] GetArray(IntPtr pNativeData, uint arraySize)
        {
            object[] objects = PtrToArray(pNativeData, arraySize);
            // An arraySize of 0 yields an empty array; otherwise each element read by PtrToStruct
            // is cast back to Locale.
            return Array.ConvertAll(objects, org => (Structures.Locale)org);
        }

        public override Result FreeArray(IntPtr arrayPtr, uint arraySize)
        {
            return freeArrayFunction(arrayPtr, arraySize);
        }

        public override int GetNativeDataSize()
        {
            return dataSize;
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
        /// On a 64-bit process dataSize is 24: a 4-byte id, 4 bytes of padding and two 8-byte
        /// pointers. Two locales therefore take 48 bytes, with the second at arrayPtr + 24, and a
        /// null entry is written as a default record.
        /// </summary>
        public override IntPtr ArrayToPtr(object[] array)
        {
            IntPtr arrayPtr = Marshal.AllocCoTaskMem(dataSize * array.Length);
            for (int i = 0; i < array.Length; i++)
                Marshal.StructureToPtr(ToData(array[i]), arrayPtr + i * dataSize, false);
            return arrayPtr;
        }

        /// <summary>
        /// Must match the stride of ArrayToPtr so that PtrToArray reads element i at pNativeData +
        /// i * dataSize.
        /// </summary>
        protected override IntPtr ToNextElement(IntPtr currentElementPtr) =>
            currentElementPtr + dataSize;

        /// <summary>
        /// Field order fixes the native offsets, so any change here must be matched on the native
        /// side.
        /// </summary>
        [ComVisible(true)]
        private struct DataLayout
        {
            [MarshalAs(UnmanagedType.U4)]
            public uint id;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string iso;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string description;
        }
    }
}
