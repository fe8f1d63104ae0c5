/*
 * Writes a G-code program for lathe operations using the active lathe post-processor profile. It
 * emits the header, the G7/G8 mode, then for each operation a comment, a tool change (only when
 * the tool number changes), the feed mode, spindle and coolant blocks, and the moves from
 * LatheToolpathGenerator; then the spindle-off, footer and program-end blocks. The block numbering
 * counter, the current tool, the coolant flag and the last position are shared across all
 * operations. The profile's post-process rules are applied to the finished text.
 */
using System.Globalization;
using System.Text;

namespace CncController.Models.Cam;

/// <summary>
/// Lathe operations → G-code through the active lathe post-processor profile: its header, tool
/// change, spindle, coolant, move templates, footer and rules. In diameter mode (G7) X words are
/// diameters, otherwise (G8) radii.
/// </summary>
public static class LatheGCodeEmitter
{
    public static string Generate(IEnumerable<LatheOperation> operations, bool diameterMode)
    {
        // Without a current manager, the first built-in lathe profile is used.
        var post = PostProcessorManager.Current?.ResolveFor(true)
                   ?? PostProcessorManager.BuiltinDefaults().First(p => p.IsLatheProfile);
        // The number of decimals is clamped to 0–6; with 3, the format is "F3" and 12.5 prints as
        // "12.500".
        string fmt = "F" + Math.Clamp(post.CoordinateDecimals, 0, 6).ToString(CultureInfo.InvariantCulture);
        // A blank move template falls back to a plain G0/G1 form.
        string rapidTpl = string.IsNullOrWhiteSpace(post.RapidMove) ? "G0 X{X} Z{Z}" : post.RapidMove;
        string linearTpl = string.IsNullOrWhiteSpace(post.LinearMove) ? "G1 X{X} Z{Z} F{F}" : post.LinearMove;
        var sb = new StringBuilder();
        int n = 1;
        var now = DateTime.Now;

        // Lines starting with '%' stay unnumbered; every other line gets N1, N2, … in output
        // order.
        void Line(string s) => sb.AppendLine(s.StartsWith('%') ? s : $"N{n++} {s}");
        string Num(double v) => v.ToString(fmt, CultureInfo.InvariantCulture);
        string Int(double v) => Math.Round(v).ToString(CultureInfo.InvariantCulture);
        // Multi-line templates are split on LF after CRLF is normalised, trailing spaces are
        // trimmed, and blank lines are dropped before substitution.
        void Block(string t, Func<string, string> subst)
        {
            if (string.IsNullOrWhiteSpace(t)) return;
            foreach (var raw in t.Replace("\r\n", "\n").Split('\n'))
            {
                var s = raw.TrimEnd();
                if (!string.IsNullOrWhiteSpace(s)) Line(subst(s));
            }
        }
        // The single time captured above is used, so the header and footer show the same date and
        // time.
        string Stamp(string t) => t.Replace("{DATE}", now.ToString("yyyy-MM-dd")).Replace("{TIME}", now.ToString("HH:mm:ss"))
                                   .Replace("{PROGRAM}", "LATHE").Replace("{MODE}", "G18");
        // A null axis removes its word; X is doubled in diameter mode, so radius 5 with F3 prints
        // X10.000.
        void Move(string tpl, double? x, double? z, double f)
        {
            if (x == null) tpl = tpl.Replace(" X{X}", "");
            if (z == null) tpl = tpl.Replace(" Z{Z}", "");
            Line(tpl.Replace("{X}", Num(diameterMode ? 2 * (x ?? 0) : x ?? 0)).Replace("{Z}", Num(z ?? 0))
                    .Replace("{Y}", Num(0)).Replace("{F}", Num(f)));
        }

        Block(post.Header, Stamp);
        Line(diameterMode ? "G7" : "G8");

        // This sentinel forces a tool change at the first operation.
        int tool = int.MinValue;
        bool coolantOn = false;
        // NaN equals nothing, so the first move is never dropped as a duplicate.
        double lastX = double.NaN, lastZ = double.NaN;
        foreach (var op in operations)
        {
            var t = op.Tool;
            // Parentheses in the name become brackets so they cannot end the G-code comment early.
            Line("(" + $"{op.TypeName}: {op.Name}".Replace('(', '[').Replace(')', ']') + ")");
            bool newTool = t.Number != tool;
            if (newTool)
            {
                Block(post.ToolChange, s => s.Replace("{TOOL2}", t.Number.ToString("00", CultureInfo.InvariantCulture))
                                             .Replace("{TOOL}", t.Number.ToString(CultureInfo.InvariantCulture))
                                             .Replace("{NAME}", t.Name).Replace("{DIA}", Num(2 * t.NoseRadius)));
                tool = t.Number;
            }
            Line(op.EffectiveFeedMode == LatheFeedMode.PerRevolution ? "G95" : "G94");

            // Threading and drilling on the axis run at a fixed speed.
            bool css = t.UseCss && op is not LatheThreadingOperation and not LatheDrillingOperation;
            // The G50 speed limit is set before CSS starts.
            if (css && t.MaxSpindleSpeed > 0) Line($"G50 S{Int(t.MaxSpindleSpeed)}");
            string spin = post.SpindleOn;
            // A profile template using G96 is replaced with the G97 default when CSS is off.
            if (string.IsNullOrWhiteSpace(spin) || (!css && spin.Contains("G96")))
                spin = css ? "G96 S{SFM} {SPINDIR}" : "G97 S{RPM} {SPINDIR}";
            Block(spin, s => s.Replace("{RPM}", Int(t.SpindleSpeed)).Replace("{SFM}", Int(t.SurfaceSpeed))
                              .Replace("{SPINDIR}", t.SpindleDir.ToString()).Replace("{MODE}", css ? "G96" : "G97"));
            // Coolant is switched on once, at the first operation.
            if (!coolantOn) { Block(post.Coolant, s => s); coolantOn = true; }

            bool tnrc = LatheToolpathGenerator.UsesTnrc(op), compPending = tnrc;
            // Only the first rapid after a tool change is split by LatheApproachOrder: 1 moves X
            // first, 2 moves Z first.
            bool firstRapid = newTool;
            foreach (var mv in LatheToolpathGenerator.Generate(op))
            {
                // A move to where the tool already is is dropped.
                if (!mv.IsThread && mv.X == lastX && mv.Z == lastZ) continue;
                // These positions carry over between operations, so an operation whose opening
                // move goes to the previous end point has that move dropped.
                lastX = mv.X; lastZ = mv.Z;
                if (mv.IsThread)
                    Line($"G33 X{Num(diameterMode ? 2 * mv.X : mv.X)} Z{Num(mv.Z)} F{Num(mv.ThreadPitch)}");
                else if (!mv.IsRapid)
                    Move(linearTpl, mv.X, mv.Z, mv.FeedRate);
                else if (firstRapid && post.LatheApproachOrder == 1)
                { Move(rapidTpl, mv.X, null, 0); Move(rapidTpl, null, mv.Z, 0); }
                else if (firstRapid && post.LatheApproachOrder == 2)
                { Move(rapidTpl, null, mv.Z, 0); Move(rapidTpl, mv.X, null, 0); }
                else
                    Move(rapidTpl, mv.X, mv.Z, 0);
                if (mv.IsRapid) firstRapid = false;
                // Compensation starts after the move to the clearance point.
                if (mv.IsRapid && compPending)
                {
                    // Left gives G41 and any other mode G42; clearing the flag keeps it to the
                    // first rapid.
                    Line(op.NoseCompensation == TnrcMode.Left ? "G41" : "G42");
                    compPending = false;
                }
            }
            // G40 cancels compensation after the operation's last move.
            if (tnrc) Line("G40");
        }

        Block(post.SpindleOff, s => s);
        Block(post.Footer, Stamp);
        Block(post.ProgramEnd, s => s);
        // The post-processor rules run on the complete program text.
        return PostProcessorManager.ApplyPostProcessRules(post, sb.ToString());
    }
}
