/*
 * Keeps an ordered, reorderable list of CAM operations under a project name and turns the enabled
 * ones into G-code, either as one string or streamed into a file. Both paths keep only enabled
 * operations, in list order, and hand them to GCodeGenerator. The file path writes through a
 * line-counting StreamWriter, so callers get the line count without the text being held in memory.
 */
using System;
using System.Collections.ObjectModel;
using CncController.ViewModels;
using CncController.Models.Cam;
using System.Linq;
using System.IO;
using System.Text;

namespace CncController.Models.Cam
{
    /// <summary>
    /// Bearbeitungsplan: viele Operationen.
    /// </summary>
    public sealed class MillProject : BaseViewModel
    {
        public ObservableCollection<CamOperation> Operations { get; } = new();

        private string _name = "Projekt";
        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        public void Add(CamOperation op) => Operations.Add(op);
        public void Remove(CamOperation op) => Operations.Remove(op);

        public void MoveUp(CamOperation op)
        {
            var idx = Operations.IndexOf(op);
            // idx > 0 rules out both the first item and -1 (an operation not in the list), so
            // those calls do nothing.
            if (idx > 0) Operations.Move(idx, idx - 1);
        }

        public void MoveDown(CamOperation op)
        {
            var idx = Operations.IndexOf(op);
            // With 3 operations, only indices 0 and 1 can move down; the last item and unknown
            // operations (-1) stay where they are.
            if (idx >= 0 && idx < Operations.Count - 1) Operations.Move(idx, idx + 1);
        }

        public string GenerateGCode()
        {
            var ops = Operations.Where(o => o.IsEnabled).ToArray();
            if (ops.Length == 0) return string.Empty;
            return GCodeGenerator.Generate(ops, false);
        }

        /// <summary>
        /// Erzeugt G-Code direkt in eine Datei und liefert die Anzahl geschriebener Zeilen zurück.
        /// Vermeidet das Halten des vollständigen G-Codes in einem großen String (wichtig für sehr große Programme).
        /// </summary>
        public long GenerateGCodeToFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("path", nameof(path));

            var ops = Operations.Where(o => o.IsEnabled).ToArray();
            if (ops.Length == 0)
            {
                // The file is still created or truncated, so no earlier content survives.
                File.WriteAllText(path, string.Empty);
                return 0;
            }

            using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
            // The file is written as UTF-8 without a byte order mark.
            using var sw = new CountingStreamWriter(fs, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            GCodeGenerator.Generate(ops, sw, false);
            sw.Flush();
            return sw.LineCount;
        }

        private sealed class CountingStreamWriter : StreamWriter
        {
            public long LineCount { get; private set; }

            public CountingStreamWriter(Stream stream, Encoding encoding) : base(stream, encoding) { }

            /// <summary>
            /// Only the string and parameterless WriteLine overloads are counted; newlines inside
            /// written text add nothing to LineCount.
            /// </summary>
            public override void WriteLine(string value)
            {
                base.WriteLine(value);
                LineCount++;
            }

            public override void WriteLine()
            {
                base.WriteLine();
                LineCount++;
            }
        }

        public void Clear() => Operations.Clear();
    }
}
