/*
 * Turns core section and send-log records into display strings and brushes for the panel, all
 * computed once in each constructor.
 */
using System.Collections.Generic;
using System.Linq;
using DingdingReminder.App.Platform;
using DingdingReminder.Core;
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;

namespace DingdingReminder.App.Views;

public sealed class SectionVm
{
    public SectionVm(TypeSection s, DateOnly today)
    {
        Label = s.Label;
        Count = $"{s.Items.Count} 条";
        Dot = Palette.Of(s.Type);
        // Rows are materialised into a list here, so each RowVm is created once and every one gets
        // the same today date.
        Rows = s.Items.Select(r => new RowVm(r, today)).ToList();
    }
    public string Label { get; }
    public string Count { get; }
    public SolidColorBrush Dot { get; }
    public IReadOnlyList<RowVm> Rows { get; }
}

public sealed class LogVm
{
    public LogVm(SendLog l)
    {
        Title = string.IsNullOrWhiteSpace(l.Title) ? "已删除的提醒" : l.Title;
        Channel = l.ChannelText.Length > 0 ? l.ChannelText : "—";
        Status = l.Success ? "已送达" : "发送失败";
        StatusBrush = l.Success ? Palette.Ok : Palette.Danger;
        // "2026-05-23T20:13:43" → "2026-05-23 20:13"
        Sent = l.SentAt.Length >= 16 ? l.SentAt.Substring(0, 16).Replace('T', ' ') : l.SentAt;
    }
    public string Title { get; }
    public string Channel { get; }
    public string Status { get; }
    public string Sent { get; }
    public SolidColorBrush StatusBrush { get; }
}
