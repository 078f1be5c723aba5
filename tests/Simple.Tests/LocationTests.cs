/*
 * Tests LocationHelper and IPLocation. Coordinate correction reads an offset record from a binary
 * file and shifts the point in zoom-18 pixel space. The tests also cover the distance between two
 * points, the pixel to latitude/longitude round trip, and splitting an area string into province
 * and city.
 */
using System;
using System.IO;
using Simple.Data;
using Xunit;

namespace Simple.Tests
{
    public class LocationTests
    {
        [Fact]
        public void CorrectLocationWithOffsetFile()
        {
            string file = Path.GetTempFileName();
            try
            {
                // The search reads the middle record first, so one record there is all it needs.
                using (var fs = new FileStream(file, FileMode.Create))
                {
                    // 9813676 / 2 is integer division (4906838); times 8 bytes per record, that
                    // gives offset 39254704. The bytes skipped before it read back as zeros.
                    fs.Seek(9813676 / 2 * 8L, SeekOrigin.Begin);
                    // Four shorts in machine byte order make one 8-byte record; the assertions
                    // below show the last two, 10 and -20, are applied as the pixel shift x + 10,
                    // y - 20.
                    foreach (short v in new short[] { 11640, 3991, 10, -20 })
                        fs.Write(BitConverter.GetBytes(v), 0, 2);
                }
                var helper = new LocationHelper(file);

                var fixedLoc = helper.CorrectLocation(new Location(39.917, 116.404));
                int x, y;
                double lat, lng;
                // Builds the expected result the same way: convert to pixels at zoom 18, shift,
                // then convert back.
                LocationHelper.LatLongToPixelXY(39.917, 116.404, 18, out x, out y);
                LocationHelper.PixelXYToLatLong(x + 10, y - 20, 18, out lat, out lng);
                Assert.Equal(lat, fixedLoc.Lat, 9);
                Assert.Equal(lng, fixedLoc.Lng, 9);
                // Confirms the correction actually moved the point.
                Assert.NotEqual(39.917, fixedLoc.Lat, 6);

                // For this point the lookup gives no shift, and the coordinates come back exactly
                // as given.
                var unchanged = helper.CorrectLocation(31.23, 121.47);
                Assert.Equal(new[] { 31.23, 121.47 }, new[] { unchanged.Lat, unchanged.Lng });
            }
            finally
            {
                System.IO.File.Delete(file);
            }
        }

        [Fact]
        public void DistanceAndPixelRoundTrip()
        {
            double km = LocationHelper.GetDistance(new Location(39.9042, 116.4074), new Location(31.2304, 121.4737)) / 1000;
            // The result is in metres, so dividing by 1000 gives kilometres for the range check;
            // identical points give exactly 0.
            Assert.InRange(km, 1060, 1075);
            Assert.Equal(0, LocationHelper.GetDistance(30, 120, 30, 120));

            int x, y;
            double lat, lng;
            LocationHelper.LatLongToPixelXY(39.9042, 116.4074, 18, out x, out y);
            LocationHelper.PixelXYToLatLong(x, y, 18, out lat, out lng);
            // Whole-pixel rounding at zoom 18 loses precision, so only 4 decimals are compared.
            Assert.Equal(39.9042, lat, 4);
            Assert.Equal(116.4074, lng, 4);
        }

        [Fact]
        public void ProvinceAndCity()
        {
            // Three area shapes are checked: a two-character province followed by a city, a
            // province ending in 省 with a city ending in 市, and a lone city entry, which yields
            // empty strings rather than null; ToString joins Area and Detail.
            var guilin = new IPLocation { Area = "广西桂林", Detail = "电信" };
            Assert.Equal(new[] { "广西", "桂林" }, new[] { guilin.Province, guilin.City });
            Assert.Equal("广西桂林电信", guilin.ToString());
            var hangzhou = new IPLocation { Area = "浙江省杭州市" };
            Assert.Equal(new[] { "浙江省", "杭州市" }, new[] { hangzhou.Province, hangzhou.City });
            var beijing = new IPLocation { Area = "北京市" };
            Assert.Equal(new[] { "", "" }, new[] { beijing.Province, beijing.City });
        }
    }
}
