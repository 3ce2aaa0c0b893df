/*
 * Loads and saves UserSettings as indented JSON in settings.json under the roaming
 * application-data folder. LoadSettings starts from defaults whose DuckDB directory is "BDW" under
 * the home folder. A missing file has those defaults written out first. A loaded file has a blank
 * DuckDbDirectory or DatabaseType filled in from the defaults. Both methods swallow every
 * exception, so callers always get a settings object and never see I/O or JSON errors.
 */
using NortaLio.Models;
using System;
using System.IO;
using System.Text.Json;

namespace NortaLio.Services
{
    public static class SettingsFileService
    {
        private static readonly string SettingsFolder =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Business Data Wizard");

        private static readonly string SettingsFilePath =
            Path.Combine(SettingsFolder, "settings.json");

        private static readonly string DefaultDuckDbDirectory =
            Path.Combine(GetDefaultHomeDirectory(), "BDW");

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true
        };

        public static string CurrentSettingsFilePath => SettingsFilePath;

        /// <summary>
        /// A HOME variable that is set and non-blank takes precedence; otherwise the OS user
        /// profile folder is used.
        /// </summary>
        private static string GetDefaultHomeDirectory()
        {
            var home = Environment.GetEnvironmentVariable("HOME");
            if (!string.IsNullOrWhiteSpace(home))
                return home;

            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }

        public static UserSettings LoadSettings()
        {
            var settings = new UserSettings
            {
                DuckDbDirectory = DefaultDuckDbDirectory
            };

            try
            {
                if (!File.Exists(SettingsFilePath))
                {
                    // The first run writes the defaults so the file exists afterwards; because
                    // SaveSettings swallows failures, the defaults are still returned if that
                    // write fails.
                    SaveSettings(settings);
                    return settings;
                }

                var json = File.ReadAllText(SettingsFilePath);
                var loaded = JsonSerializer.Deserialize<UserSettings>(json);

                // A file containing the JSON literal null deserializes to null; the defaults are
                // then returned but not written back.
                if (loaded is null)
                    return settings;

                if (string.IsNullOrWhiteSpace(loaded.DuckDbDirectory))
                    loaded.DuckDbDirectory = settings.DuckDbDirectory;

                // Backfill later added properties when older settings files are loaded.
                if (string.IsNullOrWhiteSpace(loaded.DatabaseType))
                    loaded.DatabaseType = settings.DatabaseType;

                return loaded;
            }
            catch
            {
                // An unreadable or malformed file gives the defaults and is left on disk as it is,
                // not overwritten.
                return settings;
            }
        }

        public static void SaveSettings(UserSettings settings)
        {
            try
            {
                if (!Directory.Exists(SettingsFolder))
                    Directory.CreateDirectory(SettingsFolder);

                var json = JsonSerializer.Serialize(settings, JsonOptions);
                File.WriteAllText(SettingsFilePath, json);
            }
            catch
            {
                // If saving fails, the app still works with in-memory values.
            }
        }
    }
}
