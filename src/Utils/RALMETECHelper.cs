/*
 * Formats tenors from yyyyMMdd dates: a day count under a year, otherwise years with two decimals.
 * CalcLeftTenor and CalcTenor share one algorithm, and CalcTenor also accepts a start date and
 * drops decimals for whole years. SetShowTenor composes CalcTenor results for a bond display, and
 * Copy clones a value through a MsgHelper round trip.
 */
using Ats.Foundation.Message;
using RALMETEC.Common.Model.Base;
using RALMETEC.Frame.Utils;
using System;
using System.Globalization;

namespace RALMETEC.Data.Plugin.Utils
{
    public class RALMETECHelper
    {
        public static T Copy<T>(T a)
        {
            return MsgHelper.Deserialize<T>(MsgHelper.Serializer<T>(a));
        }
        public static string CalcLeftTenor(string date)
        {
            try
            {
              string format = "yyyyMMdd";
              // Formatting the server time and parsing it back drops the time of day, so day
              // counts run midnight to midnight.
              DateTime now = DateTime.ParseExact(DateTimeEx.ServerTime.ToString(format), format, CultureInfo.CurrentCulture);
              DateTime dateTime = DateTime.ParseExact(date, format, CultureInfo.CurrentCulture);
              TimeSpan timeSpan = dateTime.Subtract(now);
              int days = timeSpan.Days;
              int years = dateTime.Year - now.Year;
              // Zero-padded MMdd strings, so string comparison of digits follows calendar order.
              string nowday = string.Format("{0:yyyyMMdd}", now).Substring(4, 4);
              string day = date.Substring(4, 4);
              // Same year: an equal month-day gives "0D" and a later one gives the day count. An
              // earlier, already past date falls through to the empty result, as does any past
              // year.
              if (years == 0)
              {
                if (day.CompareTo(nowday) == 0)
                  return "0D";
                if (day.CompareTo(nowday) > 0)
                  return days.ToString() + "D";
              }
              else if (years > 0)
              {
                // Moves now forward by whole years without passing the target. For example, from
                // 20240315 to 20260601, now becomes 20260315, 78/365 rounds to 0.21 and the result
                // is "2.21Y". For 20260101, now becomes 20250315 with years 1, 292/365 is 0.80 and
                // the result is "1.80Y".
                if (day.CompareTo(nowday) >= 0)
                  now = now.AddYears(years);
                else
                {
                  now = now.AddYears(years - 1);
                  years--;
                }
                timeSpan = dateTime.Subtract(now);
                days = timeSpan.Days;
                double d = days / (DateTime.IsLeapYear(dateTime.Year) ? 366.0 : 365.0);
                d = Math.Round(d, 2);
                // A target within a year but across a year end drops years to 0 and returns days
                // from the unshifted date, e.g. 20241115 to 20250310 gives "115D".
                if (years == 0)
                  return days.ToString() + "D";
                d += years;
                return d.ToString("#0.00") + "Y";
              }
            }
            catch (Exception)
            {
            }
            // Unparseable, null or too-short input reaches here through the swallowed exception.
            return string.Empty;
        }

        public static string SetShowTenor(BondsInfoPo bond)
        {
            string format = "yyyyMMdd";
            string str = string.Empty;
            string optionDate = bond.OptionDate.ToString() ?? "";
            // ETS bonds show the maturity tenor followed by " + N", whatever the option date.
            if (!string.IsNullOrEmpty(bond.OptionType) && bond.OptionType.Equals("ETS"))
            {
              str = RALMETECHelper.CalcTenor(string.Empty, bond.MaturityDate);
              str = string.Format("{0} + N", str);
            }
            else if (!string.IsNullOrEmpty(optionDate))
            {
              // If the option date is today or later as a yyyyMMdd string, it shows the tenor to
              // the option date plus the tenor from there to maturity. A past option date falls
              // back to maturity only.
              if (DateTimeEx.ServerTime.ToString(format).CompareTo(optionDate) <= 0)
              {
                str = RALMETECHelper.CalcTenor(string.Empty, optionDate);
                str = string.Format("{0} + {1}", str, RALMETECHelper.CalcTenor(optionDate, bond.MaturityDate));
              }
              else
                str = RALMETECHelper.CalcTenor(string.Empty, bond.MaturityDate);
            }
            else
              str = RALMETECHelper.CalcTenor(string.Empty, bond.MaturityDate);
            return str;
        }

        public static string CalcTenor(string start, string end)
        {
            try
            {
              string format = "yyyyMMdd";
              DateTime startDate = !string.IsNullOrEmpty(start) ? DateTime.ParseExact(start, format, CultureInfo.CurrentCulture) : DateTime.ParseExact(DateTimeEx.ServerTime.ToString(format), format, CultureInfo.CurrentCulture);
              DateTime endDate = DateTime.ParseExact(end, format, CultureInfo.CurrentCulture);
              TimeSpan timeSpan = endDate.Subtract(startDate);
              int days = timeSpan.Days;
              int years = endDate.Year - startDate.Year;
              string nowday = string.Format("{0:yyyyMMdd}", startDate).Substring(4, 4);
              string day = end.Substring(4, 4);
              if (years == 0)
              {
                if (day.CompareTo(nowday) == 0)
                  return "0D";
                if (day.CompareTo(nowday) > 0)
                  return days.ToString() + "D";
              }
              else if (years > 0)
              {
                if (day.CompareTo(nowday) >= 0)
                  startDate = startDate.AddYears(years);
                else
                {
                  startDate = startDate.AddYears(years - 1);
                  years--;
                }
                timeSpan = endDate.Subtract(startDate);
                days = timeSpan.Days;
                double d = days / (DateTime.IsLeapYear(endDate.Year) ? 366.0 : 365.0);
                d = Math.Round(d, 2);
                if (years == 0)
                  return days.ToString() + "D";
                // Whole years print without decimals, as "3Y". This happens when no days remain,
                // and also when rounding lifts the fraction to 1.00, e.g. 365 days in a leap
                // target year.
                if (d == 0.0)
                  return years.ToString() + "Y";
                d += years;
                if (d % 1.0 == 0.0)
                  return d.ToString() + "Y";
                return d.ToString("#0.00") + "Y";
              }
            }
            catch (Exception)
            {
            }
            return string.Empty;
        }
    }
}
