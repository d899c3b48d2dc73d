using System;
using System.Runtime.InteropServices;
using ArmCross.Utils.CacheController.Structures;

namespace ArmCross.Utils.CacheController.Marshalers
{
    /// <summary>
    /// Converts Domain to and from a sequential native record. The name travels as a UTF-16 string
    /// pointer, and orgId and locale are optional and sent by pointer.
    /// </summary>
    internal class DomainMarshaler : Marshaler
    {
        private static DomainMarshaler staticInstance = null;

        protected DomainMarshaler() { }

        private static IMarshaler.FreePtrFunction freePtrFunction = null;
        private static IMarshaler.FreeArrayFunction freeArrayFunction = null;

        /// <summary>
        /// A field is set only while it is null, so the first non-null function stays registered.
        /// This must run before CleanUpNativeData or FreeArray invoke the delegates.
        /// </summary>
        public static void Init(IMarshaler.FreePtrFunction freePtrFunc, IMarshaler.FreeArrayFunction freeArrayFunc)
        {
            if (freePtrFunction == null) { freePtrFunction = freePtrFunc; }
            if (freeArrayFunction == null) { freeArrayFunction = freeArrayFunc; }
        }

        /// <summary>
        /// Структура для перехода из управляемого состояния в неуправляемое
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DataLayout
        {
            /// <summary>
            /// Field order fixes the native offsets. The record is 32 bytes on 64-bit and 16 on
            /// 32-bit.
            /// </summary>
            [MarshalAs(UnmanagedType.U4)]
            public uint id;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string name;
            public IntPtr orgIdPtr;
            public IntPtr localePtr;
        }

