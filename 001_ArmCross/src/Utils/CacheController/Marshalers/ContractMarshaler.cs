/*
 * Converts Contract between its managed class and the native DataLayout block, acting as an
 * ICustomMarshaler with one shared instance. Going out, ToData flattens the object, gets native
 * blocks for contractor and user from their own marshalers, and copies the optional status and
 * date into separate four-byte cells; PtrToStruct reverses each field. Init must supply the native
 * free functions before CleanUpNativeData or FreeArray run, since both call them directly.
 */
using System;
using System.Runtime.InteropServices;

namespace ArmCross.Utils.CacheController.Marshalers
{
    internal class ContractMarshaler : Marshaler
    {
        //static members
        private readonly static int dataSize = Marshal.SizeOf<DataLayout>();

        private static IMarshaler.FreePtrFunction freePtrFunction = null;
        private static IMarshaler.FreeArrayFunction freeArrayFunction = null;

        private static ContractMarshaler staticInstance = null;

        //constructors
        protected ContractMarshaler() { }

        /// <summary>
        /// Each delegate is set only while still null, so the first Init call wins and later calls
        /// cannot replace it.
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
            // A non-Contract argument gives null here, and the obj! member access then throws
            // NullReferenceException.
            Structures.Contract obj = ManagedObj as Structures.Contract;
            DataLayout data = new()
            {
                id = obj!.id,
                number = obj.number,
                contractorPtr = ContractorMarshaler.GetInstance().MarshalManagedToNative(obj.contractor),
                statusPtr = IntPtr.Zero,
                datePtr = IntPtr.Zero,
                description = obj.description,
                extra = obj.extra,
                userPtr = UserMarshaler.GetInstance().MarshalManagedToNative(obj.user)
            };
            // A null status or date stays IntPtr.Zero; a value such as status 3 is written into
            // its own CoTaskMem cell and only the pointer goes into the layout.
            if (obj.status != null)
            {
                data.statusPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<uint>());
                Marshal.StructureToPtr(obj.status, data.statusPtr, false);
            }
            if (obj.date != null)
            {
                data.datePtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<uint>());
                Marshal.StructureToPtr(obj.date, data.datePtr, false);
            }
            return data;
        }
        static IntPtr StructToPtr(object ManagedObj)
        {
            // Null input gives IntPtr.Zero and allocates nothing.
            if (ManagedObj == null) return IntPtr.Zero;
            IntPtr nativeData = Marshal.AllocCoTaskMem(Marshal.SizeOf<DataLayout>());
            DataLayout data = ToData(ManagedObj);
            Marshal.StructureToPtr(data, nativeData, false);
            return nativeData;
        }
        static Structures.Contract PtrToStruct(IntPtr pNativeData)
        {
            DataLayout data = Marshal.PtrToStructure<DataLayout>(pNativeData);
            Structures.Contract obj = new()
            {
                id = data.id,
                number = data.number,
                contractor = (Structures.Contractor)ContractorMarshaler.GetInstance().MarshalNativeToManaged(data.contractorPtr),
                status = StructHelper.PtrToNullable<uint>(data.statusPtr),
                date = StructHelper.PtrToNullable<uint>(data.datePtr),
                description = data.description,
                extra = data.extra,
                user = (Structures.User)UserMarshaler.GetInstance().MarshalNativeToManaged(data.userPtr)
            };
            return obj;
        }

        //overriden functions
        public static ICustomMarshaler GetInstance(string cookie = "")
        {
            // The cookie is ignored; the instance is created on the first call and reused after.
            if (staticInstance == null)
            {
                return staticInstance = new ContractMarshaler();
            }
            return staticInstance;
        }

        public override void CleanUpNativeData(IntPtr pNativeData)
        {
            // Frees through the native function given to Init, not through Marshal.FreeCoTaskMem.
            freePtrFunction(pNativeData);
        }

        public Structures.Contract[] GetArray(IntPtr pNativeData, uint arraySize)
        {
            object[] objects = PtrToArray(pNativeData, arraySize);
            return Array.ConvertAll(objects, con => (Structures.Contract)con);
        }

        public override Result FreeArray(IntPtr arrayPtr, uint arraySize)
        {
            return freeArrayFunction(arrayPtr, arraySize);
        }

        public override int GetNativeDataSize()
        {
            // In a 64-bit process this is 64 bytes: the 4-byte id, 4 bytes of padding, then seven
            // 8-byte pointer or string fields; in a 32-bit one it is 32 bytes.
            return dataSize;
        }

        public override object MarshalNativeToManaged(IntPtr pNativeData)
        {
            // A zero pointer reads as null, so an absent nested contract comes back null;
            // PtrToObject has no such check.
            if (pNativeData == IntPtr.Zero) return null;
            return PtrToStruct(pNativeData);
        }

        public override IntPtr ObjectToPtr(object ManagedObj)
        {
            return StructToPtr(ManagedObj);
        }

        public override IntPtr ArrayToPtr(object[] array)
        {
            // Elements are packed back to back at dataSize strides: three contracts on 64-bit take
            // 192 bytes, the second starting at offset 64. A null element is written as a layout
            // with id 0 and null pointers.
            IntPtr arrayPtr = Marshal.AllocCoTaskMem(dataSize * array.Length);
            for (int i = 0; i < array.Length; i++)
                Marshal.StructureToPtr(ToData(array[i]), arrayPtr + i * dataSize, false);
            return arrayPtr;
        }

        public override object PtrToObject(IntPtr pNativeData)
        {
            return PtrToStruct(pNativeData);
        }

        protected override IntPtr ToNextElement(IntPtr currentElementPtr) =>
            currentElementPtr + dataSize;

        /// <summary>
        /// Field order and marshaling must match the native struct: id as a 4-byte unsigned value,
        /// strings as UTF-16 pointers, nested records and optional numbers as raw pointers.
        /// </summary>
        [ComVisible(true)]
        private struct DataLayout
        {
            [MarshalAs(UnmanagedType.U4)]
            public uint id;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string number;
            public IntPtr contractorPtr;
            public IntPtr statusPtr;
            public IntPtr datePtr;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string description;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string extra;
            public IntPtr userPtr;
        }
    }
}
