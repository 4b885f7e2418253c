/*
 * Derives Now from the UTC clock shifted to +8 and Today from its date part, so the day changes at
 * Beijing midnight whatever the local zone is.
 */
namespace DingdingReminder.Core;

/// <summary>北京时间（UTC+8）：日期口径和服务器一致，不看本机时区。</summary>
public sealed class BeijingClock
{
    public static BeijingClock Shared { get; } = new();
    public static readonly TimeSpan Offset = TimeSpan.FromHours(8);

    public DateTimeOffset Now => DateTimeOffset.UtcNow.ToOffset(Offset);
    public DateOnly Today => DateOnly.FromDateTime(Now.DateTime);
}
