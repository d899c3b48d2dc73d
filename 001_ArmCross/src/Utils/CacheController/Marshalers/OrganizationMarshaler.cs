/*
 * Converts Structures.Organization objects into a native record of a 32-bit id, six UTF-16 string
 * pointers and two pointers to separately allocated contact and locale records. ToData builds the
 * record, StructToPtr writes one into CoTaskMem, and MarshalNativeToManaged, PtrToObject and
 * GetArray read records back through PtrToStruct. GetArray steps through arrays with the base
 * class's PtrToArray at a dataSize stride. Native memory is released only through the delegates
 * stored by Init.
 */
using System;
using System.Runtime.InteropServices;

namespace ArmCross.Utils.CacheController.Marshalers
{
    public partial class OrganizationMarshaler : Marshaler
    {
        //static members
        private readonly static int dataSize = Marshal.SizeOf<DataLayout>();

        private static IMarshaler.FreePtrFunction freePtrFunction = null;
        private static IMarshaler.FreeArrayFunction freeArrayFunction = null;

        private static OrganizationMarshaler staticInstance = null;

        //constructors
        protected OrganizationMarshaler() { }

        /// <summary>
        /// Stores each delegate only if its slot is empty, so the first non-null value stays for
        /// the life of the process.
        /// </summary>
        public static void Init(IMarshaler.FreePtrFunction freePtrFunc, IMarshaler.FreeArrayFunction freeArrayFunc)
        {
            if (freePtrFunction == null) freePtrFunction = freePtrFunc;
            if (freeArrayFunction == null) freeArrayFunction = freeArrayFunc;
        }

        //marshaling functions
        static DataLayout ToData(object ManagedObj)
        {
            // Null input yields id 0 with every string and pointer zero. A non-Organization object
            // makes obj null, and the id read then throws.
            if (ManagedObj == null) return default;
            Structures.Organization obj = ManagedObj as Structures.Organization;
            DataLayout data = new()
            {
                id = obj!.id,
                inn = obj.inn,
                officialName = obj.officialName,
                shortName = obj.shortName,
                kpp = obj.kpp,
                ogrn = obj.ogrn,
                address = obj.address,
                contactPtr = IntPtr.Zero,
                localePtr = IntPtr.Zero
            };
            // The contact is copied into a block sized by Marshal.SizeOf<Structures.Person>(), and
            // the locale into one sized by Marshal.SizeOf<Structures.Locale>(). An absent value
            // leaves its pointer zero. These blocks are separate from the record, so whoever frees
            // the record must free them too.
            if (obj.contact != null)
            {
                data.contactPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<Structures.Person>());
                Marshal.StructureToPtr(obj.contact, data.contactPtr, false);
            }
            if (obj.locale != null)
            {
                data.localePtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<Structures.Locale>());
                Marshal.StructureToPtr(obj.locale, data.localePtr, false);
            }
            return data;
        }
        static IntPtr StructToPtr(object ManagedObj)
        {
            if (ManagedObj == null) return IntPtr.Zero;
            // Allocates dataSize bytes and writes the record with false, since the fresh block has
            // no old contents to free. On a 64-bit process that is 72 bytes: a 4-byte id padded to
            // 8, then eight pointer-sized fields.
            IntPtr nativeData = Marshal.AllocCoTaskMem(Marshal.SizeOf<DataLayout>());
            DataLayout data = ToData(ManagedObj);
            Marshal.StructureToPtr(data, nativeData, false);
            return nativeData;
        }

        //overriden functions

        public override int GetNativeDataSize()
        {
            return dataSize;
        }

        /// <summary>
        /// Passes the pointer to the delegate from Init, and throws if Init never stored one.
        /// </summary>
        public override void CleanUpNativeData(IntPtr pNativeData)
        {
            freePtrFunction(pNativeData);
        }

        /// <summary>
        /// A zero pointer maps to null; any other pointer is read by PtrToStruct.
        /// </summary>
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
        public static ICustomMarshaler GetInstance(string cookie = "")
        {
            if (staticInstance == null)
            {
                return staticInstance = new OrganizationMarshaler();
            }
            return staticInstance;
        }

        /// <summary>
        /// The stride equals the record size, which is 72 bytes on a 64-bit process, so element i
        /// sits at pNativeData + i * 72.
        /// </summary>
        protected override IntPtr ToNextElement(IntPtr current) =>
            current + dataSize;

        public Structures.Organization[] GetArray(IntPtr pNativeData, uint arraySize)
        {
            object[] objects = PtrToArray(pNativeData, arraySize);
            return Array.ConvertAll(objects, org => (Structures.Organization)org);
        }

        /// <summary>
        /// Returns whatever Result the delegate supplied by Init reports for releasing the array.
        /// </summary>
        public override Result FreeArray(IntPtr arrayPtr, uint arraySize)
        {
            return freeArrayFunction(arrayPtr, arraySize);
        }

        /// <summary>
        /// Field order defines the native offsets. Strings use LPWStr, and contactPtr and localePtr
        /// point to the nested records allocated in ToData.
        /// </summary>
        [ComVisible(true)]
        private struct DataLayout
        {
            [MarshalAs(UnmanagedType.U4)]
            public uint id;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string inn;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string officialName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string shortName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string kpp;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string ogrn;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string address;
            public IntPtr contactPtr;
            public IntPtr localePtr;
        }
    }
}
