/*
 * Maps Site objects to and from a native record that holds strings as UTF-16 pointers and optional
 * members as pointers, with IntPtr.Zero meaning absent. ToData fills the record: it gives nullable
 * scalars their own CoTaskMem blocks, sends domain and contract through their marshalers and
 * devices through DeviceMarshaler as a counted array, and copies location directly. PtrToStruct
 * undoes each step, reading location back through LocationMarshaler. Init must supply the free
 * delegates before CleanUpNativeData or FreeArray runs. GetInstance returns one shared marshaler.
 */
using System;
using System.Runtime.InteropServices;
using ArmCross.Utils.CacheController.Structures;

namespace ArmCross.Utils.CacheController.Marshalers
{
	/*NativeToManaged*/
	internal class SiteMarshaler : Marshaler
	{
    #region StructDeclaration

		//Структура, приходящая из DLL:
		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
		[ComVisible (true)]
		private struct DataLayout
    {
			[MarshalAs (UnmanagedType.U4)] public uint id;
			[MarshalAs (UnmanagedType.LPWStr)] public string name;
			[MarshalAs (UnmanagedType.LPWStr)] public string comment;
			[MarshalAs (UnmanagedType.LPWStr)] public string extra;
			/// <summary>
			/// Points to a block sized by Marshal.SizeOf&lt;bool&gt;, which is 4 because bool
			/// marshals as a 4-byte BOOL by default; isDelegatedPtr and isSitePlanExistsPtr work
			/// the same way.
			/// </summary>
			public IntPtr isCrossingPtr;
			public IntPtr domainPtr;
			[MarshalAs (UnmanagedType.LPWStr)] public string address;
			public IntPtr contractPtr;
			public IntPtr contractStatusPtr;
			public IntPtr typePtr;
			public IntPtr categoryPtr;
			public IntPtr armModePtr;
			public IntPtr isDelegatedPtr;
			public IntPtr devicesPtr;
			/// <summary>
			/// Element count for devicesPtr; it stays zero when devices is null.
			/// </summary>
			[MarshalAs (UnmanagedType.U4)] public uint devicesSize;
			public IntPtr domainIdPtr;
			public IntPtr locationPtr;
			public IntPtr contractIdPtr;
			public IntPtr isSitePlanExistsPtr;
		}
		#endregion StructDeclaration

		#region Fields
		/// <summary>
		/// Init sets these. CleanUpNativeData and FreeArray call them without a null check, so they
		/// must be set first.
		/// </summary>
		private static IMarshaler.FreePtrFunction freePtrFunction = null;
		private static IMarshaler.FreeArrayFunction freeArrayFunction = null;

		private static SiteMarshaler staticInstance;
		/// <summary>
		/// Computed once from the layout above. It serves as the native size, the array stride and
		/// the step size.
		/// </summary>
		private static readonly int dataSize = Marshal.SizeOf<DataLayout> ();

    #endregion Fields

		#region Constructors

		protected SiteMarshaler ()
		{
		}

    #endregion Constructors
		#region StructHelpers
		public static void Init (IMarshaler.FreePtrFunction freePtrFunc, IMarshaler.FreeArrayFunction freeArrayFunc)
		{
			if (freePtrFunction == null) freePtrFunction = freePtrFunc;
			// The first non-null delegate is kept, and later Init calls cannot replace it.
			if (freeArrayFunction == null) freeArrayFunction = freeArrayFunc;
		}


