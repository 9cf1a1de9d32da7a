// Stand-in for BepInEx's BaseUnityPlugin, its attributes and PluginInfo (plain: no mod loader here).
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        // The chainloader sets the plugin's PluginInfo just before it adds the plugin, so
        // Info, Config and Logger are ready before Awake; made outside it, the plugin reads
        // its own attribute.
        protected BaseUnityPlugin()
        {
            PluginInfo info = Chainloader.Pending;
            if (info == null)
            {
                BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
                if (meta == null) throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute.");
                info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location, TypeName = GetType().FullName };
            }
            info.Instance = this;
            Info = info;
            // This stub makes a plain ManualLogSource, while BepInEx calls Logger.CreateLogSource,
            // which also registers the source with its log listeners.
            Logger = new ManualLogSource(info.Metadata.Name);
            // When Paths.ConfigPath is unset, this stub falls back to a relative config folder,
            // while BepInEx joins Paths.ConfigPath with the GUID file name directly.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath ?? "config", info.Metadata.GUID + ".cfg"), false, info.Metadata);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public partial class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            System.Version.TryParse(Version, out System.Version v);
            this.Version = v;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public string TypeName { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }
}
