using System.Globalization;
using CncController.Models;

namespace CncController.Parsing;

/// <summary>
/// G-code text → GCodeLine: one GCodeLine per text line (blank and comment lines included), so
/// a line's LineNumber is its 1-based place in the editor.
/// Understood: comments in ( ) and after ';', block delete '/', N words (dropped), '%' lines,
/// G/M words (the first is the command, the rest go to ExtraGCodes/ExtraMCodes), address words
/// with numbers, O#### / O&lt;name&gt; with SUB, ENDSUB, CALL, REPEAT, the CALL name [Ln] form and
/// M98 P"file".
/// </summary>
public static class GCodeParser
{
    /// <summary>
    /// Parses a whole program. A line with a word the parser does not know (a letter without a
    /// number, an unknown character) throws FormatException naming the line.
    /// </summary>
    public static List<GCodeLine> Parse(string text)
    {
        var result = new List<GCodeLine>();
        var rows = (text ?? string.Empty).Split('\n');
        for (int i = 0; i < rows.Length; i++)
        {
            var row = rows[i].TrimEnd('\r');
            var line = ParseLine(row, i + 1)
                ?? throw new FormatException($"{i + 1}. sor: ismeretlen szó: {row.Trim()}");
            result.Add(line);
        }
        // The final newline of a file gives no line of its own.
        if (result.Count > 0 && rows[^1].Trim().Length == 0)
            result.RemoveAt(result.Count - 1);
        return result;
    }

    /// <summary>
    /// Parses one line. Returns null when the line holds a word that is not understood; a blank
    /// or comment-only line gives a GCodeLine without command or parameters.
    /// </summary>
    public static GCodeLine? ParseLine(string text, int lineNumber)
    {
        text ??= string.Empty;
        var line = new GCodeLine { RawText = text, LineNumber = lineNumber };
        var comments = new List<string>();
        var s = text.Trim();
        int i = 0;

        if (s.StartsWith('/'))
        {
            line.IsBlockDelete = true;
            i = 1;
        }
        // A '%' line is the program start/end mark.
        if (s.StartsWith('%'))
            return line;

        while (i < s.Length)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '(')
            {
                int close = s.IndexOf(')', i + 1);
                if (close < 0) close = s.Length;
                comments.Add(s.Substring(i + 1, Math.Max(0, close - i - 1)).Trim());
                i = close + 1;
                continue;
            }
            if (c == ';')
            {
                comments.Add(s.Substring(i + 1).Trim());
                break;
            }
            if (!char.IsLetter(c))
                return null;

            // Keywords: SUB, ENDSUB, CALL, REPEAT (after an O word or, for CALL, at the start).
            int wEnd = i;
            while (wEnd < s.Length && (char.IsLetter(s[wEnd]) || s[wEnd] == '_')) wEnd++;
            string word = s.Substring(i, wEnd - i).ToUpperInvariant();
            if (word is "SUB" or "ENDSUB" or "CALL" or "REPEAT")
            {
                line.SubroutineKeyword = word;
                i = wEnd;
                if (word == "CALL" && line.SubroutineId < 0 && line.SubroutineName == null)
                {
                    // CALL name [Ln]: a number calls a numbered subroutine, anything else a name
                    // (a subroutine of this program or a file).
                    var target = ReadName(s, ref i);
                    if (target.Length == 0) return null;
                    if (int.TryParse(target, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
                        line.SubroutineId = id;
                    else
                        line.SubroutineName = target;
                }
                continue;
            }

            char letter = char.ToUpperInvariant(c);
            i++;
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t')) i++;

            if (letter == 'O')
            {
                if (i < s.Length && s[i] == '<')
                {
                    int close = s.IndexOf('>', i + 1);
                    if (close < 0) return null;
                    line.SubroutineName = s.Substring(i + 1, close - i - 1).Trim();
                    i = close + 1;
                    continue;
                }
                if (!TryReadNumber(s, ref i, out double o)) return null;
                line.SubroutineId = (int)o;
                continue;
            }
            if (letter == 'P' && i < s.Length && s[i] == '"')
            {
                // M98 P"file": the called file's name.
                int close = s.IndexOf('"', i + 1);
                if (close < 0) return null;
                line.ExternalFile = s.Substring(i + 1, close - i - 1).Trim();
                i = close + 1;
                continue;
            }
            if (!TryReadNumber(s, ref i, out double value))
                return null;

            switch (letter)
            {
                case 'N':
                    break;
                case 'G':
                case 'M':
                    if (line.CommandLetter == null)
                    {
                        line.CommandLetter = letter;
                        line.CommandNumber = value;
                    }
                    else if (letter == 'G')
                        (line.ExtraGCodes ??= new List<double>()).Add(value);
                    else
                        (line.ExtraMCodes ??= new List<double>()).Add(value);
                    break;
                default:
                    line.Parameters[letter] = value;
                    break;
            }
        }

        line.Comment = string.Join(" ", comments);
        return line;
    }

    private static string ReadName(string s, ref int i)
    {
        while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        if (i < s.Length && (s[i] == '"' || s[i] == '<'))
        {
            char closeCh = s[i] == '"' ? '"' : '>';
            int close = s.IndexOf(closeCh, i + 1);
            if (close < 0) close = s.Length;
            var quoted = s.Substring(i + 1, close - i - 1).Trim();
            i = Math.Min(close + 1, s.Length);
            return quoted;
        }
        int start = i;
        while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != ';' && s[i] != '(') i++;
        return s.Substring(start, i - start);
    }

    private static bool TryReadNumber(string s, ref int i, out double value)
    {
        int start = i;
        if (i < s.Length && (s[i] == '+' || s[i] == '-')) i++;
        while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
        if (double.TryParse(s.AsSpan(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            return true;
        i = start;
        return false;
    }
}
