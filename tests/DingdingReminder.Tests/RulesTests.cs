/*
 * Checks rules that need no server. It covers how ReminderStore derives next dates, ages, elapsed
 * anniversary text and days since registration, how UpdateChecker orders versions, how LunarLabel
 * names days, and how a reminder parses from the server's JSON. The R helper builds a reminder
 * from a config string and optional dates.
 */
using System.Text.Json;
using DingdingReminder.Core;

namespace DingdingReminder.Tests;

/// <summary>不用服务器的规则：下次日期、岁数、徽章、使用天数、版本比较、农历、解析。</summary>
public class RulesTests
{
    private static Reminder R(string cfg, string? next = null, string? fire = null)
        => new() { Config = JsonDocument.Parse(cfg).RootElement.Clone(), NextDate = next, NextFireDate = fire };

    [Fact]
    public void NextDate_prefers_fire_date_and_rejects_garbage()
    {
        // The fire date wins over the next date when both are set; text that is not a yyyy-MM-dd
        // date gives null.
        Assert.Equal(new DateOnly(2026, 3, 1), ReminderStore.NextDate(R("{}", "2026-03-05", "2026-03-01")));
        Assert.Equal(new DateOnly(2026, 3, 5), ReminderStore.NextDate(R("{}", "2026-03-05")));
        Assert.Null(ReminderStore.NextDate(R("{}", "不是日期")));
    }

    [Fact]
    public void AgeOf_counts_birthdays_only()
    {
        var next = new DateOnly(2025, 3, 1);
        // Age is the next date's year minus birth_year, so 2025 minus 1990 gives 35, whether
        // birth_year is a number or a string. A wedding, a birth year after the next date, or no
        // birth year at all gives 0.
        Assert.Equal(35, ReminderStore.AgeOf(R("""{"birth_year":1990}"""), next));
        Assert.Equal(35, ReminderStore.AgeOf(R("""{"birth_year":"1990","anniversary_kind":"birthday"}"""), next));
        Assert.Equal(0, ReminderStore.AgeOf(R("""{"birth_year":1990,"anniversary_kind":"wedding"}"""), next));
        Assert.Equal(0, ReminderStore.AgeOf(R("""{"birth_year":2030}"""), next));
        Assert.Equal(0, ReminderStore.AgeOf(R("{}"), next));
    }

    [Fact]
    public void ElapsedTextOf_counts_years_and_days_of_solar_anniversaries()
    {
        var today = new DateOnly(2024, 3, 10);
        // Counted from a Feb 29 start, four whole years reach Feb 29 of the leap year, and 10 more
        // days reach Mar 10.
        Assert.Equal("4年10天", ReminderStore.ElapsedTextOf(R("""{"anniversary_kind":"wedding","birth_year":2020,"month":2,"day":29}"""), today));
        // Under a year only days appear: June 1 to March 1 of a leap year is 274 days.
        Assert.Equal("274天", ReminderStore.ElapsedTextOf(R("""{"anniversary_kind":"love","birth_year":2023,"month":6,"day":1}"""), new DateOnly(2024, 3, 1)));
        // Lunar anniversaries and birthdays give empty text; an ElapsedText supplied by the server
        // is returned as is.
        Assert.Equal("", ReminderStore.ElapsedTextOf(R("""{"anniversary_kind":"love","birth_year":2023,"month":6,"day":1,"is_lunar":true}"""), today));
        Assert.Equal("", ReminderStore.ElapsedTextOf(R("""{"anniversary_kind":"birthday","birth_year":2000,"month":1,"day":1}"""), today));
        Assert.Equal("服务器给的", ReminderStore.ElapsedTextOf(new Reminder { ElapsedText = "服务器给的" }, today));
    }

    [Fact]
    public void DaysSinceRegister_counts_beijing_days_from_one()
    {
        Assert.Equal(0, ReminderStore.DaysSinceRegister(null));
        Assert.Equal(0, ReminderStore.DaysSinceRegister("hello"));
        // Registered now counts as day 1 and ten Beijing days ago as 11, while null or unparsable
        // text gives 0.
        Assert.Equal(1, ReminderStore.DaysSinceRegister(DateTimeOffset.UtcNow.ToString("o")));
        var tenDaysAgo = BeijingClock.Shared.Now.AddDays(-10);
        Assert.Equal(11, ReminderStore.DaysSinceRegister(tenDaysAgo.ToString("o")));
    }

    [Fact]
    public void CompareVersion_compares_numbers_not_text()
    {
        // Parts compare as numbers, so 10 beats 9; a leading v and a missing trailing zero make no
        // difference.
        Assert.True(UpdateChecker.CompareVersion("1.10", "1.9") > 0);
        Assert.Equal(0, UpdateChecker.CompareVersion("v1.2", "1.2.0"));
        Assert.True(UpdateChecker.CompareVersion("1.2.3-beta", "1.2.4") < 0);
    }

    [Fact]
    public void LunarLabel_names_months_on_day_one_and_days_otherwise()
    {
        Assert.Equal("正月", LunarLabel.Of(new DateOnly(2026, 2, 17)));   // 2026 春节
        // Day one of a lunar month shows the month name, with a leap prefix for a leap month;
        // other days show the day name.
        Assert.Equal("初二", LunarLabel.Of(new DateOnly(2026, 2, 18)));
        Assert.Equal("闰六月", LunarLabel.Of(new DateOnly(2025, 7, 25)));  // 2025 闰六月初一
        Assert.Equal("七月", LunarLabel.Of(new DateOnly(2025, 8, 23)));
        Assert.Equal("廿五", LunarLabel.Of(new DateOnly(2026, 3, 13)));
        // WeekdayName gives the short Chinese weekday.
        Assert.Equal("周日", LunarLabel.WeekdayName(new DateOnly(2026, 12, 13)));
        Assert.Equal("周六", LunarLabel.WeekdayName(new DateOnly(2026, 12, 19)));
    }

    [Fact]
    public void Reminder_parses_from_server_json()
    {
        // Snake_case keys map to properties, the type string maps to ReminderType, a missing type
        // stays null, and DisplayDate follows next_fire_date.
        var page = JsonSerializer.Deserialize<ReminderPage>("""
            {"list":[{"id":7,"title":"生日","type":"birthday","config":{"month":3,"is_lunar":true},"advance_days":2,
                      "time":"08:30","notification":["wechat"],"next_fire_date":"2027-03-01","is_done":false},
                     {"id":8,"title":"没类型","config":{}}]}
            """)!;
        var r = page.List[0];
        Assert.Equal(ReminderType.Birthday, r.Type);
        Assert.Equal(3, r.Config.GetProperty("month").GetInt32());
        Assert.True(r.Config.GetProperty("is_lunar").GetBoolean());
        Assert.Equal(2, r.AdvanceDays);
        Assert.Equal("2027-03-01", r.DisplayDate);
        Assert.Null(page.List[1].Type);
        // The enum serializes back as its lowercase JSON string.
        Assert.Equal("\"countdown\"", JsonSerializer.Serialize(ReminderType.Countdown));
    }
}
