// Stand-in for the reminder server: works out next dates on the Beijing calendar.
using System.Globalization;
using System.Text.Json;

namespace DingdingServer;

public static class Calendar
{
    private static readonly ChineseLunisolarCalendar Lunar = new();

    public static DateTime NowBj => DateTime.UtcNow.AddHours(8);

    /// <summary>下一个提醒时刻（北京时间）严格晚于 after；一次性的过了就是 null。</summary>
    public static DateTime? NextMoment(Rem r, DateTime after)
    {
        var time = TimeOnly.TryParse(r.Time, out var t) ? t : new TimeOnly(9, 0);
        var day = DateOnly.FromDateTime(after);
        if (r.Type == "health")
        {
            var ivs = Strs(r.Config, "intervals").Select(s => TimeOnly.TryParse(s, out var x) ? x : (TimeOnly?)null)
                .Where(x => x is not null).Select(x => x!.Value).OrderBy(x => x).ToList();
            foreach (var d in new[] { day, day.AddDays(1) })
                foreach (var iv in ivs)
                    if (d.ToDateTime(iv) > after) return d.ToDateTime(iv);
            return null;
        }
        if (OneOffDate(r) is { } once)
        {
            var m = once.AddDays(-r.AdvanceDays).ToDateTime(time);
            return m > after ? m : null;
        }
        var from = day.AddDays(r.AdvanceDays);
        for (int k = 0; k < 2; k++)
        {
            if (EventOn(r, from) is not { } e) return null;
            var m = e.AddDays(-r.AdvanceDays).ToDateTime(time);
            if (m > after) return m;
            from = e.AddDays(1);
        }
        return null;
    }

    /// <summary>(下次提醒日, 下次那天)：提前 N 天的，提醒日比那天早 N 天。</summary>
    public static (DateOnly? Fire, DateOnly? Next) Dates(Rem r, DateTime now)
    {
        if (OneOffDate(r) is { } once) return (once.AddDays(-r.AdvanceDays), once);
        if (NextMoment(r, now) is not { } m) return (null, null);
        var fire = DateOnly.FromDateTime(m);
        return (fire, r.Type == "health" ? fire : fire.AddDays(r.AdvanceDays));
    }

    public static bool IsOneOff(Rem r) => r.Type is "todo" or "countdown";

    private static DateOnly? OneOffDate(Rem r) => r.Type switch
    {
        "todo" => Date(r.Config, "date"),
        "countdown" => Date(r.Config, "target_date"),
        _ => null,
    };

    /// <summary>重复类型在 from 当天或之后的第一次。</summary>
    public static DateOnly? EventOn(Rem r, DateOnly from)
    {
        var c = r.Config;
        switch (r.Type)
        {
            case "birthday":
            {
                int m = Int(c, "month"), d = Int(c, "day");
                if (m is < 1 or > 12 || d is < 1 or > 31) return null;
                bool lunar = c.ValueKind == JsonValueKind.Object && c.TryGetProperty("is_lunar", out var l) && l.ValueKind == JsonValueKind.True;
                for (int y = from.Year - 1; y <= from.Year + 1; y++)
                    if ((lunar ? LunarToSolar(y, m, d) : Clamped(y, m, d)) is { } x && x >= from) return x;
                return null;
            }
            case "annual":
            {
                var months = Ints(c, "months").Where(x => x is >= 1 and <= 12).OrderBy(x => x).ToList();
                var days = Ints(c, "days").Where(x => x is >= 1 and <= 31).OrderBy(x => x).ToList();
                for (int y = from.Year; y <= from.Year + 1; y++)
                    foreach (var m in months)
                        foreach (var d in days)
                            if (d <= DateTime.DaysInMonth(y, m) && new DateOnly(y, m, d) >= from) return new DateOnly(y, m, d);
                return null;
            }
            case "weekly":
            {
                var mode = Str(c, "mode") ?? "all";
                if (mode == "interval")
                {
                    int n = Math.Max(1, Int(c, "interval"));
                    var anchor = Date(c, "anchor_date") ?? from;
                    if (from <= anchor) return anchor;
                    int gap = (from.DayNumber - anchor.DayNumber) % n;
                    return gap == 0 ? from : from.AddDays(n - gap);
                }
                var wd = mode switch { "all" => new[] { 0, 1, 2, 3, 4, 5, 6 }, "workday" => new[] { 1, 2, 3, 4, 5 }, _ => Ints(c, "weekdays").ToArray() };
                for (int i = 0; i < 7; i++)
                    if (wd.Contains((int)from.AddDays(i).DayOfWeek)) return from.AddDays(i);
                return null;
            }
            default: return null;
        }
    }

    private static DateOnly? Clamped(int y, int m, int d) => new DateOnly(y, m, Math.Min(d, DateTime.DaysInMonth(y, m)));

    /// <summary>农历某年 m 月 d 日（非闰月）对应的公历日；小月没有三十就取廿九。</summary>
    public static DateOnly? LunarToSolar(int year, int month, int day)
    {
        try
        {
            int leap = Lunar.GetLeapMonth(year);
            int idx = leap > 0 && month >= leap ? month + 1 : month;
            day = Math.Min(day, Lunar.GetDaysInMonth(year, idx));
            return DateOnly.FromDateTime(Lunar.ToDateTime(year, idx, day, 0, 0, 0, 0));
        }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    // ---- config 读取：数字或数字字符串都认 ----
    public static string? Str(JsonElement c, string name)
        => c.ValueKind == JsonValueKind.Object && c.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

    public static int Int(JsonElement c, string name)
    {
        if (c.ValueKind != JsonValueKind.Object || !c.TryGetProperty(name, out var e)) return 0;
        return e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var n) ? n : int.TryParse(e.ToString(), out var v) ? v : 0;
    }

    public static DateOnly? Date(JsonElement c, string name) => DateOnly.TryParse(Str(c, name), out var d) ? d : null;

    public static IEnumerable<int> Ints(JsonElement c, string name)
        => Arr(c, name).Select(e => e.TryGetInt32(out var n) ? n : -1);

    public static IEnumerable<string> Strs(JsonElement c, string name)
        => Arr(c, name).Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!);

    private static IEnumerable<JsonElement> Arr(JsonElement c, string name)
        => c.ValueKind == JsonValueKind.Object && c.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray().ToList() : Enumerable.Empty<JsonElement>();
}
