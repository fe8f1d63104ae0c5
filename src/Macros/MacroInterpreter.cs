using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace CncController.Macros
{
    /// <summary>
    /// Runs a macro script (MacroManager) line by line through the MacroContext callbacks.
    /// Language: comments after ';', IF a == b / ELSE / ENDIF (also !=, &lt;, &gt;, &lt;=, &gt;=),
    /// RETURN, LOG text, MSG text, WAIT, DWELL sec, SET #var = value [op value],
    /// RAPID X.. Y.. Z.., MOVE X.. Y.. Z.. F.., PROBE X.. Y.. Z.. F.., SPINDLE_ON/SPINDLE_CW
    /// [S..], SPINDLE_CCW [S..], SPINDLE_OFF, COOLANT_ON, COOLANT_OFF, CALL file [L..].
    /// #tool, #tool_req, #x, #y, #z, #feed, #rpm, #probe_x/y/z and SET variables are replaced in
    /// the text of every line before it runs.
    /// </summary>
    public sealed class MacroInterpreter
    {
        private static readonly Regex VarRegex = new(@"#([A-Za-z_][A-Za-z0-9_]*)", RegexOptions.Compiled);
        private static readonly Regex WordRegex = new(@"([A-Za-z])\s*([-+]?\d*\.?\d+)", RegexOptions.Compiled);

        private readonly MacroContext _ctx;
        private readonly Dictionary<string, double> _vars = new(StringComparer.OrdinalIgnoreCase);

        public MacroInterpreter(MacroContext ctx)
        {
            _ctx = ctx;
        }

        /// <summary>
        /// Runs the script to its end, a RETURN, a cancel (Cancelled) or a WAIT with
        /// StopMacroAfterWait. Sets Finished when it returns.
        /// </summary>
        public void Execute(string script)
        {
            var lines = (script ?? string.Empty).Split('\n');
            // One entry per open IF: whether its lines run.
            var running = new Stack<bool>();
            bool Active() => running.Count == 0 || running.Peek();

            foreach (var raw in lines)
            {
                if (_ctx.Cancelled || _ctx.Finished) break;
                int semi = raw.IndexOf(';');
                string text = (semi >= 0 ? raw.Substring(0, semi) : raw).Trim();
                if (text.Length == 0) continue;

                int sp = text.IndexOf(' ');
                string cmd = (sp < 0 ? text : text.Substring(0, sp)).ToUpperInvariant();
                string rest = sp < 0 ? string.Empty : text.Substring(sp + 1).Trim();

                // Flow control is followed even inside skipped blocks, so nesting stays right.
                if (cmd == "IF")
                {
                    bool outer = Active();
                    running.Push(outer && Condition(Substitute(rest)));
                    continue;
                }
                if (cmd == "ELSE")
                {
                    if (running.Count == 0) continue;
                    bool was = running.Pop();
                    bool outer = Active();
                    // The ELSE branch runs only if the enclosing block runs and the IF branch did not.
                    running.Push(outer && !was);
                    continue;
                }
                if (cmd == "ENDIF")
                {
                    if (running.Count > 0) running.Pop();
                    continue;
                }
                if (!Active()) continue;

                if (!Run(cmd, rest))
                    break;
            }
            _ctx.Finished = true;
        }

        /// <summary>Runs one command; false ends the macro.</summary>
        private bool Run(string cmd, string rest)
        {
            string arg = Substitute(rest);
            switch (cmd)
            {
                case "RETURN":
                    return false;
                case "LOG":
                    _ctx.LogAction?.Invoke(arg);
                    return true;
                case "MSG":
                    _ctx.MessageAction?.Invoke(arg);
                    return true;
                case "WAIT":
                    _ctx.WaitAction?.Invoke();
                    // In manual tool-change mode the operator finishes the job after the wait.
                    return !_ctx.StopMacroAfterWait && !_ctx.Cancelled;
                case "DWELL":
                    _ctx.DwellAction?.Invoke(Number(arg));
                    return true;
                case "SET":
                    Set(rest);
                    return true;
                case "RAPID":
                    {
                        var w = Words(arg);
                        _ctx.RapidAction?.Invoke(Get(w, 'X'), Get(w, 'Y'), Get(w, 'Z'));
                        return true;
                    }
                case "MOVE":
                    {
                        var w = Words(arg);
                        _ctx.MoveAction?.Invoke(Get(w, 'X'), Get(w, 'Y'), Get(w, 'Z'), Get(w, 'F') ?? _ctx.FeedRate);
                        return true;
                    }
                case "PROBE":
                    {
                        var w = Words(arg);
                        if (_ctx.ProbeAction == null)
                        {
                            _ctx.LogAction?.Invoke("PROBE: nincs szonda beállítva");
                            _ctx.ProbeTripped = false;
                            return true;
                        }
                        _ctx.ProbeTripped = _ctx.ProbeAction(Get(w, 'X'), Get(w, 'Y'), Get(w, 'Z'), Get(w, 'F') ?? _ctx.FeedRate);
                        return true;
                    }
                case "SPINDLE_ON":
                case "SPINDLE_CW":
                case "SPINDLE_CCW":
                    {
                        double rpm = Get(Words(arg), 'S') ?? _ctx.SpindleRpm;
                        _ctx.SpindleRpm = rpm;
                        _ctx.SpindleRunning = true;
                        _ctx.SpindleAction?.Invoke(true, cmd != "SPINDLE_CCW", rpm);
                        return true;
                    }
                case "SPINDLE_OFF":
                    _ctx.SpindleRunning = false;
                    _ctx.SpindleAction?.Invoke(false, true, 0);
                    return true;
                case "COOLANT_ON":
                    _ctx.CoolantAction?.Invoke(true);
                    return true;
                case "COOLANT_OFF":
                    _ctx.CoolantAction?.Invoke(false);
                    return true;
                case "CALL":
                    {
                        // CALL file [Ln]: the file name is the first word, L the repeat count.
                        var parts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length == 0) return true;
                        int repeat = 1;
                        if (parts.Length > 1 && parts[1].StartsWith("L", StringComparison.OrdinalIgnoreCase))
                            repeat = (int)Number(parts[1].Substring(1));
                        _ctx.GCodeFileAction?.Invoke(parts[0].Trim('"'), repeat);
                        return true;
                    }
                default:
                    _ctx.LogAction?.Invoke($"Ismeretlen makró parancs: {cmd}");
                    return true;
            }
        }

        /// <summary>SET #name = value [op value]; #tool also tells the host the new tool.</summary>
        private void Set(string rest)
        {
            int eq = rest.IndexOf('=');
            if (eq < 0) return;
            string name = rest.Substring(0, eq).Trim().TrimStart('#');
            double value = Expression(Substitute(rest.Substring(eq + 1)));
            switch (name.ToLowerInvariant())
            {
                case "tool":
                    _ctx.CurrentTool = (int)value;
                    _ctx.SetToolAction?.Invoke((int)value);
                    break;
                case "tool_req": _ctx.RequestedTool = (int)value; break;
                case "feed": _ctx.FeedRate = value; break;
                case "rpm": _ctx.SpindleRpm = value; break;
                default: _vars[name] = value; break;
            }
        }

        private string Substitute(string text) => VarRegex.Replace(text, m =>
            Lookup(m.Groups[1].Value) is double v ? Format(v) : m.Value);

        private double? Lookup(string name) => name.ToLowerInvariant() switch
        {
            "tool" => _ctx.CurrentTool,
            "tool_req" => _ctx.RequestedTool,
            "x" => _ctx.PosX,
            "y" => _ctx.PosY,
            "z" => _ctx.PosZ,
            "feed" => _ctx.FeedRate,
            "rpm" => _ctx.SpindleRpm,
            "probe_x" => _ctx.ProbeX,
            "probe_y" => _ctx.ProbeY,
            "probe_z" => _ctx.ProbeZ,
            _ => _vars.TryGetValue(name, out double v) ? v : null,
        };

        private static string Format(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);

        private static bool Condition(string text)
        {
            foreach (var op in new[] { "==", "!=", "<=", ">=", "<", ">" })
            {
                int i = text.IndexOf(op, StringComparison.Ordinal);
                if (i < 0) continue;
                string a = text.Substring(0, i).Trim(), b = text.Substring(i + op.Length).Trim();
                if (TryNumber(a, out double x) && TryNumber(b, out double y))
                {
                    return op switch
                    {
                        "==" => Math.Abs(x - y) < 1e-9,
                        "!=" => Math.Abs(x - y) >= 1e-9,
                        "<=" => x <= y,
                        ">=" => x >= y,
                        "<" => x < y,
                        _ => x > y,
                    };
                }
                int cmp = string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
                return op switch { "==" => cmp == 0, "!=" => cmp != 0, _ => false };
            }
            // A bare value is true when it is a non-zero number.
            return TryNumber(text, out double n) && n != 0;
        }

        /// <summary>A number, or two numbers joined by + - * /.</summary>
        private static double Expression(string text)
        {
            var t = text.Trim();
            // The operator is searched from the second character so a leading sign stays a sign.
            for (int i = 1; i < t.Length; i++)
            {
                char c = t[i];
                if (c is '+' or '-' or '*' or '/' && !(c is '+' or '-' && char.ToUpperInvariant(t[i - 1]) == 'E'))
                {
                    double a = Number(t.Substring(0, i)), b = Number(t.Substring(i + 1));
                    return c switch { '+' => a + b, '-' => a - b, '*' => a * b, _ => b != 0 ? a / b : 0 };
                }
            }
            return Number(t);
        }

        private static bool TryNumber(string s, out double v) =>
            double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v);

        private static double Number(string s) => TryNumber(s, out double v) ? v : 0;

        private static Dictionary<char, double> Words(string text)
        {
            var words = new Dictionary<char, double>();
            foreach (Match m in WordRegex.Matches(text))
                words[char.ToUpperInvariant(m.Groups[1].Value[0])] = Number(m.Groups[2].Value);
            return words;
        }

        private static double? Get(Dictionary<char, double> w, char key) => w.TryGetValue(key, out double v) ? v : null;
    }
}
