namespace Simple.Mail
{
    /// <summary>
    /// SMTP.Verify 与 POP3.Login 的结果
    /// </summary>
    public enum Result
    {
        OK,
        ConnectionFailed,
        WrongUserName,
        WrongPassword
    }
}
