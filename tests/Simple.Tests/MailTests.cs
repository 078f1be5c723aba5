/*
 * Runs the SMTP and POP3 clients and the MIME model against real servers on loopback. MailServers
 * is an xUnit class fixture that creates a temporary Maildir, a self-signed certificate, a
 * password file and a POP3 server config. It then starts the POP3 server and a Python SMTP script
 * delivering into the same Maildir, and waits until both accept connections; Dispose stops them
 * and deletes the folder. MailTests empties the mailbox before each test, sends mail over SMTP,
 * reads it back over POP3, and records error codes and log lines through the clients' events.
 * MimeTests parses and writes messages with no network.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Simple.Mail;
using Xunit;

namespace Simple.Tests
{
    /// <summary>
    /// Dovecot (POP3, plain and TLS) and aiosmtpd (SMTP with AUTH LOGIN) on 127.0.0.1, sharing one
    /// Maildir owned by nobody.
    /// </summary>
    public class MailServers : IDisposable
    {
        /// <summary>
        /// The same user and password go into the POP3 password file and the SMTP script's
        /// arguments, so one login works on both servers.
        /// </summary>
        public const string User = "tester@example.com";
        public const string Password = "secret";
        /// <summary>
        /// Each port comes from its own FreePort call while the fixture is built.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "simple-mail-" + Guid.NewGuid().ToString("N"));
        public readonly int Pop3Port = FileTests.FreePort();
        public readonly int Pop3sPort = FileTests.FreePort();
        public readonly int SmtpPort = FileTests.FreePort();
        private readonly Process dovecot;
        private readonly Process smtpd;

        /// <summary>
        /// Matches mail_location in the generated config and is the folder handed to the SMTP
        /// script, so mail sent over SMTP is what POP3 serves.
        /// </summary>
        public string Maildir { get { return Path.Combine(Root, "mail", "Maildir"); } }

        /// <summary>
        /// Runs a command to completion and turns a non-zero exit code into an exception carrying
        /// its stderr, so a broken setup step stops the fixture at once.
        /// </summary>
        private static void Run(string file, string args)
        {
            using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardError = true }))
            {
                p.WaitForExit();
                if (p.ExitCode != 0) throw new Exception(file + " " + args + ": " + p.StandardError.ReadToEnd());
            }
        }

        public MailServers()
        {
            // A Maildir needs its cur, new and tmp subfolders before mail can be stored in it.
            foreach (var dir in new[] { "cur", "new", "tmp" })
                Directory.CreateDirectory(Path.Combine(Maildir, dir));
            Directory.CreateDirectory(Path.Combine(Root, "run"));
            // The root must be traversable and the mail tree owned by nobody:nogroup, because the
            // userdb below accesses mail as that user; chown needs root rights.
            Run("chmod", "755 " + Root);
            Run("chown", "-R nobody:nogroup " + Path.Combine(Root, "mail"));
            // Creates a self-signed certificate for localhost; the TLS test depends on the clients
            // rejecting it.
            Run("openssl", string.Format("req -x509 -newkey rsa:2048 -nodes -subj /CN=localhost -days 2 -keyout {0}/key.pem -out {0}/cert.pem", Root));
            // One passwd-file entry: user, the {PLAIN}-tagged password, then the empty remaining
            // fields.
            System.IO.File.WriteAllText(Path.Combine(Root, "passwd"), User + ":{PLAIN}" + Password + "::::::\n");
            // Braces are doubled because the text passes through string.Format, where {0} is Root,
            // {1} the plain POP3 port and {2} the TLS port. disable_plaintext_auth = no lets the
            // client log in without TLS.
            System.IO.File.WriteAllText(Path.Combine(Root, "dovecot.conf"), string.Format(@"
base_dir = {0}/run
state_dir = {0}/run
log_path = {0}/dovecot.log
protocols = pop3
listen = 127.0.0.1
ssl = yes
ssl_cert = <{0}/cert.pem
ssl_key = <{0}/key.pem
ssl_dh = </usr/share/dovecot/dh.pem
disable_plaintext_auth = no
passdb {{
  driver = passwd-file
  args = scheme=PLAIN {0}/passwd
}}
userdb {{
  driver = static
  args = uid=nobody gid=nogroup home={0}/mail
}}
mail_location = maildir:{0}/mail/Maildir
service pop3-login {{
  inet_listener pop3 {{
    port = {1}
  }}
  inet_listener pop3s {{
    port = {2}
    ssl = yes
  }}
}}
", Root, Pop3Port, Pop3sPort));

            // -F keeps the server in the foreground, so this process id is the one Dispose signals
            // later.
            dovecot = Process.Start(new ProcessStartInfo("/usr/sbin/dovecot", "-F -c " + Path.Combine(Root, "dovecot.conf")) { UseShellExecute = false });
            string launcher = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "smtp_server.py");
            // Arguments are the script, port, Maildir, user and password. Stdin stays redirected
            // and open because Dispose closes it to ask the script to stop.
            smtpd = Process.Start(new ProcessStartInfo("/usr/bin/python3", string.Join(" ", launcher, SmtpPort, Maildir, User, Password))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            // Blocks until the script prints ready, so SMTP is listening before any test runs.
            Assert.Equal("ready", smtpd.StandardOutput.ReadLine());
            // The POP3 server gives no ready signal, so its port is polled every 100 ms; after 102
            // failed tries (about 10 s) the last socket error is rethrown.
            for (int n = 0; ; n++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Pop3Port)) break;
                }
                catch (SocketException)
                {
                    if (n > 100) throw;
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Closes the script's stdin and kills it if it has not exited within 5 s. Then it sends
        /// SIGTERM to the POP3 server and deletes the whole tree, including the certificate and
        /// mail.
        /// </summary>
        public void Dispose()
        {
            smtpd.StandardInput.Close();
            if (!smtpd.WaitForExit(5000)) smtpd.Kill();
            Run("kill", "-TERM " + dovecot.Id);
            dovecot.WaitForExit(5000);
            Directory.Delete(Root, true);
        }

        /// <summary>
        /// Mail arrives in new and may be moved to cur once a POP3 session has seen it, so both
        /// folders are counted.
        /// </summary>
        public string[] Delivered()
        {
            return Directory.GetFiles(Path.Combine(Maildir, "new")).Concat(Directory.GetFiles(Path.Combine(Maildir, "cur"))).ToArray();
        }

        /// <summary>
        /// Makes the server drop the user's open sessions; the pause lets the disconnect take
        /// effect before the client's next command.
        /// </summary>
        public void Kick()
        {
            Run("/usr/bin/doveadm", "-c " + Path.Combine(Root, "dovecot.conf") + " kick " + User);
            Thread.Sleep(200);
        }

        /// <summary>
        /// Deletes every delivered message so each test starts with an empty mailbox.
        /// </summary>
        public void Clear()
        {
            foreach (var file in Delivered())
                System.IO.File.Delete(file);
        }
    }

    /// <summary>
    /// One MailServers instance is shared by every test in the class, while xUnit builds a new
    /// MailTests per test, so the error and log lists start empty each time.
    /// </summary>
    public class MailTests : IClassFixture<MailServers>
    {
        private readonly MailServers servers;
        private readonly List<string> errors = new List<string>();
        private readonly List<string> logs = new List<string>();

        public MailTests(MailServers servers)
        {
            this.servers = servers;
            // Mail left by an earlier test would shift message counts and numbers.
            servers.Clear();
        }

        /// <summary>
        /// port 0 selects the fixture's SMTP port; another port lets a test aim at nothing or at
        /// the TLS POP3 port. Error codes and log lines from the client are collected in the lists.
        /// </summary>
        private SMTP Smtp(string user = MailServers.User, string password = MailServers.Password, int port = 0)
        {
            var smtp = new SMTP("127.0.0.1", port == 0 ? servers.SmtpPort : port, user, password) { Timeout = 10000 };
            smtp.Error += (s, e) => errors.Add(e.Code);
            smtp.ShowLog += (s, e) => logs.Add(e.Log);
            return smtp;
        }

        // Dovecot delays logins after a failed one, longer than POP3's default Timeout.
        private POP3 Pop3(string password = MailServers.Password, int port = 0)
        {
            var pop3 = new POP3("127.0.0.1", port == 0 ? servers.Pop3Port : port, MailServers.User, password) { Timeout = 20000 };
            pop3.Error += (s, e) => errors.Add(e.Code);
            return pop3;
        }

        /// <summary>
        /// Writes the data under the fixture root, so it is deleted with it, and returns the path
        /// for an Attachment.
        /// </summary>
        private string Attachment(string name, byte[] data)
        {
            string path = Path.Combine(servers.Root, name);
            System.IO.File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>
        /// A minimal message with non-ASCII sender name, subject and body and the test mailbox as
        /// recipient, so header and body encoding are exercised on each send.
        /// </summary>
        private static MailMessage Message()
        {
            var msg = new MailMessage("sender@example.com", "张三") { Subject = "测试邮件", Body = "正文 body", IsHtml = false };
            msg.ReceiverList.Add(new Receiver(MailServers.User, "收件人"));
            return msg;
        }

        [Fact]
        public void SmtpVerify()
        {
            using (var smtp = Smtp()) Assert.Equal(Result.OK, smtp.Verify());
            logs.Clear();
            // The right user with a wrong password must be reported as WrongPassword.
            using (var smtp = Smtp(password: "wrong")) Assert.Equal(Result.WrongPassword, smtp.Verify());
            // The retry logs in again with the name before '@'.
            Assert.Equal(2, logs.Count(l => l != null && l.StartsWith("AUTH LOGIN")));
            // The retried user name appears in the log as its Base64 form followed by a newline.
            Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("tester")) + "\n", logs);
            // The bare user name with the right password is rejected by the server, which the
            // client reports as WrongUserName.
            using (var smtp = Smtp(user: "tester")) Assert.Equal(Result.WrongUserName, smtp.Verify());
            errors.Clear();
            // A port with no listener gives ConnectionFailed and raises code 901 exactly once.
            using (var smtp = Smtp(port: FileTests.FreePort())) Assert.Equal(Result.ConnectionFailed, smtp.Verify());
            Assert.Equal(new[] { "901" }, errors);
        }

        [Fact]
        public void SmtpSendReachesTheMailbox()
        {
            var text = Message();
            // The BCC address must get its own RCPT TO but must not appear in any delivered file,
            // as checked below.
            text.CC.Add(new Receiver("cc@example.com", "抄送"));
            text.BCC.Add(new Receiver("bcc@example.com"));
            using (var smtp = Smtp()) Assert.True(smtp.Send(text));

            var html = Message();
            html.IsHtml = true;
            html.Body = "<b>你好</b>";
            // An HTML body with a file attachment takes the multipart path of Send.
            html.Attachments.Add(new Attachment(Attachment("a.txt", new byte[] { 1, 2, 3 }), "a.txt"));
            using (var smtp = Smtp()) Assert.True(smtp.Send(html));

            Assert.Empty(errors);
            // Two sends leave exactly two files in the mailbox, and neither has a BCC header.
            Assert.Equal(2, servers.Delivered().Length);
            Assert.All(servers.Delivered(), file => Assert.DoesNotContain("BCC:", System.IO.File.ReadAllText(file)));
            string all = string.Join("\n", logs);
            Assert.Contains("RCPT TO:<bcc@example.com>", all);
            // The log masks the password with asterisks and never contains its Base64 form, while
            // recipient commands stay readable.
            Assert.Contains("******", all);
            Assert.DoesNotContain(Convert.ToBase64String(Encoding.UTF8.GetBytes(MailServers.Password)), all);
        }

        [Fact]
        public void SmtpSendErrors()
        {
            // Sending to a port with no listener returns false and reports 903.
            var nobody = new MailMessage("sender@example.com", "s");
            using (var smtp = Smtp(port: FileTests.FreePort())) Assert.False(smtp.Send(nobody));
            Assert.Equal(new[] { "903" }, errors);

            var msg = Message();
            // A missing attachment file raises 904 but does not stop the send, which still returns
            // true.
            msg.Attachments.Add(new Attachment(Path.Combine(servers.Root, "missing.bin"), "missing.bin"));
            using (var smtp = Smtp()) Assert.True(smtp.Send(msg));
            Assert.Equal(new[] { "903", "904" }, errors);
        }

        [Fact]
        public void Pop3Commands()
        {
            using (var smtp = Smtp())
            {
                Assert.True(smtp.Send(Message()));
                var second = Message();
                second.Subject = "second";
                Assert.True(smtp.Send(second));
            }

            using (var idle = Pop3())
            {
                // Before Login the state is not TRANSACTION: string commands return this message,
                // GetStatistics returns 0, GetUniqueId returns null and Delete and Noop return
                // false, yet Quit still succeeds.
                Assert.Equal("ConnectionState not equals TRANSACTION", idle.GetList());
                Assert.Equal("ConnectionState not equals TRANSACTION", idle.Retr(1));
                Assert.Equal(0, idle.GetStatistics());
                Assert.Null(idle.GetUniqueId(1));
                Assert.False(idle.Delete(1));
                Assert.False(idle.Noop());
                Assert.True(idle.Quit());
            }

            using (var pop3 = Pop3())
            {
                Assert.Equal(Result.OK, pop3.Login());
                Assert.Equal(2, pop3.GetStatistics());
                // The reply for two messages, as the client returns it, has three non-empty lines.
                Assert.Equal(3, pop3.GetList().Split('\n').Count(l => l.Length > 0));
                Assert.StartsWith("+OK 2 ", pop3.GetList(2));
                Assert.NotEmpty(pop3.GetUniqueId(1));
                Assert.NotEqual(pop3.GetUniqueId(1), pop3.GetUniqueId(2));
                // GetHeader returns only the header block, so the Base64 body is missing there but
                // present in the full RETR.
                string header = pop3.GetHeader(1), body = ExString.ToBase64("正文 body", "utf-8");
                Assert.Contains("Subject:", header);
                Assert.DoesNotContain(body, header);
                Assert.Contains(body, pop3.Retr(1));
                Assert.Equal("second", pop3.GetMail(2).Subject);
                // A deleted message loses its unique id and leaves the count; RSET undoes the
                // mark, so the next session still sees 2 messages.
                Assert.True(pop3.Delete(1));
                Assert.Null(pop3.GetUniqueId(1));
                Assert.Equal(1, pop3.GetStatistics());
                Assert.True(pop3.Rset());
                Assert.True(pop3.Noop());
                Assert.True(pop3.Quit());
                Assert.Equal(POP3.ConnectState.DISCONECTION, pop3.State);
            }

            using (var pop3 = Pop3())
            {
                Assert.Equal(Result.OK, pop3.Login());
                Assert.Equal(2, pop3.GetStatistics());
                // Without RSET, the deletion is committed at Quit, leaving one file in the
                // Maildir.
                Assert.True(pop3.Delete(1));
                Assert.True(pop3.Quit());
            }
            Assert.Single(servers.Delivered());

            using (var pop3 = Pop3())
            {
                Assert.Equal(Result.OK, pop3.Login());
                // Once the server has dropped the session, commands fail: Noop returns false,
                // GetStatistics returns 0 and Delete returns false.
                servers.Kick();
                Assert.False(pop3.Noop());
                Assert.Equal(0, pop3.GetStatistics());
                Assert.False(pop3.Delete(1));
            }

            using (var pop3 = Pop3(port: FileTests.FreePort())) Assert.Equal(Result.ConnectionFailed, pop3.Login());
            using (var pop3 = Pop3("wrong"))
            {
                // A failed login leaves the client outside TRANSACTION.
                Assert.Equal(Result.WrongPassword, pop3.Login());
                Assert.Equal("ConnectionState not equals TRANSACTION", pop3.GetList());
            }
        }

        [Fact]
        public void SentMailComesBackThroughPop3()
        {
            // Round trip: the sender, recipients, subject, body and a 300-byte attachment holding
            // the byte values 0 to 255 and then 0 to 43 must come back intact.
            var msg = Message();
            msg.CC.Add(new Receiver("cc@example.com", "抄送"));
            var data = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            msg.Attachments.Add(new Attachment(Attachment("data.bin", data), "data.bin"));
            // Send must still read the attachment while another stream holds it open for writing.
            using (new FileStream(msg.Attachments[0].Path, FileMode.Open, FileAccess.Write, FileShare.Read))
            using (var smtp = Smtp()) Assert.True(smtp.Send(msg));
            Assert.Empty(errors);

            MailMessage got;
            using (var pop3 = Pop3())
            {
                Assert.Equal(Result.OK, pop3.Login());
                got = pop3.GetMail(1);
                pop3.Quit();
            }
            Assert.Equal(new[] { "sender@example.com", "张三" }, new[] { got.SenderMail, got.SenderName });
            // Receivers print as name<address>, and the encoded display names come back decoded.
            Assert.Equal(new[] { "收件人<tester@example.com>" }, got.ReceiverList.Select(r => r.ToString()));
            Assert.Equal(new[] { "抄送<cc@example.com>" }, got.CC.Select(r => r.ToString()));
            Assert.Equal("测试邮件", got.Subject);
            Assert.Equal("正文 body", got.Body.Trim());
            Assert.Equal("data.bin", got.Attachments.Single().Name);
            Assert.Equal(data, got.Attachments.Single().Data);
        }

        [Fact]
        public void SslRefusesAnUntrustedCertificate()
        {
            // The SMTP client is aimed at the POP3 TLS port because only the TLS handshake matters
            // here; rejecting the self-signed certificate gives ConnectionFailed and code 902.
            using (var smtp = Smtp(port: servers.Pop3sPort))
            {
                smtp.IsSSL = true;
                Assert.Equal(Result.ConnectionFailed, smtp.Verify());
            }
            Assert.Equal(new[] { "902" }, errors);

            // The POP3 client rejects the same certificate on the same port.
            using (var pop3 = Pop3(port: servers.Pop3sPort))
            {
                pop3.IsSSL = true;
                Assert.Equal(Result.ConnectionFailed, pop3.Login());
            }
        }
    }

    /// <summary>
    /// Parses and writes MIME text directly, with no servers involved.
    /// </summary>
    public class MimeTests
    {
        /// <summary>
        /// Header values use encoded words in two charsets and both B and Q forms. A
        /// multipart/alternative sits inside multipart/mixed, the quoted-printable part ends a line
        /// with a soft break, and the attachment name is itself an encoded word.
        /// </summary>
        private const string Eml = @"From: =?utf-8?B?5byg5LiJ?= <zhang@example.com>
To: ""Li"" <li@example.com>,wang@example.com
CC: =?gb2312?Q?=C0=EE=CB=C4?=<lisi@example.com>
Subject: =?utf-8?B?5rWL6K+V?= =?utf-8?Q?=E9=82=AE=E4=BB=B6?=
Date: Tue, 2 Jan 2024 10:20:30 +0800 (CST)
Message-ID: <m1@example.com>
MIME-Version: 1.0
Content-Type: multipart/mixed;
	boundary=""outer""

--outer
Content-Type: multipart/alternative;
	boundary=""inner""

--inner
Content-Type: text/plain;
	charset=""gb2312""
Content-Transfer-Encoding: quoted-printable

=C4=E3=BA=C3=
!
--inner
Content-Type: text/html;
	charset=""utf-8""
Content-Transfer-Encoding: base64

PGI+5L2g5aW9PC9i
Pg==
--inner--
--outer
Content-Type: application/octet-stream;
	name=""=?utf-8?B?5paH5Lu2LnR4dA==?=""
Content-Transfer-Encoding: base64
Content-Disposition: attachment; filename=""=?utf-8?B?5paH5Lu2LnR4dA==?=""

aGVsbG8=
--outer--
";

        [Fact]
        public void ParsesAMultipartMessage()
        {
            var msg = new MailMessage(Eml);
            Assert.Equal(new[] { "zhang@example.com", "张三" }, new[] { msg.SenderMail, msg.SenderName });
            Assert.Equal(new[] { "Li<li@example.com>", "wang<wang@example.com>" }, msg.ReceiverList.Select(r => r.ToString()));
            Assert.Equal(new[] { "李四<lisi@example.com>" }, msg.CC.Select(r => r.ToString()));
            Assert.Equal("测试邮件", msg.Subject);
            Assert.Equal("<m1@example.com>", msg.MessageId);
            // The +0800 date is compared as local time, so the parser converts the offset to the
            // machine's zone.
            Assert.Equal(new DateTimeOffset(2024, 1, 2, 10, 20, 30, TimeSpan.FromHours(8)).LocalDateTime, msg.Date);
            // Both alternatives land in Bodys in order, the soft break joining the text part into
            // one line; Body here equals the HTML part.
            Assert.Equal(new[] { "你好!", "<b>你好</b>" }, msg.Bodys.Select(b => b.Trim()));
            Assert.Equal("<b>你好</b>", msg.Body.Trim());
            Assert.Equal("文件.txt", msg.Attachments.Single().Name);
            Assert.Equal("hello", Encoding.ASCII.GetString(msg.Attachments.Single().Data));

            // Parameter names are matched regardless of case and of spaces around '='. A text part
            // carrying a name is treated as an attachment, which leaves Body null.
            var onlyFile = new MailMessage("Content-Type: multipart/mixed; Boundary = \"b\"\n\n--b\nContent-Type: text/plain; Charset=utf-8; Name=\"a.txt\"\nContent-Transfer-Encoding: base64\n\naGk=\n--b--\n");
            Assert.Null(onlyFile.Body);
            Assert.Equal("a.txt", onlyFile.Attachments.Single().Name);
            Assert.Equal("hi", Encoding.ASCII.GetString(onlyFile.Attachments.Single().Data));
        }

        [Fact]
        public void SinglePartBodyAndAttachment()
        {
            var plain = new MailMessage("Subject: plain\nContent-Type: text/plain; charset=utf-8\nContent-Transfer-Encoding: base64\n\n5L2g5aW9\n");
            Assert.Equal(new[] { "plain", "你好" }, new[] { plain.Subject, plain.Body.Trim() });
            // Spaces around '=' in the charset parameter are tolerated in a single-part message
            // without a Subject.
            Assert.Equal("你好", new MailMessage("Content-Type: text/plain; Charset = utf-8\nContent-Transfer-Encoding: base64\n\n5L2g5aW9\n").Body.Trim());
            var file = new MailMessage("Content-Type: application/octet-stream; name=\"a.bin\"\nContent-Transfer-Encoding: base64\n\nAQID\n");
            Assert.Equal(new byte[] { 1, 2, 3 }, file.Attachments.Single().Data);
        }

        [Fact]
        public void BodyWritesWhatItReads()
        {
            foreach (var encoding in new[] { "base64", "quoted-printable" })
                foreach (var charset in new[] { "utf-8", "gb2312" })
                {
                    // The text mixes characters the quoted-printable encoder escapes with 100
                    // extra characters so that long lines are produced; each encoding and charset
                    // pair must read back unchanged.
                    string text = "中文 a=b_c?" + new string('x', 100);
                    var written = new MailBody { ContentType = "text/plain", Charset = charset, Encoding = encoding, Text = text }.ToString();
                    if (encoding == "base64")
                        Assert.All(written.Split('\n'), line => Assert.InRange(line.TrimEnd('\r').Length, 0, 76));
                    var read = new MailBody(written);
                    Assert.Equal(new[] { "text/plain", charset, encoding, text }, new[] { read.ContentType, read.Charset, read.Encoding, read.Text.Trim() });
                }
        }

        [Fact]
        public void QuotedPrintableRules()
        {
            // Space, '=', '?' and '_' are escaped along with every byte of the non-ASCII
            // character, and null encodes as an empty string.
            Assert.Equal("a=20b=3D=3F=5F=E4=B8=AD", ExString.ToQuotedPrintable("a b=?_中", "utf-8"));
            Assert.Equal(string.Empty, ExString.ToQuotedPrintable(null, "utf-8"));
            // Decoding drops the =CRLF soft break before turning the bytes back into text.
            Assert.Equal("a b=中", ExString.FromQuotedPrintable("a=20b=3D=\r\n=E4=B8=AD", "utf-8"));
            Assert.Equal("中", ExString.FromBase64(ExString.ToBase64("中", "gb2312"), "gb2312"));
            // An unknown charset name does not throw; encoding still produces this fixed result.
            Assert.Equal("5Lit", ExString.ToBase64("中", "no-such-charset"));
        }

        [Fact]
        public void ReceiversAndEventArgs()
        {
            // Receiver takes the name and address from several forms; with no display name, the
            // part before '@' becomes the name, and text with no address leaves Name null.
            Assert.Equal("Ann<ann@example.com>", new Receiver("Ann <ann@example.com>").ToString());
            Assert.Equal("ann<ann@example.com>", new Receiver("<ann@example.com>").ToString());
            Assert.Equal("ann<ann@example.com>", new Receiver("ann@example.com").ToString());
            Assert.Null(new Receiver("no-address").Name);
            Assert.Equal("bob", new Receiver("bob@example.com", null).Name);
            Assert.Equal("Bob", new Receiver("bob@example.com", "Bob").Name);

            // A known reply code maps to a message text; ToString of an unmapped code is the code
            // itself, and the two-argument form carries a log line with a null message.
            Assert.Equal("身份验证失败", new MailEventArgs("535").Message);
            Assert.Equal("599", new MailEventArgs("599").ToString());
            var log = new MailEventArgs(null, "line");
            Assert.Equal(new[] { null, "line" }, new[] { log.Message, log.Log });
        }
    }
}
