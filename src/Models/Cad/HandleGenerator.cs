/*
 * Builds the outline of a handle as an open polyline, from the axis on the left to the tip on the
 * right. The outline is drawn in local coordinates, with x running along the axis and y as the
 * distance from it. It starts with straight steps for the shank and the cap. It then adds three
 * joined arcs: the grip arc, a transition arc and a rounded end. Each point passes through an
 * offset so that the tip lands at (centerX, centerY).
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CncController.Models.Cad
{
    /// <summary>
    /// Generates a flat-straight retractable rubber handle polyline.
    /// </summary>
    public static class HandleGenerator
    {
        /// <summary>
        /// Number of segments used for the grip arc and the transition arc.
        /// </summary>
        private const int ArcN = 48;
        private const double Deg2Rad = Math.PI / 180.0;

        /// <summary>
        /// Sizes are clamped to small minimums rather than rejected. A zero or negative knob size
        /// falls back to fixed defaults. Only the half-profile above the axis is produced.
        /// </summary>
        public static CadPolyline GenerateHandle(
            double totalLength,
            double gripDiameter,
            double gripArcRadius,
            double shankDiameter,
            double shankLength,
            double transitionArcRadius,
            double endRadius,
            double knobDiameter,
            double knobLength,
            double centerX,
            double centerY)
        {
            // The offset puts local x = totalLength at centerX, so the handle extends leftward
            // from the centre point.
            double Px(double x) => centerX - totalLength + x;
            double Py(double y) => centerY + y;

            double arcR = Math.Max(gripArcRadius, 1.0);
            double transR = Math.Max(transitionArcRadius, 1.0);
            double gripRadius = Math.Max(shankDiameter / 2.0, 0.5);
            double baseLen = Math.Max(shankLength, 1.0);
            double capR = knobDiameter > 0.1 ? knobDiameter / 2.0 : 5.0;
            double capW = knobLength > 0.1 ? knobLength : 7.0;
            double endR = Math.Max(endRadius, 0.2);

            // The grip arc's centre sits at height gripDiameter and is shifted right of capBaseX
            // so its circle passes through (capBaseX, capR). For example, arcR = 10, gripDiameter
            // = 8 and capR = 2 give dxArc = 8. If arcR is too small, dxArc is 0 and the circle
            // misses that point.
            double capBaseX = baseLen + capW;
            double arcDy = gripDiameter - capR;
            double arcSq = arcR * arcR - arcDy * arcDy;
            double dxArc = arcSq > 0 ? Math.Sqrt(arcSq) : 0;
            double centerD_X = capBaseX + dxArc;
            double arcCY = gripDiameter;

            // Degrees are used throughout; EmitArc converts back to radians.
            double angA = Math.Atan2(capR - arcCY, capBaseX - centerD_X) / Deg2Rad;
            // The end circle touches x = totalLength on the axis.
            double capEndX = totalLength - endR;
            double capEndY = 0.0;

            // The transition centre must lie arcR + transR from the grip centre (outer tangency)
            // and transR − endR from the end centre (the end circle sits inside the transition
            // circle).
            double dist = transR + arcR;
            double distVE = transR - endR;
            double vxe = capEndX - centerD_X;
            double vye = capEndY - arcCY;
            double d_zb = Math.Sqrt(vxe * vxe + vye * vye);

            double eX, eY;

            // A circle–circle intersection is used only when both distances are valid and the
            // circles actually cross.
            if (distVE > 0.1 && d_zb > 0.001 && d_zb < dist + distVE && d_zb > Math.Abs(dist - distVE))
            {
                // a is the distance from the grip centre to the chord midpoint; ht is the
                // half-chord length perpendicular to it.
                double a = (dist * dist - distVE * distVE + d_zb * d_zb) / (2.0 * d_zb);
                double ht = Math.Sqrt(Math.Max(0, dist * dist - a * a));
                double px2 = centerD_X + a * vxe / d_zb;
                double py2 = arcCY + a * vye / d_zb;
                double ax1 = px2 + ht * (-vye / d_zb);
                double ay1 = py2 + ht * (vxe / d_zb);
                double ax2 = px2 - ht * (-vye / d_zb);
                double ay2 = py2 - ht * (vxe / d_zb);

                // Of the two intersections, the lower one is kept.
                if (ay1 < ay2) { eX = ax1; eY = ay1; } else { eX = ax2; eY = ay2; }
            }
            else
            {
                // If no intersection exists, the centre is placed at fixed fractions of the
                // remaining length and of transR.
                double sc = totalLength - capBaseX;
                eX = capBaseX + sc * 0.581;
                eY = -transR * 0.714;
            }

            // R is where the grip and transition circles touch, on the line joining their centres.
            double vxt = eX - centerD_X;
            double vyt = eY - arcCY;
            double d_ezb = Math.Sqrt(vxt * vxt + vyt * vyt);
            double R_X = centerD_X + arcR * vxt / Math.Max(d_ezb, 0.001);
            double R_Y = arcCY + arcR * vyt / Math.Max(d_ezb, 0.001);

            // H lies transR from the transition centre, toward the end centre. When the tangency
            // holds, that places it exactly endR from the end centre.
            double vxh = capEndX - eX;
            double vyh = capEndY - eY;
            double d_heb = Math.Sqrt(vxh * vxh + vyh * vyh);
            double H_X = eX + transR * vxh / Math.Max(d_heb, 0.001);
            double H_Y = eY + transR * vyh / Math.Max(d_heb, 0.001);

            double trAng = Math.Atan2(R_Y - arcCY, R_X - centerD_X) / Deg2Rad;
            double transStart = Math.Atan2(R_Y - eY, R_X - eX) / Deg2Rad;
            double transEnd = Math.Atan2(H_Y - eY, H_X - eX) / Deg2Rad;
            double capStart = Math.Atan2(H_Y - capEndY, H_X - capEndX) / Deg2Rad;
            double capEnd = 0.0;

            // diff2 is pushed into (−360, 0], so the transition runs clockwise when that sweep is
            // 180° or less. The end arc instead takes whichever direction is shorter to reach
            // angle 0.
            double diff2 = transEnd - transStart;
            if (diff2 > 0.0) diff2 -= 360.0;
            bool tCW = Math.Abs(diff2) <= 180.0;

            double diff3 = capEnd - capStart;
            while (diff3 > 180) diff3 -= 360;
            while (diff3 < -180) diff3 += 360;
            bool eCW = diff3 < 0;

            var pts = new List<CadPoint>();
            // Straight profile: axis, shank top, step up to capR, then along the cap to capBaseX.
            pts.Add(new CadPoint(Px(0), Py(0)));
            pts.Add(new CadPoint(Px(0), Py(gripRadius)));
            pts.Add(new CadPoint(Px(baseLen), Py(gripRadius)));
            pts.Add(new CadPoint(Px(baseLen), Py(capR)));
            pts.Add(new CadPoint(Px(capBaseX), Py(capR)));

            // The grip arc always sweeps counterclockwise from the cap corner to R.
            EmitArc(pts, centerD_X, arcCY, arcR, angA, trAng, false, Px, Py, ArcN);
            EmitArc(pts, eX, eY, transR, transStart, transEnd, tCW, Px, Py, ArcN);
            EmitArc(pts, capEndX, capEndY, endR, capStart, capEnd, eCW, Px, Py, 24);

            // This point usually coincides with the end arc's last point and is then dropped by
            // the deduplication below.
            pts.Add(new CadPoint(Px(totalLength), Py(0)));

            // A point is kept only if it is more than 0.005 from the last kept point.
            var dedup = new List<CadPoint> { pts[0] };
            for (int i = 1; i < pts.Count; i++)
                if (pts[i].DistanceTo(dedup[^1]) > 0.005) dedup.Add(pts[i]);

            return new CadPolyline(dedup, false);
        }

        /// <summary>
        /// Appends arc points after the start angle. The caller's previous point is expected to sit
        /// there already.
        /// </summary>
        private static void EmitArc(List<CadPoint> pts, double cx, double cy, double r,
            double startDeg, double endDeg, bool clockwise, Func<double, double> Px, Func<double, double> Py, int steps)
        {
            // Counterclockwise sweeps are mapped into [0, 360] and clockwise ones into [−360, 0].
            // For example, from 350 to 10 counterclockwise gives −340 + 360 = 20. Equal angles
            // give a zero sweep.
            double delta = endDeg - startDeg;
            if (!clockwise)
            {
                if (delta < 0) delta += 360.0;
                if (delta > 360) delta -= 360.0;
            }
            else
            {
                if (delta > 0) delta -= 360.0;
                if (delta < -360) delta += 360.0;
            }

            // Starting at i = 1 skips the start point, and i = steps lands exactly on the end
            // angle.
            for (int i = 1; i <= steps; i++)
            {
                double t = (double)i / steps;
                double a = (startDeg + t * delta) * Deg2Rad;
                double wx = cx + r * Math.Cos(a);
                double wy = cy + r * Math.Sin(a);
                pts.Add(new CadPoint(Px(wx), Py(wy)));
            }
        }
    }
}
