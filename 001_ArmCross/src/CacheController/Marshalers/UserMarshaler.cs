/*
 * Maps User objects to and from a native record that holds strings as UTF-16 pointers and optional
 * members as pointers to separate blocks, with IntPtr.Zero meaning absent. ToData builds the
 * record, and it passes the nested domain through DomainMarshaler. StructToPtr and ArrayToPtr
 * place records in memory, and PtrToStruct reverses the mapping. The free delegates stored by Init
 * back CleanUpNativeData and FreeArray. GetInstance returns one shared marshaler.
 */
using System;
using System.Runtime.InteropServices;
using ArmCross.Utils.CacheController.Structures;

namespace ArmCross.Utils.CacheController.Marshalers
{
	internal class UserMarshaler : Marshaler
	{
    #region StructDeclaration

		//Структура, приходящая из DLL:
		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
		[ComVisible (true)]
		private struct DataLayout
    {
			[MarshalAs (UnmanagedType.U4)] public uint id;
			[MarshalAs (UnmanagedType.LPWStr)] public string name;
			[MarshalAs (UnmanagedType.LPWStr)] public string login;
			[MarshalAs (UnmanagedType.LPWStr)] public string contacts;
			public IntPtr isActivePtr;
			public IntPtr domainIdPtr;
			public IntPtr rolesPtr;
			/// <summary>
			/// Points to an 8-byte block, because phone is a ulong, unlike the 4-byte blocks behind
			/// the other pointers.
			/// </summary>
			public IntPtr phonePtr;
			public IntPtr domainPtr;
			public IntPtr orgIdPtr;
		}
    #endregion StructDeclaration

    #region Fields
    /// <summary>
    /// CleanUpNativeData and FreeArray call these without a null check, so Init must set them
    /// first.
    /// </summary>
    private static IMarshaler.FreePtrFunction freePtrFunction = null;
		private static IMarshaler.FreeArrayFunction freeArrayFunction = null;

		private static UserMarshaler staticInstance;
		/// <summary>
		/// Computed once. It serves as the native size, the array stride and the step size.
		/// </summary>
		private static readonly int dataSize = Marshal.SizeOf<DataLayout> ();

    #endregion Fields

		#region Constructors

		protected UserMarshaler ()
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
		/// A null input gives an all-zero record. An object that is not a User makes the `as` cast
		/// yield null, and reading user.id then throws.
		/// </summary>
		private static DataLayout ToData (object ManagedObj)
    {
			if (ManagedObj == null)
				return new DataLayout ();

			User user = ManagedObj as User;
			DataLayout returnData = new DataLayout
			{
				id = user.id,
				name = user.name,
				login = user.login,
				contacts = user.contacts,
				isActivePtr = IntPtr.Zero,
				domainIdPtr = IntPtr.Zero,
				rolesPtr = IntPtr.Zero,
				phonePtr = IntPtr.Zero,
				domainPtr = IntPtr.Zero,
				orgIdPtr = IntPtr.Zero
			};

			// A present optional value gets its own block, and the field holds that block's
			// address; absent values keep IntPtr.Zero.
			if (user.isActive.HasValue)
			{
				returnData.isActivePtr = Marshal.AllocCoTaskMem (Marshal.SizeOf<bool>());
				Marshal.StructureToPtr (user.isActive, returnData.isActivePtr, false);
			}

			if (user.domainId.HasValue) 
			{ 
				returnData.domainIdPtr = Marshal.AllocCoTaskMem (Marshal.SizeOf<uint>());
				Marshal.StructureToPtr (user.domainId, returnData.domainIdPtr, false);
			}

			if (user.roles.HasValue) 
			{ 
				returnData.rolesPtr = Marshal.AllocCoTaskMem (Marshal.SizeOf<uint>());
				Marshal.StructureToPtr (user.roles, returnData.rolesPtr, false);
			}

			if (user.phone.HasValue) 
			{ 
				returnData.phonePtr = Marshal.AllocCoTaskMem (Marshal.SizeOf<ulong>());
				Marshal.StructureToPtr (user.phone, returnData.phonePtr, false);
			}

			// domain is passed even when it is null, so DomainMarshaler decides what domainPtr
			// holds in that case.
			ICustomMarshaler domainMarshaler = DomainMarshaler.GetInstance ("");
			returnData.domainPtr = domainMarshaler.MarshalManagedToNative (user.domain);

			if (user.orgId.HasValue) 
			{ 
				returnData.orgIdPtr = Marshal.AllocCoTaskMem (Marshal.SizeOf<uint>());
				Marshal.StructureToPtr (user.orgId, returnData.orgIdPtr, false);
			}

			return returnData;
		}
		
