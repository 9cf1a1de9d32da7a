// Stand-in for BepInEx's Chainloader: loads the plugin DLLs of a folder and starts each plugin.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // The plugin being made: BaseUnityPlugin's constructor reads it.
        internal static PluginInfo Pending;

        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        // Loads every *.dll under the folder, finds the [BepInPlugin] classes and makes each
        // on a new active GameObject of its own (so its Awake runs), dependencies first.
        public static void Start(string pluginsDir)
        {
            PluginInfos.Clear();
            Dictionary<PluginInfo, Type> found = new Dictionary<PluginInfo, Type>();
            // Incompatibilities, process filters and dependency versions are not checked here,
            // unlike BepInEx.
            foreach (string dll in Directory.GetFiles(pluginsDir, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(dll).GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch (Exception e) { Log.LogWarning("Could not load " + dll + ": " + e.Message); continue; }
                foreach (Type t in types)
                {
                    BepInPlugin meta = t.GetCustomAttribute<BepInPlugin>();
                    if (meta != null && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t))
                        found[new PluginInfo { Metadata = meta, Location = dll, TypeName = t.FullName }] = t;
                }
            }

            HashSet<string> present = new HashSet<string>(found.Keys.Select(p => p.Metadata.GUID));
            List<PluginInfo> left = found.Keys.ToList();
            Func<PluginInfo, IEnumerable<BepInDependency>> deps = p => found[p].GetCustomAttributes<BepInDependency>();
            while (left.Count > 0)
            {
                // The next plugin whose present dependencies have all started.
                PluginInfo next = left.FirstOrDefault(p => deps(p).All(d => !present.Contains(d.DependencyGUID) || PluginInfos.ContainsKey(d.DependencyGUID))) ?? left[0];
                left.Remove(next);
                BepInDependency missing = deps(next).FirstOrDefault(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !present.Contains(d.DependencyGUID));
                if (missing != null)
                {
                    Log.LogError("Could not load [" + next.Metadata.Name + "] because it needs " + missing.DependencyGUID + ".");
                    continue;
                }
                if (PluginInfos.ContainsKey(next.Metadata.GUID)) continue;
                PluginInfos[next.Metadata.GUID] = next;
                Pending = next;
                try
                {
                    // Each plugin gets a GameObject of its own here; BepInEx adds every plugin to
                    // one shared manager object.
                    GameObject go = new GameObject(next.Metadata.Name);
                    go.AddComponent(found[next]);   // the plugin's constructor sets next.Instance
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(next.Metadata.GUID);
                    Log.LogError("Could not start [" + next.Metadata.Name + "]: " + (e.InnerException ?? e).Message);
                }
                finally { Pending = null; }
            }
        }
    }
}