        private static DataLayout ToData(object ManagedObj)
        {
            // A null object yields an all-zero record, which is what a null slot in ArrayToPtr
            // becomes.
            if (ManagedObj == null) { return new DataLayout(); }

            var domain = ManagedObj as Domain;
            DataLayout data = new DataLayout
            {
                id = domain.id,
                name = domain.name,
                orgIdPtr = IntPtr.Zero,
                localePtr = IntPtr.Zero
            };
            // An absent value stays a zero pointer. A present value gets its own CoTaskMem block,
            // which the record only points to.
            if (domain.orgId != null)
            {
                data.orgIdPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(uint)));
                Marshal.StructureToPtr(domain.orgId, data.orgIdPtr, false);
            }
            if (domain.locale != null)
            {
                // The block is sized by Locale itself, and PtrToStruct reads it back through
                // LocaleMarshaler.
                data.localePtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(Locale)));
                Marshal.StructureToPtr(domain.locale, data.localePtr, false);
            }
            return data;
        }

        /// <summary>
        /// Конвертирует управляемый объект в указатель на неуправляемую область памяти
        /// объекта, выделенную с помощью CoTaskMemAlloc.
        /// </summary>
        /// <param name="ManagedObj">Управляемый объект для конвертации</param>
        /// <returns>Указатель IntPtr</returns>
        private static IntPtr StructToPtr(object ManagedObj)
        {
            if (ManagedObj == null) { return IntPtr.Zero; }

            IntPtr buffer = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(DataLayout)));

            var data = ToData(ManagedObj);

            // fDeleteOld is false because the buffer is freshly allocated and holds nothing to
            // free.
            Marshal.StructureToPtr(data, buffer, false);

            return buffer;
        }

        private static Domain PtrToStruct(IntPtr pNativeData)
        {
            // The pointer must be non-zero, because PtrToObject reaches this without the zero
            // check.
            var data = Marshal.PtrToStructure<DataLayout>(pNativeData);
            var domain = new Domain
            {
                id = data.id,
                name = data.name,
                orgId = null,
                locale = null
            };

            domain.orgId = StructHelper.PtrToNullable<uint>(data.orgIdPtr);

            var localeInstance = LocaleMarshaler.GetInstance("");
            domain.locale = (Locale)localeInstance.MarshalNativeToManaged(data.localePtr);

            return domain;
        }

        public override int GetNativeDataSize()
        {
            return dataSize;
        }

        /// <summary>
        /// Освобождает память, занимаемую неуправляемым объектом.
        /// </summary>
        /// <param name="pNativeData">Указатель на неуправляемый объект</param>
        public override void CleanUpNativeData(IntPtr pNativeData)
        {
            freePtrFunction.Invoke(pNativeData);
        }

        /// <summary>
        /// Конвертирует неуправляемый объект, на который указывает объект pNativeData,
        /// в управляемый объект.
        /// </summary>
        /// <param name="pNativeData">Указатель на неуправляемый объект</param>
        /// <returns>Управляемый объект типа Domain</returns>
        public override object MarshalNativeToManaged(IntPtr pNativeData)
        {
            // A zero pointer maps to null, so a Device whose domainPtr is zero reads back with
            // domain set to null.
            if (pNativeData == IntPtr.Zero) { return null; }

            return PtrToStruct(pNativeData);
        }

        /// <summary>
        /// Конвертирует неуправляемый указатель на объект в управляемый объект Domain.
        /// </summary>
        /// <param name="pNativeData">Указатель на неуправляемый объект</param>
        /// <returns>Управляемый объект Domain</returns>
        public override object PtrToObject(IntPtr pNativeData)
        {
            return PtrToStruct(pNativeData);
        }


        /// <summary>
        /// Конвертирует объект типа Domain в указатель на неуправляемую область памяти
        /// объекта, выделенную с помощью CoTaskMemAlloc.
        /// </summary>
        /// <param name="ManagedObj">Управляемый объект для конвертации</param>
        /// <returns>Указатель IntPtr</returns>
        public override IntPtr ObjectToPtr(object ManagedObj)
        {
            return StructToPtr(ManagedObj);
        }


        /// <summary>
        /// Возвращает указатель на "следующий" Domain-объект в неуправляемой памяти.
        /// </summary>
        /// <param name="current">Указатель на текущий объект</param>
        /// <returns>Указатель на следующий объект</returns>
        public override IntPtr ArrayToPtr(object[] array)
        {
            // Records are packed at dataSize intervals in one block. On 64-bit, three domains take
            // 96 bytes at offsets 0, 32 and 64.
            IntPtr arrayPtr = Marshal.AllocCoTaskMem(dataSize * array.Length);
            for (int i = 0; i < array.Length; i++)
                Marshal.StructureToPtr(ToData(array[i]), arrayPtr + i * dataSize, false);
            return arrayPtr;
        }

        /// <summary>
        /// The stride must match the record size used by ArrayToPtr.
        /// </summary>
        protected override IntPtr ToNextElement(IntPtr current)
        {
            return current + dataSize;
        }

        static readonly int dataSize = Marshal.SizeOf(typeof(DataLayout));

        /// <summary>
        /// Конвертирует неуправляемый массив в управляемый.
        /// </summary>
        /// <param name="pNativeData">Указатель на начало массива элементов</param>
        /// <param name="arraySize">Размер массива</param>
        /// <returns>Массив управляемых объектов</returns>
        public Domain[] GetArray(IntPtr pNativeData, uint arraySize)
        {
            var result = PtrToArray(pNativeData, arraySize);
            return Array.ConvertAll(result, dmn => (Domain)dmn);
        }

        /// <summary>
        /// Освобождает память, занимаемую масссивом неуправляемых объектов.
        /// </summary>
        /// <param name="arrayPtr">Указатель на первый объект в массиве</param>
        /// <param name="arraySize">Размер массива объектов</param>
        public override Result FreeArray(IntPtr arrayPtr, uint arraySize)
        {
            return freeArrayFunction.Invoke(arrayPtr, arraySize);
        }

        /// <summary>
        /// The cookie is ignored, and after the first call the same instance is always returned.
        /// </summary>
        public static System.Runtime.InteropServices.ICustomMarshaler GetInstance(string cookie = "")
        {
            if (staticInstance == null)
                return staticInstance = new DomainMarshaler();
            else
                return staticInstance;
        }
    }
}
