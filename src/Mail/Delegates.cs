namespace Simple.Mail
{
    /// <summary>
    /// 出错时触发的事件
    /// </summary>
    public delegate void ErrorDelegate(object sender, MailEventArgs e);

    /// <summary>
    /// 输出日志的事件
    /// </summary>
    public delegate void ShowLogDelegate(object sender, MailEventArgs e);
}