		/// <summary>
		/// A null input gives an all-zero record. An object that is not a Site makes the `as` cast
		/// yield null, and reading site.id then throws.
		/// </summary>
		private static DataLayout ToData (object ManagedObj)
    {
			if (ManagedObj == null)
				return new DataLayout ();

			Site site = ManagedObj as Site;
			DataLayout returnData = new DataLayout
			{
				id = site.id,
				name = site.name,
				comment = site.comment,
				extra = site.extra,
				isCrossingPtr = IntPtr.Zero,
				domainPtr = IntPtr.Zero,
				address = site.address,
				contractPtr = IntPtr.Zero,
				contractStatusPtr = IntPtr.Zero,
				typePtr = IntPtr.Zero,
				categoryPtr = IntPtr.Zero,
				armModePtr = IntPtr.Zero,
				isDelegatedPtr = IntPtr.Zero,
				devicesPtr = IntPtr.Zero,
				devicesSize = 0,
				domainIdPtr = IntPtr.Zero,
				locationPtr = IntPtr.Zero,
				contractIdPtr = IntPtr.Zero,
				isSitePlanExistsPtr = IntPtr.Zero
			};

			// A present optional value gets its own block, and the field holds that block's
			// address. fDeleteOld is false because each block is new.
			if (site.isCrossing.HasValue)
			{
				returnData.isCrossingPtr = Marshal.AllocCoTaskMem (Marshal.SizeOf<bool>());
				Marshal.StructureToPtr (site.isCrossing, returnData.isCrossingPtr, false);
			}

			// domain is passed even when it is null, so DomainMarshaler decides what domainPtr
			// holds in that case; contract follows the same rule below.
			ICustomMarshaler domainMarshaler = DomainMarshaler.GetInstance ("");
			returnData.domainPtr = domainMarshaler.MarshalManagedToNative (site.domain);

			ICustomMarshaler contractMarshaler = ContractMarshaler.GetInstance ("");
			returnData.contractPtr = contractMarshaler.MarshalManagedToNative (site.contract);

			// contractStatus, and contractId further down, are signed, so their blocks are sized
			// for int rather than uint.
			if (site.contractStatus.HasValue)
			{
				returnData.contractStatusPtr = Marshal.AllocCoTaskMem (Marshal.SizeOf<int>());
				Marshal.StructureToPtr (site.contractStatus, returnData.contractStatusPtr, false);
			}

			if (site.type.HasValue)
			{
				returnData.typePtr = Marshal.AllocCoTaskMem (Marshal.SizeOf<uint>());
				Marshal.StructureToPtr (site.type, returnData.typePtr, false);
			}

			if (site.category.HasValue)
			{
				returnData.categoryPtr = Marshal.AllocCoTaskMem (Marshal.SizeOf<uint>());
				Marshal.StructureToPtr (site.category, returnData.categoryPtr, false);
			}

			if (site.armMode.HasValue)
			{
				returnData.armModePtr = Marshal.AllocCoTaskMem (Marshal.SizeOf<uint>());
				Marshal.StructureToPtr (site.armMode, returnData.armModePtr, false);
			}

			if (site.isDelegated.HasValue)
			{
				returnData.isDelegatedPtr = Marshal.AllocCoTaskMem (Marshal.SizeOf<bool>());
				Marshal.StructureToPtr (site.isDelegated, returnData.isDelegatedPtr, false);
			}

			// Devices go out as a contiguous array built by DeviceMarshaler, with the count stored
			// beside it for the reader.
			if (site.devices != null)
			{
				DeviceMarshaler devMarshaler = (DeviceMarshaler)DeviceMarshaler.GetInstance ("");
				returnData.devicesPtr = devMarshaler.ArrayToPtr (site.devices);
				returnData.devicesSize = (uint)site.devices.Length;
			}

			if (site.domainId.HasValue)
			{
				returnData.domainIdPtr = Marshal.AllocCoTaskMem (Marshal.SizeOf<uint>());
				Marshal.StructureToPtr (site.domainId, returnData.domainIdPtr, false);
			}

			// location is written with its own managed layout through StructureToPtr, but
			// PtrToStruct reads it through LocationMarshaler. That marshaler must therefore read
			// the same layout that Location writes.
			if (site.location != null)
			{
				returnData.locationPtr = Marshal.AllocCoTaskMem (Marshal.SizeOf<Location>());
				Marshal.StructureToPtr (site.location, returnData.locationPtr, false);
			}

			if (site.contractId.HasValue)
			{
				returnData.contractIdPtr = Marshal.AllocCoTaskMem (Marshal.SizeOf<int>());
				Marshal.StructureToPtr (site.contractId, returnData.contractIdPtr, false);
			}

			if (site.isSitePlanExists.HasValue)
			{
				returnData.isSitePlanExistsPtr = Marshal.AllocCoTaskMem (Marshal.SizeOf<bool>());
				Marshal.StructureToPtr (site.isSitePlanExists, returnData.isSitePlanExistsPtr, false);
			}

			return returnData;
		}

