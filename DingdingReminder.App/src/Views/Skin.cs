/*
 * Styles pill-shaped toggle buttons by overwriting the button's own resource keys for each visual
 * state: normal, pointer-over and pressed. A selected chip gets purple-tinted backgrounds, brand
 * text and a purple border; an idle chip gets grey backgrounds, Ink2 text and a transparent
 * border. "dim" only lowers opacity, so the button still responds to clicks. Texts finds the
 * TextBlocks so their weight can follow the selection.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace DingdingReminder.App.Views;

/// <summary>
/// 按钮配色：靠逐态覆写背景（开/关）+ Opacity（弱化）实现。
/// </summary>
public static class Skin
{
    /// <summary>
    /// These brushes are static and shared by every chip. Within each colour family only the alpha
    /// rises from rest to hover to press, for example idle goes 0x12 to 0x22 to 0x2E.
    /// </summary>
    private static readonly SolidColorBrush Idle = new(ColorHelper.FromArgb(0x12, 0x8A, 0x8A, 0x99));
    private static readonly SolidColorBrush IdleHover = new(ColorHelper.FromArgb(0x22, 0x8A, 0x8A, 0x99));
    private static readonly SolidColorBrush IdlePress = new(ColorHelper.FromArgb(0x2E, 0x8A, 0x8A, 0x99));
    private static readonly SolidColorBrush On = new(ColorHelper.FromArgb(0x24, 0x6C, 0x63, 0xFF));
    private static readonly SolidColorBrush OnHover = new(ColorHelper.FromArgb(0x33, 0x6C, 0x63, 0xFF));
    private static readonly SolidColorBrush OnPress = new(ColorHelper.FromArgb(0x40, 0x6C, 0x63, 0xFF));
    private static readonly SolidColorBrush OnBorder = new(ColorHelper.FromArgb(0x66, 0x6C, 0x63, 0xFF));

    /// <summary>小药丸配色。selected=false、dim=false 即“关”态。</summary>
    public static void Chip(Button b, bool selected, bool dim = false)
    {
        var r = b.Resources;
        r["ButtonBackground"] = selected ? On : Idle;
        r["ButtonBackgroundPointerOver"] = selected ? OnHover : IdleHover;
        r["ButtonBackgroundPressed"] = selected ? OnPress : IdlePress;
        // The disabled background is Idle even for a selected chip.
        r["ButtonBackgroundDisabled"] = Idle; // 禁用态不闪
        var txt = selected ? Palette.Brand : Palette.Ink2;
        r["ButtonForeground"] = txt;
        r["ButtonForegroundPointerOver"] = txt;
        r["ButtonForegroundPressed"] = txt;
        var border = selected ? OnBorder : Palette.Transparent;
        r["ButtonBorderBrush"] = border;
        r["ButtonBorderBrushPointerOver"] = border;
        r["ButtonBorderBrushPressed"] = border;
        // The thickness is always 1 and only the border brush changes, so the chip's size stays
        // the same when it is toggled.
        b.BorderThickness = new Thickness(1);
        // A dimmed chip is drawn at 40% opacity.
        b.Opacity = dim ? 0.4 : 1.0;
        foreach (var tb in Texts(b))
            tb.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
    }

    private static IEnumerable<TextBlock> Texts(Button b)
    {
        // Only a TextBlock set directly as content, or one that is a direct child of a Panel, is
        // found. Deeper nesting or other content yields nothing, so the font weight is left
        // unchanged.
        if (b.Content is TextBlock tb) { yield return tb; yield break; }
        if (b.Content is Panel p)
            foreach (var c in p.Children)
                if (c is TextBlock t) yield return t;
    }
}
