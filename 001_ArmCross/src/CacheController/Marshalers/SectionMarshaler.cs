/*
 * Converts Section objects to and from a native record in which each optional member is a pointer
 * to its own memory block, and IntPtr.Zero marks an absent value. ToData builds that record: it
 * gives each present nullable a CoTaskMem block and hands the zone array to ZoneMarshaler.
 * StructToPtr and ArrayToPtr place records in memory, and PtrToStruct rebuilds a Section from one.
 * Freeing goes through delegates that Init stores, so Init has to run before CleanUpNativeData or
 * FreeArray. GetInstance hands out one shared instance.
 */
using System;
using System.Runtime.InteropServices;
using ArmCross.Utils.CacheController.Structures;

namespace ArmCross.Utils.CacheController.Marshalers
{
	/*NativeToManaged*/
	internal class SectionMarshaler : Marshaler
	{
    #region StructDeclaration

		/// <summary>
		/// Field order, types and Pack = 8 fix the memory image exchanged with native code, and
		/// changing any field shifts every later offset. On 64-bit the record is 104 bytes: id plus
		/// 4 padding bytes (8), name and scheduleIdPtr (24), zonesPtr (32), zonesSize plus padding
		/// (40), then eight pointers (104). On 32-bit every field takes 4 bytes, giving 52.
		/// </summary>
		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
		[ComVisible (true)]
		private struct DataLayout
    {
			[MarshalAs (UnmanagedType.U4)] public uint id;
			/// <summary>
			/// The explicit LPWStr overrides CharSet.Ansi, so name travels as a pointer to a UTF-16
			/// string.
			/// </summary>
			[MarshalAs (UnmanagedType.LPWStr)] public string name; 
			public IntPtr scheduleIdPtr;
      public IntPtr zonesPtr;
			/// <summary>
			/// Element count for zonesPtr; it stays zero when zones is null.
			/// </summary>
			[MarshalAs (UnmanagedType.U4)] public uint zonesSize;
      public IntPtr tracertPtr;
			public IntPtr flagsPtr;
			public IntPtr detectorPtr;
			public IntPtr armPtr;
			public IntPtr physicPtr;
			public IntPtr formPtr;
			public IntPtr delayPtr;
      public IntPtr uidTypePtr;
    }
    #endregion StructDeclaration

    #region Fields
    /// <summary>
    /// Init sets these. CleanUpNativeData and FreeArray call them without a null check, so those
    /// calls throw until Init has supplied them.
    /// </summary>
    private static IMarshaler.FreePtrFunction freePtrFunction = null;
		private static IMarshaler.FreeArrayFunction freeArrayFunction = null;

		private static SectionMarshaler staticInstance;
		/// <summary>
		/// Computed once from the layout above. It serves as the reported native size, the array
		/// stride and the step size.
		/// </summary>
		private static readonly int dataSize = Marshal.SizeOf<DataLayout> ();

    #endregion Fields

		#region Constructors

		protected SectionMarshaler ()
		{
		}

    #endregion Constructors

    #region Functions
    public static void Init (IMarshaler.FreePtrFunction freePtrFunc, IMarshaler.FreeArrayFunction freeArrayFunc)
		{
			// The first non-null delegate is kept, and later Init calls cannot replace it.
			if (freePtrFunction == null) freePtrFunction = freePtrFunc;
			if (freeArrayFunction == null) freeArrayFunction = freeArrayFunc;
		}


