/*
 * Turns a Reminder into display strings for list rows and anniversary rows. Everything is computed
 * once in the constructor, so a row's text changes only when PanelPage builds new rows on its next
 * Render.
 */
using DingdingReminder.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace DingdingReminder.App.Views;

/// <summary>一行提醒：标题、哪天几点、右侧小徽章（ElapsedTextOf），左边类型色点。</summary>
public sealed class RowVm
{
    public RowVm(Reminder r, DateOnly today)
    {
        Item = r;
        Title = r.Title;
        var d = ReminderStore.NextDate(r);
        // The day label is a dash when there is no next date, a relative word for today or
        // tomorrow, and otherwise the month, day and weekday.
        var day = d is null ? "—"
            : d == today ? "今天"
            : d == today.AddDays(1) ? "明天"
            : $"{d.Value.Month}月{d.Value.Day}日 {LunarLabel.WeekdayName(d.Value)}";
        // 健康类一天几次，Time 只是占位，显示它的时刻表。
        var time = r.Type == ReminderType.Health
            ? string.Join(" ", FireSchedule.Intervals(r.Config).Select(t => t.ToString("HH:mm")))
            : r.Time;
        // Trim drops the separating space when the time part is empty.
        When = $"{day} {time}".Trim();
        Badge = ReminderStore.ElapsedTextOf(r, today);
        // An empty badge string hides the badge entirely instead of showing an empty pill.
        BadgeVisibility = Badge.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        Dot = Palette.Of(r.Type);
    }
    public Reminder Item { get; }
    public string Title { get; }
    public string When { get; }
    public string Badge { get; }
    public Visibility BadgeVisibility { get; }
    public SolidColorBrush Dot { get; }
}

/// <summary>纪念日倒数一行：还有几天、几岁（算得出来才显示）。</summary>
public sealed class AnnVm
{
    public AnnVm(AnniversaryCountdown a)
    {
        Item = a.Item;
        Title = a.Item.Title;
        Days = a.Days == 0 ? "就是今天" : $"还有 {a.Days} 天";
        // An age of zero or below shows nothing.
        Age = a.Age > 0 ? $"{a.Age} 岁" : "";
    }
    public Reminder Item { get; }
    public string Title { get; }
    public string Days { get; }
    public string Age { get; }
}