		/// <summary>
		/// Returns a new block holding one record, or IntPtr.Zero for null. The caller receives
		/// that block and every nested block ToData allocated.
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
		/// Rebuilds a Site. Scalars come back through StructHelper.PtrToNullable, and nested
		/// objects and devices come back through their own marshalers. Nothing here checks
		/// pNativeData for zero.
		/// </summary>
		private static Site PtrToStruct (IntPtr pNativeData)
		{
			DataLayout MngData = Marshal.PtrToStructure<DataLayout>(pNativeData);

			Site site = new Site
			{
				id = MngData.id,
				name = MngData.name,
				comment = MngData.comment,
				extra = MngData.extra,

				isCrossing = null,
				domain = null,
				address = MngData.address,
				contract = null,
				contractStatus = null,
				type = null,
				category = null,
				armMode = null,
				isDelegated = null,
				devices = null,
				domainId = null,
				location = null,
				contractId = null,
				isSitePlanExists = null
			};

			site.isCrossing = StructHelper.PtrToNullable<bool> (MngData.isCrossingPtr);

			ICustomMarshaler domainMarshaler = DomainMarshaler.GetInstance ("");
			// The result is cast to Domain, so domainPtr must hold what DomainMarshaler produces;
			// contractPtr relies on ContractMarshaler in the same way.
			site.domain = (Domain)domainMarshaler.MarshalNativeToManaged (MngData.domainPtr);

			ICustomMarshaler contractMarshaler = ContractMarshaler.GetInstance ("");
			site.contract = (Contract)contractMarshaler.MarshalNativeToManaged (MngData.contractPtr);

			site.contractStatus = StructHelper.PtrToNullable<int> (MngData.contractStatusPtr);
			site.type = StructHelper.PtrToNullable<uint> (MngData.typePtr);
			site.category = StructHelper.PtrToNullable<uint> (MngData.categoryPtr);
			site.armMode = StructHelper.PtrToNullable<uint> (MngData.armModePtr);
			site.isDelegated = StructHelper.PtrToNullable<bool> (MngData.isDelegatedPtr);

			DeviceMarshaler devMarshaler = (DeviceMarshaler)DeviceMarshaler.GetInstance ("");
			// Reads devicesSize elements starting at devicesPtr.
			site.devices = devMarshaler.GetArray (MngData.devicesPtr, MngData.devicesSize);

			site.domainId = StructHelper.PtrToNullable<uint> (MngData.domainIdPtr);

			ICustomMarshaler locationMarshaler = LocationMarshaler.GetInstance ("");
			site.location = (Location)locationMarshaler.MarshalNativeToManaged (MngData.locationPtr);

			site.contractId = StructHelper.PtrToNullable<int> (MngData.contractIdPtr);
			site.isSitePlanExists = StructHelper.PtrToNullable<bool> (MngData.isSitePlanExistsPtr);

			return site;
		}

		#endregion StructHelpers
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
			// A zero pointer gives a null Site, whereas PtrToObject reads without this check.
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
        // Elements are written back to back, dataSize bytes each. For example, two sites on 64-bit
        // take 304 bytes, and the second starts at offset 152. Null elements become zeroed
        // records.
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
			// Creates the instance on first use; the cookie is ignored, so all callers share it.
			if (staticInstance == null)
			{
				return staticInstance = new SiteMarshaler ();
			}

			return staticInstance;
		}

		#endregion Custom_Marshaler_Helper

		#region Helpers

		public Site[] GetArray (IntPtr pNativeData, uint arraySize)
		{
			object[] siteObjArray = PtrToArray (pNativeData, arraySize);
			// Each object returned by the inherited PtrToArray is cast to Site to produce a typed
			// array.
			return Array.ConvertAll (siteObjArray, site => (Site)site);
		}

		public override Result FreeArray (IntPtr arrayPtr, uint arraySize)
		{
			// Passes the pointer and count to the supplied delegate and returns its Result.
			return freeArrayFunction (arrayPtr, arraySize);
		}
		#endregion Helpers
	}
}