		/// <summary>
		/// A null input gives an all-zero record with a null name and zero pointers, which
		/// ArrayToPtr writes for null elements. An object that is not a Section makes the `as` cast
		/// yield null, and reading sect.id then throws.
		/// </summary>
		private static DataLayout ToData (object ManagedObj)
    {
			if (ManagedObj == null)
				return new DataLayout ();

			Section sect = ManagedObj as Section;
			DataLayout returnData = new DataLayout
			{
				id = sect.id,
				name = sect.name,
        scheduleIdPtr = IntPtr.Zero,
        zonesPtr = IntPtr.Zero,
        zonesSize = 0,
        tracertPtr = IntPtr.Zero,
        flagsPtr = IntPtr.Zero,
        detectorPtr = IntPtr.Zero,
        armPtr = IntPtr.Zero,
        physicPtr = IntPtr.Zero,
        formPtr = IntPtr.Zero,
        delayPtr = IntPtr.Zero,
        uidTypePtr = IntPtr.Zero
      };

			// A present optional value gets its own 4-byte block, and the field holds that block's
			// address. These nested blocks are not tracked here; they travel with the record.
			if (sect.scheduleId.HasValue)
			{
				returnData.scheduleIdPtr = Marshal.AllocCoTaskMem (Marshal.SizeOf<uint>());
				// fDeleteOld is false because the block was just allocated and holds nothing to
				// release.
				Marshal.StructureToPtr (sect.scheduleId, returnData.scheduleIdPtr, false);
			}

			if (sect.zones != null)
			{
				// Zones go out as a contiguous native array built by ZoneMarshaler. Their count is
				// stored alongside, so a reader knows how many elements to walk.
				ZoneMarshaler zoneMarshaler = (ZoneMarshaler)ZoneMarshaler.GetInstance ("");
				returnData.zonesPtr = zoneMarshaler.ArrayToPtr (sect.zones);
				returnData.zonesSize = (uint)sect.zones.Length;
			}

			if (sect.tracert.HasValue)
			{
				returnData.tracertPtr = Marshal.AllocCoTaskMem (Marshal.SizeOf<uint>());
				Marshal.StructureToPtr (sect.tracert, returnData.tracertPtr, false);
			}

			if (sect.flags.HasValue)
			{
				returnData.flagsPtr = Marshal.AllocCoTaskMem (Marshal.SizeOf<uint>());
				Marshal.StructureToPtr (sect.flags, returnData.flagsPtr, false);
			}

			if (sect.detector.HasValue)
			{
				returnData.detectorPtr = Marshal.AllocCoTaskMem (Marshal.SizeOf<uint>());
				Marshal.StructureToPtr (sect.detector, returnData.detectorPtr, false);
			}

			if (sect.arm.HasValue)
			{
				returnData.armPtr = Marshal.AllocCoTaskMem (Marshal.SizeOf<uint>());
				Marshal.StructureToPtr (sect.arm, returnData.armPtr, false);
			}

			if (sect.physic.HasValue)
			{
				returnData.physicPtr = Marshal.AllocCoTaskMem (Marshal.SizeOf<uint>());
				Marshal.StructureToPtr (sect.physic, returnData.physicPtr, false);
			}

			if (sect.form.HasValue)
			{
				returnData.formPtr = Marshal.AllocCoTaskMem (Marshal.SizeOf<uint>());
				Marshal.StructureToPtr (sect.form, returnData.formPtr, false);
			}

			if (sect.delay.HasValue)
			{
				returnData.delayPtr = Marshal.AllocCoTaskMem (Marshal.SizeOf<uint>());
				Marshal.StructureToPtr (sect.delay, returnData.delayPtr, false);
			}

      if (sect.uidType.HasValue)
      {
        returnData.uidTypePtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<uint>());
        Marshal.StructureToPtr(sect.uidType, returnData.uidTypePtr, false);
      }

      return returnData;
		}

		/// <summary>
		/// Returns a new block holding one record, or IntPtr.Zero for null. The caller receives
		/// both that block and the nested blocks ToData allocated.
		/// </summary>
		private static IntPtr StructToPtr (object ManagedObj)
		{
			if (ManagedObj == null)
				return IntPtr.Zero;

			IntPtr pNativeData = Marshal.AllocCoTaskMem (Marshal.SizeOf<DataLayout>());
			DataLayout NatvData = ToData (ManagedObj);

			Marshal.StructureToPtr (NatvData, pNativeData, false);
			return pNativeData;
		}


