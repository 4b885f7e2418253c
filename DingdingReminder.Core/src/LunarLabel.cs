/*
 * Turns a Gregorian date into a short lunar label with ChineseLunisolarCalendar, and names
 * weekdays with Sunday first. Dates outside the calendar's supported range give an empty string.
 */
using System.Globalization;

namespace DingdingReminder.Core;

/// <summary>日历格下面的农历小字：初一那天写月名（正月、闰四月），其余写日（初二…三十）。</summary>
public static class LunarLabel
{
    private static readonly ChineseLunisolarCalendar Cal = new();
    private static readonly string[] Months = { "正", "二", "三", "四", "五", "六", "七", "八", "九", "十", "冬", "腊" };
    private static readonly string[] Tens = { "初", "十", "廿", "三" };
    private static readonly string[] Units = { "十", "一", "二", "三", "四", "五", "六", "七", "八", "九" };
    private static readonly string[] Weekdays = { "周日", "周一", "周二", "周三", "周四", "周五", "周六" };

    public static string Of(DateOnly date)
    {
        var dt = date.ToDateTime(TimeOnly.MinValue);
        if (dt < Cal.MinSupportedDateTime || dt > Cal.MaxSupportedDateTime) return "";
        int year = Cal.GetYear(dt), month = Cal.GetMonth(dt), day = Cal.GetDayOfMonth(dt);
        if (day == 1)
        {
            // 有闰月的年份月序号是 1..13：闰月的序号 = 闰月号 + 1，它之后的月都往后挪一位。
            int leap = Cal.GetLeapMonth(year);
            bool isLeap = leap > 0 && month == leap;
            // Example: in a year whose leap month follows the fourth, GetLeapMonth returns 5.
            // Index 5 then reads 闰四月 and index 6 maps back to 五月.
            int m = leap > 0 && month >= leap ? month - 1 : month;
            return (isLeap ? "闰" : "") + Months[m - 1] + "月";
        }
        // The round tens are listed separately because the general rule would give 十十 for day 10
        // and 廿十 for day 20.
        return day switch
        {
            10 => "初十",
            20 => "二十",
            30 => "三十",
            _ => Tens[day / 10] + Units[day % 10],
        };
    }

    public static string WeekdayName(DateOnly date) => Weekdays[(int)date.DayOfWeek];
}
