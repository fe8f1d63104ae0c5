/*
 * Builds the outer edge of a single or stepped V-belt pulley as an open polyline, with X along the
 * axis and Y radial, from a table of belt section sizes. GenerateVBeltPulley first lays the steps
 * side by side, centred on centerX. For each step it then picks a groove angle with GrooveAngleDeg
 * from the pitch diameter and emits end faces, optional flanges and trapezoidal grooves. Adjacent
 * points within 0.01 of each other are merged before the polyline is returned.
 */
using System;
using System.Collections.Generic;

namespace CncController.Models.Cad
{
    /// <summary>
    /// V 型皮帶輪工具輪廓產生器（依 ISO 4183 / DIN 2211）。
    /// 以軸向旋轉截面方式產生：
    ///   - X 映射到工具的 Z 軸向
    ///   - Y 映射到工具的徑向半徑
    /// 支援單段（N=1）或多段（N&gt;1，各段沿軸向依序排列），
    /// 多段即為階梯皮帶輪。
    /// </summary>
    public static class VBeltPulleyGenerator
    {
        /// <summary>V 型皮帶規格（ISO 4183 / DIN 2211）。</summary>
        public sealed record BeltSpec(
            string Name,            // 型號，如 "A / SPA"
            double Wp,              // 皮帶節寬（參考寬度）
            double DepthTotal,      // 槽深
            double PitchOffset,     // 節圓偏移（te / hf）
            double EdgeDist,        // 端距（距端面）
            double Spacing,         // 槽間距
            double BottomRadius,    // 槽底圓角半徑
            // 槽角級數（依 pitch 直徑）:
            //   dp &lt;= Angle34Max → 34°
            //   dp &lt;= Angle36Max → 36°
            //   otherwise          → 38°
            double Angle34Max,
            double Angle36Max);

        /// <summary>ISO 4183 / DIN 2211 標準皮帶規格（實務常用 6 種）。</summary>
        public static readonly BeltSpec[] BeltSpecs =
        {
            // name                  Wp    depth   offP   edge  spacing  bot   34°max 36°max
            new BeltSpec("Z / SPZ",   8.50,  9.00, 2.0,  8.0, 12.0, 0.5,  80.0, 118.0),
            new BeltSpec("A / SPA",  11.00, 11.00, 2.75,10.0, 15.0, 1.0, 118.0, 190.0),
            new BeltSpec("B / SPB",  14.00, 14.00, 3.5, 12.5, 19.0, 1.0, 190.0, 300.0),
            new BeltSpec("C / SPC",  19.00, 19.00, 4.8, 17.0, 25.5, 1.5, 315.0, 500.0),
            new BeltSpec("D",        27.00, 24.00, 8.1, 24.0, 37.0, 2.0, 500.0, 800.0),
            new BeltSpec("E",        32.00, 29.00, 9.6, 29.0, 44.5, 2.0, 800.0, 1250.0),
        };

        /// <summary>依 pitch 直徑選擇槽角（≤Angle34Max → 34°，≤Angle36Max → 36°，其餘 38°）。</summary>
        public static double GrooveAngleDeg(BeltSpec spec, double pitchDiameter)
        {
            // The limits are inclusive and checked in order. For section A, a pitch diameter of
            // 118 gives 34°, 150 gives 36° and 200 gives 38°.
            if (pitchDiameter <= spec.Angle34Max) return 34;
            if (pitchDiameter <= spec.Angle36Max) return 36;
            return 38;
        }

