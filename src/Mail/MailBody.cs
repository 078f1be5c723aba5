using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
namespace Simple.Mail
{
	/// <summary>
	/// Email body.
	/// </summary>
    public class MailBody
    {
        /// <summary>
        /// Child mails
        /// </summary>
        public List<MailBody> Children { get; set; }
        /// <summary>
        /// MIME type
        /// </summary>
        public string ContentType { get; set; }
        /// <summary>
        /// The identifier separating each child
        /// </summary>
        public string Boundary { get; set; }
        /// <summary>
        /// Character set of this email
        /// </summary>
        public string Charset { get; set; }
        /// <summary>
        /// Content.
        /// </summary>
        public string Text { get; set; }
        /// <summary>
        /// Content encoding.
        /// </summary>
        public string Encoding { get; set; }
        /// <summary>
        /// Attachment filename
        /// </summary>
        public string Attachment { get; set; }
        /// <summary>
        /// Attachment data.
        /// </summary>
        public byte[] AttachmentBytes { get; private set; }
        /// <summary>
        /// Create new body.
        /// </summary>
        public MailBody()
        {
        }

        /// <summary>
        /// Create body from header.
        /// </summary>
        /// <param name="body"></param>
        public MailBody(string body)
        {
            // The trim keeps a leading blank line from ending the headers before any are read.
            StringReader reader = new StringReader(body.Trim());
            String line = String.Empty;
            String tmp = String.Empty;
            String val;
            while (reader.Peek() != -1)
            {
                //Read one line
                line = reader.ReadLine().Trim();
                // Reset for each line so a line without a colon never reuses the previous header's
                // value.
                val = String.Empty;
                //Get head information
                if (line.Contains(':'))
                    val = line.Split(':')[1].Trim();
                if (line.ToLower().StartsWith("content-type"))
                    ContentType = val.Split(';')[0].Trim();
                // A match anywhere in the line also finds "filename=" in Content-Disposition, so the
                // last matching line sets Attachment, and catches folded lines such as
                // "\tcharset=...". Parameter names match in any case, with spaces allowed around '='.
                if (Regex.IsMatch(line, @"name\s*=", RegexOptions.IgnoreCase))
                    Attachment = MailMessage.Decode(Regex.Split(line, @"name\s*=\s*", RegexOptions.IgnoreCase)[1].Trim('"'));
                if (Regex.IsMatch(line, @"charset\s*=", RegexOptions.IgnoreCase))
                    Charset = Regex.Split(line, @"charset\s*=\s*", RegexOptions.IgnoreCase)[1].Split(';')[0].Trim('"');
                if (Regex.IsMatch(line, @"boundary\s*=", RegexOptions.IgnoreCase))
                    Boundary = Regex.Split(line, @"boundary\s*=\s*", RegexOptions.IgnoreCase)[1].Split(';')[0].Trim('"');
                if (line.ToLower().StartsWith("content-transfer-encoding"))
                    Encoding = line.Split(':')[1].Trim();
                // The first blank line ends the headers. ReadToEnd takes the rest as the body, so
                // no header after it is read and the loop stops.
                if (line == String.Empty)
                    tmp = reader.ReadToEnd().Trim();
            }

            if (string.IsNullOrEmpty(Charset))Charset = "gb2312";
            //Get content
            if (Boundary != null)
            {
                //Read all child content
                string[] mails = tmp.Split(new string[] { "--" + Boundary }, StringSplitOptions.None);
                // Index 0 is the preamble and the last item is the closing "--" and epilogue. For
                // example, "x--B a--B b--B--" splits into ["x"," a"," b","--"], and only " a" and
                // " b" are parsed.
                for (int i = 1; i < mails.Length - 1; i++)
                {
                    // Parts without a transfer-encoding header are dropped. Children stays null
                    // when no part qualifies.
                    if (!mails[i].ToLower().Contains("content-transfer-encoding"))
                        continue;
                    if (Children == null)
                        Children = new List<MailBody>();
                    Children.Add(new MailBody(mails[i]));
                }
            }
            else
            {
                //Get attachment content
                if (this.Attachment == null)
                    Text = Decode(tmp, Encoding, Charset);
                else
                {
                    // Attachment parts keep their data only in AttachmentBytes, and Text stays
                    // null.
                    AttachmentBytes = GetAttachmentData(tmp, Encoding, Charset);
                }
            }
        }

