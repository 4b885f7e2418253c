/*
 * Maps each ReminderType to its Chinese section title; any unlisted value falls back to its enum
 * name.
 */
namespace DingdingReminder.Core;

public static class ReminderTypeLabel
{
    /// <summary>分区标题，和添加窗口的类型名一致。</summary>
    public static string Label(this ReminderType t) => t switch
    {
        ReminderType.Todo => "待办",
        ReminderType.Birthday => "纪念日",
        ReminderType.Annual => "周期",
        ReminderType.Weekly => "星期",
        ReminderType.Countdown => "倒计时",
        ReminderType.Health => "健康",
        _ => t.ToString(),
    };
}
