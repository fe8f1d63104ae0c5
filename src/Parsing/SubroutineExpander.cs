using System;
using System.Collections.Generic;
using System.IO;
using CncController.Models;

namespace CncController.Parsing;

/// <summary>
/// Resolves subroutine definitions (O#### SUB ... ENDSUB) and expands CALL, REPEAT and M98
/// commands into a flat sequence of executable G-code lines.
/// </summary>
public static class SubroutineExpander
{
    private const int MaxNestingDepth = 10;
    private const int MaxExpandedLines = 10_000_000;

    /// <summary>
    /// Folder where CALL target files are read from.
    /// </summary>
    public static string SubprogramDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CncController", "Subprograms");

    private static readonly string[] SubprogramExtensions = new[] { ".tap", ".nc", ".ngc", ".gcode", ".txt" };

    /// <summary>
    /// Directory of the program being loaded, used as the primary lookup base for CALL targets
    /// so subprogram libraries can live alongside the program instead of (or in addition to)
    /// the global Subprograms folder.
    /// </summary>
    public static string? ProgramDirectory { get; set; }

    /// <summary>
    /// Expands subroutine calls and repeats into a flat list of executable GCodeLines.
    /// Subroutine definition commands (O SUB ... O ENDSUB) are removed from the output.
    /// </summary>
    public static List<GCodeLine> Expand(IList<GCodeLine> lines)
    {
        var subs = new SubTable();

        // Definitions must be collected before expansion so a CALL can reach a subroutine defined
        // later in the file.
        var main = ExtractSubs(lines, subs);

        var result = new List<GCodeLine>();
        ExpandLines(main, subs, result, depth: 0);
        // SUB ... ENDSUB opener/closer markers serve no purpose after expansion: CALL/RPT/M98
        // reference subroutines by source id, not by walking a marker region, so they only
        // add visual noise to the editor. Remove them from the executable list entirely.
        result.RemoveAll(l => (l.SubroutineId >= 0 || l.SubroutineName != null) && l.SubroutineKeyword != null);
        return result;
    }

    /// <summary>
    /// Pulls SUB...ENDSUB regions out of the top-level flow into the subroutine table.
    /// </summary>
    private static List<GCodeLine> ExtractSubs(IList<GCodeLine> lines, SubTable subs)
    {
        var main = new List<GCodeLine>();
        int? currentSub = null;
        string? currentName = null;
        List<GCodeLine>? currentBody = null;

        void CommitBody()
        {
            if (currentBody != null)
            {
                // A name takes precedence over a number when a marker has both. A later definition
                // with the same key overwrites the earlier one.
                if (currentName != null)
                    subs.Named[currentName] = currentBody;
                else if (currentSub.HasValue)
                    subs.Numbered[currentSub.Value] = currentBody;
            }
            currentSub = null;
            currentName = null;
            currentBody = null;
        }

        foreach (var line in lines)
        {
            var tagged = line.SubroutineId >= 0 || line.SubroutineName != null;
            if (tagged && string.Equals(line.SubroutineKeyword, "SUB", StringComparison.OrdinalIgnoreCase))
            {
                // Starting a new SUB commits any open body first, so a missing ENDSUB does not
                // merge two subroutines.
                CommitBody();
                // A negative id means the subroutine is known only by name.
                currentSub = line.SubroutineId < 0 ? null : line.SubroutineId;
                currentName = line.SubroutineName;
                currentBody = new List<GCodeLine>();
                continue;
            }
            if (tagged && string.Equals(line.SubroutineKeyword, "ENDSUB", StringComparison.OrdinalIgnoreCase))
            {
                CommitBody();
                continue;
            }

            if (currentBody != null)
            {
                // A subroutine body ends at the next M99 even without an explicit ENDSUB
                // marker. The M99 itself is not stored in the body.
                if (line.CommandLetter == 'M' && line.CommandNumber == 99)
                {
                    CommitBody();
                    continue;
                }
                currentBody.Add(line);
            }
            else
                main.Add(line);
        }

        // Commits a body still open at end of input, so an unterminated SUB is kept rather than
        // dropped.
        CommitBody();
        return main;
    }

