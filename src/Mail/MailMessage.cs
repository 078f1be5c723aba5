/*
 * Holds one e-mail message, either filled in by a caller for SMTP to send or parsed from raw EML
 * text, together with the Receiver and Attachment types it carries. The parsing constructor scans
 * header lines up to the first blank line and remembers the last charset, transfer encoding, file
 * name and boundary it sees. It then hands the remaining text to MailBody, which produces one
 * decoded body, one attachment, or a multipart tree that AttachBody flattens into Bodys and
 * Attachments. Decode turns encoded words into text and is shared with Receiver for display names.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Simple;
using System.Linq;

namespace Simple.Mail
{
    /// <summary>
    /// 邮件内容
    /// </summary>
    public class MailMessage
    {
        /// <summary>
        /// 初始化
        /// </summary>
        public MailMessage()
        {
            // Every list starts empty rather than null, so the parser and SMTP.Send can read Count
            // and add items without checks.
            Subject = string.Empty;
            Attachments = new List<Attachment>();
            CC = new List<Receiver>();
            BCC = new List<Receiver>();
            ReceiverList = new List<Receiver>();
            // This overrides the field initializer of false, so every constructor leaves IsHtml
            // true unless the caller changes it.
            IsHtml = true;
            Priority = MailPriority.Normal;
            // Date keeps this local time when no Date header is present or GetDate cannot parse
            // it.
            Date = DateTime.Now;
            Bodys = new List<string>();
        }
        /// <summary>
        /// 指定发件人和发件人名称来初始化
        /// </summary>
        /// <param name="senderMail"></param>
        /// <param name="senderName"></param>
        public MailMessage(string senderMail, string senderName)
            : this() 
        {
            SenderMail = senderMail;
            SenderName = senderName;
        }

        /// <summary>
        /// 用eml的文本解析
        /// </summary>
        /// <param name="eml"></param>
        public MailMessage(string eml)
            : this()
        {
            Attachments = new List<Attachment>();
            StringReader reader = new StringReader(eml);
            // Parsing state carried across header lines: str is the charset, encod the transfer
            // encoding, fileName any name parameter and boundary the multipart delimiter. A later
            // matching line overwrites an earlier one, so the last one before the blank line wins.
            string line = string.Empty,body= string.Empty,boundary=string.Empty;
            string encod = string.Empty, str = string.Empty, fileName = null;
            // If the text has no blank line, the loop ends after the last line and body stays
            // empty.
            while (reader.Peek() > -1)
            {
                line = reader.ReadLine().Trim();
                string val = string.Empty;
                // val is the text after the first colon, trimmed; a line with no colon, such as a
                // folded continuation, gives an empty val.
                if (line.Contains(':')) val = line.Substring(line.IndexOf(':') + 1).Trim();
                // Headers are matched as lowercase prefixes, so any line starting with these
                // letters in any case is taken for that header.
                if (line.ToLower().StartsWith("date")) GetDate(val);
                // Only the first From line is used; once SenderMail is set, later From lines are
                // ignored.
                if (line.ToLower().StartsWith("from") && string.IsNullOrEmpty(SenderMail))
                {
                    Receiver receiver = new Receiver(val);
                    SenderMail = receiver.Email;
                    SenderName = receiver.Name;
                }
                // To and CC come from their first line only, because the Count checks skip later
                // ones.
                if (line.ToLower().StartsWith("to") && ReceiverList.Count == 0) ReceiverList = ParseReceiverList(val);
                if (line.ToLower().StartsWith("cc") && CC.Count == 0) CC = ParseReceiverList(val);
                if (line.ToLower().StartsWith("message-id")) MessageId = val;
                if (line.ToLower().StartsWith("subject")) Subject = Decode(val);
                // A match anywhere in the line is used instead of StartsWith so that charset, name
                // and boundary are also found on folded continuation lines, which Trim has already
                // unindented. Parameter names match in any case, with spaces allowed around '='.
                if (Regex.IsMatch(line, @"charset\s*=", RegexOptions.IgnoreCase)) str = Regex.Split(line, @"charset\s*=\s*", RegexOptions.IgnoreCase)[1].Split(';')[0].Trim('"');
                if (line.ToLower().StartsWith("content-transfer-encoding")) encod = val;
                // This also matches filename=, since name= is inside it. The value runs to the end
                // of the line with only its quotes removed, so filename="a.txt" gives a.txt after
                // Decode.
                if (Regex.IsMatch(line, @"name\s*=", RegexOptions.IgnoreCase)) fileName = Decode(Regex.Split(line, @"name\s*=\s*", RegexOptions.IgnoreCase)[1].Trim('"'));
                // The boundary is cut at the next ';' and unquoted, so boundary="xyz"; type=...
                // yields xyz.
                if (Regex.IsMatch(line, @"boundary\s*=", RegexOptions.IgnoreCase))
                    boundary = Regex.Split(line, @"boundary\s*=\s*", RegexOptions.IgnoreCase)[1].Split(';')[0].Trim('"');

                // A blank line ends the headers and the rest of the text is the body. Trim('.')
                // removes every leading and trailing '.' character from that text before decoding.
                if (line == string.Empty)
                {
                    body = (reader.ReadToEnd()).Trim('.');
                    break;
                }
            }
            // Without a boundary the body is a single part: a name parameter turns it into one
            // attachment, otherwise it is decoded into Body with the last charset and encoding
            // seen.
            if (string.IsNullOrEmpty(boundary))
            {
                if (string.IsNullOrEmpty(fileName)) Body = MailBody.Decode(body, encod, str);
                else Attachments.Add(new Attachment(fileName,MailBody.GetAttachmentData(body,encod,str)));
            }
            else
            {
                MailBody mb = new MailBody(body, boundary, str,encod);
                // A MailBody without Children is treated as one text part.
                if (mb.Children == null) Body = mb.Text;
                else
                {
                    AttachBody(mb.Children);
                    // When there are several text parts, the last one found depth-first becomes
                    // Body. All of them remain in Bodys. With no text part Body stays null.
                    Body = Bodys.LastOrDefault();
                }
            }
        }

        /// <summary>
        /// Walks the parts depth-first. A part with an attachment name becomes an Attachment with
        /// its decoded bytes, and its children are not visited. A part with children is recursed
        /// into. Any other part is a text leaf appended to Bodys in document order.
        /// </summary>
        private void AttachBody(List<MailBody> list)
        {
            foreach (MailBody mb in list)
            {
                if (mb.Attachment != null)
                {
                    Attachments.Add(new Attachment(mb.Attachment, mb.AttachmentBytes));
                }
                else
                {
                    if (mb.Children == null) Bodys.Add(mb.Text);
                    else AttachBody(mb.Children);
                }
            }
        }


        /// <summary>
        /// 解码字符串
        /// </summary>
        /// <param name="subject"></param>
        /// <returns></returns>
        internal static string Decode(string subject)
        {
            // Quotes are removed first, so a quoted display name made of encoded words is still
            // decoded; text not starting with =? is then returned unchanged.
            subject = subject.Trim('"');
            if (!subject.StartsWith("=?")) return subject;
            // Each encoded word is =?charset?encoding?text?=, where group 1 is the charset, group
            // 2 the encoding letter and group 3 the encoded text.
            Regex reg = new Regex(@"=\?([^?]+)\?([Q|B])\?([^\?]+)\?=", RegexOptions.IgnoreCase);
            var matches = reg.Matches(subject);
            StringBuilder str = new StringBuilder();
            // Only the decoded words are appended, with no separator; plain text between them is
            // not kept. Only the letters Q and B, in either case, add text.
            foreach (Match s in matches)
            {
                if (s.Groups[2].Value.ToLower() == "q") str.Append(ExString.FromQuotedPrintable(s.Groups[3].Value, s.Groups[1].Value));
                if (s.Groups[2].Value.ToLower() == "b") str.Append(ExString.FromBase64(s.Groups[3].Value, s.Groups[1].Value));
            }
            subject = str.ToString();
            return subject;
        }

        /// <summary>
        /// 解析收件人字符串列表
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        internal static List<Receiver> ParseReceiverList(string str)
        {
            // Outer commas are trimmed so a trailing separator adds no empty receiver. An empty
            // string still yields one Receiver, whose Email is empty and whose Name is null.
            str = str.Trim(',');
            List<Receiver> receiver = new List<Receiver>();
            if (!str.Contains(','))
            {
                receiver.Add(new Receiver(str));
                return receiver;
            }
            string[] arr = str.Split(',');
            foreach (string r in arr)
            {
                receiver.Add(new Receiver(r));
            }
            return receiver;
        }

        /// <summary>
        /// Parses a Date header value. When there is a comma, "(CST)" is removed and only the text
        /// between the first and second comma is kept, which drops a leading weekday such as
        /// "Mon,". Any parse failure is swallowed and leaves Date unchanged.
        /// </summary>
        private void GetDate(string date)
        {
            try
            {
                if (date.Contains(",")) date = date.Replace("(CST)", "").Split(',')[1].Trim();
                Date = DateTime.Parse(date);
            }
            catch { }
        }

        /// <summary>
        /// 邮件发送时间
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>
        /// 发件人邮箱
        /// </summary>
        public string SenderMail { get; set; }

        /// <summary>
        /// 发件人姓名
        /// </summary>
        public string SenderName { get; set; }

        /// <summary>
        /// 收件人列表
        /// </summary>
        public IList<Receiver> ReceiverList { get; set; }

        /// <summary>
        /// 抄送列表
        /// </summary>
        public IList<Receiver> CC { get; set; }

        /// <summary>
        /// 密送列表
        /// </summary>
        public IList<Receiver> BCC { get; set; }

        /// <summary>
        /// 附件列表
        /// </summary>
        public IList<Attachment> Attachments { get; set; }

        /// <summary>
        /// 设置邮件优先级。
        /// </summary>
        public MailPriority Priority { get; set; }

        /// <summary>
        /// 邮件主题
        /// </summary>
        public string Subject { get; set; }

        /// <summary>
        /// 邮件的正文
        /// </summary>
        public string Body { get; set; }

        /// <summary>
        /// 是否是HTML，默认为true
        /// </summary>
        public bool IsHtml = false;

        /// <summary>
        /// 收到的邮件所有的body列表
        /// </summary>
        public List<string> Bodys { get; set; }

        /// <summary>
        /// 邮件的ID
        /// </summary>
        public string MessageId { get; set; }

        /// <summary>
        /// 邮件的UniqueId
        /// </summary>
        public string UniqueId { get; set; }

        /// <summary>
        /// 邮件优先级
        /// </summary>
        public enum MailPriority
        {
            /// <summary>
            /// 高
            /// </summary>
            High = 1,
            /// <summary>
            /// 普通
            /// </summary>
            Normal = 3,
            /// <summary>
            /// 低
            /// </summary>
            Low = 5
        }

    }

    /// <summary>
    /// 收件人
    /// </summary>
    public class Receiver
    {
        private string recv;
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="nameAndEmail"></param>
        public Receiver(string nameAndEmail)
        {
            recv = nameAndEmail;
            // Email is the text between the first '<' and the first '>'. Name is the text before
            // '<', passed through MailMessage.Decode.
            int firstIndex = nameAndEmail.IndexOf("<");
            int lastIndex = nameAndEmail.IndexOf(">");
            try
            {
                if (firstIndex > -1 && lastIndex > -1)
                {
                    Email = nameAndEmail.Substring(firstIndex + 1, lastIndex - firstIndex - 1).Trim();
                    Name = MailMessage.Decode(nameAndEmail.Substring(0, firstIndex).Trim());
                    // An empty name, or one equal to the address, is replaced by the address's
                    // local part before '@'.
                    if (Name == Email || string.IsNullOrEmpty(Name))
                        Name = Email.Substring(0, Email.IndexOf("@")).Trim();
                }
                else
                {
                    //只有email时
                    Email = nameAndEmail;
                    // Without angle brackets the whole input is the address and the name is its
                    // local part. With no '@', Substring gets -1 and throws; the catch below keeps
                    // Email and leaves Name unset.
                    Name = nameAndEmail.Substring(0, nameAndEmail.IndexOf("@"));
                }
            }
            catch { }
        }
        /// <summary>
        /// 指定收件人地址和姓名来初始化
        /// </summary>
        /// <param name="email">收件人邮箱</param>
        /// <param name="name">收件人姓名。如果此参数为空或null，则使用邮箱的用户名来当作默认名字</param>
        public Receiver(string email,string name)
        {
            // Unlike the parsing constructor, an empty name with an address lacking '@' throws
            // ArgumentOutOfRangeException to the caller.
            Email = email;
            if (string.IsNullOrEmpty(name))
                Name = email.Substring(0, email.IndexOf("@"));
            else
                Name = name;
        }
        /// <summary>
        /// email地址
        /// </summary>
        public string Email { get; set; }
        /// <summary>
        /// 名字
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 返回邮件名和地址
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Gives Name<Email> with no space and no encoding of the name.
            return string.Format("{0}<{1}>", Name, Email);
        }
    }

    /// <summary>
    /// 邮件附件
    /// </summary>
    public class Attachment
    {
        /// <summary>
        /// 指定文件路径来初始化
        /// </summary>
        /// <param name="path"></param>
        public Attachment(string path)
        {
            Path = path;
            // Only a backslash counts as a separator; with none, LastIndexOf gives -1 and Name is
            // the whole path.
            Name = path.Substring(path.LastIndexOf("\\")+1);
        }
        /// <summary>
        /// 指定文件路径和附件名来发送附件，非常好用，当不希望显示太长的附件名称时用这种方式来发送
        /// </summary>
        /// <param name="path">文件路径</param>
        /// <param name="name">附件名</param>
        public Attachment(string path, string name)
        {
            Path = path;
            Name = name;
        }
        /// <summary>
        /// 用已有的数据和附件名来初始化
        /// </summary>
        /// <param name="name"></param>
        /// <param name="data"></param>
        public Attachment(string name,byte[] data)
        {
            Data = data;
            Name = name;
        }
        /// <summary>
        /// 附件的真实路径
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// 附件名称
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 附件数增
        /// </summary>
        public byte[] Data { get; set; }
    }

}
