/*
 * Converts a managed Structures.Device to and from a native block of DataLayout, where each
 * optional field travels as a pointer to its own CoTaskMem allocation and each nested array
 * travels as a pointer plus element count. ToData builds the layout for one device and hands the
 * domain, sections and device users to the Domain, Section and DeviceUser marshalers. PtrToStruct
 * reverses this through the same marshalers. A single shared instance is obtained through
 * GetInstance. Init must supply the free functions before CleanUpNativeData or FreeArray is
 * called, since both only forward to them.
 */
using System;
using System.Runtime.InteropServices;

namespace ArmCross.Utils.CacheController.Marshalers
{
    internal class DeviceMarshaler : Marshaler
    {
        /// <summary>
        /// Lazily created by GetInstance and shared by every caller.
        /// </summary>
        private static DeviceMarshaler staticInstance = null;

        protected DeviceMarshaler() { }

        /// <summary>
        /// Release routines for native memory, supplied through Init and shared by all uses of this
        /// marshaler.
        /// </summary>
        private static IMarshaler.FreePtrFunction freePtrFunction = null;
        private static IMarshaler.FreeArrayFunction freeArrayFunction = null;

        public static void Init(IMarshaler.FreePtrFunction freePtrFunc, IMarshaler.FreeArrayFunction freeArrayFunc)
        {
            // Only the first non-null delegate is kept, so later Init calls cannot replace it;
            // passing null leaves the slot open for a later call.
            if (freePtrFunction == null) { freePtrFunction = freePtrFunc; }
            if (freeArrayFunction == null) { freeArrayFunction = freeArrayFunc; }
        }

        /// <summary>
        /// Структура для перехода из управляемого состояния в неуправляемое
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DataLayout
        {
            [MarshalAs(UnmanagedType.U4)]
            public uint id;
            /// <summary>
            /// Each optional value is IntPtr.Zero when the managed field is null, otherwise a
            /// pointer to its own allocation holding the value, so zero versus non-zero encodes
            /// presence.
            /// </summary>
            public IntPtr accountPtr;
            public IntPtr domainPtr;
            public IntPtr configVersionPtr;
            /// <summary>
            /// Pointer to a contiguous native array whose element count is held in sectionsSize;
            /// the two must be read together.
            /// </summary>
            public IntPtr sectionsPtr;
            [MarshalAs(UnmanagedType.U4)]
            public uint sectionsSize;
            public IntPtr deviceUsersPtr;
            [MarshalAs(UnmanagedType.U4)]
            public uint deviceUsersSize;
            /// <summary>
            /// Filled with a block sized by Marshal.SizeOf(typeof(bool)), which is 4 bytes because
            /// the marshaler treats bool as a Win32 BOOL.
            /// </summary>
            public IntPtr isPartedPtr;
            public IntPtr clusterIdPtr;
            public IntPtr domainIdPtr;
        }

