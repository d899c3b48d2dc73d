/*
 * Formats phone numbers for display in two ways. FormatPhoneNumber looks in
 * App.DataService.PhoneMasks for an entry whose digit count and code prefix fit the number. It
 * tries that entry's format strings in turn and returns the first that places every digit, or the
 * bare digits if none does. PhoneNumber strips non-digits and leading zeros and groups what
 * remains by a fixed pattern chosen by length.
 */
using ArmCross.Models;
using ArmCross.Models.PhoneMaskModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ArmCross.Utils
{
    public static class PhoneUtils
    {
        public static string FormatPhoneNumber(ulong phoneNum)
        {
            string phoneNumValue = phoneNum.ToString();

            if (App.DataService.PhoneMasks != null)
            {
                // Candidates must match both the total digit count and the leading code.
                var mask = App.DataService.PhoneMasks.PhoneMasks.Where(m => m.Didgits == phoneNumValue.Length && phoneNumValue.StartsWith(m.Code));

                ArmCross.Models.PhoneMaskModel.PhoneMaskModel? curPh = null;

                if (mask.Count() == 1)
                {
                    curPh = mask.First();
                }
                else if (mask.Count() > 1)
                {
                    // With several candidates, Max picks one by the mask model's own ordering.
                    curPh = mask.Max();
                }

                if (curPh != null && curPh.Masks != null && curPh.Masks.Count > 0)
                {
                    foreach (string format in curPh.Masks)
                    {
                        // The code is cut off anew for each format. In the format, 'C' reinserts
                        // the code, 'x' takes the next digit, a literal digit must equal the next
                        // digit, and any other character is copied as is.
                        var tel = phoneNumValue.Remove(0, curPh.Code.Length);
                        string maskPhone = "";
                        for (int i = 0; i < format.Length; i++)
                        {
                            if (format[i] == 'C') maskPhone += curPh.Code;
                            else if (format[i] == 'x')
                            {
                                if (tel != "")
                                {
                                    maskPhone += tel[0];
                                    tel = tel.Remove(0, 1);
                                }
                                else
                                {
                                    // Too few digits for this format empties the text built so
                                    // far.
                                    maskPhone = "";
                                }
                            }
                            else if (Char.IsDigit(format[i]))
                            {
                                if (tel != "" && format[i] == tel[0])
                                {
                                    maskPhone += tel[0];
                                    tel = tel.Remove(0, 1);
                                }
                                else
                                {
                                    maskPhone = "";
                                }
                            }
                            else maskPhone += format[i];
                        }
                        // A format is accepted only when every digit was placed and the result is
                        // non-empty. For example, code 7, number 79161234567 and format '+C (xxx)
                        // xxx-xx-xx' give '+7 (916) 123-45-67'.
                        if (tel == "" && maskPhone != "")
                        {
                            return maskPhone;
                        }
                    }

                }

            }

            return phoneNumValue;
        }

        public static string PhoneNumber(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;

            // Only digits are kept and leading zeros dropped, so '+0 (12) 345' becomes '12345'.
            value = new Regex(@"\D").Replace(value, string.Empty);
            value = value.TrimStart('0');

            // The '#' patterns fill from the right, so 1234567 gives '123-45-67'. Above ten digits
            // one '#' is appended per extra digit, so 79161234567 gives '7-916-123-45-67'. Values
            // beyond the ulong range make Convert.ToUInt64 throw OverflowException.
            if (value.Length == 5) return Convert.ToUInt64(value).ToString("###-##");
            else if (value.Length == 6) return Convert.ToUInt64(value).ToString("###-###");
            else if (value.Length == 7) return Convert.ToUInt64(value).ToString("###-##-##");
            else if (value.Length == 8) return Convert.ToUInt64(value).ToString("###-###-##");
            else if (value.Length == 9) return Convert.ToUInt64(value).ToString("###-##-##-##");
            else if (value.Length == 10) return Convert.ToUInt64(value).ToString("###-###-####");
            else if (value.Length > 10) return Convert.ToUInt64(value).ToString("#-###-###-##-#" + new string('#', value.Length - 10));
            // Four or fewer digits, including none at all, come back unformatted and possibly
            // empty.
            return value;
        }
    }
}
