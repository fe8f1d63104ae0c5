/*
 * One parsed G-code block: the raw text, a single command letter and number, its letter-addressed
 * parameter words keyed by upper-case letter, and optional subroutine, block-delete and extra G/M
 * code data. The per-letter accessors read Parameters through the null-returning extension below,
 * so an absent word gives null while an explicit zero gives 0.
 */
using System.Collections.Generic;

namespace CncController.Models
{
    public sealed class GCodeLine
    {
        public string RawText { get; set; } = string.Empty;
        public int LineNumber { get; set; }
        public char? CommandLetter { get; set; }
        public double? CommandNumber { get; set; }
        /// <summary>
        /// Keys are looked up exactly as stored, so the letter accessors below only find upper-case
        /// keys.
        /// </summary>
        public Dictionary<char, double> Parameters { get; set; } = new();
        public string Comment { get; set; } = string.Empty;

        public double? X => Parameters.GetValueOrDefault('X');
        public double? Y => Parameters.GetValueOrDefault('Y');
        public double? Z => Parameters.GetValueOrDefault('Z');
        public double? I => Parameters.GetValueOrDefault('I');
        public double? J => Parameters.GetValueOrDefault('J');
        public double? K => Parameters.GetValueOrDefault('K');
        public double? R => Parameters.GetValueOrDefault('R');
        public double? F => Parameters.GetValueOrDefault('F');
        public double? S => Parameters.GetValueOrDefault('S');
        public double? Q => Parameters.GetValueOrDefault('Q');
        public double? P => Parameters.GetValueOrDefault('P');
        public double? H => Parameters.GetValueOrDefault('H');
        public double? L => Parameters.GetValueOrDefault('L');
        public double? D => Parameters.GetValueOrDefault('D');
        public double? C => Parameters.GetValueOrDefault('C');
        public double? A => Parameters.GetValueOrDefault('A');

        /// <summary>
        /// False when the letter is not G or CommandNumber is null; decimal cases such as 33.1
        /// match only when the parsed double equals that literal exactly.
        /// </summary>
        public bool IsMotionCommand =>
            CommandLetter == 'G' && CommandNumber is 0 or 1 or 2 or 3 or 33 or 33.1 or 33.2
                or 81 or 82 or 83 or 84 or 85 or 86 or 87 or 88 or 89;

        public bool IsMCode => CommandLetter == 'M';
        /// <summary>
        /// Starts at -1 until the parser assigns a value.
        /// </summary>
        public int SubroutineId { get; set; } = -1;
        public string? SubroutineKeyword { get; set; }
        public string? SubroutineName { get; set; }
        public string? ExternalFile { get; set; }
        public bool IsBlockDelete { get; set; }
        public List<double>? ExtraGCodes { get; set; }
        public List<double>? ExtraMCodes { get; set; }

        public override string ToString() => RawText;
    }

    internal static class DictionaryExtensions
    {
        public static double? GetValueOrDefault(this Dictionary<char, double> dict, char key)
        {
            // Returns null instead of 0 for a missing key, which keeps "word not given" distinct
            // from "word given as zero".
            return dict.TryGetValue(key, out var val) ? val : null;
        }
    }
}
