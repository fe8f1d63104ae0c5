using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CncController.Models
{
    /// <summary>
    /// Szerszamtábla-sor: egy szerszám (T szám) eltolás-adatai.
    /// </summary>
    public sealed class ToolTableEntry
    {
        /// <summary>T szám.</summary>
        public int Number { get; set; }

        /// <summary>Szerszám megnevezése.</summary>
        public string Description { get; set; } = "";

        /// <summary>X tengely eltolás.</summary>
        public double OffsetX { get; set; }

        /// <summary>Y tengely eltolás.</summary>
        public double OffsetY { get; set; }

        /// <summary>Z tengely eltolás.</summary>
        public double OffsetZ { get; set; }

        /// <summary>Szerszám sugara.</summary>
        public double Radius { get; set; }

        /// <summary>
        /// Futásidejű jelző, ezért JSON-ban nem tárolódik.
        /// </summary>
        [JsonIgnore]
        public bool IsActiveTool { get; set; }

        public override string ToString()
            => $"T{Number} {Description} (X{OffsetX:F3} Y{OffsetY:F3} Z{OffsetZ:F3})";
    }

    /// <summary>
    /// Teljes szerszámtábla. Perzisztens (%AppData%\CncController\tooltable.json),
    /// singleton — mindenki ugyanazt a táblát használja.
    /// </summary>
    public sealed class ToolTable
    {
        /// <summary>
        /// Guards lazy creation and Reload so that both replace the shared instance under the same
        /// lock.
        /// </summary>
        private static readonly object _lock = new();
        private static ToolTable? _instance;

        [JsonIgnore]
        public static ToolTable Instance
        {
            get
            {
                // Double-checked: the outer test skips locking once loaded, and ??= inside
                // prevents a second Load when two threads race.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        // Load may write a default file, so running it once also keeps that write
                        // from repeating.
                        _instance ??= Load();
                    }
                }
                return _instance;
            }
        }

        private static readonly string ConfigDir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CncController");
        private static readonly string FilePath = Path.Combine(ConfigDir, "tooltable.json");

        private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

        /// <summary>Szerszámszám szerint sorban tároltak.</summary>
        public List<ToolTableEntry> Entries { get; set; } = new();

        public ToolTableEntry? GetByNumber(int toolNumber)
            => Entries.Find(e => e.Number == toolNumber);

        /// <summary>
        /// Returns the existing row when present; otherwise adds one and re-sorts so Entries stays
        /// ordered by Number. The table is not saved here.
        /// </summary>
        public ToolTableEntry GetOrCreate(int toolNumber)
        {
            var entry = GetByNumber(toolNumber);
            if (entry != null) return entry;

            entry = new ToolTableEntry { Number = toolNumber };
            Entries.Add(entry);
            // The sort keeps the ordering promise on Entries after an insert at the end; Find does
            // not depend on it.
            Entries.Sort((a, b) => a.Number.CompareTo(b.Number));
            return entry;
        }

        /// <summary>
        /// Errors are swallowed, so a failed save leaves the previous file unchanged and is not
        /// reported.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(ConfigDir);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOpts));
            }
            catch { }
        }

        /// <summary>
        /// A missing, unreadable or null-deserializing file falls back to the default table, which
        /// is written to disk only when no file exists yet.
        /// </summary>
        public static ToolTable Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var loaded = JsonSerializer.Deserialize<ToolTable>(File.ReadAllText(FilePath), JsonOpts);
                    if (loaded != null) return loaded;
                }
            }
            catch { }

            return CreateDefault();
        }

        /// <summary>Tábla újraolvasása fájlból a singletonba.</summary>
        public static void Reload()
        {
            // Replaces the instance wholesale, so callers holding the old ToolTable or its entries
            // keep the stale objects.
            lock (_lock) { _instance = Load(); }
        }

        /// <summary>
        /// Default table is T1..T10 with zero offsets and radius; it is saved at once so the file
        /// exists afterwards.
        /// </summary>
        private static ToolTable CreateDefault()
        {
            var t = new ToolTable();
            // T1..T10 üres helyőrzők.
            for (int n = 1; n <= 10; n++)
                t.Entries.Add(new ToolTableEntry { Number = n, Description = $"Szerszám {n}" });
            if (!File.Exists(FilePath)) t.Save();
            return t;
        }
    }
}
