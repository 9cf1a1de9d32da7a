using System;
using System.IO;
using GallusHost;
using Xunit;

namespace GallusTests
{
    // One host session for the whole run: the plugin is started once (its Harmony patches go in
    // once), each test loads its own Gallus. Its settings file is one an older version of the plugin
    // left (Config version 0), so the start migrates it; the migrated values are today's defaults.
    public sealed class GallusFixture : IDisposable
    {
        /// <summary>
        /// Config version 0 makes the plugin migrate this file when it starts.
        /// </summary>
        internal const string OldConfig = "[Fittings]\nBilge pump position along (m) = -0.7\nBilge pump position across (m) = -1.3\nBowsprit net reach (m) = 1.5\n"
            + "Hammock lift (m) = 0.3\nHammock stretch = 0.05\nFrames per beam bay = 2\nDump her meshes = true\n"
            + "[General]\nWhat stops me key (Alt) = Z + LeftAlt\nConfig version = 0\n";

        private Session _session;

        public Session Session
        {
            get
            {
                // Made lazily on first use. BepInEx names a plugin's settings file after its GUID,
                // so the old file sits where the plugin will read it.
                if (_session == null) _session = new Session(root => File.WriteAllText(Path.Combine(root, "config", Session.Guid + ".cfg"), OldConfig));
                return _session;
            }
        }

        public void Dispose()
        {
            // Null when no test asked for the session.
            _session?.Dispose();
        }
    }

    /// <summary>
    /// Classes marked [Collection("Gallus")] run one after another and share this single fixture,
    /// which is why shared state is safe between tests.
    /// </summary>
    [CollectionDefinition("Gallus")]
    public class GallusCollection : ICollectionFixture<GallusFixture>
    {
    }
}
