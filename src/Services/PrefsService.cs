/*
 * Saves user preferences as JSON in a Pungent_Palettes folder under the user's application data
 * folder, and reads them back as an AppPreferences object. Load returns a fresh default object
 * when the file is missing, cannot be read or holds JSON null. Save creates the folder if needed
 * and writes indented JSON. Both methods swallow every exception.
 */
using System.IO;
using System.Text.Json;

namespace Pungent_Palettes.Services
{
    public class AppPreferences
    {
        public bool ShowTutorialOnStartup { get; set; } = true;
        public bool AlwaysOnTop { get; set; } = false;
    
        public int PalettesGeneratedCount { get; set; } = 0;
        public int LastDonationPromptAt { get; set; } = 0;


    }

    public static class PrefsService
    {
        private static readonly string Root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Pungent_Palettes");

        private static readonly string FilePath = Path.Combine(Root, "prefs.json");

        public static AppPreferences Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var json = File.ReadAllText(FilePath);
                    // Properties that are absent from the JSON keep their initializer values, so
                    // older files still load with defaults for newer settings.
                    var data = JsonSerializer.Deserialize<AppPreferences>(json);
                    if (data != null) return data;
                }
            }
            catch { }
            return new AppPreferences();
        }

        public static void Save(AppPreferences prefs)
        {
            try
            {
                // WriteAllText does not create missing directories, so the folder is created
                // first.
                if (!Directory.Exists(Root))
                    Directory.CreateDirectory(Root);

                var json = JsonSerializer.Serialize(prefs, new JsonSerializerOptions { WriteIndented = true });
                // A failed write is swallowed, so the caller cannot tell whether the save
                // happened.
                File.WriteAllText(FilePath, json);
            }
            catch { }
        }
    }
}
