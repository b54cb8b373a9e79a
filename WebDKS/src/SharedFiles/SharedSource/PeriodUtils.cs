/*
 * Maps a date and period type to the period's number within its year, and maps a year, type and
 * number back to that period's first day.
 */
using System;

namespace WebDKS
{
    public static class PeriodUtils
    {
        /// <summary>
        /// Определяет номер периода по типу и дате
        /// </summary>
        public static int PeriodNumber(this DateTime dateTime, int periodType)
        {
            switch (periodType)
            {
                case (int)PeriodType.Year:
                    return 1;
                case (int)PeriodType.Month:
                    return dateTime.Month;
                case (int)PeriodType.Quart:
                    // August gives (8 + 2) / 3 = 3 under integer division.
                    return (dateTime.Month + 2) / 3;
                default:
                    return 1;
            }
        }

        public static DateTime GetDateTime(int year, int periodType, int periodNumber)
        {
            // Quarter 3 starts in month 3 * 3 - 2 = 7. Types other than quarter or year use
            // periodNumber as the month, so it must be 1–12.
            return new DateTime(year, periodType == (int)PeriodType.Quart ? periodNumber * 3 - 2 : periodType == (int)PeriodType.Year ? 1 : periodNumber, 1);
        }
    }
}
