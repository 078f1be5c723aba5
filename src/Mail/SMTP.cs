/*
 * Sends a MailMessage to an SMTP server over one TcpClient, wrapped in an SslStream from the start
 * when IsSSL is set. Send checks that a receiver exists, then SendEmail runs the whole session:
 * Verify connects and logs in with AUTH LOGIN, followed by MAIL FROM, one RCPT TO per To, CC and
 * BCC address, DATA, the built MIME text ending in a lone '.', and QUIT. Every command goes
 * through Dialog, which writes it, reads the reply and accepts only codes in rightCode. Failures
 * raise Error with the server's code or a local code from 900 to 904, and ShowLog sees each
 * command and reply code.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Security;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Text;
using Simple;
using System.Linq;

namespace Simple.Mail
{
    /// <summary>
    /// 简易型邮件发送组件。支持SSL发送（先用SmTp-AUTH  LOGIN验证，再用SSL发送），支持附件。
    /// </summary>
    public class SMTP : IDisposable
    {
        /// <summary>
        /// Set by ConnectToServer on each Verify call. stream is either the NetworkStream or the
        /// SslStream over it, and all commands and replies pass through it.
        /// </summary>
        private TcpClient tcp;
        private Stream stream;
        /// <summary>
        /// 邮件服务器地址
        /// </summary>
        public string Host { get; set; }
        /// <summary>
        /// 邮件服务器端口
        /// </summary>
        public int Port { get; set; }
        /// <summary>
        /// 是否使用SSL
        /// </summary>
        public bool IsSSL { get; set; }
        /// <summary>
        /// 邮箱用户名
        /// </summary>
        public string UserName { get; set; }
        /// <summary>
        /// 邮箱密码
        /// </summary>
        public string Password { get; set; }
        /// <summary>
        /// 邮件字符编码
        /// </summary>
        public string Charset { get; set; }
        /// <summary>
        /// 超时
        /// </summary>
        public int Timeout { get; set; }
        //boundary
        private string boundary = "simple.mail.2010";
        //邮件服务器返回成功码
        string[] rightCode = new string[] { "220", "250", "251", "354", "221", "334", "235" };

        /// <summary>
        /// 当出错时触发
        /// </summary>
        public event ErrorDelegate Error = null;
        /// <summary>
        /// 输出日志
        /// </summary>
        public event ShowLogDelegate ShowLog = null;

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="host">邮件服务器</param>
        /// <param name="port">默认端口为25</param>
        /// <param name="username">邮箱用户名</param>
        /// <param name="password">密码</param>
        /// <returns></returns>
        public SMTP(string host, int port, string username, string password)
        {
            Host = host;
            Port = port;
            UserName = username;
            Password = password;
            // Charset is used for the base64 login strings, the encoded header words and the body.
            // Timeout is in milliseconds and becomes both the send and receive timeout of the
            // socket.
            Charset = "utf-8";
            Timeout = 60000;
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Before any connection both fields are null; that exception, like any other raised on
            // close, is swallowed.
            try
            {
                stream.Close();
                tcp.Close();
            }
            catch { }
        }

        /// <summary>
        /// 获取编码过后的附件字符串
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        private string GetAttachmentStream(string file)
        {
            // The file is opened for reading only, and others may still write to it. A file that
            // cannot be read raises Error with "904" and yields an empty string. The message is
            // still sent, with an empty attachment part.
            try
            {
                using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    byte[] stream = new byte[fs.Length];
                    fs.Read(stream, 0, stream.Length);
                    fs.Close();
                    // The whole file is held in memory and becomes a single base64 string.
                    return Convert.ToBase64String(stream);
                }
            }
            catch (Exception e)
            {
                var args = new MailEventArgs("904");
                args.Message += "\r\n" + e.Message;
                if (Error != null) Error(this, args);
                return string.Empty;
            }
        }

        /// <summary>
        /// 发送命令
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        private bool SendCommand(string cmd)
        {
            var logText = cmd;
            // The AUTH LOGIN password line is recognised by matching the same base64 text Verify
            // builds, and it is logged as ****** instead.
            if (!string.IsNullOrEmpty(Password) && cmd == ExString.ToBase64(Password, Charset) + Environment.NewLine)
                logText = "******" + Environment.NewLine;
            if (ShowLog != null) ShowLog(this, new MailEventArgs(string.Empty, logText));
            // An empty command is logged but nothing is written, and it counts as success.
            if (string.IsNullOrEmpty(cmd)) return true;
            // Every \n not preceded by \r becomes \r\n, so "a\nb\r\n" is sent as "a\r\nb\r\n". The
            // bytes come from Encoding.Default, whose code page depends on the runtime and the
            // machine.
            var data = Encoding.Default.GetBytes(System.Text.RegularExpressions.Regex.Replace(cmd, "(?<!\r)\n", "\r\n"));
            try
            {
                stream.Write(data, 0, data.Length);
                return true;
            }
            catch
            {
                // A failed write raises Error with code 900 and stops the dialog.
                if (Error != null) Error(this, new MailEventArgs("900"));
                return false;
            }
        }

        /// <summary>
        /// 接收响应
        /// </summary>
        /// <returns></returns>
        private string RecvResponse()
        {
            var tmp = new byte[1024];
            var rcv = "000";
            try
            {
                // Reads until the reply's last line ("250 OK", not "250-...") has arrived whole, so
                // no line of a multi-line reply is left for the next command.
                string reply = string.Empty;
                int k;
                do
                {
                    // A continuation line such as "250-SIZE" has '-' after the code and does not
                    // end the loop, while "250 OK" or a bare "250" followed by CRLF at the end of
                    // the text does. A read of 0 bytes also ends it.
                    k = stream.Read(tmp, 0, tmp.Length);
                    reply += Encoding.Default.GetString(tmp, 0, k);
                } while (k > 0 && !System.Text.RegularExpressions.Regex.IsMatch(reply, @"(^|\n)\d{3}(\s[^\n]*)?\n\z"));
                // Only the first three characters are kept, which is the reply code. For example,
                // "250 OK" becomes "250". A closed connection gives an empty string, which matches
                // no success code.
                rcv = reply.Length > 3 ? reply.Substring(0, 3) : reply;
            }
            catch (Exception e)
            {
                // If reading throws, for example on a receive timeout, Error gets code "000"
                // together with the exception message.
                var args = new MailEventArgs(rcv);
                args.Message = e.Message;
                if (Error != null) Error(this, args);
            }
            return rcv;
        }

        /// <summary>
        /// 连接服务器进行交互
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        private bool Dialog(string cmd)
        {
            // Empty commands are skipped with no write or read, and they count as success.
            if (string.IsNullOrEmpty(cmd)) return true;
            if (!SendCommand(cmd)) return false;
            var rcv = RecvResponse();
            if(ShowLog != null) ShowLog(this, new MailEventArgs(rcv, null));
            // Any code in rightCode counts as success for any command, for example 334 after AUTH
            // LOGIN or 354 after DATA.
            if (Array.IndexOf(rightCode, rcv) > -1) return true;
            // Other codes, including "000" and the empty string from a closed connection, raise
            // Error with that code.
            if (Error != null) Error(this, new MailEventArgs(rcv));
            return false;
        }

        /// <summary>
        /// 向服务器发送一组命令
        /// </summary>
        /// <param name="cmds"></param>
        /// <returns></returns>
        private bool Dialog(string[] cmds)
        {
            // Commands run in order and the first failure stops the rest; an empty array returns
            // true.
            foreach (string cmd in cmds)
            {
                if (!Dialog(cmd))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// SSL认证回调，如果不写此回调会出现关闭连接的错误
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="certificate"></param>
        /// <param name="chain"></param>
        /// <param name="sslPolicyErrors"></param>
        /// <returns></returns>
        private bool OnCertificateValidation(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Only a certificate with no policy errors is accepted. A name mismatch or an
            // untrusted chain makes AuthenticateAsClient throw, which ConnectToServer reports as
            // 902.
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;
            return false;
        }

        /// <summary>
        /// 连接服务器
        /// </summary>
        /// <returns></returns>
        private bool ConnectToServer()
        {
            try
            {
                // The constructor resolves Host and connects at once; failing to resolve or
                // connect raises 901.
                tcp = new TcpClient(Host, Port);
                // These timeouts bound each blocking read and write, so a silent server makes
                // RecvResponse throw after Timeout milliseconds.
                tcp.ReceiveTimeout = tcp.SendTimeout = Timeout;
            }
            catch
            {
                if (Error != null) Error(this, new MailEventArgs("901"));
                return false;
            }
            SslStream ssl;
            // With IsSSL the TLS handshake comes before the server greeting, so the port must
            // speak TLS at once; no STARTTLS is sent.
            if (IsSSL) //如果启用SSL
            {
                ssl = new SslStream(tcp.GetStream(), false, new RemoteCertificateValidationCallback(OnCertificateValidation));
                try
                {
                    ssl.AuthenticateAsClient(Host);
                    if (!ssl.IsAuthenticated)
                    {
                        if(Error != null) Error(this, new MailEventArgs("902"));
                        return false;
                    }
                    stream = ssl;
                }
                catch
                {
                    if (Error != null) Error(this, new MailEventArgs("902"));
                    return false;
                }
            }
            else stream = tcp.GetStream();
            string rcv = RecvResponse();
            if (Array.IndexOf(rightCode, rcv) > -1) return true;
            if (Error != null) Error(this, new MailEventArgs(rcv));
            return false;
        }

        /// <summary>
        /// 单认证简单验证，如果成功返回true
        /// </summary>
        /// <returns></returns>
        public Result Verify()
        {
            // Every call opens a new connection and replaces tcp and stream.
            if (!ConnectToServer()) return Result.ConnectionFailed;
            string[] array = new string[4];
            array[0] = string.Format("EHLO {0}{1}", Host, Environment.NewLine);
            array[1] = string.Format("AUTH LOGIN{0}", Environment.NewLine);
            // The user name and password are sent as base64 of their Charset bytes, each answering
            // the server's 334 prompt.
            array[2] = ExString.ToBase64(UserName, Charset) + Environment.NewLine;
            array[3] = ExString.ToBase64(Password, Charset) + Environment.NewLine;
            //如果用完整的用户名验证不了，就用邮箱地址@前面的部分来验证
            if (!Dialog(array))
            {
                if (!UserName.Contains("@")) //如果用户名不包含邮件域名，登录失败
                    return Result.WrongUserName;
                // The retry repeats all four commands, EHLO included, on the same connection,
                // using only the part before '@' as the user name, so "name@domain" becomes
                // "name". A failure at any step, not only the password, maps to these results.
                array[2] = ExString.ToBase64(UserName.Split('@')[0], Charset) + Environment.NewLine;
                if (!Dialog(array)) //再验证一次，如果还不行就报密码错误吧
                    return Result.WrongPassword;
            }
            return Result.OK;
        }

        /// <summary>
        /// 退出发送
        /// </summary>
        /// <returns></returns>
        public bool Quit()
        {
            string cmd = "QUIT" + Environment.NewLine;
            // The stream and socket are closed only when the QUIT reply is accepted; otherwise
            // they stay open for Dispose.
            if (!Dialog(cmd)) return false;
            this.stream.Close();
            this.stream.Dispose();
            tcp.Close();
            return true;
        }

        /// <summary>
        /// 发送邮件
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        private bool SendEmail(MailMessage msg)
        {
            // Verify both connects and logs in, and the failing step has already raised Error, so
            // only false is returned here.
            if (Verify() != Result.OK) return false;
            if (ShowLog != null) ShowLog(this, new MailEventArgs(string.Empty, "连接服务器成功"));
            // Line breaks are stripped from addresses so a CR or LF cannot end the command line
            // early and begin another.
            string cmd = string.Format("MAIL FROM:<{0}>{1}", StripLineBreaks(msg.SenderMail), Environment.NewLine);
            if (!Dialog(cmd)) return false;
            // Every receiver must be accepted; one refused RCPT aborts the whole send.
            if (!Dialog(BuildRCPT(msg))) return false;
            cmd = "DATA" + Environment.NewLine;
            if (!Dialog(cmd)) return false;

            #region build email
            StringBuilder msgs = new StringBuilder();
            // Display names and the subject are always written as Q encoded words in Charset, even
            // when they are plain ASCII.
            msgs.AppendLine(string.Format("From:=?{0}?Q?{1}?=<{2}>", Charset, ExString.ToQuotedPrintable(msg.SenderName, Charset), StripLineBreaks(msg.SenderMail)));
            if (msg.ReceiverList.Count > 0)
                msgs.AppendLine("To:" + BuildReceiverList(msg.ReceiverList));
            if (msg.CC.Count > 0)
                msgs.AppendLine("CC:" + BuildReceiverList(msg.CC));
            // BCC receivers get only their RCPT command; no header names them.
            msgs.AppendLine(string.Format("Subject:=?{0}?Q?{1}?=", Charset, ExString.ToQuotedPrintable(msg.Subject, Charset)));
            // Priority is formatted by its enum name, so Normal gives "X-Priority:Normal" rather
            // than 3.
            msgs.AppendLine(string.Format("X-Priority:{0}", msg.Priority));
            msgs.AppendLine(string.Format("X-MSMail-Priority:{0}", msg.Priority));
            msgs.AppendLine(string.Format("Importance:{0}", msg.Priority));
            msgs.AppendLine(string.Format("X-Priority:{0}", msg.Priority));
            msgs.AppendLine(string.Format("X-Mailer:{0}", "Simple.Mail"));
            msgs.AppendLine("MIME-Version: 1.0");

            string body = new MailBody()
            {
                Text = msg.Body,
                Charset = Charset,
                ContentType = msg.IsHtml ? "text/html" : "text/plain",
                Encoding = "base64"
            }.ToString();

            //如果有附件
            if (msg.Attachments.Count > 0)
            {
                msgs.AppendLine(string.Format("Content-Type: multipart/mixed;"));
                // The boundary parameter sits on a folded continuation line starting with a tab,
                // and the blank line after it ends the top-level headers.
                msgs.AppendLine(string.Format("\tboundary=\"{0}\"", boundary));
                msgs.AppendLine();
                msgs.AppendLine("--" + boundary);
                msgs.AppendLine(body);
                foreach (Attachment item in msg.Attachments)
                {
                    msgs.AppendLine("--" + boundary);
                    // Each attachment is its own application/octet-stream part named after
                    // Attachment.Name, and its content is read from Path at this point.
                    msgs.AppendLine(new MailBody
                            {
                                ContentType = "application/octet-stream",
                                Text = GetAttachmentStream(item.Path),
                                Attachment = item.Name,
                                Encoding = "base64"
                            }.ToString());
                }
                msgs.AppendLine("--" + boundary + "--");
            }
            else
            {
                msgs.AppendLine(body);
            }
            msgs.AppendLine();
            msgs.AppendLine();
            msgs.AppendLine();
            // AppendLine uses Environment.NewLine and SendCommand turns any lone \n into \r\n, so
            // this line always goes out as the CRLF "." CRLF that ends DATA.
            msgs.AppendLine(".");
            #endregion

            // The whole message is written in one command and also passed to ShowLog, and the
            // server's reply to the final '.' decides the result.
            if (!Dialog(msgs.ToString())) return false;
            // Send returns QUIT's result, so a message the server accepted still gives false if
            // QUIT fails.
            return Quit();
        }

        /// <summary>
        /// 使用指定的邮件的内容发送邮件
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public bool Send(MailMessage msg)
        {
            // At least one of To, CC and BCC must have an entry; otherwise Error gets 903 and no
            // connection is made.
            if (msg.CC.Count == 0 && msg.ReceiverList.Count == 0 && msg.BCC.Count == 0)
            {
                if (Error != null) Error(this, new MailEventArgs("903"));
                return false;
            }
            return SendEmail(msg);
        }

        /// <summary>
        /// 构建收件人列表
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        private string BuildReceiverList(IList<Receiver> list)
        {
            StringBuilder str = new StringBuilder();
            foreach (Receiver r in list)
            {
                // Each entry is written as =?charset?Q?name?=<email>, and entries are joined by
                // commas. Trim removes the trailing comma, and an empty list gives an empty
                // string.
                str.AppendFormat("=?{0}?Q?{1}?=<{2}>,", Charset, ExString.ToQuotedPrintable(r.Name, Charset), StripLineBreaks(r.Email));
            }
            return str.ToString().Trim(',');
        }

        /// <summary>
        /// 构建RCPT命令
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        private string[] BuildRCPT(MailMessage msg)
        {
            // RCPT order is To, then CC, then BCC; an address listed twice gets two commands.
            var lists = msg.ReceiverList.Concat(msg.CC).Concat(msg.BCC);
            string[] cmds = new string[lists.Count()];
            int i = 0;
            foreach (var item in lists)
            {
                cmds[i] = string.Format("RCPT TO:<{0}>{1}", StripLineBreaks(item.Email), Environment.NewLine);
                i++;
            }
            return cmds;
        }

        /// <summary>
        /// 去除地址中的回车换行符
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string StripLineBreaks(string value)
        {
            // Null and empty values pass through unchanged; otherwise every CR and LF is removed.
            if (string.IsNullOrEmpty(value)) return value;
            return value.Replace("\r", string.Empty).Replace("\n", string.Empty);
        }
    }
}
