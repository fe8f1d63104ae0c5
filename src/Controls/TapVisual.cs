/*
 * Draws a side view of a threaded tap along any spindle-axis angle, either into a DrawingContext
 * (DrawTapSide) or as Shape children of a Canvas (AddTapToCanvas). Both methods repeat the same
 * math: a unit axis vector and its perpendicular turn an along-axis distance t and a signed
 * half-width w into the pixel point tip + axis*t ± perp*w. The body is a chamfered polygon from
 * the tip to bodyLenPx, an optional narrower shank follows, and thread ridges are diagonals one
 * pitch apart past the lead. The DrawingContext path uses frozen static pens and brushes, while
 * the Canvas path builds new brushes from the Color fields on each call.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CncController.Controls;
internal static class TapVisual {
    /// <summary>
    /// Fills carry alpha 208, so the body and shank are slightly translucent over whatever lies
    /// beneath; the pens are opaque.
    /// </summary>
    static readonly Brush BodyFill = new SolidColorBrush(Color.FromArgb(208, 176, 182, 196));
    static readonly Pen BodyStroke = new Pen(new SolidColorBrush(Color.FromRgb(64, 69, 85)), 1.5);
    static readonly Pen ShankStroke = new Pen(new SolidColorBrush(Color.FromRgb(85, 90, 106)), 1.2);
    static readonly Brush ShankFill = new SolidColorBrush(Color.FromArgb(208, 112, 117, 133));
    static readonly Pen ThreadPen = new Pen(new SolidColorBrush(Color.FromRgb(224, 64, 64)), 1.2);
    static readonly Pen ChamferPen = new Pen(new SolidColorBrush(Color.FromRgb(192, 96, 32)), 1.2);
    // Same colors as the brushes above, used by the Shape-based canvas path.
    static readonly Color BodyColor = Color.FromRgb(176, 182, 196);
    static readonly Color BodyStrokeColor = Color.FromRgb(64, 69, 85);
    static readonly Color ThreadColor = Color.FromRgb(224, 64, 64);
    static readonly Color ShankColor = Color.FromRgb(112, 117, 133);

    /// <summary>
    /// Freezing makes these shared static Freezables immutable, so WPF skips change tracking and
    /// they can be used across threads.
    /// </summary>
    static TapVisual() {
        BodyFill.Freeze(); BodyStroke.Freeze(); ShankFill.Freeze(); ShankStroke.Freeze();
        ThreadPen.Freeze(); ChamferPen.Freeze();
    }

    /// <remarks>
    /// (tipX,tipY): spindle-axis tip position. The body extends from the tip
    /// along +axis, the shank continues beyond the body. pitchPx is the full
    /// thread pitch; each ridge is drawn as one diagonal across the body.
    /// </remarks>
    public static void DrawTapSide(DrawingContext dc, double tipX, double tipY,
        double axisAngleRad, double diameterPx, double bodyLenPx, double shankLenPx,
        double pitchPx, bool rightHand) {
        // Floors keep the geometry non-degenerate: the diameter stays at least 1 px, which also
        // keeps the division in v finite, and the body is at least as long as it is wide.
        if (diameterPx < 1) diameterPx = 1;
        if (bodyLenPx < diameterPx) bodyLenPx = diameterPx;
        double cos = Math.Cos(axisAngleRad), sin = Math.Sin(axisAngleRad);
        // The perpendicular is the axis rotated by +90°, so points at -perp*halfW and +perp*halfW
        // lie on the two flanks.
        double perpX = -sin, perpY = cos;
        double halfW = diameterPx / 2.0;
        // The lead length is two pitches, or 30% of the diameter when there is no pitch, clamped
        // to 15–50% of the diameter and then to 45% of the body; for example, diameter 20, pitch 4
        // and body 40 give 8, which is within [3, 10] and under 18.
        double leadLen = Math.Clamp(pitchPx > 0 ? pitchPx * 2 : diameterPx * 0.30,
            diameterPx * 0.15, diameterPx * 0.5);
        if (leadLen > bodyLenPx * 0.45) leadLen = bodyLenPx * 0.45;

        double p1x = tipX + cos * leadLen - perpX * halfW;
        double p1y = tipY + sin * leadLen - perpY * halfW;
        double p2x = tipX + cos * leadLen + perpX * halfW;
        double p2y = tipY + sin * leadLen + perpY * halfW;
        double p3x = tipX + cos * bodyLenPx - perpX * halfW;
        double p3y = tipY + sin * bodyLenPx - perpY * halfW;
        double p4x = tipX + cos * bodyLenPx + perpX * halfW;
        double p4y = tipY + sin * bodyLenPx + perpY * halfW;
        // The tip is narrowed to ±15% of the half-width, so the segments from here to p1/p2 form
        // the tapered lead.
        double chX = tipX - perpX * halfW * 0.15, chY = tipY - perpY * halfW * 0.15;
        double chX2 = tipX + perpX * halfW * 0.15, chY2 = tipY + perpY * halfW * 0.15;

        // The outline runs from the tip up one flank to the lead end and on to the body end,
        // across, then back down the other flank to the second tip point; the closed flag joins
        // the last point to the start.
        var bodyFigure = new PathFigure(new Point(chX, chY), new PathSegment[] {
            new LineSegment(new Point(p1x, p1y), true), new LineSegment(new Point(p3x, p3y), true),
            new LineSegment(new Point(p4x, p4y), true), new LineSegment(new Point(p2x, p2y), true),
            new LineSegment(new Point(chX2, chY2), true),
        }, true);
        var bodyGeo = new PathGeometry(new[] { bodyFigure }); bodyGeo.Freeze();
        dc.DrawGeometry(BodyFill, BodyStroke, bodyGeo);
        // The two lead edges are stroked again in the chamfer color, on top of the body outline.
        dc.DrawLine(ChamferPen, new Point(chX, chY), new Point(p1x, p1y));
        dc.DrawLine(ChamferPen, new Point(chX2, chY2), new Point(p2x, p2y));

        // ---- Shank (smooth rod) ----
        if (shankLenPx > 1) {
            // The shank is 75% of the body width and starts exactly at bodyLenPx, so it butts
            // against the body end with no gap.
            double sw = halfW * 0.75;
            double sp1x = tipX + cos * bodyLenPx - perpX * sw, sp1y = tipY + sin * bodyLenPx - perpY * sw;
            double sp2x = tipX + cos * bodyLenPx + perpX * sw, sp2y = tipY + sin * bodyLenPx + perpY * sw;
            double sp3x = tipX + cos * (bodyLenPx + shankLenPx) - perpX * sw, sp3y = tipY + sin * (bodyLenPx + shankLenPx) - perpY * sw;
            double sp4x = tipX + cos * (bodyLenPx + shankLenPx) + perpX * sw, sp4y = tipY + sin * (bodyLenPx + shankLenPx) + perpY * sw;
            var shankFigure = new PathFigure(new Point(sp1x, sp1y), new PathSegment[] {
                new LineSegment(new Point(sp3x, sp3y), true), new LineSegment(new Point(sp4x, sp4y), true),
                new LineSegment(new Point(sp2x, sp2y), true),
            }, true);
            var shankGeo = new PathGeometry(new[] { shankFigure }); shankGeo.Freeze();
            dc.DrawGeometry(ShankFill, ShankStroke, shankGeo);
        }

        // ---- Thread ridges (zigzag, one diagonal per pitch) ----
        if (pitchPx <= 0.5) return;
        double twistDir = rightHand ? 1.0 : -1.0;
        // v turns the half-width into an axial offset so each ridge spans pitch/2 along the axis
        // across the full diameter; for example, pitch 4 and diameter 20 give v = 0.1, with ends
        // at t-1 and t+1, and a left-hand tap negates v so the ridge slants the other way.
        double v = (pitchPx / 2.0) / diameterPx * twistDir;
        // n is an upper bound, and the break below stops at the first centre beyond bodyLenPx -
        // 0.5; for example, body 40, lead 8 and pitch 4 give n = 9, but only the centres 10..38 (8
        // ridges) are drawn, because 42 > 39.5.
        int n = (int)Math.Floor((bodyLenPx - leadLen / 2) / pitchPx);
        if (n < 1) return;
        for (int i = 0; i < n; i++) {
            // Ridge centres start half a pitch past the lead end and are one pitch apart.
            double t = leadLen + (i + 0.5) * pitchPx;
            if (t > bodyLenPx - 0.5) break;
            double tL = t - v * halfW;
            double tR = t + v * halfW;
            double lxL = tipX + cos * tL - perpX * halfW, lyL = tipY + sin * tL - perpY * halfW;
            double lxR = tipX + cos * tR + perpX * halfW, lyR = tipY + sin * tR + perpY * halfW;
            dc.DrawLine(ThreadPen, new Point(lxL, lyL), new Point(lxR, lyR));
        }
        // Ticks are short stubs pointing inward from each ridge end, capped at 18% of the
        // half-width; for example, pitch 4 and half-width 10 give min(2, 1.8) = 1.8.
        double tickLen = Math.Min(pitchPx / 2.0, halfW * 0.18);
        // This second pass repeats the ridge positions, so every tick is drawn over the ridge
        // diagonals.
        for (int i = 0; i < n; i++) {
            double t = leadLen + (i + 0.5) * pitchPx;
            if (t > bodyLenPx - 0.5) break;
            double tL = t - v * halfW;
            double cx2 = tipX + cos * tL - perpX * halfW, cy2 = tipY + sin * tL - perpY * halfW;
            // Offsetting +perp from the left flank and -perp from the right flank makes both ticks
            // point into the body.
            double ex = cx2 + perpX * tickLen, ey = cy2 + perpY * tickLen;
            dc.DrawLine(ThreadPen, new Point(cx2, cy2), new Point(ex, ey));
            double tR = t + v * halfW;
            double rcx = tipX + cos * tR + perpX * halfW, rcy = tipY + sin * tR + perpY * halfW;
            double rex = rcx - perpX * tickLen, rey = rcy - perpY * tickLen;
            dc.DrawLine(ThreadPen, new Point(rcx, rcy), new Point(rex, rey));
        }
    }

    /// <remarks>
    /// Canvas twin of <see cref="DrawTapSide"/>: same geometry math, but builds
    /// framework Shapes (Polygon/Line) added to <paramref name="canvas"/>
    /// instead of drawing into a DrawingContext. Coordinates are Canvas-local
    /// pixel coords.
    /// </remarks>
    public static void AddTapToCanvas(System.Windows.Controls.Canvas canvas, double tipX, double tipY,
        double axisAngleRad, double diameterPx, double bodyLenPx, double shankLenPx,
        double pitchPx, bool rightHand) {
        // A null canvas gets nothing; the clamps and lead calculation below match DrawTapSide.
        if (canvas is null) return;
        if (diameterPx < 1) diameterPx = 1;
        if (bodyLenPx < diameterPx) bodyLenPx = diameterPx;
        double cos = Math.Cos(axisAngleRad), sin = Math.Sin(axisAngleRad);
        double perpX = -sin, perpY = cos;
        double halfW = diameterPx / 2.0;
        double leadLen = Math.Clamp(pitchPx > 0 ? pitchPx * 2 : diameterPx * 0.30,
            diameterPx * 0.15, diameterPx * 0.5);
        if (leadLen > bodyLenPx * 0.45) leadLen = bodyLenPx * 0.45;

        double chX = tipX - perpX * halfW * 0.15, chY = tipY - perpY * halfW * 0.15;
        double chX2 = tipX + perpX * halfW * 0.15, chY2 = tipY + perpY * halfW * 0.15;
        double p1x = tipX + cos * leadLen - perpX * halfW, p1y = tipY + sin * leadLen - perpY * halfW;
        double p2x = tipX + cos * leadLen + perpX * halfW, p2y = tipY + sin * leadLen + perpY * halfW;
        double p3x = tipX + cos * bodyLenPx - perpX * halfW, p3y = tipY + sin * bodyLenPx - perpY * halfW;
        double p4x = tipX + cos * bodyLenPx + perpX * halfW, p4y = tipY + sin * bodyLenPx + perpY * halfW;

        // These brushes are new on each call and fully opaque, unlike the translucent frozen fills
        // of DrawTapSide.
        var bodyBrush = new SolidColorBrush(BodyColor);
        var bodyStrokeBrush = new SolidColorBrush(BodyStrokeColor);
        var threadBrush = new SolidColorBrush(ThreadColor);
        var shankBrush = new SolidColorBrush(ShankColor);

        // The six points match the PathFigure in DrawTapSide, and Polygon closes the outline
        // itself; no separate chamfer lines are added.
        var body = new System.Windows.Shapes.Polygon {
            Fill = bodyBrush, Stroke = bodyStrokeBrush, StrokeThickness = 1.2,
            Points = new PointCollection {
                new(chX, chY), new(p1x, p1y), new(p3x, p3y), new(p4x, p4y), new(p2x, p2y), new(chX2, chY2),
            },
        };
        canvas.Children.Add(body);

        // ---- Shank ----
        if (shankLenPx > 1) {
            double sw = halfW * 0.75;
            double sp1x = tipX + cos * bodyLenPx - perpX * sw, sp1y = tipY + sin * bodyLenPx - perpY * sw;
            double sp2x = tipX + cos * bodyLenPx + perpX * sw, sp2y = tipY + sin * bodyLenPx + perpY * sw;
            double sp3x = tipX + cos * (bodyLenPx + shankLenPx) - perpX * sw, sp3y = tipY + sin * (bodyLenPx + shankLenPx) - perpY * sw;
            double sp4x = tipX + cos * (bodyLenPx + shankLenPx) + perpX * sw, sp4y = tipY + sin * (bodyLenPx + shankLenPx) + perpY * sw;
            // The shank outline reuses the body stroke brush at a thinner width.
            var shank = new System.Windows.Shapes.Polygon {
                Fill = shankBrush, Stroke = bodyStrokeBrush, StrokeThickness = 1.0,
                Points = new PointCollection { new(sp1x, sp1y), new(sp3x, sp3y), new(sp4x, sp4y), new(sp2x, sp2y) },
            };
            canvas.Children.Add(shank);
        }

        // ---- Thread ridges ----
        if (pitchPx <= 0.5) return;
        double twistDir = rightHand ? 1.0 : -1.0;
        double v = (pitchPx / 2.0) / diameterPx * twistDir;
        int n = (int)Math.Floor((bodyLenPx - leadLen / 2) / pitchPx);
        // Only the ridge diagonals are added here, with no end ticks; when n is below 1 the loop
        // does not run, which gives the same result as the early return in DrawTapSide.
        for (int i = 0; i < n; i++) {
            double t = leadLen + (i + 0.5) * pitchPx;
            if (t > bodyLenPx - 0.5) break;
            double tL = t - v * halfW;
            double tR = t + v * halfW;
            double lxL = tipX + cos * tL - perpX * halfW, lyL = tipY + sin * tL - perpY * halfW;
            double lxR = tipX + cos * tR + perpX * halfW, lyR = tipY + sin * tR + perpY * halfW;
            canvas.Children.Add(new Line { X1 = lxL, Y1 = lyL, X2 = lxR, Y2 = lyR, Stroke = threadBrush, StrokeThickness = 1.1 });
        }
    }
}
