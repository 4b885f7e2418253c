/*
 * Draws a hand-drawn-looking ring as an open polyline from a deterministic seed. Seed hashes a
 * date into an int. Build feeds that seed to a small xorshift generator, which picks the start
 * angle, the sweep and the per-point radius jitter.
 */
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace DingdingReminder.App.Views;

/// <summary>
/// 手绘墨迹环：绕数字一圈略多一点、半径带抖动的折线。同一个 seed 画出同一个形状，
/// 所以同一天每次重绘都一样。
/// </summary>
public static class InkCircle
{
    private const int Steps = 28;

    /// <summary>日期 → 种子（按天号打散）。</summary>
    public static int Seed(DateOnly d) => (int)(unchecked((uint)d.DayNumber * 2654435761u) >> 1);

    public static Geometry Build(double w, double h, int seed)
    {
        // OR-ing with 1 keeps the state nonzero, because a xorshift state of zero would stay zero
        // forever.
        uint s = (uint)seed | 1;
        double Next() { s ^= s << 13; s ^= s >> 17; s ^= s << 5; return s / (double)uint.MaxValue; }   // xorshift，0..1

        double cx = w / 2, cy = h / 2, rx = w / 2 + 2, ry = h / 2 + 1.5;
        double start = Next() * Math.PI * 2;
        // 多画 15% 圈，起笔收笔错开，像一笔画成。
        double sweep = Math.PI * 2 * (1.15 + Next() * 0.1);
        var pts = new PointCollection();
        for (int i = 1; i <= Steps; i++)
        {
            double t = start + sweep * i / Steps;
            // The radius factor has up to ±6% random jitter plus a drift that reaches +6% at the
            // last step, so the stroke ends slightly outside where it began.
            double k = 1 + (Next() - 0.5) * 0.12 + (i / (double)Steps) * 0.06;
            pts.Add(new Point(cx + Math.Cos(t) * rx * k, cy + Math.Sin(t) * ry * k));
        }
        var fig = new PathFigure { StartPoint = new Point(cx + Math.Cos(start) * rx * 0.97, cy + Math.Sin(start) * ry * 0.97), IsClosed = false };
        fig.Segments.Add(new PolyLineSegment { Points = pts });
        var g = new PathGeometry();
        g.Figures.Add(fig);
        return g;
    }
}
