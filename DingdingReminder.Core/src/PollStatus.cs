using System.Text.Json.Serialization;

namespace DingdingReminder.Core;

/// <summary>扫码授权 /connect 返回状态。对应 protocol.md。</summary>
[JsonConverter(typeof(LowerEnumConverter<PollStatus>))]
public enum PollStatus
{
    /// <summary>
    /// Pending means keep polling; the other three states end the poll.
    /// </summary>
    Pending,
    Confirmed,
    Expired,
    Rejected,
}
