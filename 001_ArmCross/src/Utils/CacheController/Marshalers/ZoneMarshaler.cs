/*
 * Custom interop marshaler that converts Zone objects to and from a native record. The record
 * holds an id, a wide-character name and nine optional unsigned values; each optional value is
 * passed as a pointer to its own allocation, or as a null pointer when absent. The interop runtime
 * obtains the one shared instance through GetInstance. Managed-to-native paths allocate with
 * CoTaskMem, and native-to-managed paths read the record back into a new Zone. Freeing native
 * memory is delegated to the two callbacks given to Init, which must run before CleanUpNativeData
 * or FreeArray is called.
 */
using ArmCross.Utils.CacheController.Structures;
using System;
using System.Runtime.InteropServices;

namespace ArmCross.Utils.CacheController.Marshalers
{
    class ZoneMarshaler : Marshaler
    {
        /// <summary>
        /// Protected, so outside subclasses instances come only from GetInstance.
        /// </summary>
        protected ZoneMarshaler() { }
        static IMarshaler.FreePtrFunction freePtrFunction = null;
        static IMarshaler.FreeArrayFunction freeArrayFunction = null;
        /// <summary>
        /// Each callback is stored only while its slot is still null. The first non-null value
        /// passed therefore wins, and later calls cannot replace it.
        /// </summary>
        public static void Init(IMarshaler.FreePtrFunction freePtrFunc, IMarshaler.FreeArrayFunction freeArrayFunc)
        {
            if (freePtrFunction == null)
                freePtrFunction = freePtrFunc;
            if (freeArrayFunction == null)
                freeArrayFunction = freeArrayFunc;
        }

        [ComVisible(true)]
        private struct DataLayout
        {
            [MarshalAs(UnmanagedType.U4)]
            public uint id;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string name;
            public IntPtr detectorPtr;
            public IntPtr physicPtr;
            public IntPtr formPtr;
            public IntPtr flagsPtr;
            public IntPtr delayPtr;
            public IntPtr scheduleIdPtr;
            public IntPtr tracertPtr;
            public IntPtr uidTypePtr;
            public IntPtr armPtr;
        }

        /// <summary>
        /// Size of one record. In a 64-bit process it is 88 bytes: a 4-byte id padded to 8, then
        /// ten 8-byte pointers, counting the name.
        /// </summary>
        static readonly int dataSize = Marshal.SizeOf(typeof(DataLayout));