		/// <summary>
		/// Returns a new block holding one record, or IntPtr.Zero for null. The caller receives
		/// that block and all nested blocks.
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
		/// Rebuilds a User. StructHelper.PtrToNullable reads the scalars, and DomainMarshaler reads
		/// domain. Nothing here checks pNativeData for zero.
		/// </summary>
		private static User PtrToStruct (IntPtr pNativeData)
		{
			DataLayout MngData = Marshal.PtrToStructure<DataLayout>(pNativeData);

			User user = new User
			{
				id = MngData.id,
				name = MngData.name,
				login = MngData.login,
				contacts = MngData.contacts,

				isActive = null,
				domainId = null,
				roles = null,
				phone = null,
				domain = null,
				orgId = null
			};

			user.isActive = StructHelper.PtrToNullable<bool> (MngData.isActivePtr);
			user.domainId = StructHelper.PtrToNullable<uint> (MngData.domainIdPtr);
			user.roles = StructHelper.PtrToNullable<uint> (MngData.rolesPtr);
			user.phone = StructHelper.PtrToNullable<ulong> (MngData.phonePtr);

			ICustomMarshaler domainMarshaler = DomainMarshaler.GetInstance ("");
			user.domain = (Domain)domainMarshaler.MarshalNativeToManaged (MngData.domainPtr);

			user.orgId = StructHelper.PtrToNullable<uint> (MngData.orgIdPtr);

			return user;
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
			// A zero pointer gives a null User, whereas PtrToObject skips this check.
			if (pNativeData == IntPtr.Zero)
				return null;

			return PtrToStruct (pNativeData);
		}

		public override IntPtr ObjectToPtr (object ManagedObj)
		{
			return StructToPtr (ManagedObj);
		}

		#endregion ICustomMarshaler_Members

		#region ICustomMarshaler_Extended_Members

		public override object PtrToObject (IntPtr pNativeData)
    {
			return PtrToStruct (pNativeData);
		}

    public override IntPtr ArrayToPtr(object[] array)
    {
        // Elements are written back to back; for example, four users on 64-bit take 320 bytes, and
        // the last starts at offset 240.
        IntPtr arrayPtr = Marshal.AllocCoTaskMem(dataSize * array.Length);
        for (int i = 0; i < array.Length; i++)
            Marshal.StructureToPtr(ToData(array[i]), arrayPtr + i * dataSize, false);
        return arrayPtr;
    }

    protected override IntPtr ToNextElement (IntPtr current)
    {
			// Advances by one record, the stride ArrayToPtr uses.
			return (IntPtr)((long)current + dataSize);
		}

		#endregion ICustomMarshaler_Extended_Members

		#region Custom_Marshaler_Helper

		//[Note]
		//  This method call by marshaler. DO NOT remove.
		public static System.Runtime.InteropServices.ICustomMarshaler GetInstance (String cookie = "")
		{
			// Creates the instance on first use and ignores the cookie.
			if (staticInstance == null)
			{
				return staticInstance = new UserMarshaler ();
			}

			return staticInstance;
		}

		#endregion Custom_Marshaler_Helper

		#region Helpers
		
		public User[] GetArray(IntPtr pNativeData, uint arraySize)
		{
			object[] userObjArray = PtrToArray (pNativeData, arraySize);
			// Casts each object from the inherited PtrToArray to User.
			return Array.ConvertAll (userObjArray, usr => (User)usr);
		}

		public override Result FreeArray (IntPtr arrayPtr, uint arraySize)
		{
			// Returns the Result of the supplied delegate unchanged.
			return freeArrayFunction (arrayPtr, arraySize);
		}
		#endregion Helpers
	}
}
