// Stand-in for BepInEx 5 (BepInEx.dll): the plug-in attributes, BaseUnityPlugin, Paths and the
// chainloader's plug-in table. Written from the callers in src/ and the Host; own code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public Version MinimumVersion { get; }

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion = null)
        {
            this.DependencyGUID = DependencyGUID;
            MinimumVersion = System.Version.TryParse(MinimumDependencyVersion ?? "", out var v) ? v : new Version(0, 0);
        }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public IEnumerable<BepInDependency> Dependencies { get; set; }
        public string Location { get; set; }
        public BaseUnityPlugin Instance { get; set; }

        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    /// <summary>The BepInEx folder of one game. The host picks it with SetRoot before loading.</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string CachePath { get; private set; }
        public static string PluginPath { get; private set; }

        static Paths() { SetRoot(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx")); }

        /// <summary>Points every path at root (config/, cache/, plugins/, LogOutput.log) and
        /// starts a new LogOutput.log there.</summary>
        public static void SetRoot(string root)
        {
            BepInExRootPath = Path.GetFullPath(root);
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            CachePath = Path.Combine(BepInExRootPath, "cache");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            Logger.ReopenDiskLog();
        }
    }

    /// <summary>Base of every plug-in. Its metadata, log source and config file are made in the
    /// constructor, as the game adds the component, so they are there in Awake.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin]");
            Info = new PluginInfo
            {
                Metadata = meta,
                Dependencies = GetType().GetCustomAttributes<BepInDependency>().ToArray(),
                Location = GetType().Assembly.Location,
                Instance = this,
            };
            Chainloader.PluginInfos[meta.GUID] = Info;
            Logger = Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plug-ins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        /// <summary>
        /// Loads the [BepInPlugin] classes of the given assemblies as components of one game
        /// object, each after the plug-ins it depends on. A plug-in whose dependency is missing or
        /// older than it asks for is skipped with an error line. Returns the loaded ones.
        /// </summary>
        public static List<PluginInfo> LoadPlugins(GameObject holder, params Assembly[] assemblies)
        {
            var pending = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToList();
            var loaded = new List<PluginInfo>();
            bool progress = true;
            while (pending.Count > 0 && progress)
            {
                progress = false;
                foreach (var type in pending.ToArray())
                {
                    var deps = type.GetCustomAttributes<BepInDependency>().ToArray();
                    // Waits while a dependency is still to be loaded from this same batch.
                    if (deps.Any(d => !PluginInfos.ContainsKey(d.DependencyGUID)
                        && pending.Any(p => p.GetCustomAttribute<BepInPlugin>().GUID == d.DependencyGUID)))
                        continue;
                    pending.Remove(type);
                    progress = true;
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    var missing = deps.FirstOrDefault(d => !PluginInfos.TryGetValue(d.DependencyGUID, out var have) || have.Metadata.Version < d.MinimumVersion);
                    if (missing != null)
                    {
                        Log.LogError($"Could not load [{meta.Name} {meta.Version}] because it needs [{missing.DependencyGUID} v{missing.MinimumVersion}] or newer, which is not loaded");
                        continue;
                    }
                    Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                    try
                    {
                        var plugin = (BaseUnityPlugin)holder.AddComponent(type);
                        loaded.Add(plugin.Info);
                    }
                    catch (Exception ex)
                    {
                        PluginInfos.Remove(meta.GUID);
                        Log.LogError($"Error loading [{meta.Name} {meta.Version}]: {(ex is TargetInvocationException t ? t.InnerException : ex)}");
                    }
                }
            }
            foreach (var type in pending)
                Log.LogError("Could not load " + type.FullName + ": its dependencies form a cycle");
            Log.LogMessage("Chainloader startup complete");
            return loaded;
        }
    }
}
