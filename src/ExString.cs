using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Simple.Mail;

namespace Simple
{
    /// <summary>
    /// 字符串扩展：MIME 编码与 NOT LIKE 条件
    /// </summary>
    public static class ExString
    {
        /// <summary>
        /// Base64 encoding of the text's bytes in charset, broken into MIME lines of at most 76
        /// characters.
        /// </summary>
        public static string ToBase64(this string str, string charset)
        {
            byte[] bytes = MailBody.GetEncoding(charset).GetBytes(str ?? string.Empty);
            return Convert.ToBase64String(bytes, Base64FormattingOptions.InsertLineBreaks);
        }

        public static string FromBase64(this string str, string charset)
        {
            return MailBody.GetEncoding(charset).GetString(Convert.FromBase64String(str));
        }

        /// <summary>
        /// Quoted-printable for header encoded-words: every byte outside printable ASCII, and
        /// space, '=', '?' and '_', becomes =XX; no line breaks are added.
        /// </summary>
        public static string ToQuotedPrintable(this string str, string charset)
        {
            if (str == null) return string.Empty;
            StringBuilder sb = new StringBuilder();
            foreach (byte b in MailBody.GetEncoding(charset).GetBytes(str))
            {
                if (b > 32 && b < 127 && b != '=' && b != '?' && b != '_')
                    sb.Append((char)b);
                else
                    sb.AppendFormat("={0:X2}", b);
            }
            return sb.ToString();
        }

        public static string FromQuotedPrintable(this string str, string charset)
        {
            Encoding encoding = MailBody.GetEncoding(charset);
            if (string.IsNullOrEmpty(str)) return string.Empty;
            // A '=' at a line's end is a soft line break.
            str = Regex.Replace(str, "=\r?\n", string.Empty);
            List<byte> bytes = new List<byte>();
            for (int i = 0; i < str.Length; i++)
            {
                if (str[i] == '=' && i + 2 < str.Length && Uri.IsHexDigit(str[i + 1]) && Uri.IsHexDigit(str[i + 2]))
                {
                    bytes.Add(Convert.ToByte(str.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else
                    bytes.AddRange(encoding.GetBytes(str[i].ToString()));
            }
            return encoding.GetString(bytes.ToArray());
        }

        public static bool NotContains(this string str, string value)
        {
            return !str.Contains(value);
        }

        public static bool NotStartsWith(this string str, string value)
        {
            return !str.StartsWith(value);
        }

        public static bool NotEndsWith(this string str, string value)
        {
            return !str.EndsWith(value);
        }
    }
}
