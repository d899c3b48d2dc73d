/*
 * Defines parameter value types as single-bit flags. Newtonsoft.Json writes and reads them as
 * strings, using each member's EnumMember value as the JSON text.
 */
using ArmCross.Models;
using ArmCross.Services.SoundService;
using ArmCross.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using ArmCross.Models.SearchItemModel;

namespace ArmCross.Models
{
    /// <summary>
    /// Each member is a distinct bit, so values can be OR-combined and tested with HasFlag; for
    /// example, Int | Bool equals 3. No member is 0, so a zero value matches no name.
    /// </summary>
    [Flags]
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ParameterTypesEnum
    {
        /// <summary>
        /// The EnumMember Value is the JSON string. Renaming a C# member leaves JSON unchanged, but
        /// editing a Value string changes what is read and written.
        /// </summary>
        [EnumMember(Value = "int")]
        Int = 0b_0000000000000001,

        [EnumMember(Value = "bool")]
        Bool = 0b_0000000000000010,

        [EnumMember(Value = "time")]
        Time = 0b_0000000000000100,

        [EnumMember(Value = "time_utc_group")]
        TimeUtcGroup = 0b_0000000000001000,

        [EnumMember(Value = "time_m_utc")]
        TimeUTC = 0b_0000000000010000,

        [EnumMember(Value = "hour_utc")]
        HourUTC = 0b_0000000000100000,

        [EnumMember(Value = "list")]
        List = 0b_0000000001000000,

        [EnumMember(Value = "zone")]
        Zone = 0b_0000000010000000,

        [EnumMember(Value = "zones")]
        Zones = 0b_0000000100000000,

        [EnumMember(Value = "group")]
        Group = 0b_0000001000000000,

        [EnumMember(Value = "float")]
        Float = 0b_0000010000000000,

        [EnumMember(Value = "xfloat")]
        XFloat = 0b_0000100000000000,

        [EnumMember(Value = "bit_mask")]
        BitMask = 0b_0001000000000000,

        [EnumMember(Value = "section")]
        Section = 0b_0010000000000000,

        [EnumMember(Value = "sections")]
        Sections = 0b_0100000000000000,

        [EnumMember(Value = "time_zone")]
        TimeZone = 0b_1000000000000000,

        /// <summary>
        /// From here the literals pass 16 bits: TimeZoneM is 65536 and DurationM is 524288, both
        /// still within the default int underlying type.
        /// </summary>
        [EnumMember(Value = "time_zone_m")]
        TimeZoneM = 0b_10000000000000000,

        [EnumMember(Value = "week")]
        Week = 0b_100000000000000000,

        [EnumMember(Value = "duration_s")]
        DurationS = 0b_1000000000000000000,

        [EnumMember(Value = "duration_m")]
        DurationM = 0b_10000000000000000000,
    }
}
