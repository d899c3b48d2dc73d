using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ArmCross.Utils.StringHelper
{
    public static class StringHelper
    {
        private const string Rus = "абвгдеёжзийклмнопрстуфхцчшщъыьэюя";

        private static readonly string[] Lat =
        {
            "a", "b", "v", "g", "d", "e", "yo", "zh", "z", "i", "y", "k", "l", "m", "n", "o", "p",
            "r", "s", "t", "u", "f", "kh", "ts", "ch", "sh", "shch", "", "y", "", "e", "yu", "ya"
        };

        /// <summary>
        /// MD5 строки (UTF-8) в виде шестнадцатеричной строки в нижнем регистре
        /// </summary>
        public static string ToMD5Hash(this string text)
        {
            return string.Concat(MD5.HashData(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// Первая буква заглавная
        /// </summary>
        public static string MakeUpper(this string text)
        {
            return string.IsNullOrEmpty(text) ? text : char.ToUpper(text[0]) + text.Substring(1);
        }

        /// <summary>
        /// Транслитерация кириллицы латиницей; остальные символы без изменений
        /// </summary>
        public static string Translit(this string text)
        {
            var sb = new StringBuilder();
            foreach (char c in text)
            {
                int i = Rus.IndexOf(char.ToLower(c));
                if (i < 0)
                    sb.Append(c);
                else if (char.IsUpper(c))
                    sb.Append(Lat[i].MakeUpper());
                else
                    sb.Append(Lat[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Транслитерация; mode 0 - для кодового имени: строчные латинские буквы, цифры и '_'
        /// </summary>
        public static string TranslitFromRus(this string text, int mode)
        {
            string result = text.Translit();
            if (mode == 0)
                result = string.Concat(result.ToLower().Select(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' ? c : '_'));
            return result;
        }

        /// <summary>
        /// Числовое "active": 0/1 в пакете заменяется на false/true (UserModel.Active - bool)
        /// </summary>
        public static string ActiveBoolCheck(this string packet)
        {
            return Regex.Replace(packet, "\"active\"\\s*:\\s*([01])\\b", m => "\"active\":" + (m.Groups[1].Value == "1" ? "true" : "false"));
        }
    }
}
