/*
 * Corrects the Windows clock from a web page at most once per timeout period. set returns early
 * while a run is in progress or when ObvaZa.Common.isTimedout does not report the "SetTime" key as
 * timed out over a one-hour span. Otherwise a pool task fetches the page, takes the time and date
 * from the elements with ids "clock" and "dd", adds the request's elapsed milliseconds and passes
 * the UTC result to SetSystemTime. Any parse or request failure leaves the clock unchanged, and
 * the in-progress flag is cleared whatever the outcome.
 */
using System;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using wLibrary;

namespace SelteRio
{
    public class SetTime
    {
        /// <summary>
        /// Field order and 16-bit sizes follow the Win32 SYSTEMTIME layout that SetSystemTime
        /// reads; wDayOfWeek is left at zero.
        /// </summary>
        private struct SYSTEMTIME
        {
            public short wYear;
            public short wMonth;
            public short wDayOfWeek;
            public short wDay;
            public short wHour;
            public short wMinute;
            public short wSecond;
            public short wMilliseconds;
        }

        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetSystemTime([In] ref SYSTEMTIME st);

        /// <summary>
        /// Set before the task starts and cleared in its finally block, so repeated calls while a
        /// fetch is running return at once.
        /// </summary>
        private static bool isSetting = false;

        public static void set()
        {
            if (isSetting)
                return;

            if (!ObvaZa.Common.isTimedout("SetTime", 60 * 60 * 1000))
                return;

            isSetting = true;
            Task.Run(async () =>
            {
                try
                {
                    var startTickCount = Environment.TickCount;

                    var context = new wHttpClientContext();
                    context.requestUserAgent = "Mozilla/5.0 (Windows NT 6.3; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/41.0.2272.118 Safari/537.36";

                    await wHttpClient.request("https://time.is/UTC", context);

                    if (context.responseStatusCode == HttpStatusCode.OK)
                    {
                        // The round-trip time is added later so the parsed time is not behind by
                        // the request duration.
                        var elapsedMs = Environment.TickCount - startTickCount;

                        var responseText = context.responseContentStringUTF8;

                        // Text after the "clock" id up to "</", then after ">", split on ':' into
                        // three parts: hours, minutes and seconds.
                        var times = App.subString(App.subString(responseText, "id=\"clock\"", "</"), ">", null)?.Split(':');
                        // The date text must split on commas into exactly four trimmed parts; the
                        // second holds the month name and day number, and the third the year.
                        var dates = App.subString(App.subString(responseText, "id=\"dd\"", "</"), ">", null)?.Split(',').Select(i => i.Trim()).ToArray();

                        if (times?.Length != 3 || dates?.Length != 4)
                            return;

                        var monthDaySplits = dates[1].Split(' ');

                        if (monthDaySplits?.Length != 2)
                            return;

                        var month = 0;

                        // If no month name matches, month stays 0 and the DateTime constructor
                        // below throws, which the outer catch absorbs.
                        if (dates[1].Contains("January"))
                            month = 1;
                        else if (dates[1].Contains("February"))
                            month = 2;
                        else if (dates[1].Contains("March"))
                            month = 3;
                        else if (dates[1].Contains("April"))
                            month = 4;
                        else if (dates[1].Contains("May"))
                            month = 5;
                        else if (dates[1].Contains("June"))
                            month = 6;
                        else if (dates[1].Contains("July"))
                            month = 7;
                        else if (dates[1].Contains("August"))
                            month = 8;
                        else if (dates[1].Contains("September"))
                            month = 9;
                        else if (dates[1].Contains("October"))
                            month = 10;
                        else if (dates[1].Contains("November"))
                            month = 11;
                        else if (dates[1].Contains("December"))
                            month = 12;

                        // The day is taken from whichever of the two words parses as a number, so
                        // both "January 5" and "5 January" orders work.
                        if (!int.TryParse(monthDaySplits[0], out var day) && !int.TryParse(monthDaySplits[1], out day))
                            return;

                        var utcTime = new DateTime(int.Parse(dates[2]), month, day, int.Parse(times[0]), int.Parse(times[1]), int.Parse(times[2]), DateTimeKind.Utc);
                        // Adding the elapsed time can roll over into the next minute or day; the
                        // carried-over fields are read from utcTime.
                        utcTime = utcTime.AddMilliseconds(elapsedMs);

                        var st = new SYSTEMTIME
                        {
                            wYear = (short)utcTime.Year,
                            wMonth = (short)utcTime.Month,
                            wDay = (short)utcTime.Day,
                            wHour = (short)utcTime.Hour,
                            wMinute = (short)utcTime.Minute,
                            wSecond = (short)utcTime.Second,
                            wMilliseconds = (short)utcTime.Millisecond
                        };

                        // SetSystemTime takes UTC; the time is only logged, converted to local
                        // time, when the call succeeds.
                        if (SetSystemTime(ref st))
                            Import.writeLog("Computer time is set. (" + wCommon.dateTimeToString(utcTime.ToLocalTime(), false) + ")");

                        context = null;
                    }
                }
                catch { }
                finally
                {
                    isSetting = false;
                }
            });
        }
    }
}
