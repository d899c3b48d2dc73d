/*
 * Converts Contractor between its managed class and the native DataLayout block through one shared
 * ICustomMarshaler instance. It has no nested records: only the optional type leaves the block,
 * copied into its own four-byte cell on the way out and read back through
 * StructHelper.PtrToNullable. ContractMarshaler relies on it for each contract's contractor field,
 * and its own Init must have run before CleanUpNativeData or FreeArray.
 */
using System;
using System.Runtime.InteropServices;

namespace ArmCross.Utils.CacheController.Marshalers
{
    internal class ContractorMarshaler : Marshaler
    {
        //static members
        private readonly static int dataSize = Marshal.SizeOf<DataLayout>();

        private static IMarshaler.FreePtrFunction freePtrFunction = null;
        private static IMarshaler.FreeArrayFunction freeArrayFunction = null;

        private static ContractorMarshaler staticInstance = null;

        //constructors
        protected ContractorMarshaler() { }

        /// <summary>
        /// The first non-null delegates stay; a second Init call changes nothing already set.
        /// </summary>
        public static void Init(IMarshaler.FreePtrFunction freePtrFunc, IMarshaler.FreeArrayFunction freeArrayFunc)
        {
            if (freePtrFunction == null) freePtrFunction = freePtrFunc;
            if (freeArrayFunction == null) freeArrayFunction = freeArrayFunc;
        }

        //marshaling functions
        static DataLayout ToData(object ManagedObj)
        {
            if (ManagedObj == null) return default;
            // Anything other than a Contractor becomes null here and fails at obj!.id.
            Structures.Contractor obj = ManagedObj as Structures.Contractor;
            DataLayout data = new()
            {
                id = obj!.id,
                inn = obj.inn,
                typePtr = IntPtr.Zero,
                officialName = obj.officialName,
                name = obj.name,
                extra = obj.extra
            };
            // Example: type 2 gives a pointer to a cell holding 2, while a null type leaves
            // typePtr zero.
            if (obj.type != null)
            {
                data.typePtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<uint>());
                Marshal.StructureToPtr(obj.type, data.typePtr, false);
            }
            return data;
        }
        static IntPtr StructToPtr(object ManagedObj)
        {
            if (ManagedObj == null) return IntPtr.Zero;
            IntPtr nativeData = Marshal.AllocCoTaskMem(Marshal.SizeOf<DataLayout>());
            DataLayout data = ToData(ManagedObj);
            Marshal.StructureToPtr(data, nativeData, false);
            return nativeData;
        }
        static Structures.Contractor PtrToStruct(IntPtr pNativeData)
        {
            // Reading copies the strings out of their native UTF-16 buffers into managed strings;
            // the native block itself is left as it was.
            DataLayout data = Marshal.PtrToStructure<DataLayout>(pNativeData);
            Structures.Contractor obj = new()
            {
                id = data.id,
                inn = data.inn,
                type = StructHelper.PtrToNullable<uint>(data.typePtr),
                officialName = data.officialName,
                name = data.name,
                extra = data.extra
            };
            return obj;
        }

        //overriden functions
        public static ICustomMarshaler GetInstance(string cookie = "")
        {
            // Created lazily on first request; the cookie plays no part.
            if (staticInstance == null)
            {
                return staticInstance = new ContractorMarshaler();
            }
            return staticInstance;
        }

        public override void CleanUpNativeData(IntPtr pNativeData)
        {
            // Throws NullReferenceException if Init never supplied freePtrFunction.
            freePtrFunction(pNativeData);
        }

        public Structures.Contractor[] GetArray(IntPtr pNativeData, uint arraySize)
        {
            object[] objects = PtrToArray(pNativeData, arraySize);
            // Each element from the base PtrToArray is cast back to Contractor.
            return Array.ConvertAll(objects, ctr => (Structures.Contractor)ctr);
        }

        public override Result FreeArray(IntPtr arrayPtr, uint arraySize)
        {
            return freeArrayFunction(arrayPtr, arraySize);
        }

        public override int GetNativeDataSize()
        {
            // 48 bytes in a 64-bit process (id, padding, five pointer-sized fields), 24 in a
            // 32-bit one.
            return dataSize;
        }

        public override object MarshalNativeToManaged(IntPtr pNativeData)
        {
            // A zero pointer maps to null; PtrToObject reads without this check, so it needs a
            // valid pointer.
            if (pNativeData == IntPtr.Zero) return null;
            return PtrToStruct(pNativeData);
        }

        public override IntPtr ObjectToPtr(object ManagedObj)
        {
            return StructToPtr(ManagedObj);
        }

        public override IntPtr ArrayToPtr(object[] array)
        {
            // Two contractors on 64-bit take 96 bytes, the second at offset 48; an empty array
            // requests a zero-byte block.
            IntPtr arrayPtr = Marshal.AllocCoTaskMem(dataSize * array.Length);
            for (int i = 0; i < array.Length; i++)
                Marshal.StructureToPtr(ToData(array[i]), arrayPtr + i * dataSize, false);
            return arrayPtr;
        }

        public override object PtrToObject(IntPtr pNativeData)
        {
            return PtrToStruct(pNativeData);
        }

        /// <summary>
        /// Has to use the same stride as ArrayToPtr.
        /// </summary>
        protected override IntPtr ToNextElement(IntPtr currentElementPtr) =>
            currentElementPtr + dataSize;

        /// <summary>
        /// Order and types mirror the native contractor struct; moving a field shifts every later
        /// one.
        /// </summary>
        [ComVisible(true)]
        private struct DataLayout
        {
            [MarshalAs(UnmanagedType.U4)]
            public uint id;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string inn;
            public IntPtr typePtr;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string officialName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string name;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string extra;
        }
    }
}
