/*
 * Keeps a lock-guarded list of upcoming notification moments. Update rebuilds the pending list
 * from the whole reminder list, and TakeDue drains the moments that are due and records them.
 * Update arrives from store threads and TakeDue from the UI timer, so every access goes through
 * one lock. The _since watermark and the _fired set together keep a moment from firing twice or
 * firing late after a rebuild.
 */
using System.Text.Json;

namespace DingdingReminder.Core;

/// <summary>一个到点要弹的时刻。</summary>
public sealed record DueMoment(Reminder Item, DateTimeOffset At);

/// <summary>
/// 本地弹窗的排期（纯逻辑，时间都由调用方给）：每次列表变了就 Update，定时 TakeDue 取到点的。
/// 只排未来 24 小时内的时刻：下次日期（NextFireDate，没有就 NextDate）+ Time，北京时间；
/// 健康类按 config.intervals 的每个时刻。同一条同一时刻只弹一次。
/// </summary>
public sealed class FireSchedule
{
    private static readonly TimeSpan Window = TimeSpan.FromHours(24);
    private readonly object _gate = new();
    private List<DueMoment> _pending = new();
    /// <summary>
    /// Keyed by reminder id and exact moment, so the same reminder can still fire again at a
    /// different time.
    /// </summary>
    private readonly HashSet<(long, DateTimeOffset)> _fired = new();
    // 已经看过的时间线：比它早的时刻要么弹过要么错过了，不再排。
    private DateTimeOffset? _since;

    public int PendingCount { get { lock (_gate) return _pending.Count; } }

    public void Update(IEnumerable<Reminder> items, DateTimeOffset now)
    {
        lock (_gate)
        {
            // The first Update sets the watermark to now, so moments already past at startup are
            // skipped rather than fired.
            var since = _since ??= now;
            // Example: at 10:00 with the watermark at 09:59:45, a 09:30 moment today is dropped
            // and a 10:05 moment is kept. A health moment at 10:05 tomorrow is more than 24 hours
            // away, so it is dropped until a later Update.
            _pending = items.SelectMany(r => MomentsOf(r, now))
                .Where(m => m.At > since && m.At <= now + Window && !_fired.Contains((m.Item.Id, m.At)))
                .OrderBy(m => m.At).ToList();
        }
    }

    /// <summary>取出到点（At ≤ now）的时刻，每个只给一次。</summary>
    public IReadOnlyList<DueMoment> TakeDue(DateTimeOffset now)
    {
        lock (_gate)
        {
            // The watermark only moves forward, so a clock stepping backwards does not reopen
            // moments already passed.
            _since = _since is { } s && s > now ? s : now;
            var due = _pending.Where(m => m.At <= now).ToList();
            foreach (var m in due) _fired.Add((m.Item.Id, m.At));
            // Moments still in the future stay pending for a later tick.
            _pending = _pending.Where(m => m.At > now).ToList();
            return due;
        }
    }

    private static IEnumerable<DueMoment> MomentsOf(Reminder r, DateTimeOffset now)
    {
        if (r.Type == ReminderType.Health)
        {
            // 健康：今天和明天的每个时刻，窗口外的由 Update 滤掉。
            var today = DateOnly.FromDateTime(now.ToOffset(BeijingClock.Offset).DateTime);
            foreach (var t in Intervals(r.Config))
                foreach (var d in new[] { today, today.AddDays(1) })
                    yield return new DueMoment(r, At(d, t));
            yield break;
        }
        // A non-health reminder yields at most one moment, and none when there is no next date or
        // Time does not parse.
        if (ReminderStore.NextDate(r) is { } date && TimeOnly.TryParse(r.Time, out var time))
            yield return new DueMoment(r, At(date, time));
    }

    /// <summary>健康类 config.intervals 里认得出的时刻。</summary>
    public static IEnumerable<TimeOnly> Intervals(JsonElement cfg)
    {
        // Anything other than an object with an intervals array yields nothing, including a
        // default JsonElement. Non-string or unparsable entries are skipped.
        if (cfg.ValueKind != JsonValueKind.Object || !cfg.TryGetProperty("intervals", out var iv) || iv.ValueKind != JsonValueKind.Array)
            yield break;
        foreach (var e in iv.EnumerateArray())
            if (e.ValueKind == JsonValueKind.String && TimeOnly.TryParse(e.GetString(), out var t)) yield return t;
    }

    private static DateTimeOffset At(DateOnly d, TimeOnly t) => new(d.ToDateTime(t), BeijingClock.Offset);
}
