/*
 * Turns an enum value into display text: the Description attribute on its member if there is one,
 * otherwise the value's own name.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;

namespace ArmCross.Utils;

public static class EnumExt
{
    public static string GetDescription(this Enum @enum)
    {
        var type = @enum.GetType();

        // Lookup is by the ToString name, so a value with no single named member finds no member
        // and falls back to ToString.
        var memInfo = type.GetMember(@enum.ToString());

        if (memInfo != null && memInfo.Length > 0)
        {
            var attrs = memInfo[0].GetCustomAttributes(
                typeof(System.ComponentModel.DescriptionAttribute),
                false);

            if (attrs != null && attrs.Count() > 0)
            {
                return ((System.ComponentModel.DescriptionAttribute)attrs.ElementAt(0)).Description;
            }
        }

        return @enum.ToString();
    }
}
