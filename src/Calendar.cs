/*
 * Static extension and helper methods for calendar arithmetic: quarter numbers, date-only
 * comparisons, Chinese weekday names, working-day counts and offsets, and start and end bounds of
 * weeks, months, quarters and years around DateTime.Now. Weeks run Sunday to Saturday because the
 * week math subtracts the numeric DayOfWeek, where Sunday is 0. The range methods return their
 * bounds as strings through ref parameters and share no state except the read-only weekday table.
 */
using System;

namespace Simple
{
	/// <summary>
	/// 封装时间操作的类
	/// </summary>
	public static class Calendar
	{
		/// <summary>
		/// Indexed by the integer value of DayOfWeek, so Sunday (0) maps to the first entry.
		/// </summary>
		private static string[] week = new string[7] { "日", "一", "二", "三", "四", "五", "六" };

		public static int ToQuarter(this DateTime date)
		{
            // Rounds up to the quarter: month 4 gives 1 + 1 = 2, while month 6 gives 2 + 0 = 2.
            return date.Month / 3 + (date.Month % 3 > 0 ? 1 : 0);
		}
		/// <summary>
		/// 按日期比较（忽略时间）；在 Query&lt;T&gt; 的条件中生成按天比较的 SQL
		/// </summary>
		public static bool DayEqual(this DateTime date, DateTime day)
		{
			// Comparing the Date parts drops the time of day, so any two moments on the same
			// calendar day compare equal.
			return date.Date == day.Date;
		}

		public static bool DayGreaterThan(this DateTime date, DateTime day)
		{
			return date.Date > day.Date;
		}

		public static bool DayGreaterThanOrEqual(this DateTime date, DateTime day)
		{
			return date.Date >= day.Date;
		}

		public static bool DayLessThan(this DateTime date, DateTime day)
		{
			return date.Date < day.Date;
		}

		public static bool DayLessThanOrEqual(this DateTime date, DateTime day)
		{
			return date.Date <= day.Date;
		}

		/// <summary>
		/// 获取当前时间的星期
		/// </summary>
		public static string ToWeek(this System.DateTime date)
		{
			DateTime dt = date;
			return "星期" + week[(int)dt.DayOfWeek];
		}
		/// <summary>
		/// 获取日期及星期
		/// </summary>
		public static string ToDayAndWeek(this System.DateTime date)
		{
			DateTime dt = date;
			return dt.ToString("yyyy-MM-dd") + " 星期" + week[(int)dt.DayOfWeek];
		}


		/// <summary>
		/// Steps back to this week's Sunday, then 7 more days: on a Wednesday (3) it goes back 10
		/// days, and end is that Sunday plus 6.
		/// </summary>
		public static void GetPreWeek(ref string start, ref string end)
		{
			int addDays;
			DateTime nowTime = DateTime.Now;
			// Format "d" yields the enum's number, so Sunday parses to 0 and Saturday to 6.
			addDays = int.Parse(nowTime.DayOfWeek.ToString("d"));
			DateTime dt = DateTime.Now.AddDays(-addDays).AddDays(-7);

			start = dt.ToString("yyyy-MM-dd");
			dt = dt.AddDays(6);
			end = dt.ToString("yyyy-MM-dd");
		}

		/// <summary>
		/// 获取当前周的第一天和最后一天
		/// </summary>
		public static void GetCurrentWeek(ref string start, ref string end)
		{
			int addDays;
			DateTime dt = DateTime.Now;
			addDays = int.Parse(dt.DayOfWeek.ToString("d"));
			dt = DateTime.Now.AddDays(-addDays);

			start = dt.ToString("yyyy-MM-dd");
			dt = dt.AddDays(6);
			end = dt.ToString("yyyy-MM-dd");
		}

		/// <summary>
		/// 获取当月的第一天和最后一天日期
		/// </summary>
		public static void GetCurrentMonth(ref string start, ref string end)
		{
			DateTime dt = DateTime.Now;
			// The month is not zero-padded here, unlike end.
			start = dt.Year + "-" + dt.Month + "-01";

			DateTime now = dt.AddMonths(1);
			// Moving a month ahead and subtracting that day number lands on this month's last day;
			// Jan 31 becomes Feb 28, minus 28 days gives Jan 31.
			now = now.AddDays(-now.Day);
			end = now.ToString("yyyy-MM-dd");
		}
		/// <summary>
		/// 获取上个月的第一天和最后一天日期
		/// </summary>
		public static void GetPrevMonth(ref string start, ref string end)
		{
			DateTime dt = DateTime.Now;
			DateTime dt2 = new DateTime(dt.Year, dt.Month, 1);
			// The day before the 1st is the previous month's last day, and the year rolls back
			// when the current month is January.
			dt2 = dt2.AddDays(-1);
			start = new DateTime(dt2.Year, dt2.Month, 1).ToString("yyyy-MM-dd");
			end = dt2.ToString("yyyy-MM-dd");
		}