        private static DataLayout ToData(object ManagedObj)
        {
            // A null device becomes an all-zero layout with id 0 and no pointers, which is how
            // ArrayToPtr writes null array elements.
            if (ManagedObj == null) { return new DataLayout(); }

            // ManagedObj must be a Structures.Device: the as-cast gives null for any other type,
            // and reading id below then throws.
            var device = ManagedObj as Structures.Device;
            var data = new DataLayout
            {
                id = device.id,
                accountPtr = IntPtr.Zero,
                domainPtr = IntPtr.Zero,
                configVersionPtr = IntPtr.Zero,
                sectionsPtr = IntPtr.Zero,
                sectionsSize = 0,
                deviceUsersPtr = IntPtr.Zero,
                deviceUsersSize = 0,
                isPartedPtr = IntPtr.Zero,
                clusterIdPtr = IntPtr.Zero,
                domainIdPtr = IntPtr.Zero,
            };
            if (device.account != null)
            {
                data.accountPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(uint)));
                Marshal.StructureToPtr(device.account, data.accountPtr, false);
            }
            // The domain is always passed to DomainMarshaler; a null domain produces no native
            // block there.
            var domainInstance = DomainMarshaler.GetInstance("");
            data.domainPtr = domainInstance.MarshalManagedToNative(device.domain);
            if (device.configVersion != null)
            {
                data.configVersionPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(uint)));
                Marshal.StructureToPtr(device.configVersion, data.configVersionPtr, false);
            }
            if (device.sections != null)
            {
                var sectionInstance = SectionMarshaler.GetInstance("");
                // The count is stored next to the pointer so PtrToStruct can later tell GetArray
                // how many elements to read; for example, 3 sections give sectionsSize 3.
                data.sectionsPtr = ((SectionMarshaler)sectionInstance).ArrayToPtr(device.sections);
                data.sectionsSize = (uint)device.sections.Length;
            }
            if (device.deviceUsers != null)
            {
                var devUserInstance = DeviceUserMarshaler.GetInstance("");
                data.deviceUsersPtr = ((DeviceUserMarshaler)devUserInstance).ArrayToPtr(device.deviceUsers);
                data.deviceUsersSize = (uint)device.deviceUsers.Length;
            }
            if (device.isParted != null)
            {
                data.isPartedPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(bool)));
                Marshal.StructureToPtr(device.isParted, data.isPartedPtr, false);
            }
            if (device.clusterId != null)
            {
                data.clusterIdPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(uint)));
                Marshal.StructureToPtr(device.clusterId, data.clusterIdPtr, false);
            }
            if (device.domainId != null)
            {
                data.domainIdPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(uint)));
                Marshal.StructureToPtr(device.domainId, data.domainIdPtr, false);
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
            // Null maps to a zero pointer rather than an empty block, matching the zero check in
            // MarshalNativeToManaged.
            if (ManagedObj == null) { return IntPtr.Zero; }

            IntPtr buffer = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(DataLayout)));

            var data = ToData(ManagedObj);

            // fDeleteOld is false because the buffer was just allocated and holds nothing that
            // needs freeing.
            Marshal.StructureToPtr(data, buffer, false);

            return buffer;
        }

        private static Structures.Device PtrToStruct(IntPtr pNativeData)
        {
            // Only the fixed-size block is copied here; each nested pointer is resolved separately
            // below. pNativeData must be non-zero.
            var data = Marshal.PtrToStructure<DataLayout>(pNativeData);
            var device = new Structures.Device
            {
                id = data.id,
                account = null,
                domain = null,
                configVersion = null,
                sections = null,
                deviceUsers = null,
                isParted = null,
                clusterId = null,
                domainId = null,
            };

            device.account = StructHelper.PtrToNullable<uint>(data.accountPtr);

            var domainInstance = DomainMarshaler.GetInstance("");
            // DomainMarshaler returns null for a zero pointer, so a device without a domain reads
            // back with domain null.
            device.domain = (Structures.Domain)domainInstance.MarshalNativeToManaged(data.domainPtr);

            device.configVersion = StructHelper.PtrToNullable<uint>(data.configVersionPtr);

            var sectionInstance = SectionMarshaler.GetInstance("");
            // Uses the pointer and count written together by ToData.
            device.sections = ((SectionMarshaler)sectionInstance).GetArray(data.sectionsPtr, data.sectionsSize);

            var devUserInstance = DeviceUserMarshaler.GetInstance("");
            device.deviceUsers = ((DeviceUserMarshaler)devUserInstance).GetArray(data.deviceUsersPtr, data.deviceUsersSize);

            device.isParted = StructHelper.PtrToNullable<bool>(data.isPartedPtr);
            device.clusterId = StructHelper.PtrToNullable<uint>(data.clusterIdPtr);
            device.domainId = StructHelper.PtrToNullable<uint>(data.domainIdPtr);

            return device;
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
            // Forwards to the delegate stored by Init; if Init has not supplied it, the call
            // throws NullReferenceException.
            freePtrFunction.Invoke(pNativeData);
        }

        /// <summary>
        /// Конвертирует неуправляемый объект, на который указывает объект pNativeData,
        /// в управляемый объект.
        /// </summary>
        /// <param name="pNativeData">Указатель на неуправляемый объект</param>
        /// <returns>Управляемый объект типа Device</returns>
        public override object MarshalNativeToManaged(IntPtr pNativeData)
        {
            if (pNativeData == IntPtr.Zero) { return null; }

            return PtrToStruct(pNativeData);
        }

        /// <summary>
        /// Конвертирует неуправляемый указатель на объект в управляемый объект Device.
        /// </summary>
        /// <param name="pNativeData">Указатель на неуправляемый объект</param>
        /// <returns>Управляемый объект Device</returns>
        public override object PtrToObject(IntPtr pNativeData)
        {
            // Unlike MarshalNativeToManaged, there is no zero check here, so callers must pass a
            // valid pointer.
            return PtrToStruct(pNativeData);
        }


        /// <summary>
        /// Конвертирует объект типа Device в указатель на неуправляемую область памяти
        /// объекта, выделенную с помощью CoTaskMemAlloc.
        /// </summary>
        /// <param name="ManagedObj">Управляемый объект для конвертации</param>
        /// <returns>Указатель IntPtr</returns>
        public override IntPtr ObjectToPtr(object ManagedObj)
        {
            return StructToPtr(ManagedObj);
        }


        /// <summary>
        /// Возвращает указатель на "следующий" Device-объект в неуправляемой памяти.
        /// </summary>
        /// <param name="current">Указатель на текущий объект</param>
        /// <returns>Указатель на следующий объект</returns>
        public override IntPtr ArrayToPtr(object[] array)
        {
            // Elements are packed back to back with a stride of dataSize: for 3 devices, 3 ×
            // dataSize bytes are allocated, and element 2 starts at offset 2 × dataSize. An empty
            // array requests a zero-byte block.
            IntPtr arrayPtr = Marshal.AllocCoTaskMem(dataSize * array.Length);
            for (int i = 0; i < array.Length; i++)
                Marshal.StructureToPtr(ToData(array[i]), arrayPtr + i * dataSize, false);
            return arrayPtr;
        }

        /// <summary>
        /// Steps by the same stride that ArrayToPtr uses, so walking from the first element lands
        /// on the start of each following element.
        /// </summary>
        protected override IntPtr ToNextElement(IntPtr current)
        {
            return current + dataSize;
        }

        /// <summary>
        /// The size of one DataLayout block, used for GetNativeDataSize, array allocation and
        /// element stepping.
        /// </summary>
        static readonly int dataSize = Marshal.SizeOf(typeof(DataLayout));

        /// <summary>
        /// Конвертирует неуправляемый массив в управляемый.
        /// </summary>
        /// <param name="pNativeData">Указатель на начало массива элементов</param>
        /// <param name="arraySize">Размер массива</param>
        /// <returns>Массив управляемых объектов</returns>
        public Structures.Device[] GetArray(IntPtr pNativeData, uint arraySize)
        {
            var result = PtrToArray(pNativeData, arraySize);
            // PtrToArray yields object elements; each one is cast back to Device.
            return Array.ConvertAll(result, device => (Structures.Device)device);
        }

        /// <summary>
        /// Освобождает память, занимаемую масссивом неуправляемых объектов.
        /// </summary>
        /// <param name="arrayPtr">Указатель на первый объект в массиве</param>
        /// <param name="arraySize">Размер массива объектов</param>
        public override Result FreeArray(IntPtr arrayPtr, uint arraySize)
        {
            // Forwards to the delegate from Init with the same pointer and count; it throws if
            // Init never supplied it.
            return freeArrayFunction.Invoke(arrayPtr, arraySize);
        }

        /// <summary>
        /// The cookie is ignored, and every call after the first returns the same instance.
        /// </summary>
        public static System.Runtime.InteropServices.ICustomMarshaler GetInstance(string cookie = "")
        {
            if (staticInstance == null)
                return staticInstance = new DeviceMarshaler();
            else
                return staticInstance;
        }
    }
}
