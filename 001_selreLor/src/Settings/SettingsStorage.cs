/*
 * Reads and writes the settings as indented JSON in a selreLor folder under the local application
 * data directory. Load turns every failure into a null result, while Save lets I/O and
 * serialization errors reach the caller.
 */
using System;
using System.IO;

using Newtonsoft.Json;

namespace selreLor.Settings
{
    internal static class SettingsStorage
    {
        private static readonly string SettingsDirectory =
            Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                "selreLor");

        private static readonly string SettingsFile =
            Path.Combine(
                SettingsDirectory,
                "settings.json");

        public static string SettingsFilePath
        {
            get { return SettingsFile; }
        }

        public static SelreLorSettings Load()
        {
            try
            {
                if (!File.Exists(SettingsFile))
                    return null;

                string json = File.ReadAllText(SettingsFile);
                return JsonConvert.DeserializeObject<SelreLorSettings>(json);
            }
            catch
            {
                return null;
            }
        }

        public static void Save(SelreLorSettings settings)
        {
            if (settings == null)
                return;

            // Does nothing if the folder already exists.
            Directory.CreateDirectory(SettingsDirectory);

            string json = JsonConvert.SerializeObject(
                settings,
                Newtonsoft.Json.Formatting.Indented);

            // Writing to a .tmp file first means a failed write leaves the old settings file in
            // place.
            string tempFile = SettingsFile + ".tmp";
            File.WriteAllText(tempFile, json);

            // File.Move throws when the target exists, so the old file is deleted first; between
            // these two calls no settings file exists.
            if (File.Exists(SettingsFile))
                File.Delete(SettingsFile);

            File.Move(tempFile, SettingsFile);
        }
    }
}
