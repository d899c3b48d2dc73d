/*
 * Defines user roles as bit flags with Description keys, so one integer can hold several roles at
 * once.
 */
using System;
using System.ComponentModel;

namespace ArmCross.Models
{
    /// <summary>
    /// Members are listed out of numeric order, with LawyerDom (65536) before Accountant (128), and
    /// bits 4, 8, 512 and 1024 are unused. Test roles with HasFlag or bitwise AND; for example,
    /// Officer | Operator is 12288.
    /// </summary>
    [Flags]
    public enum RolesEnum
    {
        [Description("roleSuperAdmin")]
        SuperAdmin = 1,

        [Description("roleSuperIXTEREN")]
        SuperIXTEREN = 2,

        [Description("roleOrgAdmin")]
        OrgAdmin = 16,

        [Description("roleCrmAdmin")]
        CrmAdmin = 32,

        [Description("roleLawyer")]
        Lawyer = 64,

        [Description("roleNotDomainEngineer")]
        NotDomainEngineer = 256,

        [Description("roleLawyerDom")]
        LawyerDom = 65536,

        [Description("roleAccountant")]
        Accountant = 128,

        [Description("roleDomainAdmin")]
        DomainAdmin = 2048,

        [Description("roleOfficer")]
        Officer = 4096,

        [Description("roleOperator")]
        Operator = 8192,

        [Description("roleEngineer")]
        Engineer = 16384,

        [Description("roleroleHozOrgan")]
        HozOrgan = 32768,

        [Description("rolePoliceSquad")]
        PoliceSquad = 131072,

        [Description("roleSquadDispatcher")]
        SquadDispatcher = 262144,

        [Description("roleTrinket")]
        Trinket = 524288
    }
}