		/// <summary>
		/// Rebuilds a Section. StructHelper.PtrToNullable turns each pointer field back into a
		/// nullable, and ZoneMarshaler.GetArray reads zonesSize elements. Nothing here checks
		/// pNativeData for zero.
		/// </summary>
		private static Section PtrToStruct (IntPtr pNativeData)
		{
			DataLayout MngData = Marshal.PtrToStructure<DataLayout>(pNativeData);
			Section sect = new Section
			{
				id = MngData.id,
				name = MngData.name,

				scheduleId = null,
        zones = null,
        tracert = null,
        flags = null,
        detector = null,
        arm = null,
        physic = null,
        form = null,
        delay = null,
        uidType = null
      };

			sect.scheduleId = StructHelper.PtrToNullable<uint> (MngData.scheduleIdPtr);

			ZoneMarshaler zoneMarshaler = (ZoneMarshaler)ZoneMarshaler.GetInstance ("");
			sect.zones = zoneMarshaler.GetArray (MngData.zonesPtr, MngData.zonesSize);

			sect.tracert = StructHelper.PtrToNullable<uint> (MngData.tracertPtr);
			sect.flags = StructHelper.PtrToNullable<uint> (MngData.flagsPtr);
			sect.detector = StructHelper.PtrToNullable<uint> (MngData.detectorPtr);
			sect.arm = StructHelper.PtrToNullable<uint> (MngData.armPtr);
			sect.physic = StructHelper.PtrToNullable<uint> (MngData.physicPtr);
			sect.form = StructHelper.PtrToNullable<uint> (MngData.formPtr);
			sect.delay = StructHelper.PtrToNullable<uint> (MngData.delayPtr);
      sect.uidType = StructHelper.PtrToNullable<uint>(MngData.uidTypePtr);

      return sect;
    }

    #endregion Functions
    #region ICustomMarshaler_Members

    public override int GetNativeDataSize ()
    {
      return dataSize;
    }

    public override void CleanUpNativeData (IntPtr pNativeData)
    {
			// Release goes to the supplied delegate, not to Marshal.FreeCoTaskMem.
			freePtrFunction (pNativeData);
		}

    public override object MarshalNativeToManaged (IntPtr pNativeData)
    {
			// A zero pointer gives a null Section, whereas PtrToObject reads without this check.
			if (pNativeData == IntPtr.Zero)
				return null;

			return PtrToStruct (pNativeData);
		}

    #endregion ICustomMarshaler_Members
    #region ICustomMarshaler_Extended_Members

    public override object PtrToObject (IntPtr pNativeData)
    {
			return PtrToStruct (pNativeData);
		}

    public override IntPtr ObjectToPtr (object ManagedObj)
    {
			return StructToPtr (ManagedObj);
		}


    public override IntPtr ArrayToPtr(object[] array)
    {
        // Elements are written back to back, dataSize bytes each. For example, three sections on
        // 64-bit take 312 bytes, and the third starts at offset 208.
        IntPtr arrayPtr = Marshal.AllocCoTaskMem(dataSize * array.Length);
        for (int i = 0; i < array.Length; i++)
            Marshal.StructureToPtr(ToData(array[i]), arrayPtr + i * dataSize, false);
        return arrayPtr;
    }

    protected override IntPtr ToNextElement (IntPtr current)
    {
			// Advances by exactly one record, the same stride ArrayToPtr writes with.
			return (IntPtr)((long)current + dataSize);
		}

		#endregion ICustomMarshaler_Extended_Members

		#region Custom_Marshaler_Helper

		//[Note]
		//  This method call by marshaler. DO NOT remove.
		public static System.Runtime.InteropServices.ICustomMarshaler GetInstance (String cookie = "")
		{
			// Creates the instance on first use; the cookie is ignored, so every caller shares one
			// marshaler.
			if (staticInstance == null)
			{
				return staticInstance = new SectionMarshaler ();
			}

			return staticInstance;
		}

		#endregion Custom_Marshaler_Helper

		#region Helpers

		public Section[] GetArray (IntPtr pNativeData, uint arraySize)
		{
			object[] sectionObjArray = PtrToArray (pNativeData, arraySize);
			// Each object returned by the inherited PtrToArray is cast to Section to produce a
			// typed array.
			return Array.ConvertAll (sectionObjArray, sctn => (Section)sctn);
		}

		public override Result FreeArray (IntPtr arrayPtr, uint arraySize)
		{
			// Passes the pointer and count to the supplied delegate and returns its Result
			// unchanged.
			return freeArrayFunction (arrayPtr, arraySize);
		}
		#endregion Helpers
	}
}