    private static void ExpandLines(IList<GCodeLine> lines, SubTable subs, List<GCodeLine> result, int depth)
    {
        // Deeper calls are silently skipped, which also cuts off numbered subroutines that call
        // themselves.
        if (depth > MaxNestingDepth)
            return;

        foreach (var line in lines)
        {
            // The top level keeps emitting its own lines past the cap; only nested expansion stops
            // early.
            if (result.Count > MaxExpandedLines && depth > 0)
                return;

            // CALL / REPEAT with P-address or name
            if (line.SubroutineId >= 0 || line.SubroutineName != null)
            {
                if (string.Equals(line.SubroutineKeyword, "CALL", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(line.SubroutineKeyword, "REPEAT", StringComparison.OrdinalIgnoreCase))
                {
                    // L is truncated toward zero and anything below 1 runs once, so L2.9 runs
                    // twice and L0 runs once.
                    int count = (int)(line.L ?? 1.0);
                    if (count < 1) count = 1;

                    List<GCodeLine>? body = null;
                    if (line.SubroutineName != null)
                    {
                        // A name not defined in this program falls back to a file on disk.
                        if (!subs.Named.TryGetValue(line.SubroutineName, out body))
                            body = LoadExternalFile(line.SubroutineName, subs);
                    }
                    else if (subs.Numbered.TryGetValue(line.SubroutineId, out var numBody))
                        body = numBody;

                    // Unknown targets are dropped without error, and the CALL line itself is not
                    // emitted.
                    if (body == null)
                        continue;

                    // The cap is rechecked between repeats, so a large L cannot run past it by
                    // more than one body.
                    for (int i = 0; i < count && result.Count <= MaxExpandedLines; i++)
                        ExpandLines(body, subs, result, depth + 1);
                    continue;
                }
            }

            // M98 P#### [L#]
            if (line.CommandLetter == 'M' && line.CommandNumber == 98)
            {
                // File-based M98 P"file"
                if (!string.IsNullOrEmpty(line.ExternalFile))
                {
                    int count = (int)(line.L ?? 1.0);
                    if (count < 1) count = 1;

                    var extBody = LoadExternalFile(line.ExternalFile, subs);
                    if (extBody != null)
                        for (int i = 0; i < count && result.Count <= MaxExpandedLines; i++)
                            ExpandLines(extBody, subs, result, depth + 1);
                    continue;
                }

                // Numbered M98 P####
                {
                    // A missing P becomes -1, which matches no subroutine, so a bare M98 is
                    // dropped.
                    int p = (int)(line.P ?? -1.0);
                    int count = (int)(line.L ?? 1.0);
                    if (count < 1) count = 1;

                    if (p >= 0 && subs.Numbered.TryGetValue(p, out var numBody))
                    {
                        for (int i = 0; i < count && result.Count <= MaxExpandedLines; i++)
                            ExpandLines(numBody, subs, result, depth + 1);
                    }
                    continue;
                }
            }

            // M99 return from subroutine
            if (line.CommandLetter == 'M' && line.CommandNumber == 99)
            {
                // M99 ends expansion of the current body; at top level it also ends the main
                // program.
                return;
            }

            result.Add(line);
        }
    }

    private static List<GCodeLine>? LoadExternalFile(string name, SubTable subs)
    {
        // Resolve once and use the resolved path consistently as the cache key, so the same
        // file referenced with different spellings is loaded and parsed only once.
        string? path = ResolveFilePath(name);
        if (path == null)
            return null;

        // The cache key is the resolved path, compared case-insensitively to match Windows paths.
        if (subs.FileCache.TryGetValue(path, out var cached))
            return cached;

        // A file already being loaded further up the stack is referenced by itself, directly or
        // indirectly; returning null breaks the cycle.
        if (!subs.LoadingFiles.Add(path))
            return null; // self-recursive external subroutine; stop

        try
        {
            string content = File.ReadAllText(path);
            var lines = GCodeParser.Parse(content);
            // Subroutines defined inside the file go into the shared table, so later calls can
            // reach them by id or name.
            var nested = ExtractSubs(lines, subs);
            // Strip program-end codes (M2/M30) so they don't end the calling program
            nested.RemoveAll(l => (l.CommandLetter == 'M' && l.CommandNumber == 2) ||
                                  (l.CommandLetter == 'M' && l.CommandNumber == 30));
            subs.FileCache[path] = nested;
            return nested;
        }
        catch
        {
            // Unreadable or unparsable files behave like missing ones. Failures are not cached, so
            // a later reference retries.
            return null;
        }
        finally
        {
            // Runs on success and on failure, so the file can be loaded again by a later call that
            // is not part of the same chain.
            subs.LoadingFiles.Remove(path);
        }
    }

    /// <summary>
    /// Resolves a CALL target to a file on disk.
    /// 
    /// 1. If rooted (drive letter or UNC), probes that path directly.
    /// 2. Otherwise probes the program folder first, then the global Subprograms folder.
    /// Names without an extension are also tried with each subprogram extension.
    /// </summary>
    public static string? ResolveFilePath(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;
        // Trimming lets quoted names with stray spaces still resolve.
        name = name.Trim();

        // Only names without an extension get extension probing
        bool hasExt = !string.IsNullOrEmpty(Path.GetExtension(name));

        // For rooted paths the program and Subprograms folders are never searched.
        if (Path.IsPathRooted(name))
            return ProbeExtensions(name, hasExt);

        // Program folder first, then global Subprograms folder.
        if (!string.IsNullOrEmpty(ProgramDirectory))
        {
            var inProgDir = ProbeExtensions(Path.Combine(ProgramDirectory!, name), hasExt);
            if (inProgDir != null) return inProgDir;
        }
        return ProbeExtensions(Path.Combine(SubprogramDirectory, name), hasExt);
    }

    /// <summary>
    /// Given a base path (may or may not include an extension), returns the first
    /// existing file either as-is or with each subprogram extension appended.
    /// </summary>
    private static string? ProbeExtensions(string basePath, bool hasExt)
    {
        if (File.Exists(basePath))
            return basePath;
        if (!hasExt)
        {
            foreach (var ext in SubprogramExtensions)
            {
                // The extension is appended, so "part" tries "part.tap" first, in array order.
                var candidate = basePath + ext;
                if (File.Exists(candidate))
                    return candidate;
            }
        }
        return null;
    }

    private sealed class SubTable
    {
        public Dictionary<int, List<GCodeLine>> Numbered { get; } = new();
        public Dictionary<string, List<GCodeLine>> Named { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, List<GCodeLine>> FileCache { get; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> LoadingFiles { get; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
