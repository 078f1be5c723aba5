/*
 * A POP3 client over a TcpClient, optionally wrapped in an SslStream, that reads replies line by
 * line through a gb2312 StreamReader. Login must run first: it connects, reads the greeting, sends
 * USER and PASS and moves State to TRANSACTION. Every mailbox command checks that state and
 * otherwise returns a placeholder (null, false, 0 or a fixed message string) without touching the
 * socket. Commands go out through SendCommand and replies come back through RecvSingleResponse or
 * RecvMultiResponse, while CheckResult raises Error for failures and ShowLog receives each command
 * and reply line. Quit sends QUIT and always leaves State at DISCONECTION.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Threading;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
namespace Simple.Mail {
	public class POP3 : IDisposable {
		private TcpClient tcp;
		private Stream netStrm;
		private StreamReader readStrm;

		public enum ConnectState {
			DISCONECTION,
			AUTHORIZATION,
			TRANSACTION,
			UPDATE
		}

		/// <summary>
		/// Starts as DISCONECTION, the enum's default value; Connect moves it to AUTHORIZATION and
		/// a successful PASS moves it to TRANSACTION.
		/// </summary>
		private ConnectState _State;
		/// <summary>
		/// 获取 POP3连接状态
		/// </summary>
		public ConnectState State {
			get { return _State; }
			private set { _State = value; }
		}

		private string _Host;
		/// <summary>
		/// 获取或设置 接收邮件的POP3服务主机
		/// </summary>
		public string Host {
			get { return _Host; }
			set { _Host = value; }
		}

		private int _Port;
		/// <summary>
		/// 获取或设置 POP3服务端口
		/// </summary>
		public int Port {
			get { return _Port; }
			set { _Port = value; }
		}

		private string _UserName;
		/// <summary>
		/// 获取或设置 登录用户名
		/// </summary>
		public string UserName {
			get { return _UserName; }
			set { _UserName = value; }
		}

		private string _Password;
		/// <summary>
		/// 获取或设置 登录密码
		/// </summary>
		public string Password {
			get { return _Password; }
			set { _Password = value; }
		}

		private bool _SSL;
		/// <summary>
		/// 获取或设置 是否经安全套接字层(SSL)连接至电子邮件服务器
		/// </summary>
		public bool IsSSL {
			get { return _SSL; }
			set { _SSL = value; }
		}
		/// <summary>
		/// Applied in Connect to both the socket's send and receive timeouts, so it must be set
		/// before Login to take effect.
		/// </summary>
		private int _Timeout;
		/// <summary>
		/// 获取或设置 接收邮件的连接超时时间(毫秒 建议1000~3000，或自行测试合适的值)
		/// </summary>
		public int Timeout {
			get { return _Timeout; }
			set { _Timeout = value; }
		}

		ShowLogDelegate show = null;
		public event ShowLogDelegate ShowLog {
			// Lock-free subscription: the combined delegate is written back only if the field
			// still holds the value that was read, and the loop retries when another thread
			// changed it in between.
			add {
				ShowLogDelegate original;
				ShowLogDelegate updated;
				do {
					original = show;
					updated = (ShowLogDelegate)System.Delegate.Combine(original, value);
				} while (Interlocked.CompareExchange<ShowLogDelegate>(ref show, updated, original) != original);
			}
			remove {
				ShowLogDelegate original;
				ShowLogDelegate updated;
				do {
					original = show;
					updated = (ShowLogDelegate)System.Delegate.Remove(original, value);
				} while (Interlocked.CompareExchange<ShowLogDelegate>(ref show, updated, original) != original);
			}
		}

		ErrorDelegate err = null;
		public event ErrorDelegate Error {
			add {
				ErrorDelegate original;
				ErrorDelegate updated;
				do {
					original = err;
					updated = (ErrorDelegate)System.Delegate.Combine(original, value);
				} while (Interlocked.CompareExchange<ErrorDelegate>(ref err, updated, original) != original);
			}
			remove {
				ErrorDelegate original;
				ErrorDelegate updated;
				do {
					original = err;
					updated = (ErrorDelegate)System.Delegate.Remove(original, value);
				} while (Interlocked.CompareExchange<ErrorDelegate>(ref err, updated, original) != original);
			}
		}
		/// <summary>
		/// Only stores settings; Timeout defaults to 2000 ms and IsSSL to false, and nothing
		/// connects until Login.
		/// </summary>
		public POP3(string host, int port, string username, string password) {
			this.Host = host;
			this.Port = port;
			this.UserName = username;
			this.Password = password;
			this.Timeout = 2000;
		}

		/// <summary>
		/// If Login never ran, the fields are null and the resulting exception is swallowed along
		/// with any close error.
		/// </summary>
		public void Dispose() {
			try {
				readStrm.Close();
				netStrm.Close();
				tcp.Close();
			} catch { }
		}

		/// <summary>
		/// Socket creation and stream setup are guarded separately, but both report the exception
		/// text through Error and return false; success depends on the server greeting passing
		/// CheckResult.
		/// </summary>
		private bool Connect() {
			try {
				if (this.show != null)
					this.show(this, new MailEventArgs(null, string.Format("连接到 {0}:{1}", this.Host, this.Port)));
				tcp = new TcpClient(this.Host, this.Port);
				tcp.ReceiveTimeout = tcp.SendTimeout = this.Timeout;
			} catch (Exception e) {
				if (this.err != null)
					this.err(this, new MailEventArgs(e.ToString()));
				return false;
			}
			try {
				if (IsSSL) {
					netStrm = new SslStream(tcp.GetStream(), false);
					((SslStream)netStrm).AuthenticateAsClient(Host);
				} else
					netStrm = tcp.GetStream();
				// Replies are decoded as gb2312, while SendCommand encodes commands as ASCII.
				readStrm = new StreamReader(netStrm, Encoding.GetEncoding("gb2312"));
				// Set before the greeting is read, so a rejected greeting still leaves State at
				// AUTHORIZATION.
				this.State = ConnectState.AUTHORIZATION;
				return this.GetResult();
			} catch (Exception e) {
				if (this.err != null)
					this.err(this, new MailEventArgs(e.ToString()));
				return false;
			}
		}

		private bool OnCertificateValidation(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors) {
			if (sslPolicyErrors == SslPolicyErrors.None)
				return true;
			else
				return false;
		}

		/// <summary>
		/// Returns true in every case; repeated calls are no-ops once State is DISCONECTION.
		/// </summary>
		private bool DisConnect() {
			if (this.State == ConnectState.DISCONECTION)
				return true;
			netStrm.Close();
			readStrm.Close();
			this.State = ConnectState.DISCONECTION;
			return true;
		}

		private void SendCommand(string command) {
			// Only a command beginning exactly with "PASS " is masked in the log; USER and all
			// other commands appear as sent.
			if (this.show != null)
				this.show(this, new MailEventArgs(null, command.StartsWith("PASS ") ? "PASS ******" : command));
			string strCommand = command + Environment.NewLine;
			// ASCII encoding turns any non-ASCII character in a user name or password into '?'.
			byte[] byBuff = Encoding.ASCII.GetBytes(strCommand.ToCharArray());
			// A write to a closed connection is left to the reply read, which then reports it.
			try {
				netStrm.Write(byBuff, 0, byBuff.Length);
			} catch (IOException) { }
		}

		private string RecvSingleResponse() {
			try {
				// ReadLine returns null at end of stream, which is passed on as is; an exception
				// such as a read timeout becomes "-ERR ..." text so CheckResult treats it as a
				// failure.
				string strResponse = readStrm.ReadLine();
				if (this.show != null)
					this.show(this, new MailEventArgs(null, strResponse));
				return strResponse;
			} catch (System.Exception e) {
				return "-ERR " + e.ToString();
			}
		}

		private string RecvMultiResponse() {
			string strResponse = string.Empty;
			try {
				// This status line is also the first line the loop appends, so a successful result
				// begins with the "+OK" line.
				string oneLineResponse = readStrm.ReadLine();
				if (this.show != null)
					this.show(this, new MailEventArgs(null, oneLineResponse));
				if (!this.CheckResult(oneLineResponse))
					return oneLineResponse;
				// Stops at the lone "." terminator or at end of stream. The terminator is not
				// included.
				// A line that starts with '.' comes dot-stuffed, so its first dot is dropped.
				while (oneLineResponse != null && oneLineResponse != ".") {
					// Example: "+OK 2 messages", "1 120", "..x", "." yields "+OK 2 messages", "1
					// 120" and ".x", each followed by a newline.
					strResponse += (oneLineResponse.StartsWith(".") ? oneLineResponse.Substring(1) : oneLineResponse) + Environment.NewLine;
					oneLineResponse = readStrm.ReadLine();
					if (this.show != null)
						this.show(this, new MailEventArgs(null, oneLineResponse));
				}
				return strResponse;
			} catch (System.Exception e) {
				return "-ERR " + e.ToString();
			}
		}

		private bool CheckResult(string response) {
			// Any reply starting with '-', including read failures turned into "-ERR", counts as
			// failure and is reported through Error, and so does a closed connection (null).
			if (response == null || response.StartsWith("-")) {
				if (this.err != null)
					this.err(this, new MailEventArgs(response));
				return false;
			}
			return true;
		}

		private bool GetResult() {
			string strResponse = this.RecvSingleResponse();
			return this.CheckResult(strResponse);
		}

		/// <summary>
		/// 对邮件取唯一编号
		/// </summary>
		/// <param name="n">邮件索引</param>
		/// <returns>返回邮件的唯一编号</returns>
		public string GetUniqueId(int n) {
			if (this.State != ConnectState.TRANSACTION)
				return null;
			this.SendCommand("UIDL " + n);
			string strResponse = this.RecvSingleResponse();
			// An error reply, such as for a deleted message, gives null.
			if (!this.CheckResult(strResponse))
				return null;
			// Example: "+OK 3 abc" splits into "+OK", "3" and "abc", giving "abc".
			string result = strResponse.Split(' ')[2];
			return result;
		}

		/// <summary>
		/// 删除第n号邮件
		/// </summary>
		/// <param name="n"></param>
		/// <returns></returns>
		public bool Delete(int n) {
			if (this.State != ConnectState.TRANSACTION)
				return false;
			this.SendCommand("DELE " + n);
			return GetResult();
		}

		/// <summary>
		/// 获取邮件列表
		/// </summary>
		/// <returns></returns>
		public string GetList() {
			if (this.State != ConnectState.TRANSACTION)
				return "ConnectionState not equals TRANSACTION";
			this.SendCommand("LIST");
			// The returned text includes the "+OK" status line ahead of the listing; a failing
			// status line is returned alone.
			return this.RecvMultiResponse();
		}

		public string GetList(int n) {
			if (this.State != ConnectState.TRANSACTION)
				return "ConnectionState not equals TRANSACTION";
			this.SendCommand("LIST " + n);
			// LIST with a message number answers with one line, not a dot-terminated list.
			return this.RecvSingleResponse();
		}

		/// <summary>
		/// 发送空命令 服务器回发响应+OK
		/// </summary>
		/// <returns></returns>
		public bool Noop() {
			if (this.State != ConnectState.TRANSACTION)
				return false;
			SendCommand("NOOP");
			return GetResult();
		}

		/// <summary>
		/// 退出 结束会话
		/// </summary>
		public bool Quit() {
			if (this.State == ConnectState.DISCONECTION)
				return true;
			this.SendCommand("QUIT");
			// DisConnect runs in finally, so State ends at DISCONECTION whether the reply is good,
			// bad or an exception escapes from GetResult, for example one thrown by an Error or
			// ShowLog handler.
			try {
				if (!this.GetResult()) {
					return false;
				}
			} catch (Exception e) {
				if (this.err != null)
					this.err(this, new MailEventArgs(e.ToString()));
				return false;
			} finally {
				this.DisConnect();
			}
			return true;
		}

		/// <summary>
		/// 获取邮件头
		/// </summary>
		/// <param name="msg"></param>
		/// <returns></returns>
		public string GetHeader(int msg) {
			if (this.State != ConnectState.TRANSACTION)
				return "ConnectionState not equals TRANSACTION";
			// A line count of 0 asks TOP for the headers only, with no body lines.
			this.SendCommand("TOP " + msg + " 0");
			return this.RecvMultiResponse();
		}

		public string Retr(int msg) {
			if (this.State != ConnectState.TRANSACTION)
				return "ConnectionState not equals TRANSACTION";
			this.SendCommand("RETR " + msg);
			return this.RecvMultiResponse();
		}

		//获取邮件
		public MailMessage GetMail(int n) {
			// The whole RETR text, including the "+OK" status line or an error or state message,
			// is handed to MailMessage.
			string strHeader = this.Retr(n);
			MailMessage msg = new MailMessage(strHeader);
			return msg;
		}

		/// <summary>
		/// 复位信箱 排除所有已经标记为删除的邮件 仅取消标记
		/// </summary>
		/// <returns></returns>
		public bool Rset() {
			if (this.State != ConnectState.TRANSACTION)
				return false;
			SendCommand("RSET");
			return GetResult();
		}

		/// <summary>
		/// 获得统计资讯
		/// </summary>
		/// <returns></returns>
		public int GetStatistics() {
			if (this.State != ConnectState.TRANSACTION)
				return 0;
			SendCommand("STAT");
			string statistics = RecvSingleResponse();
			// An error, a closed connection and an empty mailbox all give 0.
			if (statistics == null || statistics.StartsWith("-")) {
				return 0;
			} else {
				string[] tmp = statistics.Split(' ');
				// Example: "+OK 2 320" splits into "+OK", "2" and "320", so this returns 2.
				return int.Parse(tmp[1]);
			}

		}

		//登录，验证用户名和密码
		public Result Login() {
			if (!this.Connect())
				return Result.ConnectionFailed;
			SendCommand("USER " + this.UserName);
			// The USER reply is not checked; a rejection there is still reported through Error,
			// but Login goes on to send PASS.
			this.GetResult();
			SendCommand("PASS " + this.Password);
			// On failure State stays AUTHORIZATION, so every transaction command keeps returning
			// its placeholder.
			if (!GetResult())
				return Result.WrongPassword;
			else {
				this.State = ConnectState.TRANSACTION;
				return Result.OK;
			}
		}
	}
}
