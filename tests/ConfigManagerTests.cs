/*
 * Checks that ConfigManager.LoadConfig gives defaults when there is no config file and gives back
 * each field SaveConfig wrote. It also checks that a zero port, an empty protocol or a file that
 * is not JSON falls back to defaults. xUnit builds the class anew for each test, so the
 * constructor's delete makes every test start with no file.
 */
using System;
using System.IO;
using Xunit;

namespace MisaDex.Tests
{
    public class ConfigManagerTests
    {
        /// <summary>
        /// This is the path the tests expect ConfigManager to read and write; the broken-file test
        /// writes it directly.
        /// </summary>
        private static readonly string ConfigFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".misadex", "config.json");

        public ConfigManagerTests()
        {
            // test.runsettings gives the test host its own HOME; anywhere else, stop before a file is touched.
            Assert.Equal("/tmp/misadex-test-home", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            // Without the delete, one test's saved values would show up in the other test's first
            // LoadConfig.
            if (File.Exists(ConfigFile)) File.Delete(ConfigFile);
        }

        [Fact]
        public void LoadsDefaultsThenGivesBackWhatWasSaved()
        {
            var cfg = ConfigManager.LoadConfig();
            Assert.Null(cfg.client_id);
            Assert.Equal(8080, cfg.last_local_port);
            Assert.Equal("both", cfg.last_protocol);
            Assert.True(cfg.minimize_to_tray);
            Assert.False(cfg.auto_connect);

            ConfigManager.SaveConfig(new UserConfig
            {
                client_id = "id1", token = "tok1", remote_port = 40001, last_local_port = 3000,
                last_protocol = "udp", minimize_to_tray = false, auto_connect = true, hide_public_address = true
            });
            cfg = ConfigManager.LoadConfig();
            Assert.Equal("id1", cfg.client_id);
            Assert.Equal("tok1", cfg.token);
            Assert.Equal(40001, cfg.remote_port);
            Assert.Equal(3000, cfg.last_local_port);
            Assert.Equal("udp", cfg.last_protocol);
            Assert.False(cfg.minimize_to_tray);
            Assert.True(cfg.auto_connect);
            Assert.True(cfg.hide_public_address);
        }

        [Fact]
        public void ZeroPortEmptyProtocolAndBrokenFileFallBackToDefaults()
        {
            // The stored client_id is expected to survive while port 0 and the empty protocol come
            // back as 8080 and both, so the fallback works field by field.
            ConfigManager.SaveConfig(new UserConfig { client_id = "id2", last_local_port = 0, last_protocol = "" });
            var cfg = ConfigManager.LoadConfig();
            Assert.Equal("id2", cfg.client_id);
            Assert.Equal(8080, cfg.last_local_port);
            Assert.Equal("both", cfg.last_protocol);

            // Text that cannot be parsed is expected to drop every stored value, client_id
            // included, and give the full defaults.
            File.WriteAllText(ConfigFile, "not json {");
            cfg = ConfigManager.LoadConfig();
            Assert.Null(cfg.client_id);
            Assert.Equal(8080, cfg.last_local_port);
            Assert.True(cfg.minimize_to_tray);
        }
    }
}
