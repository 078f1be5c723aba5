/*
 * Checks the Calendar helpers: weekday names and quarters for fixed dates, period ranges computed
 * from DateTime.Today, work-day counting and adding, and day-only comparisons. Period helpers
 * return their bounds as date strings through ref parameters, which are parsed back before
 * comparing.
 */
using System;
using System.Linq;
using Xunit;

namespace Simple.Tests
{
    public class CalendarTests
    {
        private static DateTime D(string s)
        {
            return DateTime.Parse(s);
        }

        [Fact]
        public void WeekNamesAndQuarter()
        {
            // 7 January 2024 is a Sunday, so three days later is a Wednesday.
            var sunday = new DateTime(2024, 1, 7, 15, 0, 0);
            Assert.Equal("星期日", sunday.ToWeek());
            Assert.Equal("星期三", sunday.AddDays(3).ToWeek());
            Assert.Equal("2024-01-07 星期日", sunday.ToDayAndWeek());
            // Quarters follow (month - 1) / 3 + 1: May and June give 2, September 3, December 4.
            Assert.Equal(new[] { 1, 2, 2, 3, 4 }, new[] { 1, 5, 6, 9, 12 }.Select(m => new DateTime(2024, m, 1).ToQuarter()));
        }

        [Fact]
        public void PeriodRangesAroundToday()
        {
            DateTime today = DateTime.Today;
            string start = null, end = null;

            Calendar.GetCurrentWeek(ref start, ref end);
            // DayOfWeek counts Sunday as 0, so this steps back to the week's Sunday; on a
            // Wednesday it subtracts 3.
            DateTime sunday = today.AddDays(-(int)today.DayOfWeek);
            Assert.Equal(new[] { sunday, sunday.AddDays(6) }, new[] { D(start), D(end) });
            // .Date drops any time of day before comparing.
            Assert.Equal(sunday, Calendar.GetSunday().Date);
            Calendar.GetPreWeek(ref start, ref end);
            Assert.Equal(new[] { sunday.AddDays(-7), sunday.AddDays(-1) }, new[] { D(start), D(end) });

            DateTime month = new DateTime(today.Year, today.Month, 1);
            Calendar.GetCurrentMonth(ref start, ref end);
            Assert.Equal(new[] { month, month.AddMonths(1).AddDays(-1) }, new[] { D(start), D(end) });
            Calendar.GetPrevMonth(ref start, ref end);
            Assert.Equal(new[] { month.AddMonths(-1), month.AddDays(-1) }, new[] { D(start), D(end) });
            Calendar.GetNextMonth(ref start, ref end);
            Assert.Equal(new[] { month.AddMonths(1), month.AddMonths(2).AddDays(-1) }, new[] { D(start), D(end) });

            // Quarter 3 starts in month (3 - 1) * 3 + 1 = 7.
            DateTime quarter = new DateTime(today.Year, (today.ToQuarter() - 1) * 3 + 1, 1);
            Calendar.GetCurrentQuarter(ref start, ref end);
            Assert.Equal(new[] { quarter, quarter.AddMonths(3).AddDays(-1) }, new[] { D(start), D(end) });
            Calendar.GetPrevQuarter(ref start, ref end);
            Assert.Equal(new[] { quarter.AddMonths(-3), quarter.AddDays(-1) }, new[] { D(start), D(end) });

            Calendar.GetPrevYear(ref start, ref end);
            Assert.Equal(new[] { new DateTime(today.Year - 1, 1, 1), new DateTime(today.Year - 1, 12, 31) }, new[] { D(start), D(end) });
            Calendar.GetCurrentYear(ref start, ref end);
            Assert.Equal(new[] { new DateTime(today.Year, 1, 1), new DateTime(today.Year, 12, 31) }, new[] { D(start), D(end) });
        }

        [Fact]
        public void WorkDays()
        {
            var friday = new DateTime(2024, 1, 5);
            var tuesday = new DateTime(2024, 1, 9);
            // The counts match start-inclusive, end-exclusive days Fri, Sat, Sun, Mon: 4 with
            // first argument 0, 3 without Sunday for 1, 2 without the weekend for 2.
            Assert.Equal(4, Calendar.GetWorkDays(0, friday, tuesday));
            Assert.Equal(3, Calendar.GetWorkDays(1, friday, tuesday));
            Assert.Equal(2, Calendar.GetWorkDays(2, friday, tuesday));
            // A reversed range yields 0, not a negative count.
            Assert.Equal(0, Calendar.GetWorkDays(2, tuesday, friday));
            Assert.Equal(1, Calendar.GetWorkDays(1, friday.AddDays(1), friday.AddDays(2)));

            Assert.Equal(friday.AddDays(1), Calendar.AddWorkDays(0, friday, 1));
            Assert.Equal(friday.AddDays(1), Calendar.AddWorkDays(1, friday, 1));
            // With 1, adding two work days from Friday skips Sunday and lands on Monday.
            Assert.Equal(friday.AddDays(3), Calendar.AddWorkDays(1, friday, 2));
            Assert.Equal(friday.AddDays(3), Calendar.AddWorkDays(2, friday, 1));
        }

        [Fact]
        public void DayComparisonsIgnoreTheTime()
        {
            // Same date, different hours: the day comparisons treat them as equal.
            var morning = new DateTime(2024, 1, 2, 8, 0, 0);
            var evening = new DateTime(2024, 1, 2, 20, 0, 0);
            Assert.True(evening.DayEqual(morning));
            Assert.False(evening.DayGreaterThan(morning));
            Assert.True(evening.DayGreaterThanOrEqual(morning));
            Assert.False(morning.DayLessThan(evening));
            Assert.True(morning.DayLessThanOrEqual(evening));
            Assert.True(morning.DayLessThan(evening.AddDays(1)));
        }
    }
}
