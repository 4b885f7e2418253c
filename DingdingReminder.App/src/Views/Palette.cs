/*
 * Holds the shared colour brushes as static instances and maps reminder types to colours. Of works
 * differently: it builds a new brush on each call, and a null or unlisted type falls back to the
 * brand colour.
 */
using DingdingReminder.Core;
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;

namespace DingdingReminder.App.Views;

/// <summary>
/// 设计 token（与炉石版 src/tokens.js 一致）。WinUI 的 Colors 没有这些值，
/// 所以集中放一份；Settings / Calendar / App 一律 Palette.Ink 这样取，别再自己写 Color.FromArgb。
/// </summary>
public static class Palette
{
    /// <summary>
    /// These brushes are single shared instances, so changing one brush's Color here would recolour
    /// every element that uses it.
    /// </summary>
    public static readonly SolidColorBrush
        Ink    = new(ColorHelper.FromArgb(0xFF, 0x1A, 0x1A, 0x2E)),
        Ink2   = new(ColorHelper.FromArgb(0xFF, 0x88, 0x88, 0x88)),
        Brand  = new(ColorHelper.FromArgb(0xFF, 0x6C, 0x63, 0xFF)),
        Danger = new(ColorHelper.FromArgb(0xFF, 0xD9, 0x50, 0x3F)),
        Ok     = new(ColorHelper.FromArgb(0xFF, 0x48, 0xBB, 0x78)),
        Transparent = new(Colors.Transparent),
        White       = new(Colors.White),
        WhiteDim    = new(ColorHelper.FromArgb(0xE6, 0xFF, 0xFF, 0xFF)),  // rgba(255,255,255,.9)
        Sel         = new(ColorHelper.FromArgb(0x22, 0x6C, 0x63, 0xFF)),  // 选中发光 0 0 0 3px alpha .13
        Red         = new(ColorHelper.FromArgb(0xFF, 0xE0, 0x3B, 0x3B)),  // 日期数字
        RedRing     = new(ColorHelper.FromArgb(0xB8, 0xE0, 0x3B, 0x3B)),  // 墨迹环（未选中）
        WhiteRing   = new(ColorHelper.FromArgb(0xE6, 0xFF, 0xFF, 0xFF)),  // 墨迹环（选中，rgba(255,255,255,.9)）
        TodayBg     = new(ColorHelper.FromArgb(0x1A, 0x6C, 0x63, 0xFF));  // 今天背景（brand @0.1）

    /// <summary>
    /// Each type maps to one fixed colour. ReminderType.Weekly gives the same colour values as Ok,
    /// and the default arm matches Brand, though each call returns a separate brush.
    /// </summary>
    public static SolidColorBrush Of(ReminderType? t) => new(t switch
    {
        ReminderType.Todo     => ColorHelper.FromArgb(0xFF, 0x3B, 0x8D, 0xFF), // --c-event    #3b8dff
        ReminderType.Health   => ColorHelper.FromArgb(0xFF, 0xD9, 0x46, 0xEF), // --c-daily    #d946ef
        ReminderType.Weekly   => ColorHelper.FromArgb(0xFF, 0x48, 0xBB, 0x78), // --c-weekly   #48bb78
        ReminderType.Annual   => ColorHelper.FromArgb(0xFF, 0xED, 0x89, 0x36), // --c-monthly  #ed8936
        ReminderType.Birthday => ColorHelper.FromArgb(0xFF, 0x9F, 0x7A, 0xEA), // --c-lunar    #9f7aea
        ReminderType.Countdown => ColorHelper.FromArgb(0xFF, 0x38, 0xB2, 0xAC), // --c-holidays #38b2ac
        _ => ColorHelper.FromArgb(0xFF, 0x6C, 0x63, 0xFF), // --brand（总计）
    });
}
