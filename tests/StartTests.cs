/*
 * Checks what the plugin's start left behind: its log lines and the config file the fixture's
 * session points at. The counts tie together: 25 settings shown, 35 advanced and 3 kept by the
 * plugin make the 63 setting lines written. The migration test reads the same file, written at the
 * fixture's start from an old file at config version 0 and now at version 3.
 */
using System.IO;
using System.Linq;
using GallusHost;
using Xunit;

namespace GallusTests
{
    // Job 1: the chainloader starts the plugin; its settings are bound, written, migrated and tidied.
    [Collection("Gallus")]
    public class StartTests
    {
        private readonly GallusFixture _fixture;

        public StartTests(GallusFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void PluginLoadsAndWritesEverySetting()
        {
            Session s = _fixture.Session;
            Assert.Contains(s.Log, l => l.StartsWith("[Info   :Gallus Hold Fix] Gallus Hold Fix 1.6.1 loaded ("));
            Assert.Contains("[Info   :Gallus Hold Fix] Gallus Hold Fix: F1 shows 25 setting(s); 35 more under its Advanced settings; 3 kept by the plugin for itself.", s.Log);
            string[] cfg = File.ReadAllLines(s.ConfigFile);
            // Counts every non-comment line that holds " = " as one setting.
            Assert.Equal(63, cfg.Count(l => !l.StartsWith("#") && l.Contains(" = ")));
            Assert.Contains("Config version = 3", cfg);
            Assert.Contains("What stops me key (Alt) = None", cfg);
        }

        // The fixture's start found an old settings file at Config version 0.
        [Fact]
        public void OldSettingsAreMigrated()
        {
            string[] cfg = File.ReadAllLines(_fixture.Session.ConfigFile);
            Assert.Equal(new[] { "-0.1", "-0.16", "0.8", "0.22", "0.03", "1", "false", "None", "3" }, Values(cfg));
        }

        private static string[] Values(string[] cfg)
        {
            string[] keys = { "Bilge pump position along (m)", "Bilge pump position across (m)", "Bowsprit net reach (m)", "Hammock lift (m)", "Hammock stretch", "Frames per beam bay", "Dump her meshes", "What stops me key (Alt)", "Config version" };
            // For each key, returns the text after "key = "; the 3 skips " = ". First throws if a
            // key is missing.
            return keys.Select(k => cfg.First(l => l.StartsWith(k + " = ")).Substring(k.Length + 3)).ToArray();
        }
    }
}
