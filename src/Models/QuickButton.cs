/*
 * Defines a one-button operator command card and stores a fixed set of ten cards as JSON in the
 * user's application-data folder, with separate files for milling and lathe. Load always returns
 * ten buttons: placeholders named Q1..Q10 with slot 0 preset to a spindle-start command, overlaid
 * by whatever the stored file supplies. Save writes the whole array back, and both methods ignore
 * any error.
 */
using System;
using System.IO;
using System.Text.Json;

namespace CncController.Models
{
    /// <summary>
    /// Uzemeltetoi egygombos parancs kartya a MANUAL panelen.
    /// </summary>
    public sealed class QuickButton
    {
        /// <summary>
        /// Esztergánál a hívott szerszám száma; 0 = sima parancs.
        /// </summary>
        public int LatheToolNumber { get; set; }
        public string Name { get; set; } = "";
        public string Code { get; set; } = "";
        public string ImagePath { get; set; } = "";
        /// <summary>
        /// Gomb szinezese — "#RRGGBB" hexa, vagy ures = alap.
        /// </summary>
        public string Color { get; set; } = "";
        /// <summary>
        /// A button counts as empty only when both Name and Code are blank or whitespace;
        /// ImagePath, Color and LatheToolNumber are not checked.
        /// </summary>
        public bool IsEmpty => string.IsNullOrWhiteSpace(Name) && string.IsNullOrWhiteSpace(Code);
    }

    public static class QuickButtonStore
    {
        // Ket kulon keszlet: marogepnel es esztergagepnel.
        private static string GetFilePath(bool lathe)
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "CncController", lathe ? "quickbuttons_lathe.json" : "quickbuttons.json");

        public static QuickButton[] Load(bool lathe = false)
        {
            var def = new QuickButton[10];
            for (int i = 0; i < 10; i++) def[i] = new QuickButton { Name = $"Q{i + 1}" };
            def[0] = new QuickButton { Name = "Orsó BE", Code = "M3 S1000" };
            try
            {
                string path = GetFilePath(lathe);
                if (File.Exists(path))
                {
                    var data = JsonSerializer.Deserialize<QuickButton[]>(File.ReadAllText(path));
                    // Only the first ten stored entries are used, and null entries keep their
                    // defaults. A file holding three buttons replaces slots 0–2 and leaves Q4..Q10
                    // as placeholders.
                    if (data != null)
                        for (int i = 0; i < Math.Min(data.Length, 10); i++)
                            if (data[i] != null) def[i] = data[i];
                }
            }
            catch { }
            // A missing, malformed or unreadable file yields the defaults, because the catch
            // swallows the exception.
            return def;
        }

        public static void Save(QuickButton[] buttons, bool lathe = false)
        {
            try
            {
                string path = GetFilePath(lathe);
                string? dir = Path.GetDirectoryName(path);
                // Creates the application-data subfolder on the first save.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir!);
                string json = JsonSerializer.Serialize(buttons, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(path, json);
            }
            catch { }
        }
    }
}
