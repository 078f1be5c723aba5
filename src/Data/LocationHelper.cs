/*
 * Corrects a latitude/longitude by looking up a pixel offset in a binary file and applying it in
 * Mercator pixel space at detail level 18; it also converts between coordinates and pixels and
 * computes great-circle distance. CorrectLocation truncates the input to hundredths of a degree,
 * GetIndex binary-searches the file named by the static path, and on a match the offsets shift the
 * level-18 pixel position before it is converted back. On no match the input comes back unchanged.
 */
using System;
using System.IO;
using System.Linq;

namespace Simple.Data
{
    public class Location
    {
        private double _lat;
        private double _lng;

        public Location(double lat, double lng)
        {
            this.Lat = lat;
            this.Lng = lng;
        }

        public double Lat
        {
            get { return _lat; }
            set { _lat = value; }
        }

        public double Lng
        {
            get { return _lng; }
            set { _lng = value; }
        }
    }

    /// <summary>
    /// 坐标纠偏处理类
    /// </summary>
    public class LocationHelper
    {
        private const int RECORD_COUNT = 9813676;
        private const double EARTH_RADIUS = 6378137;
        /// <summary>
        /// Static, so the most recently constructed LocationHelper decides which file every
        /// instance reads; it must be set before any correction.
        /// </summary>
        private static string path = string.Empty;

        //初始化时设定文件绝对路径
        public LocationHelper(string offsetFilePath)
        {
            path = offsetFilePath;
        }

        public Location CorrectLocation(double latitude, double longitude)
        {
            int offsetX = 0, offsetY = 0;
            int result = GetIndex(latitude, longitude, out offsetX, out offsetY);

            // -1 means no match, and the input position is returned unchanged.
            if (result == -1)
                return new Location(latitude, longitude);

            else
            {
                int pixelX, pixelY;
                // The file's offsets are added in level-18 pixels, so the point is projected at
                // that level, shifted, and unprojected at the same level.
                LatLongToPixelXY(latitude, longitude, 18, out pixelX, out pixelY);
                pixelX += offsetX;
                pixelY += offsetY;

                double dLat, dLon;
                PixelXYToLatLong(pixelX, pixelY, 18, out dLat, out dLon);

                return new Location(dLat, dLon);
            }
        }

        public Location CorrectLocation(Location loc)
        {
            return CorrectLocation(loc.Lat, loc.Lng);
        }

        //根据像素坐标转换地理坐标（纬度，经度）
        public static void PixelXYToLatLong(int pixelX, int pixelY, int levelOfDetail, out double latitude, out double longitude)
        {
            double mapSize = MapSize(levelOfDetail);
            // The pixel is clipped to the map, then normalized to [-0.5, 0.5) with y flipped so
            // north is positive; latitude then inverts the Mercator y formula.
            double x = (Clip(pixelX, 0, mapSize - 1)) / mapSize - 0.5;
            double y = 0.5 - (Clip(pixelY, 0, mapSize - 1)) / mapSize;

            latitude = 90 - 360 * System.Math.Atan(System.Math.Exp(-y * 2 * System.Math.PI)) / System.Math.PI;
            longitude = 360 * x;
        }

        //根据地理坐标（纬度，经度）转换像素坐标
        public static void LatLongToPixelXY(double latitude, double longitude, int levelOfDetail, out int pixelX, out int pixelY)
        {
            // Clipping latitude keeps the log term below finite and the map square.
            latitude = Clip(latitude, -85.05112878, 85.05112878);
            longitude = Clip(longitude, -180, 180);

            double x = (longitude + 180) / 360;
            double sinLatitude = System.Math.Sin(latitude * System.Math.PI / 180);
            double y = 0.5 - System.Math.Log((1 + sinLatitude) / (1 - sinLatitude)) / (4 * System.Math.PI);

            // Level 18 gives 256 << 18 = 67,108,864 pixels per side; longitude 0 maps to (int)(0.5
            // × 67108864 + 0.5) = 33,554,432, the +0.5 rounding before the cast truncates.
            uint mapSize = MapSize(levelOfDetail);
            pixelX = (int)Clip(x * mapSize + 0.5, 0, mapSize - 1);
            pixelY = (int)Clip(y * mapSize + 0.5, 0, mapSize - 1);
        }

        //计算两点距离
        public static double GetDistance(double latitude, double longitude, double latitude2, double longitude2)
        {
            double radLat1 = rad(latitude);
            double radLat2 = rad(latitude2);
            double a = radLat1 - radLat2;
            double b = rad(longitude) - rad(longitude2);
            // Haversine: the central angle comes from the sine-squared halves of the latitude and
            // longitude differences, then is scaled by EARTH_RADIUS and rounded to four decimal
            // places.
            double result = 2 * System.Math.Asin(System.Math.Sqrt(System.Math.Pow(System.Math.Sin(a / 2), 2) + System.Math.Cos(radLat1) * System.Math.Cos(radLat2) * System.Math.Pow(System.Math.Sin(b / 2), 2)));
            result = result * EARTH_RADIUS;
            result = System.Math.Round(result * 10000) / 10000;
            return result;
        }

        //重载两点距离
        public static double GetDistance(Location loc1, Location loc2)
        {
            return GetDistance(loc1.Lat, loc1.Lng, loc2.Lat, loc2.Lng);
        }

        //计算弧度函数
        private static double rad(double d)
        {
            return d * System.Math.PI / 180.0;
        }

        private int ReadInt(FileStream fs)
        {
            // Each field is two bytes decoded as a signed Int16 by BitConverter, so byte order
            // follows the running platform.
            byte[] dest = new byte[2];
            fs.Read(dest, 0, 2);

            return BitConverter.ToInt16(dest, 0);
        }

        //二分法查找数据
        private int GetIndex(double latitude, double longitude, out int offsetX, out int offsetY)
        {
            int left = 0;
            int right = RECORD_COUNT;
            // Casting truncates toward zero, so latitude 30.5 and longitude 120.25 give 3050 and
            // 12025 and the key 12025 × 1,000,000 + 3050 = 12025003050; the file's records must be
            // sorted ascending by this same key.
            int iLat = (int)(latitude * 100);
            int iLon = (int)(longitude * 100);
            offsetX = offsetY = 0;

            long nLoc = iLon * 1000000L + iLat;
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                while (left <= right)
                {
                    int mid = (left + right) / 2;
                    // Each record is 8 bytes: longitude key, latitude key, offsetX, offsetY, read
                    // in that order.
                    int offset = mid * 8;
                    fs.Seek(offset, SeekOrigin.Begin);
                    iLon = ReadInt(fs);
                    iLat = ReadInt(fs);
                    offsetX = ReadInt(fs);
                    offsetY = ReadInt(fs);

                    long nVal = iLon * 1000000L + iLat;
                    if (nLoc == nVal)
                    {
                        return mid;
                    }
                    else if (nLoc > nVal)
                    {
                        left = mid + 1;
                    }
                    else
                    {
                        right = mid - 1;
                    }
                }
            }
            return -1;
        }

        private static double Clip(double n, double minValue, double maxValue)
        {
            return System.Math.Min(System.Math.Max(n, minValue), maxValue);
        }

        private static uint MapSize(int levelOfDetail)
        {
            // Map side in pixels: 256 at level 0, doubling with each level.
            return (uint)256 << levelOfDetail;
        }
    }
}
