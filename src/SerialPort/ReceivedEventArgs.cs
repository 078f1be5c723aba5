/*
 * Carries the data for a receive notification: either a text string or an integer index, each
 * supplied by its own constructor.
 */
using System;

namespace Simple.SerialPort
{
    public class ReceivedEventArgs
    {
        public ReceivedEventArgs(string data)
        {
            Data = data;
        }
        /// <summary>
        /// Data stays null here, and the string constructor leaves Index at zero.
        /// </summary>
        public ReceivedEventArgs(int index)
        {
            Index = index;
        }
        private string _data;
        public string Data
        {
            get { return _data; }
            set { _data = value; }
        }
        private int _index;
        public int Index
        {
            get { return _index; }
            set { _index = value; }
        }
    }
}
