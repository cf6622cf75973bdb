/*
 * Persists BridgeSettings as indented JSON in bridge-settings.json under the application's base
 * directory. Load writes a default file on first run. It returns fresh defaults when the JSON
 * deserializes to null, or when reading, parsing or that first save throws.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Renrelix.OKC.Bridge.Models;

namespace Renrelix.OKC.Bridge.Services
{
    internal static class BridgeSettingsManager
    {
        private static readonly string FilePath =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bridge-settings.json");

        public static BridgeSettings Load()
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    var defaultSettings = new BridgeSettings();
                    Save(defaultSettings);
                    return defaultSettings;
                }

                var json = File.ReadAllText(FilePath);
                var settings = JsonConvert.DeserializeObject<BridgeSettings>(json);

                return settings ?? new BridgeSettings();
            }
            catch
            {
                return new BridgeSettings();
            }
        }

        public static void Save(BridgeSettings settings)
        {
            if (settings == null)
                settings = new BridgeSettings();

            var json = JsonConvert.SerializeObject(settings, Formatting.Indented);
            // Write failures propagate to the caller here; only the call made from Load is covered
            // by its catch.
            File.WriteAllText(FilePath, json);
        }
    }
}