        static DataLayout ToData(object ManagedObj)
        {
            // A null object becomes a record with id 0, no name and all pointers null.
            if (ManagedObj == null)
                return default(DataLayout);

            Zone zone = ManagedObj as Zone;
            DataLayout output = new DataLayout
            {
                id = zone.id,
                name = zone.name,
                detectorPtr = IntPtr.Zero,
                physicPtr = IntPtr.Zero,
                formPtr = IntPtr.Zero,
                flagsPtr = IntPtr.Zero,
                delayPtr = IntPtr.Zero,
                scheduleIdPtr = IntPtr.Zero,
                tracertPtr = IntPtr.Zero,
                uidTypePtr = IntPtr.Zero,
                armPtr = IntPtr.Zero
            };
            // Each present value gets its own 4-byte CoTaskMem block holding the uint. Nothing
            // here frees these blocks, so whoever releases the record must release them too.
            if (zone.detector.HasValue)
            {
                output.detectorPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(uint)));
                Marshal.StructureToPtr(zone.detector, output.detectorPtr, false);
            }
            if (zone.physic.HasValue)
            {
                output.physicPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(uint)));
                Marshal.StructureToPtr(zone.physic, output.physicPtr, false);
            }
            if (zone.form.HasValue)
            {
                output.formPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(uint)));
                Marshal.StructureToPtr(zone.form, output.formPtr, false);
            }
            if (zone.flags.HasValue)
            {
                output.flagsPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(uint)));
                Marshal.StructureToPtr(zone.flags, output.flagsPtr, false);
            }
            if (zone.delay.HasValue)
            {
                output.delayPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(uint)));
                Marshal.StructureToPtr(zone.delay, output.delayPtr, false);
            }
            if (zone.scheduleId.HasValue)
            {
                output.scheduleIdPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(uint)));
                Marshal.StructureToPtr(zone.scheduleId, output.scheduleIdPtr, false);
            }   
            if (zone.tracert.HasValue)
            {
                output.tracertPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(uint)));
                Marshal.StructureToPtr(zone.tracert, output.tracertPtr, false);
            }
            if (zone.uidType.HasValue)
            {
                output.uidTypePtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(uint)));
                Marshal.StructureToPtr(zone.uidType, output.uidTypePtr, false);
            }
            if (zone.arm.HasValue)
            {
                output.armPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(uint)));
                Marshal.StructureToPtr(zone.arm, output.armPtr, false);
            }
            return output;
        }

        /// <summary>
        /// Allocates one record-sized block and copies the record into it; StructureToPtr also
        /// makes a native copy of the name string. fDeleteOld is false because the block is fresh.
        /// A null object returns a null pointer without allocating.
        /// </summary>
        static IntPtr StructToPtr(object ManagedObj)
        {
            if (ManagedObj == null)
                return IntPtr.Zero;

            DataLayout data = ToData(ManagedObj);
            IntPtr output = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(DataLayout)));
            Marshal.StructureToPtr(data, output, false);
            return output;
        }

        /// <summary>
        /// pNativeData must not be zero. The name is copied into a managed string, and
        /// StructHelper.PtrToNullable turns each optional pointer into a nullable uint.
        /// </summary>
        static Zone PtrToStruct(IntPtr pNativeData)
        {
            DataLayout data = Marshal.PtrToStructure<DataLayout>(pNativeData);
            Zone zone = new Zone()
            {
                id = data.id,
                name = data.name,
                detector = null,
                physic = null,
                form = null,
                flags = null,
                delay = null,
                scheduleId = null,
                tracert = null,
                uidType = null,
                arm = null
            };
            zone.detector = StructHelper.PtrToNullable<uint>(data.detectorPtr);
            zone.physic = StructHelper.PtrToNullable<uint>(data.physicPtr);
            zone.form = StructHelper.PtrToNullable<uint>(data.formPtr);
            zone.flags = StructHelper.PtrToNullable<uint>(data.flagsPtr);
            zone.delay = StructHelper.PtrToNullable<uint>(data.delayPtr);
            zone.scheduleId = StructHelper.PtrToNullable<uint>(data.scheduleIdPtr);
            zone.tracert = StructHelper.PtrToNullable<uint>(data.tracertPtr);
            zone.uidType = StructHelper.PtrToNullable<uint>(data.uidTypePtr);
            zone.arm = StructHelper.PtrToNullable<uint>(data.armPtr);
            return zone;
        }

        public override int GetNativeDataSize()
        {
            return dataSize;
        }
        /// <summary>
        /// Calls the free callback supplied to Init; if Init has not set it, the call throws
        /// NullReferenceException.
        /// </summary>
        public override void CleanUpNativeData(IntPtr pNativeData)
        {
            freePtrFunction(pNativeData);
        }
        /// <summary>
        /// A zero pointer maps to null; PtrToObject below has no such check.
        /// </summary>
        public override object MarshalNativeToManaged(IntPtr pNativeData)
        {
            return pNativeData == IntPtr.Zero ? null : PtrToStruct(pNativeData);
        }
        public override object PtrToObject(IntPtr pNativeData)
        {
            return PtrToStruct(pNativeData);
        }
        public override IntPtr ObjectToPtr(object ManagedObj)
        {
            return StructToPtr(ManagedObj);
        }
        /// <summary>
        /// Writes the records back to back in one block of dataSize * Length bytes, and null
        /// elements become empty records. For example, with 88-byte records element 2 starts at
        /// offset 176. Each record's optional values still live in separate allocations.
        /// </summary>
        public override IntPtr ArrayToPtr(object[] array)
        {
            IntPtr arrayPtr = Marshal.AllocCoTaskMem(dataSize * array.Length);
            for (int i = 0; i < array.Length; i++)
                Marshal.StructureToPtr(ToData(array[i]), arrayPtr + i * dataSize, false);
            return arrayPtr;
        }

        /// <summary>
        /// Steps a native pointer forward by one record; the step must match the stride ArrayToPtr
        /// uses.
        /// </summary>
        protected override IntPtr ToNextElement(IntPtr current)
        {
            return (IntPtr)((Int64)current + ZoneMarshaler.dataSize);
        }

        static ZoneMarshaler staticInstance;
        /// <summary>
        /// Lazily creates the shared instance and ignores the cookie. The interop runtime looks for
        /// a static GetInstance(string) method on custom marshalers.
        /// </summary>
        public static ICustomMarshaler GetInstance(string cookie = "")
        {
            if (staticInstance == null)
                return staticInstance = new ZoneMarshaler();
            else
                return staticInstance;
        }
        /// <summary>
        /// Reads arraySize records through the base PtrToArray and casts each result to Zone.
        /// </summary>
        public Zone[] GetArray(IntPtr pNativeData, uint arraySize)
        {
            object[] objs = PtrToArray(pNativeData, arraySize);
            return Array.ConvertAll(objs, zone => (Zone)zone);
        }

        /// <summary>
        /// Delegates to the array free callback supplied to Init and returns its Result.
        /// </summary>
        public override Result FreeArray(IntPtr arrayPtr, uint arraySize)
        {
            return freeArrayFunction(arrayPtr, arraySize);
        }
    }
}
