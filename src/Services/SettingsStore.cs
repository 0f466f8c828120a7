/*
 * Persists AppSettings as indented JSON in a per-user application-data folder. Load never throws:
 * a missing, unreadable or malformed file yields a fresh AppSettings. Empty reminder or shutdown
 * lists are replaced with defaults, so the dialog always has rows to build. Save creates the
 * folder on demand and on failure writes the exception text to a temp file instead of throwing.
 */
using System;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using MelraNo.Models;

namespace MelraNo.Services
{
    public static class SettingsStore
    {
        private static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MelraNo");
        private static readonly string FilePath = Path.Combine(Dir, "settings.json");
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var json = File.ReadAllText(FilePath);
                    var loaded = JsonSerializer.Deserialize<AppSettings>(json, JsonOpts);
                    if (loaded != null)
                    {
                        // 确保列表始终有默认项（旧版本可能是空列表）
                        if (loaded.Reminders == null || loaded.Reminders.Count == 0)
                            loaded.Reminders = new AppSettings().Reminders;
                        if (loaded.Shutdowns == null || loaded.Shutdowns.Count == 0)
                            loaded.Shutdowns = new AppSettings().Shutdowns;
                        return loaded;
                    }
                }
            }
            catch { }
            return new AppSettings();
        }

        public static void Save(AppSettings settings)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, JsonOpts));
            }
            catch (Exception ex)
            {
                try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "tcc_save_err.txt"), ex.ToString()); } catch { }
            }
        }
    }
}