        /// <summary>
        /// 產生多段皮帶輪工具輪廓（軸向旋轉截面：X = Z 方向、Y = 徑向）。
        /// </summary>
        public static CadPolyline GenerateVBeltPulley(
            BeltSpec spec,
            int grooveCount,
            int stepCount,
            double[] stepDiameters,
            double flangeHeight,
            double centerX,
            double centerY)
        {
            // Out-of-range counts are clamped instead of rejected.
            grooveCount = Math.Clamp(grooveCount, 1, 6);
            stepCount = Math.Clamp(stepCount, 1, 3);

            // Every step has the same groove count, so all steps are equally wide. For section A
            // with 2 grooves the width is 2 × 10 + 15 = 35.
            double StepWidth(int grooves)
                => 2.0 * spec.EdgeDist + (grooves - 1) * spec.Spacing;

            // 輪廓幾何描述：
            // 每一段：出口端面 → 槽列（若槽數 > 0）→ 入口端面
            // 多段用徑向過渡平面串接
            var pts = new List<CadPoint>();
            // Axial flange width is half the flange height, but never less than 0.8.
            double flangeExtra = Math.Max(0.8, flangeHeight * 0.5);

            // 計算各段總寬，放在 centerX 為中心
            double[] stepStarts = new double[stepCount];
            double[] stepEnds = new double[stepCount];
            double totalWidth = 0;
            for (int k = 0; k < stepCount; k++) totalWidth += StepWidth(grooveCount);

            // Starting half the total width left of centerX centres the whole pulley. One 35-wide
            // step around 0 spans −17.5 to 17.5.
            double x = centerX - totalWidth / 2.0;
            for (int k = 0; k < stepCount; k++)
            {
                stepStarts[k] = x;
                x += StepWidth(grooveCount);
                stepEnds[k] = x;
            }

            for (int k = 0; k < stepCount; k++)
            {
                // Steps beyond the array's end reuse the last diameter. An empty array gives index
                // −1, and the lookup throws.
                double dOuter = stepDiameters[Math.Min(k, stepDiameters.Length - 1)];
                double rOuter = dOuter / 2.0;
                double dp = dOuter - 2.0 * spec.PitchOffset;
                double halfAngle = GrooveAngleDeg(spec, dp) * Math.PI / 360.0;
                // Worked example for section A with outer diameter 100: rOuter is 50, dp is 94.5
                // so the angle is 34°, and the root is 50 − 2.75 − 11 = 36.25, floored at 1.
                double rootRadius = rOuter - spec.PitchOffset - spec.DepthTotal;
                if (rootRadius < 1.0) rootRadius = 1.0;

                // The flanks pass through the belt width Wp at the pitch line. At 34° the top half
                // width is 5.5 + 2.75 × tan 17° ≈ 6.34, and the bottom is 5.5 − 11 × tan 17° ≈
                // 2.14, which is kept at least BottomRadius.
                double halfTopWidth = spec.Wp / 2.0 + spec.PitchOffset * Math.Tan(halfAngle);
                double halfBottomWidth = Math.Max(
                    spec.Wp / 2.0 - spec.DepthTotal * Math.Tan(halfAngle),
                    spec.BottomRadius);

                double leftX = stepStarts[k];
                double rightX = stepEnds[k];

                // 入口側徑向跳躍（除首段）
                if (k > 0)
                    pts.Add(new CadPoint(leftX, centerY + rOuter));

                // 入口端面（首段含 flange）
                if (flangeHeight > 0.1 && k == 0)
                {
                    pts.Add(new CadPoint(leftX, centerY + rOuter + flangeHeight));
                    pts.Add(new CadPoint(leftX + flangeExtra, centerY + rOuter + flangeHeight));
                    pts.Add(new CadPoint(leftX + flangeExtra, centerY + rOuter));
                }
                else if (k == 0)
                {
                    // Later steps start from the radial jump point. With equal diameters that
                    // point duplicates the previous step's end, and the filter removes it.
                    pts.Add(new CadPoint(leftX, centerY + rOuter));
                }

                // 槽列
                double grooveStart = leftX + spec.EdgeDist;
                for (int g = 0; g < grooveCount; g++)
                {
                    // Grooves sit one Spacing apart, starting EdgeDist into the step. Each groove
                    // adds four points forming a flat-bottomed trapezoid.
                    double cx = grooveStart + g * spec.Spacing;
                    pts.Add(new CadPoint(cx - halfTopWidth, centerY + rOuter));
                    pts.Add(new CadPoint(cx - halfBottomWidth, centerY + rootRadius));
                    pts.Add(new CadPoint(cx + halfBottomWidth, centerY + rootRadius));
                    pts.Add(new CadPoint(cx + halfTopWidth, centerY + rOuter));
                }

                // 出口端面（末段含 flange）
                if (flangeHeight > 0.1 && k == stepCount - 1)
                {
                    // Only the last step gets an exit flange, which ends the open outline at
                    // flange height.
                    pts.Add(new CadPoint(rightX - flangeExtra, centerY + rOuter));
                    pts.Add(new CadPoint(rightX - flangeExtra, centerY + rOuter + flangeHeight));
                    pts.Add(new CadPoint(rightX, centerY + rOuter + flangeHeight));
                }
                else
                {
                    pts.Add(new CadPoint(rightX, centerY + rOuter));
                }
            }

            // 過濾重複相鄰點（0.01 容差）
            var filtered = new List<CadPoint> { pts[0] };
            for (int i = 1; i < pts.Count; i++)
            {
                // Each point is compared with the last kept point, so a run of nearly identical
                // points collapses to its first.
                if (pts[i].DistanceTo(filtered[filtered.Count - 1]) > 0.01)
                    filtered.Add(pts[i]);
            }

            // The outline is left open, so it carries no return path to the axis.
            return new CadPolyline(filtered, isClosed: false);
        }
    }
}
