/*
 * Holds one text message as four plain strings: the mobile number, the message text, the center
 * number and the time. The constructor fills all four, and each can be changed afterwards.
 */
namespace Simple.SerialPort
{
    public class SMS
    {
        /// <summary>
        /// Arguments are stored exactly as given, with no parsing or checking, so null or empty
        /// values pass through unchanged.
        /// </summary>
        public SMS(string mobile, string text, string centerno, string time)
        {
            Mobile = mobile;
            Text = text;
            CenterNumber = centerno;
            Time = time;
        }

        private string _mobile;
        public string Mobile
        {
            get { return _mobile; }
            set { _mobile = value; }
        }
        private string _text;
        public string Text
        {
            get { return _text; }
            set { _text = value; }
        }

        private string _centerno;
        public string CenterNumber
        {
            get { return _centerno; }
            set { _centerno = value; }
        }

        private string _time;
        public string Time
        {
            get { return _time; }
            set { _time = value; }
        }
    }
}
