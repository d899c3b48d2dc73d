/*
 * Adds native reading and array packing for organizations and device users. An organization's
 * contact is copied straight into Person with Marshal.PtrToStructure, relying on Person's
 * sequential Unicode layout, while its locale goes through LocaleMarshaler; a device user's
 * section ids travel as a separate uint block with a count.
 */
using System;
using System.Runtime.InteropServices;
using ArmCross.Utils.CacheController.Structures;

namespace ArmCross.Utils.CacheController.Marshalers
{
    // The parts of the partial marshalers that were missing: reading the native structs and ArrayToPtr.
    public partial class OrganizationMarshaler
    {
        static Structures.Organization PtrToStruct(IntPtr pNativeData)
        {
            DataLayout data = Marshal.PtrToStructure<DataLayout>(pNativeData);
            // A zero contact pointer gives a null contact instead of a read from address zero.
            Structures.Organization obj = new()
            {
                id = data.id,
                inn = data.inn,
                officialName = data.officialName,
                shortName = data.shortName,
                kpp = data.kpp,
                ogrn = data.ogrn,
                address = data.address,
                contact = data.contactPtr == IntPtr.Zero ? null : Marshal.PtrToStructure<Structures.Person>(data.contactPtr),
                locale = (Structures.Locale)LocaleMarshaler.GetInstance().MarshalNativeToManaged(data.localePtr)
            };
            return obj;
        }

        public override IntPtr ArrayToPtr(object[] array)
        {
            // Same back-to-back packing as the other marshalers: element i sits at offset i times
            // dataSize.
            IntPtr arrayPtr = Marshal.AllocCoTaskMem(dataSize * array.Length);
            for (int i = 0; i < array.Length; i++)
                Marshal.StructureToPtr(ToData(array[i]), arrayPtr + i * dataSize, false);
            return arrayPtr;
        }
    }

    internal partial class DeviceUserMarshaler
    {
        private static DataLayout ToData(object ManagedObj)
        {
            if (ManagedObj == null) { return new DataLayout(); }

            // For anything that is not a DeviceUser, user is null and user.id throws.
            var user = ManagedObj as DeviceUser;
            var data = new DataLayout
            {
                id = user.id,
                name = user.name,
                comment = user.comment,
                phone = user.phone,
                sectionIdsPtr = IntPtr.Zero,
                sectionIdsSize = 0
            };
            if (user.sectionIds != null)
            {
                // Example: ids {4, 9} take an 8-byte block and size 2. Marshal.Copy has no uint[]
                // overload, so the array is viewed as int[] through object; the bits copy
                // unchanged, so ids above int.MaxValue survive.
                data.sectionIdsPtr = Marshal.AllocCoTaskMem(sizeof(uint) * user.sectionIds.Length);
                Marshal.Copy((int[])(object)user.sectionIds, 0, data.sectionIdsPtr, user.sectionIds.Length);
                data.sectionIdsSize = (uint)user.sectionIds.Length;
            }
            return data;
        }

        private static DeviceUser PtrToStruct(IntPtr pNativeData)
        {
            var data = Marshal.PtrToStructure<DataLayout>(pNativeData);
            // sectionIds is always a non-null array after reading, empty when the count is 0.
            var user = new DeviceUser
            {
                id = data.id,
                name = data.name,
                comment = data.comment,
                phone = data.phone,
                sectionIds = new uint[data.sectionIdsSize]
            };
            // With a zero count no copy happens, so a zero pointer is accepted.
            if (data.sectionIdsSize > 0)
                Marshal.Copy(data.sectionIdsPtr, (int[])(object)user.sectionIds, 0, (int)data.sectionIdsSize);
            return user;
        }

        public override IntPtr ArrayToPtr(object[] array)
        {
            IntPtr arrayPtr = Marshal.AllocCoTaskMem(dataSize * array.Length);
            for (int i = 0; i < array.Length; i++)
                Marshal.StructureToPtr(ToData(array[i]), arrayPtr + i * dataSize, false);
            return arrayPtr;
        }
    }
}
