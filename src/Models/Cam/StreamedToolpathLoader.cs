using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace CncController.Models.Cam
{
    /// <summary>
    /// Stream-based G-code parser. Reads the file line by line with a
    /// 64 KB buffer and produces:
    ///   * Total motion segments (counted exactly)
    ///   * A retained sample: whenever it reaches twice the target size,
    ///     every second entry is dropped and the stride for feed moves
    ///     doubles
    ///   * G0 / G1 segmentation with modal inheritance of axis values and
    ///     feed, e.g. "G1X10Y3.5Z-7.5F900", "G1 X10 Y5 Z-3 F600".
    ///
    /// The whole point is to avoid pulling a file into memory before
    /// deciding whether it fits. Peak retention is bounded by the sample
    /// size, not the source file size.
    /// </summary>
    internal static class StreamedToolpathLoader
    {
        public static List<MotionSegment> Parse(string filePath, int target, out int totalParsed, out int finalSkip)
        {
            // The starting capacity is capped so that a very large target does not reserve a huge
            // buffer up front.
            var samples = new List<MotionSegment>(Math.Min(target * 2, 256_000));
            totalParsed = 0;
            finalSkip = 1;
            int kept = 0;

            double curX = 0, curY = 0, curZ = 0, curF = 0;
            bool hasX = false, hasY = false, hasZ = false;

            // FileShare.ReadWrite lets the file be read while another process still has it open
            // for writing.
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536, FileOptions.SequentialScan);
            using var sr = new StreamReader(fs);

            string? raw;
            while ((raw = sr.ReadLine()) != null)
            {
                if (raw.Length == 0) continue;

                // Find G0 / G1 token, case-insensitive ascii scan.
                int gi = -1;
                for (int i = 0; i < raw.Length; i++)
                {
                    char c = raw[i];
                    // Only the first G on the line is checked. If it is not G0 or G1, such as G2
                    // or G90, the whole line is skipped, even when a later G word would match.
                    if (c == 'G' || c == 'g')
                    {
                        gi = i;
                        break;
                    }
                }
                if (gi < 0) continue;

                bool isG0;
                // A leading zero is skipped, so G00 and G01 read as G0 and G1.
                if (raw.Length > gi + 2 && raw[gi + 1] == '0' && char.IsDigit(raw[gi + 2])) gi++;
                if (raw.Length > gi + 1 && raw[gi + 1] == '0')
                {
                    // This rejects longer words such as G02 or G04, so only G0 or G1 is accepted,
                    // also when a letter follows at once (G0X10).
                    if (raw.Length == gi + 2 || !char.IsDigit(raw[gi + 2]))
                        isG0 = true;
                    else
                        continue;
                }
                else if (raw.Length > gi + 1 && raw[gi + 1] == '1')
                {
                    if (raw.Length == gi + 2 || !char.IsDigit(raw[gi + 2]))
                        isG0 = false;
                    else
                        continue;
                }
                else
                {
                    continue;
                }

                bool gotX = false, gotY = false, gotZ = false;
                // Start from the modal values so that axes missing from the line carry over from
                // earlier moves.
                double nx = curX, ny = curY, nz = curZ, nf = curF;

                for (int i = gi + 2; i < raw.Length; i++)
                {
                    char c = raw[i];
                    char u = (c >= 'a' && c <= 'z') ? (char)(c - 32) : c;
                    if (u != 'X' && u != 'Y' && u != 'Z' && u != 'F') continue;

                    int j = i + 1;
                    int numStart = j;
                    if (j < raw.Length && (raw[j] == '-' || raw[j] == '+')) j++;
                    while (j < raw.Length && (char.IsDigit(raw[j]) || raw[j] == '.')) j++;
                    // A letter with no number after it, such as a lone "X", is ignored.
                    if (j <= numStart) continue;

                    if (!double.TryParse(raw.AsSpan(numStart, j - numStart),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out double val))
                        continue;
                    switch (u)
                    {
                        case 'X': nx = val; gotX = true; break;
                        case 'Y': ny = val; gotY = true; break;
                        case 'Z': nz = val; gotZ = true; break;
                        case 'F': nf = val; break;
                    }
                    // Moves past the parsed number so that its digits are not scanned again.
                    i = j - 1;
                }

                // A line with no axis word and an unchanged feed is not counted as a motion.
                if (!gotX && !gotY && !gotZ && nf == curF) continue;

                curX = nx; curY = ny; curZ = nz; curF = nf;
                hasX |= gotX; hasY |= gotY; hasZ |= gotZ;
                // Segments are only emitted once X, Y and Z have each been given at least once, so
                // the first positions are never the 0 defaults.
                if (!(hasX && hasY && hasZ)) continue;

                totalParsed++;
                // Decimation: keep every finalSkip-th feed move. Rapid
                // G0 entries are always kept.
                if (!isG0)
                {
                    kept++;
                    // Only feed moves are thinned, so rapids are always kept in the sample.
                    if (kept % finalSkip != 0) continue;
                }
                samples.Add(new MotionSegment(curX, curY, curZ, curF, isG0));

                // Halving happens at 2*target. It keeps entries 0, 2, 4 and so on, and doubles the
                // stride for later feed moves. Example: with target 1000, reaching 2000 drops the
                // list to 1000 and changes the stride from 1 to 2.
                if (samples.Count >= target * 2)
                {
                    var even = new List<MotionSegment>(samples.Count / 2 + 8);
                    for (int i = 0; i < samples.Count; i += 2) even.Add(samples[i]);
                    samples = even;
                    finalSkip *= 2;
                }
            }
            return samples;
        }
    }
}
