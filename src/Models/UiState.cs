/*
 * Holds persisted UI settings as a single instance, loaded from a JSON file in the
 * application-data folder when the class is first used. Save writes the current values back.
 */
using System;
using System.IO;
using System.Text.Json;

namespace CncController.Models
{
    /// <summary>
    /// Felhasználói felület perzisztens állapota.
    /// </summary>
    public sealed class UiState
    {
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "CncController", "uistate.json");

        public static UiState Instance { get; } = Load();

        private static UiState Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    // A null deserialization result, or any read or parse error, falls back to
                    // defaults, so JogPanelExpanded starts true.
                    return JsonSerializer.Deserialize<UiState>(File.ReadAllText(FilePath)) ?? new UiState();
                }
            }
            catch { }
            return new UiState();
        }

        public void Save()
        {
            try
            {
                // Creates the folder before writing; any failure is silently ignored.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }

        public bool JogPanelExpanded { get; set; } = true;
    }
}
