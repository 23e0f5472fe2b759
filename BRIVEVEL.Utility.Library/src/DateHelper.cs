/*
 * Computes Unix timestamps in seconds or milliseconds as decimal strings, and maps a month to its
 * calendar quarter.
 */
using System;

namespace BRIVEVEL.Utility.Library
{
    /// <summary>
    /// .NET的时间帮助类
    /// </summary>
    public class DateHelper
    {
        /// <summary>
        /// 获取unix时间戳
        /// </summary>
        /// <returns></returns>
        public static string GetTimeStamp()
        {
            // Converts the local clock to UTC and subtracts the Unix epoch. The subtraction
            // compares ticks only, so the epoch's Unspecified kind does not shift the result.
            TimeSpan ts = DateTime.Now.ToUniversalTime() - new DateTime(1970, 1, 1);
            // Convert.ToInt64 rounds to the nearest whole second, with halves going to even, so
            // 12.6 s gives "13" rather than truncating to "12".
            return Convert.ToInt64(ts.TotalSeconds).ToString();
        }

        /// <summary>
        /// 获取毫秒级时间戳
        /// </summary>
        /// <returns></returns>
        public static string GetMilliTimeStamp()
        {
            TimeSpan ts = DateTime.Now.ToUniversalTime() - new DateTime(1970, 1, 1);
            // The same epoch difference in milliseconds, with the same rounding of the fractional
            // part.
            return Convert.ToInt64(ts.TotalMilliseconds).ToString();
        }

        /// <summary>
        /// 获取今天所属季度
        /// </summary>
        /// <returns></returns>
        public static int GetNowQuarter()
        {
            int quater = 0;
            DateTime today = DateTime.Today;  //获得当前时间
            // Months 1–3 give 1, 4–6 give 2 and 7–9 give 3, and 10–12 fall to the else and give 4;
            // August gives 3.
            if (today.Month >= 1 && today.Month <= 3)
            {
                quater = 1;
            }
            else if (today.Month >= 4 && today.Month <= 6)
            {
                quater = 2;
            }
            else if (today.Month >= 7 && today.Month <= 9)
            {
                quater = 3;
            }
            else
            {
                quater = 4;
            }
            return quater;
        }

        /// <summary>
        /// 时间对应的季度
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public static int GetNowQuarter(DateTime date)
        {
            int quater = 0;
            // Applies the same mapping to the given date's month only, so its year, time and Kind
            // have no effect.
            if (date.Month >= 1 && date.Month <= 3)
            {
                quater = 1;
            }
            else if (date.Month >= 4 && date.Month <= 6)
            {
                quater = 2;
            }
            else if (date.Month >= 7 && date.Month <= 9)
            {
                quater = 3;
            }
            else
            {
                quater = 4;
            }
            return quater;
        }
    }
}
