/*
 * Checks FireSchedule, which takes the reminder list with a current time through Update and hands
 * back due entries through TakeDue, each carrying the reminder as Item and its moment as At. The
 * tests fix a time, load a list, then step the clock forward by minutes or hours. They check which
 * moments come out, how many stay pending, and that a reload neither repeats nor loses a moment.
 */
using System.Text.Json;
using DingdingReminder.Core;

namespace DingdingReminder.Tests;

/// <summary>Which reminders the app fires locally, and when.</summary>
public class FireScheduleTests
{
    /// <summary>
    /// Nine in the morning at UTC+8; every step in these tests is an offset from it.
    /// </summary>
    private static readonly DateTimeOffset Nine = new(2026, 12, 13, 9, 0, 0, TimeSpan.FromHours(8));

    /// <summary>
    /// Clone detaches the config element from the parsed document, so the reminder keeps a usable
    /// Config.
    /// </summary>
    private static Reminder R(long id, string date, string time, ReminderType type = ReminderType.Todo, string cfg = "{}")
        => new() { Id = id, Title = "r" + id, Type = type, NextFireDate = date, Time = time, Config = JsonDocument.Parse(cfg).RootElement.Clone() };

    [Fact]
    public void Fires_at_its_moment_once_and_not_before()
    {
        var s = new FireSchedule();
        // At nine, item 4 (08:00 today) has already passed and item 3 (09:00 two days on) lies
        // beyond a day, which leaves items 1 and 2.
        var items = new[] { R(1, "2026-12-13", "09:30"), R(2, "2026-12-14", "08:00"), R(3, "2026-12-15", "09:00"), R(4, "2026-12-13", "08:00") };
        s.Update(items, Nine);
        Assert.Equal(2, s.PendingCount);                      // within 24 h and still ahead
        Assert.Empty(s.TakeDue(Nine.AddMinutes(29)));
        // At 09:31 only the 09:30 item is due; tomorrow's 08:00 stays pending.
        Assert.Equal(1, Assert.Single(s.TakeDue(Nine.AddMinutes(31))).Item.Id);
        s.Update(items, Nine.AddMinutes(32));                 // a reload after firing
        Assert.Empty(s.TakeDue(Nine.AddMinutes(33)));
        Assert.Equal(1, s.PendingCount);
    }

    [Fact]
    public void A_moment_passed_between_reload_and_tick_still_fires()
    {
        var s = new FireSchedule();
        s.Update(new[] { R(1, "2026-12-13", "09:01") }, Nine);
        s.TakeDue(Nine);
        // The 09:01 moment passes before this reload at 09:01:30, yet the tick at 09:02 still
        // returns it.
        s.Update(new[] { R(1, "2026-12-13", "09:01") }, Nine.AddMinutes(1.5));
        Assert.Single(s.TakeDue(Nine.AddMinutes(2)));
    }

    [Fact]
    public void Health_fires_at_each_interval()
    {
        var s = new FireSchedule();
        s.Update(new[] { R(1, "2026-12-13", "09:00", ReminderType.Health, """{"intervals":["08:00","12:00","20:00"]}""") }, Nine);
        Assert.Equal(3, s.PendingCount);                      // 12:00, 20:00 today, 08:00 tomorrow
        // Four hours on, at 13:00, only the 12:00 interval is due.
        Assert.Equal(new TimeSpan(12, 0, 0), Assert.Single(s.TakeDue(Nine.AddHours(4))).At.TimeOfDay);
    }

    [Fact]
    public void An_item_gone_from_the_list_is_dropped()
    {
        var s = new FireSchedule();
        s.Update(new[] { R(1, "2026-12-13", "10:00") }, Nine);
        s.Update(Array.Empty<Reminder>(), Nine.AddMinutes(1));
        Assert.Equal(0, s.PendingCount);
        Assert.Empty(s.TakeDue(Nine.AddHours(2)));
    }
}
