/*
 * Each Session wraps one accepted Socket. It reads frames from that socket asynchronously and
 * turns each frame's JSON text into a WebSocketEventArgs command, which it hands to the Sending
 * event. Start must be called after construction to begin a receive loop, and AcceptCallBack
 * re-arms BeginReceive after each handled frame. LIN records the user ID and MSG is passed on with
 * its sender set; any other command, a failed read or a zero-byte read raises an OUT event for
 * this session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;

namespace Simple.WebSocket {
	public class Session {
		#region 事件

		/// <summary>
		/// Commands are raised here only when a handler is attached; with none attached they are
		/// dropped.
		/// </summary>
		public event EventHandler<WebSocketEventArgs> Sending;
		#endregion

		#region 屬性

		public int SessionID { get; set; }
		public string UserID { get; set; }

		public string IP { get; set; }
		public int Port { get; set; }
		
		private const int DefaultBufferSize = 1024;
		private Socket workSocket = null;
		/// <summary>
		/// One buffer of DefaultBufferSize bytes is reused for every receive, so each read's bytes
		/// are copied out before the next Receive overwrites them.
		/// </summary>
		private byte[] recvDataBuffer;

		#endregion

		public Session() {
			this.recvDataBuffer = new byte[DefaultBufferSize];
		}

		/// <summary>
		/// The socket must already be connected, because RemoteEndPoint is cast to IPEndPoint to
		/// fill IP and Port.
		/// </summary>
		public Session(int id, Socket socket): this() {
			this.workSocket = socket;
			this.SessionID = id;

			var endpoint = (IPEndPoint)socket.RemoteEndPoint;
			this.IP = endpoint.Address.ToString();
			this.Port = endpoint.Port;
		}

		public void Start() {
			try {
				byte[] InValue = new byte[] {
					0x01, 0x00, 0x00, 0x00,
					0x20, 0x4e, 0x00, 0x00,
					0xd0, 0x07, 0x00, 0x00
				};
				// If the keep-alive settings cannot be applied, Start returns before BeginReceive,
				// so this session never reads anything.
				this.workSocket.IOControl(IOControlCode.KeepAliveValues, InValue, null);
			} catch {
				return;
			}

			this.workSocket.BeginReceive(
				this.recvDataBuffer, 0, this.recvDataBuffer.Length,
				SocketFlags.None, new AsyncCallback(this.AcceptCallBack), this);

		}

		/// <summary>
		/// Unlike Send(string), Response writes the UTF-8 bytes as they are, without Packet
		/// framing.
		/// </summary>
		public void Response(string message) {
			this.workSocket.Send(Encoding.UTF8.GetBytes(message));
		}

        public void Send(string message)
        {
            var package = new Packet(message);
            this.workSocket.Send(package.GetBytes());
        }

        public void Send(byte[] message) {
            this.workSocket.Send(message);
        }

		/// <summary>
		/// Exceptions are swallowed, so calling Shutdown on an already closed socket has no visible
		/// effect.
		/// </summary>
		public void Shutdown() {
			try {
				this.workSocket.Shutdown(SocketShutdown.Both);
				this.workSocket.Close();
			} catch {

			}
		}

		/// <summary>
		/// 取得大家都要收到此用戶已離線的訊息
		/// </summary>
		/// <returns></returns>
		private WebSocketEventArgs GetOUTArgs()
        {
			// The OUT event has To set to 0 and a Users list holding only this session.
			return new WebSocketEventArgs() {
                From = this.SessionID,
                To = 0,
                Command = "OUT",
                Content = string.Empty,
                Users = { this }
            };
		} 

		#region Callback Command
		private void AcceptCallBack(IAsyncResult ar) {
			try {
				var destSession = (Session)ar.AsyncState;
				var handler = destSession.workSocket;
				var size = 0;

				if(handler.Connected) {
					try {
						// A failing EndReceive is handled the same way as a disconnect: OUT is
						// raised and no further receive is started.
						size = handler.EndReceive(ar);
					} catch {
						if(this.Sending != null)
							this.Sending(this, GetOUTArgs());
                        
                        return;
					}

					/* 這個Event說此用戶斷線 */
					if (size == 0) {
						if (this.Sending != null)
							this.Sending(this, GetOUTArgs());

						return;
					}

					// Only the bytes received count; a frame longer than one receive is read on
					// until all of it has come. A frame that cannot be read as a command's JSON
					// counts as an unknown command (OUT), and listening goes on.
					WebSocketEventArgs msg;
					try {
						var received = this.recvDataBuffer.Take(size).ToArray();
						var package = new Packet(received);
						// For example, if the first receive fills all 1024 bytes and the Packet is
						// not Complete, a blocking Receive of 300 more bytes gives 1324 bytes,
						// which are parsed again.
						while (!package.Complete && (size = handler.Receive(this.recvDataBuffer)) > 0) {
							received = received.Concat(this.recvDataBuffer.Take(size)).ToArray();
							package = new Packet(received);
						}
						msg = new WebSocketEventArgs(package.Text);
					} catch {
						msg = new WebSocketEventArgs();
					}

                    switch (msg.Command) {
                        case "LIN":
                            // For LIN, the command's Content becomes this session's UserID.
                            this.UserID = msg.Content;

                            if (this.Sending != null) {
                                msg.From = this.SessionID;
                                // LIN is sent out with To 0 and this session in Users.
                                msg.To = 0;
                                msg.Users.Add(this);
                                this.Sending(this, msg);
                            }
                            break;
                        case "MSG":

                            if (this.Sending != null) {
                                msg.From = this.SessionID;
                                // For MSG, To and Content keep the values from the JSON; only From
                                // is overwritten with this session's ID.
                                this.Sending(this, msg);
                            }

                            break;
                        default: // 離線

                            if (this.Sending != null)
                                this.Sending(this, GetOUTArgs());

                            break;
                    }


					// 繼續監聽此用戶是否繼續有需要
					handler.BeginReceive(this.recvDataBuffer, 0, this.recvDataBuffer.Length,
						SocketFlags.None, new AsyncCallback(this.AcceptCallBack), destSession);

				}

			} catch {

			}
		}
		#endregion
	}

	/// <summary>
	/// Carries one command between sessions and their listener, and is serialized to and from JSON.
	/// </summary>
	public class WebSocketEventArgs : EventArgs {
		#region 屬性

		/// <summary>
		/// 執行命令: OLN(Online), LIN(Login), MSG(Message), OUT(Offline)
		/// </summary>
        public string Command { get; set; }

		/// <summary>
		/// 訊息來源
		/// </summary>
		public int From { get; set; }

		/// <summary>
		/// 訊息目的
		/// </summary>
		public int To { get; set; }

		/// <summary>
		/// 訊息內容
		/// </summary>
		public string Content { get; set; }

		/// <summary>
		/// 線上使用者
		/// </summary>
		public List<Session> Users { get; set; }

		#endregion

		/// <summary>
		/// This yields an OUT command with empty Content and an empty Users list, which is also
		/// what an unparsable frame becomes.
		/// </summary>
		public WebSocketEventArgs() {
			this.Command = "OUT";
			this.Content = string.Empty;
			this.Users = new List<Session>();
		}

        /// <summary>
        /// 顯示在線用戶
        /// </summary>
        /// <param name="sessionid"></param>
        /// <param name="clients"></param>
        public WebSocketEventArgs(int sessionid, Hashtable clients): this() {
			this.From = 0;
			this.To = sessionid;
			this.Command = "OLN";
			this.Users = new List<Session>();
			this.Content = string.Empty;

			// Every value in clients is cast to Session; any other value type throws.
			foreach(DictionaryEntry client in clients) {
				var other = (Session)client.Value;
				this.Users.Add(other);
			}			
		}

        /// <summary>
        /// 依據Json產生對應的Command Object
        /// </summary>
        /// <param name="txt"></param>
        public WebSocketEventArgs(string txt): this() {
            // Null or empty text keeps the defaults, so the result is an OUT command.
            if (string.IsNullOrEmpty(txt))
                return;

            var cmd = ExSerialization.ToObjectFromJson<WebSocketEventArgs>(txt);

            this.Command = cmd.Command;
            this.Content = cmd.Content;
            this.From = cmd.From;
            this.To = cmd.To;
            this.Users = cmd.Users;

            // JSON without Users yields null here; it is replaced so that callers can Add to the
            // list.
            if (this.Users == null)
                this.Users = new List<Session>();
		}

		/// <summary>
		/// html socket -> jquery parse
		/// </summary>
		/// <returns></returns>
		public override string ToString() {
			// The whole object is serialized, including the Session objects in Users.
			return ExSerialization.ToJson(this);
		}
	}
}
