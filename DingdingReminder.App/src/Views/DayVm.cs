/*
 * Works out everything one calendar cell shows from its date and flags inside the constructor, so
 * every property is fixed once built and the view only binds. Selection overrides the other colour
 * rules, and the reminder ring appears only for in-month days that are not today.
 */
using System;
using DingdingReminder.Core;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace DingdingReminder.App.Views;

/// <summary>日历格的呈现数据（纯数据，便于在 VM 里算，XAML 里只绑属性）。与炉石版 app.css 一致：日期数字 + 农历/节日。</summary>
public sealed class DayVm
{
    public const double NumW = 21, NumH = 19;      // 与炉石版 drawInk 同尺寸的墨迹尺寸
    public DayVm(DateOnly date, bool inMonth, bool isToday, bool selected, bool hasReminder, Holiday? holiday)
    {
        Date = date;
        Text = date.Day.ToString();                                        // 数字
        Sub = holiday?.Name ?? LunarLabel.Of(date);                        // 节日名，否则农历或节气
        bool weekend = date.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday;
        bool isHoliday = holiday != null;
        // Order of precedence: selected gives white, then an out-of-month day gives grey, then a
        // weekend or holiday gives red, otherwise ink. A selected Saturday is therefore white, not
        // red.
        Fore = selected ? Palette.White
             : !inMonth ? Palette.Ink2
             : (weekend || isHoliday) ? Palette.Red : Palette.Ink;         // 周末/节假日 红，选中 白
        SubFore = selected ? Palette.WhiteDim : Palette.Ink2;
        Back = selected ? Palette.Brand : (isToday ? Palette.TodayBg : Palette.Transparent);
        bool ring = hasReminder && inMonth && !isToday;                    // 有提醒、本月、非今天 → 手绘墨迹环（炉石版 drawInk）
        RingVisible = ring ? Visibility.Visible : Visibility.Collapsed;
        // The ring geometry is built only when it will be shown, sized to the number area and
        // seeded from the date.
        Ring = ring ? InkCircle.Build(NumW, NumH, InkCircle.Seed(date)) : null;
        RingStroke = selected ? Palette.WhiteRing : Palette.RedRing;
        Dim = inMonth ? 1 : 0.4;
        Weight = isToday ? FontWeights.Bold : FontWeights.Medium;
    }
    public DateOnly Date { get; }
    public string Text { get; }
    public string Sub { get; }
    public Geometry? Ring { get; }                  // inMonth && hasReminder && !today（前景红边环）
    public Visibility RingVisible { get; }
    public SolidColorBrush RingStroke { get; }      // 选中→半透白；否则红
    public SolidColorBrush Fore { get; }            // 数字色
    public SolidColorBrush SubFore { get; }         // 农历/节日色
    public SolidColorBrush Back { get; }
    public double Dim { get; }
    public Windows.UI.Text.FontWeight Weight { get; }
}
