/*
 * Extension methods that compute calendar anchors for schedules: the start date of the week that
 * contains a date, and the date of a chosen weekday's n-th or last occurrence in that date's
 * month.
 */
using System;
using System.Windows;
using QuateLix.Controls;

namespace QuateLix.Backup
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Calculate the first day of the start of the current week. Monday, Tuesday, Wednesday..
        /// </summary>
        public static DateTime StartOfWeek(this DateTime dt, DayOfWeek startOfWeek)
        {
            // DayOfWeek subtraction gives -6 to 6, and adding 7 to a negative result gives the
            // days back to the last startOfWeek. For example, a Sunday (0) with a Monday (1) start
            // gives -1, then 6, so the result is six days back.
            int diff = dt.DayOfWeek - startOfWeek;
            if (diff < 0)
            {
                diff += 7;
            }

            // .Date drops the time of day from the result.
            return dt.AddDays(-1 * diff).Date;
        }

        /// <summary>
        /// Calculate the first day to match the occurance in the month. 
        /// </summary>
        public static DateTime DayOfMonth(this DateTime dt, WeekOfMonth weekOfMonth, DayOfWeek dayOfWeek)
        {
            int count;
            int day_of_week_count;
            int week_of_month_count;
            int max_day;
            // Moves back to day 1 of dt's month and keeps dt's time of day.
            DateTime next = dt.AddDays(1 + -1 * dt.Day);

            day_of_week_count = 0;
            week_of_month_count = 0;
            // Steps forward to the first matching weekday, wrapping by 7 when the wanted day comes
            // earlier in the week. For a month starting on Thursday (4) and a wanted Tuesday (2):
            // -2 + 7 = 5, which lands on the 6th.
            if (dayOfWeek - next.DayOfWeek < 0)
            {
                day_of_week_count = Math.Abs(dayOfWeek - next.DayOfWeek + 7);
                next = next.AddDays(day_of_week_count);
            }
            else
            {
                day_of_week_count = Math.Abs(dayOfWeek - next.DayOfWeek);
                next = next.AddDays(day_of_week_count);
            }
            // Sets how many extra weeks to add; a value not listed adds none, so the first
            // occurrence stays.
            switch (weekOfMonth)
            {
                case WeekOfMonth.Second:
                    week_of_month_count++;
                    break;
                case WeekOfMonth.Third:
                    week_of_month_count += 2;
                    break;
                case WeekOfMonth.Forth:
                    week_of_month_count += 3;
                    break;
                case WeekOfMonth.Last:
                    week_of_month_count += 4;
                    break;
            }

            max_day = DateTime.DaysInMonth(next.Year, next.Month);
            // Stops before leaving the month, so Last yields the final occurrence: from the 6th in
            // a 30-day month it goes 13, 20, 27, then stops because 34 exceeds 30.
            for (count = 0; count < week_of_month_count; count++)
            {
                if (next.Day + 7 > max_day)
                {
                    break;
                }
                next = next.AddDays(7);
            }

            return next;
        }
    }
}
