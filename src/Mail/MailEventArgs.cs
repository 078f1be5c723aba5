/*
 * Carries the data for mail events: a reply code, a description looked up from a per-instance
 * table of SMTP reply codes plus a few 9xx codes, and a free-form log text. The POP3 client raises
 * it with a null code and a log line for progress, or with the failing text as the code for
 * errors.
 */
using System;
using System.Collections;

namespace Simple.Mail {
	public class MailEventArgs : EventArgs {
		private string _Code;
		private string _Message;
		private string _Log;
		/// <summary>
		/// Filled for every instance by the parameterless constructor, which the other constructors
		/// chain to before the lookup runs.
		/// </summary>
		Hashtable error = new Hashtable();
		public MailEventArgs() {
			error["500"] = "邮箱地址错误";
			error["501"] = "参数格式错误";
			error["502"] = "命令不可实现";
			error["503"] = "服务器需要SMTP验证";
			error["504"] = "命令参数不可实现";
			error["421"] = "服务未就绪，关闭传输信道";
			error["450"] = "要求的邮件操作未完成，邮箱不可用（例如，邮箱忙）";
			error["550"] = "要求的邮件操作未完成，邮箱不可用（例如，邮箱未找到，或不可访问）";
			error["451"] = "放弃要求的操作；处理过程中出错";
			error["551"] = "用户非本地，请尝试<forward-path>";
			error["452"] = "系统存储不足，要求的操作未执行";
			error["552"] = "过量的存储分配，要求的操作未执行";
			error["553"] = "邮箱名不可用，要求的操作未执行（例如邮箱格式错误）";
			error["432"] = "需要一个密码转换";
			error["534"] = "认证机制过于简单";
			error["535"] = "身份验证失败";
			error["538"] = "当前请求的认证机制需要加密";
			error["454"] = "临时认证失败";
			error["530"] = "需要认证";
			error["220"] = "服务就绪";
			error["250"] = "要求的邮件操作完成";
			error["251"] = "用户非本地，将转发向<forward-path>";
			error["354"] = "开始邮件输入，以<enter>.<enter>结束";
			error["221"] = "服务关闭传输信道";
			error["334"] = "服务器响应验证Base64字符串";
			error["235"] = "验证成功";
			error["900"] = "网络连接错误";
			error["901"] = "连接到smtp服务器失败";
			error["902"] = "SSL验证错误";
			error["903"] = "收件人不能为空";
			error["904"] = "附件上传失败";
		}
		public MailEventArgs(string code)
			: this() {
				this.Code = code;
				// A code missing from the table becomes its own Message, so "-ERR bad login" or
				// exception text passes through unchanged; a null or empty code leaves Message
				// null, and ToString then returns null.
				if (!string.IsNullOrEmpty(code))
					this.Message = error[code] == null ? code : (string)error[code];
		}
		public MailEventArgs(string code, string log)
			: this(code) {
			this.Log = log;
		}
		/// <summary>
		/// SMTP返回的Code
		/// </summary>
		public string Code {
			get { return _Code; }
			set { _Code = value; }
		}
		/// <summary>
		/// SMTP返回Code对应的，问题描述信息，开发人员一般不用。
		/// </summary>
		public string Message {
			get { return _Message; }
			set { _Message = value; }
		}
		/// <summary>
		/// 发送电邮过程的日志，客户应根据此日志自行判断出错的原因
		/// </summary>
		public string Log {
			get { return _Log; }
			set { _Log = value; }
		}
		//返回错误信息住字符串
		public override string ToString() {
			return this.Message;
		}
	}
}
