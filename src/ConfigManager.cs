/*
 * Loads and saves the user's settings as JSON in a .misadex folder under the user's profile.
 * LoadConfig returns the stored settings with an invalid port or empty protocol replaced by
 * defaults. If the file is missing, unreadable or deserializes to null, it returns a fresh default
 * set instead. SaveConfig creates the folder on first save and overwrites the file. Both methods
 * swallow every exception, so a settings failure never reaches the caller.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MisaDex
{
    public static class ConfigManager
    {
        private static readonly string ConfigDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".misadex");
        private static readonly string ConfigFilePath = Path.Combine(ConfigDir, "config.json");
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer Serializer =
            new System.Web.Script.Serialization.JavaScriptSerializer();

        public static UserConfig LoadConfig()
        {
            try
            {
                if (File.Exists(ConfigFilePath))
                {
                    var json = File.ReadAllText(ConfigFilePath);
                    var cfg = Serializer.Deserialize<UserConfig>(json);
                    if (cfg != null)
                    {
                        // A stored port of 0 or below falls back to 8080; values above 65535 pass
                        // through unchanged.
                        if (cfg.last_local_port <= 0) cfg.last_local_port = 8080;
                        if (string.IsNullOrEmpty(cfg.last_protocol)) cfg.last_protocol = "both";
                        return cfg;
                    }
                }
            }
            catch { }
            // hide_public_address is not set here, so it stays false in the default set.
            return new UserConfig
            {
                client_id = null,
                token = null,
                remote_port = 0,
                last_local_port = 8080,
                last_protocol = "both",
                minimize_to_tray = true,
                auto_connect = false
            };
        }

        public static void SaveConfig(UserConfig config)
        {
            try
            {
                if (!Directory.Exists(ConfigDir))
                    Directory.CreateDirectory(ConfigDir);
                var json = Serializer.Serialize(config);
                File.WriteAllText(ConfigFilePath, json);
            }
            catch { }
        }
    }
}
