/*
 * Turns a rotary milling operation into numbered G-code text. Generate asks
 * MillRotaryToolpathGenerator for motion segments and hands them to Emit, which can also be called
 * directly with segments that already exist. Emit takes the coordinate precision from the current
 * post processor, writes a header with units, modes and tool setup, then one G0 or G1 line per
 * segment carrying only the axis and feed words that changed, and ends with spindle stop and
 * program end. Every line gets an N number from a counter shared by the local helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CncController.Models.Cam
{
    /// <summary>
    /// Converts a MillRotaryOperation → G-code using the existing MotionSegment pipeline.
    /// </summary>
    public static class RotaryGCodeEmitter
    {
        public static string Generate(MillRotaryOperation op)
        {
            if (op == null) throw new System.ArgumentNullException(nameof(op));
            List<MotionSegment> segs = MillRotaryToolpathGenerator.Generate(op);
            return Emit(op, segs);
        }

        /// <summary>Emit already-generated segments (reuse for preview).</summary>
        public static string Emit(MillRotaryOperation op, IReadOnlyList<MotionSegment> segs)
        {
            if (op == null) throw new System.ArgumentNullException(nameof(op));
            segs = segs ?? System.Array.Empty<MotionSegment>();
            // With no current manager or no resolved post processor, the precision falls back to 3
            // decimals.
            PostProcessor post = PostProcessorManager.Current?.ResolveFor(false);
            int dec = post?.CoordinateDecimals ?? 3;
            // Precision is clamped to 0..6, so a post asking for 8 decimals gets 6 and one asking
            // for -1 gets 0.
            if (dec < 0) dec = 0;
            else if (dec > 6) dec = 6;
            // Rotary words keep at least 3 decimals; with dec = 2, linear words print 12.35 while
            // A prints 12.346.
            int aDec = Math.Max(3, dec);

            StringBuilder sb = new StringBuilder();
            int n = 1;
            DateTime now = DateTime.Now;

            // ── Header ────────────────────────────────────────────────────────
            Line("(" + $"{op.TypeName}: {op.Name}".Replace('(', '[').Replace(')', ']') + ")");
            // The timestamp is local time, so output for the same input changes between runs.
            Line($"(Generated {now:yyyy-MM-dd HH:mm:ss} - Rotary {op.Strategy.ToString().ToUpperInvariant()})");
            Line("G21 G90 G94");
            if (op.Tool != null)
            {
                // Tool change and spindle start are written only for a positive tool number and
                // speed.
                if (op.Tool.Number > 0) Line($"T{op.Tool.Number} M6");
                if (op.Tool.SpindleSpeed > 0) Line("S" + F(op.Tool.SpindleSpeed) + " M3");
            }

            // ── Body ──────────────────────────────────────────────────────────
            double? lastX = null, lastY = null, lastZ = null, lastA = null;
            // NaN means no feed has been written yet, so the first cutting move always carries F.
            double lastF = double.NaN;
            // Y words are written only for the Simultaneous strategy; other strategies never emit
            // Y.
            bool hasA           = op.Strategy == RotaryStrategy.Simultaneous;

            foreach (MotionSegment seg in segs)
            {
                StringBuilder words = new StringBuilder();
                Append(words, "X", seg.X, lastX);
                if (hasA) Append(words, "Y", seg.Y, lastY);
                Append(words, "Z", seg.Z, lastZ);
                if (seg.IsAAxisMove) Append(words, "A", seg.ATarget, lastA);

                // A segment that changes no word writes no line, but the last positions still
                // advance.
                if (words.Length == 0) { lastX = seg.X; lastY = seg.Y; lastZ = seg.Z; if (seg.IsAAxisMove) lastA = seg.ATarget; continue; }

                if (seg.IsRapid)
                    Line($"G0{words}");
                else
                {
                    // F is repeated only when the feed changes by more than 1e-6 and is positive;
                    // a zero feed leaves the previous modal feed active.
                    if ((double.IsNaN(lastF) || Math.Abs(seg.FeedRate - lastF) > 1e-6) && seg.FeedRate > 0)
                    { words.Append(" F").Append(F(seg.FeedRate)); lastF = seg.FeedRate; }
                    Line($"G1{words}");
                }
                lastX = seg.X; lastY = seg.Y; lastZ = seg.Z;
                if (seg.IsAAxisMove) lastA = seg.ATarget;
            }

            Line("M5");
            Line("M30");
            return sb.ToString();

            void Append(StringBuilder words, string axis, double value, double? last)
            {
                // A null last value forces the word out; after that, changes of 1e-9 or less are
                // dropped.
                if (last == null || Math.Abs(value - last.Value) > 1e-9)
                    words.Append(' ').Append(axis).Append(axis == "A" ? FA(value) : F(value));
            }
            void Line(string code) => sb.AppendLine($"N{n++} {code}");
            // The invariant culture keeps a dot as the decimal separator whatever the machine's
            // locale.
            string F(double v)  => v.ToString("F" + dec.ToString(CultureInfo.InvariantCulture),  CultureInfo.InvariantCulture);
            string FA(double v) => v.ToString("F" + aDec.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }
    }
}