        /// <summary>
        /// Create body from content split by the boundary
        /// </summary>
        /// <param name="body"></param>
        /// <param name="boundary"></param>
        /// <param name="charset"></param>
        /// <param name="encoding"></param>
        public MailBody(string body, string boundary, string charset, string encoding)
        {
            Boundary = boundary;
            // Every split item is tried here, and the encoding check at 128 is what drops the
            // preamble and closing items.
            string[] items = body.Split(new string[] { "--" + boundary }, StringSplitOptions.None);
            foreach (string item in items)
            {
                if (!item.ToLower().Contains("content-transfer-encoding"))
                    continue;
                if (Children == null)
                    Children = new List<MailBody>();
                Children.Add(new MailBody(item));
            }

        }

        /// <summary>
        /// Get encoding.
        /// </summary>
        /// <param name="charset"></param>
        /// <returns></returns>
        internal static Encoding GetEncoding(string charset)
        {
            // Encoding.Default is returned for an empty or unknown charset. An unrecognised name
            // throws inside GetEncoding and is swallowed.
            Encoding code = System.Text.Encoding.Default;

            if (string.IsNullOrEmpty(charset))
                return code;

            try
            {
                code = System.Text.Encoding.GetEncoding(charset);
            }
            catch
            {
            }
            return code;
        }

        /// <summary>
        /// Get attachment data.
        /// </summary>
        /// <param name="str"></param>
        /// <param name="encoding"></param>
        /// <param name="charset"></param>
        /// <returns></returns>
        internal static byte[] GetAttachmentData(string str, string encoding, string charset)
        {
            // Matching is case-insensitive, and a null encoding falls to the default branch.
            switch ((encoding ?? string.Empty).ToLower())
            {
                case "base64":
                    return Convert.FromBase64String(str);
                case "quoted-printable":
                    // The bytes come from Encoding.Default, not from charset.
                    return System.Text.Encoding.Default.GetBytes(ExString.FromQuotedPrintable(str, null));
                default:
                    return GetEncoding(charset).GetBytes(str); ;
            }
        }

        /// <summary>
        /// Decode content
        /// </summary>
        /// <param name="str"></param>
        /// <param name="encoding"></param>
        /// <param name="charset"></param>
        /// <returns></returns>
        internal static string Decode(string str, string encoding, string charset)
        {
            // A missing encoding, or one other than base64 or quoted-printable (such as 7bit),
            // returns the text unchanged.
            if (string.IsNullOrEmpty(encoding))
                return str;

            switch (encoding.ToLower())
            {
                case "base64":
                    str = ExString.FromBase64(str, charset);
                    break;
                case "quoted-printable":
                    str = ExString.FromQuotedPrintable(str, charset);
                    break;
                default:
                    break;
            }
            return str;
        }

        /// <summary>
        /// Encode content
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private string Encode(string str)
        {
            if (string.IsNullOrEmpty(Encoding))
                return str;

            switch (Encoding.ToLower())
            {
                case "base64":
                    str = ExString.ToBase64(str, Charset);
                    break;
                case "quoted-printable":
                    str = ExString.ToQuotedPrintable(str, Charset);
                    break;
                default:
                    break;
            }
            return str;
        }
        /// <summary>
        /// Return this object's string representation.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("Content-Type: {0}; {1}", ContentType, Attachment == null ? "" : "name = \"" + Attachment + "\""));
            // Written on a tab-indented continuation line, which the parsing constructor still
            // finds through its Contains check.
            if (Charset != null)
                sb.AppendLine(string.Format("\tcharset=\"{0}\"", Charset));
            sb.AppendLine(string.Format("Content-Transfer-Encoding: {0}", Encoding));
            if (Attachment != null)
                sb.AppendLine(string.Format("Content-Disposition: attachment; filename=\"{0}\"", Attachment));

            // The blank line separates headers from content, as the parser expects.
            sb.AppendLine();
            // Only non-attachment text is encoded. For an attachment, Text is written as is and
            // AttachmentBytes is not written.
            sb.AppendLine(Attachment == null ? Encode(Text) : Text);
            return sb.ToString();
        }
    }
}