		/// <summary>
		/// 获取下个月的第一天和最后一天日期
		/// </summary>
		public static void GetNextMonth(ref string start, ref string end)
		{
			DateTime dt = DateTime.Now;
			dt = dt.AddMonths(1);
			start = dt.Year + "-" + dt.Month + "-01";

			DateTime now = dt.AddMonths(1);
			now = now.AddDays(-now.Day);
			end = now.ToString("yyyy-MM-dd");
		}


		/// <summary>
		/// 获取当前季度的第一天和最后一天
		/// </summary>
		public static void GetCurrentQuarter(ref string start, ref string end)
		{
			DateTime dt = DateTime.Now;
			// In August, (8 - 1) % 3 = 1, so this steps back one month to July.
			DateTime threemonth = dt.AddMonths(-((dt.Month - 1) % 3));
			DateTime quartertime = threemonth.AddDays(1 - threemonth.Day);
			start = quartertime.ToString("yyyy-MM-dd");
			

			DateTime dt2=quartertime.AddMonths(3);
			dt2 = dt2.AddDays(-1);
			end = dt2.ToString("yyyy-MM-dd");
		}
		/// <summary>
		/// 获取上一季度的第一天和最后一天
		/// </summary>
		public static void GetPrevQuarter(ref string start, ref string end)
		{
			DateTime dt = DateTime.Now;						
			// In May this subtracts 3 + 1 = 4 months, landing in January; the format then fixes
			// the day at 01.
			DateTime lastday = dt.AddMonths(-3 - (dt.Month - 1) % 3);
			start=lastday.ToString("yyyy-MM-01");

			DateTime dt2 = DateTime.Parse(start);
			dt2 = dt2.AddMonths(3);
			dt2 = dt2.AddDays(-1);
			end = dt2.ToString("yyyy-MM-dd");

		}

		/// <summary>
		/// 获取去年的第一天和最后一天
		/// </summary>
		public static void GetPrevYear(ref string start, ref string end)
		{
			DateTime dt = DateTime.Now;
			start = (dt.Year - 1) + "-01-01";
			end = (dt.Year - 1) + "-12-31";
		}

		/// <summary>
		/// 获取今年的第一天和最后一天
		/// </summary>
		public static void GetCurrentYear(ref string start, ref string end)
		{
			DateTime dt = DateTime.Now;
			start = dt.Year + "-01-01";
			end = dt.Year + "-12-31";
		}

		/// <summary>
		/// 求当前时间的周日时间
		/// </summary>
		public static DateTime GetSunday()
		{
			int addDays;
			DateTime nowTime = DateTime.Now;
			addDays = int.Parse(nowTime.DayOfWeek.ToString("d"));
			// Keeps the current time of day; only the date moves back to Sunday.
			return DateTime.Now.AddDays(-addDays);
		}

		/// <summary>
		/// 计算2个日期之间的工作日和自然日天数
		/// </summary>
		/// <param name="type">0 自然日，1 工作日 周一到周六，2 工作日 周一到周五</param>
		public static int GetWorkDays(int type, DateTime d1, DateTime d2)
		{
			int amount;
			if (type == 0)
			{
				// Fractional days are truncated toward zero.
				amount = (int)(d2.Subtract(d1)).TotalDays;
			}
			else
			{
				amount = 0;
				// Counts each day from d1 up to, but not including, d2's moment: Monday to the
				// next Monday counts 5 under type 2. When d1 >= d2, or type is not 1 or 2, the
				// result is 0.
				while (d1 < d2)
				{
					if (type == 2)
					{
						if (d1.DayOfWeek != DayOfWeek.Sunday && d1.DayOfWeek != DayOfWeek.Saturday)
							amount++;
					}
					if (type == 1)
					{
						if (d1.DayOfWeek != DayOfWeek.Sunday)
							amount++;
					}
					d1 = d1.AddDays(1);
				}
			}
			return amount;

		}

		/// <summary>
		/// 按工作日计算n天后，返回日期类型
		/// </summary>
		public static DateTime AddWorkDays(int type, DateTime d, double days)
		{
			DateTime eDate;
			if (type == 0)
				eDate = d.AddDays(days);
			else
			{
				eDate = d;
				// Counting starts the day after d. A fractional remainder stays above 0, so 1.5
				// runs to a second working day; zero or negative days return d.
				while (days > 0)
				{
					eDate = eDate.AddDays(1);
					if (type == 1)//周一到周六工作日
					{
						if (eDate.DayOfWeek != DayOfWeek.Sunday)
							days--;
					}
					else//周一到周五工作日
					{
						if (eDate.DayOfWeek != DayOfWeek.Sunday && eDate.DayOfWeek != DayOfWeek.Saturday)
							days--;
					}
				}
			}
			return eDate;

		}
	}
}
