using System;
using System.Text;

namespace Simple.WebSocket {
	/// <summary>
	/// One WebSocket text frame (RFC 6455): the server's frame goes out unmasked, a client's frame
	/// comes in masked.
	/// </summary>
	public class Packet {
		private byte[] frame;

		/// <summary>
		/// 訊息內容
		/// </summary>
		public string Text { get; private set; }

		/// <summary>
		/// 讀取的訊框是否完整: buffer 含有訊框宣告的全部內容
		/// </summary>
		public bool Complete { get; private set; }

		/// <summary>
		/// 產生伺服器送出的訊框: FIN, opcode 1, 不加遮罩
		/// </summary>
		/// <param name="text"></param>
		public Packet(string text) {
			this.Text = text;
			var payload = Encoding.UTF8.GetBytes(text ?? string.Empty);
			int header;
			if (payload.Length < 126)
				header = 2;
			else if (payload.Length <= ushort.MaxValue)
				header = 4;
			else
				header = 10;

			this.frame = new byte[header + payload.Length];
			this.frame[0] = 0x81;
			if (header == 2) {
				this.frame[1] = (byte)payload.Length;
			} else {
				this.frame[1] = (byte)(header == 4 ? 126 : 127);
				long length = payload.Length;
				for (int i = header - 1; i >= 2; i--) {
					this.frame[i] = (byte)(length & 0xFF);
					length >>= 8;
				}
			}
			Buffer.BlockCopy(payload, 0, this.frame, header, payload.Length);
		}

		/// <summary>
		/// 讀取用戶端送來的一個訊框; buffer 可以比訊框長
		/// </summary>
		/// <param name="buffer"></param>
		public Packet(byte[] buffer) {
			bool masked = (buffer[1] & 0x80) != 0;
			long length = buffer[1] & 0x7F;
			int offset = 2;
			if (length == 126 || length == 127) {
				int size = length == 126 ? 2 : 8;
				length = 0;
				for (int i = 0; i < size; i++)
					length = (length << 8) | buffer[offset + i];
				offset += size;
			}

			byte[] mask = null;
			if (masked) {
				mask = new byte[4];
				Buffer.BlockCopy(buffer, offset, mask, 0, 4);
				offset += 4;
			}

			var payload = new byte[Math.Min(length, buffer.Length - offset)];
			this.Complete = payload.Length == length;
			for (int i = 0; i < payload.Length; i++)
				payload[i] = masked ? (byte)(buffer[offset + i] ^ mask[i % 4]) : buffer[offset + i];

			this.frame = new byte[offset + payload.Length];
			Buffer.BlockCopy(buffer, 0, this.frame, 0, this.frame.Length);
			this.Text = Encoding.UTF8.GetString(payload);
		}

		public byte[] GetBytes() {
			return this.frame;
		}
	}
}
