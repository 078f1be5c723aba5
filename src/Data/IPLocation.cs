/*
 * Holds one looked-up IP address with its area and detail text, and derives province and city from
 * the area text each time they are read.
 */
using System;
using System.Text.RegularExpressions;

namespace Simple.Data
{
    public class IPLocation
    {
        private string _ip = string.Empty;
        private string _area = string.Empty;
        private string _detail = string.Empty;

        public string IP
        {
            get { return _ip; }
            set { _ip = value; }
        }

        /// <summary>
        /// 占用区域范围
        /// </summary>
        public string Area
        {
            get { return _area; }
            set { _area = value; }
        }

        /// <summary>
        /// 详细的区域信息
        /// </summary>
        public string Detail
        {
            get { return _detail; }
            set { _detail = value; }
        }

        /// <summary>
        /// 省份
        /// </summary>
        public string Province
        {
            get
            {
                // The greedy first alternative takes the area from its start up to its last 省;
                // otherwise the first listed region name found is used, and no match gives an
                // empty string.
                Regex r = new Regex(".*省|广西|内蒙古|宁夏|新疆|西藏");
                return r.Match(_area).Value;
            }
        }

        /// <summary>
        /// 城市
        /// </summary>
        public string City
        {
            get
            {
                // City is what remains of the area after every occurrence of the province text is
                // removed; with no province it is empty.
                if (Province.Length > 0)
                    return _area.Replace(Province, "");
                return string.Empty;
            }
        }

        public override string ToString()
        {
            return Area + Detail;
        }
    }
}
