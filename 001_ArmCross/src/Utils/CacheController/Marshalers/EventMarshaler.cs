/*
 * Converts between managed Structures.Event objects and a flat native record. In that record each
 * optional scalar field travels as a pointer to its own CoTaskMem cell, and each text field
 * travels as a pointer to a UTF-16 string. ToData builds the record and allocates one cell for
 * each non-null optional value. StructToPtr and ArrayToPtr write records into CoTaskMem blocks,
 * PtrToStruct reads one back, and the base class's PtrToArray steps through arrays by dataSize.
 * Native memory is released only through the two delegates stored by Init, so Init must run before
 * CleanUpNativeData or FreeArray, and GetInstance hands out one shared instance.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Channels;

namespace ArmCross.Utils.CacheController.Marshalers
{
    internal partial class EventMarshaler : Marshaler
    {
        //static members
        private readonly static int dataSize = Marshal.SizeOf<DataLayout>();

        /// <summary>
        /// Set only through Init. CleanUpNativeData invokes it for every pointer it is handed, so
        /// that call throws until Init has stored a delegate.
        /// </summary>
        private static IMarshaler.FreePtrFunction freePtrFunction = null;
        /// <summary>
        /// Used by FreeArray to release a whole native array; like freePtrFunction, it is filled
        /// only by Init.
        /// </summary>
        private static IMarshaler.FreeArrayFunction freeArrayFunction = null;

        /// <summary>
        /// Created lazily by GetInstance and then shared by every caller.
        /// </summary>
        private static EventMarshaler staticInstance = null;

        //constructors
        protected EventMarshaler() { }

        /// <summary>
        /// Each delegate is stored only while its slot is still null, so the first non-null value
        /// wins and later calls cannot replace it. Passing null leaves that slot open for a later
        /// call.
        /// </summary>
        public static void Init(IMarshaler.FreePtrFunction freePtrFunc, IMarshaler.FreeArrayFunction freeArrayFunc)
        {
            if (freePtrFunction == null) freePtrFunction = freePtrFunc;
            if (freeArrayFunction == null) freeArrayFunction = freeArrayFunc;
        }

        //marshaling functions
        static DataLayout ToData(object ManagedObj)
        {
            // A null object becomes a default record: id 0 and every pointer and string zero.
            // ArrayToPtr relies on this for null array entries.
            if (ManagedObj == null) return default;
            // An object that is not an Event yields null here, and the id read below then throws
            // NullReferenceException, so only Event instances may be passed.
            Structures.Event obj = ManagedObj as Structures.Event;
            // The strings become native UTF-16 buffers only when the record itself is written by
            // Marshal.StructureToPtr. Every optional pointer starts at IntPtr.Zero, so an absent
            // value stays zero.
            DataLayout data = new()
            {
                id = obj!.id,
                timePtr = IntPtr.Zero,
                deviceIdPtr = IntPtr.Zero,
                sectionIdPtr = IntPtr.Zero,
                zoneIdPtr = IntPtr.Zero,
                isActivePtr = IntPtr.Zero,
                classNumberPtr = IntPtr.Zero,
                detectorPtr = IntPtr.Zero,
                reasonPtr = IntPtr.Zero,
                localTimePtr = IntPtr.Zero,
                channelPtr = IntPtr.Zero,
                data = obj.data,
                reviewIdPtr = IntPtr.Zero,
                reviewStatePtr = IntPtr.Zero,
                userIdPtr = IntPtr.Zero,
                isClosedPtr = IntPtr.Zero,
                affectPtr = IntPtr.Zero,
                jData = obj.jData,
                deviceAccountPtr = IntPtr.Zero,
                sectionName = obj.sectionName,
                zoneName = obj.zoneName,
                domainName = obj.domainName
            };
            // Each set optional value gets its own CoTaskMem cell sized for its native type, and
            // the value is copied into it. These cells are separate allocations from the record
            // block, so whoever frees a record must also free every non-zero pointer field.
            if (obj.time != null)
            {
                data.timePtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<uint>());
                Marshal.StructureToPtr(obj.time, data.timePtr, false);
            }
            if (obj.deviceId != null)
            {
                data.deviceIdPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<uint>());
                Marshal.StructureToPtr(obj.deviceId, data.deviceIdPtr, false);
            }
            if (obj.sectionId != null)
            {
                data.sectionIdPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<uint>());
                Marshal.StructureToPtr(obj.sectionId, data.sectionIdPtr, false);
            }
            if (obj.zoneId != null)
            {
                data.zoneIdPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<uint>());
                Marshal.StructureToPtr(obj.zoneId, data.zoneIdPtr, false);
            }
            if (obj.isActive != null)
            {
                // The one-byte fields (isActive, classNumber, detector, reason, reviewId,
                // reviewState) get cells of Marshal.SizeOf<byte>(), which is 1 byte.
                data.isActivePtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<byte>());
                Marshal.StructureToPtr(obj.isActive, data.isActivePtr, false);
            }
            if (obj.classNumber != null)
            {
                data.classNumberPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<byte>());
                Marshal.StructureToPtr(obj.classNumber, data.classNumberPtr, false);
            }
            if (obj.detector != null)
            {
                data.detectorPtr= Marshal.AllocCoTaskMem(Marshal.SizeOf<byte>());
                Marshal.StructureToPtr(obj.detector, data.detectorPtr, false);
            }
            if (obj.reason != null)
            {
                data.reasonPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<byte>());
                Marshal.StructureToPtr(obj.reason, data.reasonPtr, false);
            }
            if (obj.localTime != null)
            {
                data.localTimePtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<uint>());
                Marshal.StructureToPtr(obj.localTime, data.localTimePtr, false);
            }
            if (obj.channel != null)
            {
                data.channelPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<Int32>());
                Marshal.StructureToPtr(obj.channel, data.channelPtr, false);
            }
            if (obj.reviewId != null)
            {
                data.reviewIdPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<byte>());
                Marshal.StructureToPtr(obj.reviewId, data.reviewIdPtr, false);
            }
            if (obj.reviewState != null)
            {
                data.reviewStatePtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<byte>());
                Marshal.StructureToPtr(obj.reviewState, data.reviewStatePtr, false);
            }
            if (obj.userId != null)
            {
                data.userIdPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<uint>());
                Marshal.StructureToPtr(obj.userId, data.userIdPtr, false);
            }
            if (obj.isClosed != null)
            {
                // Marshal.SizeOf<bool>() is 4 because a bool marshals as a four-byte Win32 BOOL,
                // so the isClosed and isAffected cells are four bytes wide.
                data.isClosedPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<bool>());
                Marshal.StructureToPtr(obj.isClosed, data.isClosedPtr, false);
            }
            if (obj.isAffected != null)
            {
                data.affectPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<bool>());
                Marshal.StructureToPtr(obj.isAffected, data.affectPtr, false);
            }
            if (obj.deviceAccount != null)
            {
                data.deviceAccountPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<uint>());
                Marshal.StructureToPtr(obj.deviceAccount, data.deviceAccountPtr, false);
            }
            return data;
        }
        /// <summary>
        /// Allocates one dataSize block, builds the record with ToData and writes it in. Passing
        /// false to StructureToPtr skips freeing old contents, which a fresh block does not have.
        /// Null input returns IntPtr.Zero without allocating anything.
        /// </summary>
        static IntPtr StructToPtr(object ManagedObj)
        {
            if (ManagedObj == null) return IntPtr.Zero;
            IntPtr nativeData = Marshal.AllocCoTaskMem(Marshal.SizeOf<DataLayout>());
            DataLayout data = ToData(ManagedObj);
            Marshal.StructureToPtr(data, nativeData, false);
            return nativeData;
        }
        /// <summary>
        /// The pointer must address a full record. MarshalNativeToManaged checks for zero before
        /// calling this, but PtrToObject does not. Reading the record creates new managed strings
        /// from the LPWStr fields, and each optional pointer is turned back into a nullable value
        /// through StructHelper.PtrToNullable.
        /// </summary>
        static Structures.Event PtrToStruct(IntPtr pNativeData)
        {
            DataLayout data = Marshal.PtrToStructure<DataLayout>(pNativeData);
            // The optional members start as null and are filled from their pointer fields just
            // below.
            Structures.Event obj = new()
            {
                id = data.id,
                time = null,
                deviceId = null,
                sectionId = null,
                zoneId = null,
                isActive = null,
                classNumber = null,
                detector = null,
                reason = null,
                localTime = null,
                channel = null,
                data = data.data,
                reviewId = null,
                reviewState = null,
                userId = null,
                isClosed = null,
                isAffected = null,
                jData = data.jData,
                deviceAccount = null,
                sectionName = data.sectionName,
                zoneName = data.zoneName,
                domainName = data.domainName
            };
            // These reads follow the same field set as ToData, so a field added to DataLayout
            // needs a matching write there and a matching read here.
            obj.time = StructHelper.PtrToNullable<uint>(data.timePtr);
            obj.deviceId = StructHelper.PtrToNullable<int>(data.deviceIdPtr);
            obj.sectionId = StructHelper.PtrToNullable<uint>(data.sectionIdPtr);
            obj.zoneId = StructHelper.PtrToNullable<uint>(data.zoneIdPtr);
            obj.isActive = StructHelper.PtrToNullable<byte>(data.isActivePtr);
            obj.classNumber = StructHelper.PtrToNullable<byte>(data.classNumberPtr);
            obj.detector = StructHelper.PtrToNullable<byte>(data.detectorPtr);
            obj.reason = StructHelper.PtrToNullable<byte>(data.reasonPtr);
            obj.localTime = StructHelper.PtrToNullable<uint>(data.localTimePtr);
            obj.channel = StructHelper.PtrToNullable<int>(data.channelPtr);
            obj.reviewId = StructHelper.PtrToNullable<byte>(data.reviewIdPtr);
            obj.reviewState = StructHelper.PtrToNullable<byte>(data.reviewStatePtr);
            obj.userId = StructHelper.PtrToNullable<uint>(data.userIdPtr);
            obj.isClosed = StructHelper.PtrToNullable<bool>(data.isClosedPtr);
            obj.isAffected = StructHelper.PtrToNullable<bool>(data.affectPtr);
            obj.deviceAccount = StructHelper.PtrToNullable<uint>(data.deviceAccountPtr);
            return obj;
        }

        //overriden functions

        public override int GetNativeDataSize()
        {
            return dataSize;
        }

        /// <summary>
        /// Hands the pointer to the delegate from Init; the marshaler itself frees nothing. What
        /// gets released, including the per-field cells and the strings, depends on that delegate.
        /// </summary>
        public override void CleanUpNativeData(IntPtr pNativeData)
        {
            freePtrFunction(pNativeData);
        }

        /// <summary>
        /// The runtime calls this for native-to-managed conversion. A zero pointer maps to null
        /// instead of being dereferenced.
        /// </summary>
        public override object MarshalNativeToManaged(IntPtr pNativeData)
        {
            if (pNativeData == IntPtr.Zero) return null;
            return PtrToStruct(pNativeData);
        }

        /// <summary>
        /// PtrToArray calls this for each element address. There is no zero check, because every
        /// address is computed inside one block.
        /// </summary>
        public override object PtrToObject(IntPtr pNativeData)
        {
            return PtrToStruct(pNativeData);
        }
        public override IntPtr ObjectToPtr(object ManagedObj)
        {
            return StructToPtr(ManagedObj);
        }

        /// <summary>
        /// The cookie string is ignored. The first call creates the single instance and every later
        /// call returns the same one.
        /// </summary>
        public static ICustomMarshaler GetInstance(string cookie = "")
        {
            if (staticInstance == null)
            {
                return staticInstance = new EventMarshaler();
            }
            return staticInstance;
        }


        /// <summary>
        /// Writes the records back to back with stride dataSize. On a 64-bit process dataSize is
        /// 176: a 4-byte id padded to 8, plus 21 pointer-sized fields. Three events then take 528
        /// bytes, and event i starts at arrayPtr + i * 176. Null entries become default records,
        /// while each non-null optional value still gets its own cell.
        /// </summary>
        public override IntPtr ArrayToPtr(object[] array)
        {
            IntPtr arrayPtr = Marshal.AllocCoTaskMem(dataSize * array.Length);
            for (int i = 0; i < array.Length; i++)
                Marshal.StructureToPtr(ToData(array[i]), arrayPtr + i * dataSize, false);
            return arrayPtr;
        }

        /// <summary>
        /// Gives PtrToArray the same stride that ArrayToPtr writes with, so both agree on where
        /// element i lives.
        /// </summary>
        protected override IntPtr ToNextElement(IntPtr current) =>
            current + dataSize;

        /// <summary>
        /// Reads arraySize records starting at pNativeData and casts each one to Event. An
        /// arraySize of 0 gives an empty array.
        /// </summary>
        public Structures.Event[] GetArray(IntPtr pNativeData, uint arraySize)
        {
            object[] objects = PtrToArray(pNativeData, arraySize);
            return Array.ConvertAll(objects, @event => (Structures.Event)@event);
        }

        /// <summary>
        /// Passes the release of the whole array to the function supplied by Init and returns its
        /// Result unchanged.
        /// </summary>
        public override Result FreeArray(IntPtr arrayPtr, uint arraySize)
        {
            return freeArrayFunction(arrayPtr, arraySize);
        }
        /// <summary>
        /// The fields stay in this order because the native side reads them at fixed sequential
        /// offsets. Every optional scalar is an IntPtr to a separate cell, and every string is a
        /// pointer to a null-terminated UTF-16 buffer.
        /// </summary>
        [ComVisible(true)]
        private struct DataLayout
        {
            [MarshalAs(UnmanagedType.U4)]
            public uint id;
            public IntPtr timePtr;
            public IntPtr deviceIdPtr;
            public IntPtr sectionIdPtr;
            public IntPtr zoneIdPtr;
            public IntPtr isActivePtr;
            public IntPtr classNumberPtr;
            public IntPtr detectorPtr;
            public IntPtr reasonPtr;
            public IntPtr localTimePtr;
            public IntPtr channelPtr;
            /// <summary>
            /// LPWStr makes StructureToPtr allocate a native UTF-16 copy of the string; a null
            /// string becomes a zero pointer.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string? data;
            public IntPtr reviewIdPtr;
            public IntPtr reviewStatePtr;
            public IntPtr userIdPtr;
            public IntPtr isClosedPtr;
            public IntPtr affectPtr;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string? jData;
            public IntPtr deviceAccountPtr;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string? sectionName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string? zoneName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string? domainName;
        }
    }
}
