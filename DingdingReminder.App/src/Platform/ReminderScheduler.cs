/*
 * Links the reminder list to local notifications. Every store change rebuilds the FireSchedule. A
 * UI-thread timer polls it every 15 seconds and shows a toast for each due moment, plus an alert
 * panel when that option is on. Because ticks run on the dispatcher, App.ShowAlert gets the UI
 * thread it requires.
 */
using DingdingReminder.Core;
using Microsoft.UI.Dispatching;

namespace DingdingReminder.App.Platform;

/// <summary>
/// 本地提醒：列表一变就重排（FireSchedule），每 15 秒看一眼有没有到点的；
/// 到点弹 toast，开了提醒面板再弹面板。
/// </summary>
public sealed class ReminderScheduler
{
    private readonly FireSchedule _schedule = new();
    private readonly DispatcherQueueTimer _timer;

    public ReminderScheduler(ReminderStore store, DispatcherQueue ui)
    {
        // Changed comes on worker threads; FireSchedule locks for itself.
        store.Changed += () => _schedule.Update(store.Items, BeijingClock.Shared.Now);
        // This initial build schedules reminders that were already loaded before the Changed
        // subscription.
        _schedule.Update(store.Items, BeijingClock.Shared.Now);
        _timer = ui.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(15);
        _timer.Tick += (_, _) => FireDue();
        _timer.Start();
    }

    /// <summary>还在排队等着弹的时刻数（设置页「N 条已排」）。</summary>
    public int PendingCount => _schedule.PendingCount;

    private void FireDue()
    {
        foreach (var m in _schedule.TakeDue(BeijingClock.Shared.Now))
        {
            var body = $"{m.Item.Type?.Label() ?? "提醒"} · {m.At:HH:mm}";
            Toast.Show(m.Item.Title, body);
            if (NotifyPrefs.Panel) App.ShowAlert(m.Item.Title, body, NotifyPrefs.PanelSeconds);
        }
    }
}
