// Stand-in for the game's executable with BepInEx: loads the plug-ins as the chainloader does, runs the
// frame loop and carries out the typed commands of a player or the game (see README.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;
using UnityEngine.UIElements;

namespace Host
{
    public sealed class HostOptions
    {
        public string Mode = "host";
        public string Root = "run/game";
        public string Name = "Player";
        public string Id = "76561190000000000";
        public int Port = 2456;
        public string Connect;
        public bool NoMod;

        public static HostOptions Parse(string[] args)
        {
            var o = new HostOptions();
            if (args.Length > 0 && !args[0].StartsWith("--")) o.Mode = args[0];
            for (int i = 0; i < args.Length; i++)
            {
                string next = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--root": o.Root = next; i++; break;
                    case "--name": o.Name = next; i++; break;
                    case "--id": o.Id = next; i++; break;
                    case "--port": o.Port = int.Parse(next, CultureInfo.InvariantCulture); i++; break;
                    case "--connect": o.Connect = next; i++; break;
                    case "--no-mod": o.NoMod = true; break;
                }
            }
            return o;
        }
    }

    /// <summary>One running game: the plug-ins loaded into it, its frames and its commands.</summary>
    public sealed class GameSession
    {
        public const float FrameSeconds = 1f / 30f;
        private readonly Action<string> _print;
        private readonly List<BaseUnityPlugin> _plugins = new List<BaseUnityPlugin>();
        public HostOptions Options { get; }
        public bool Ended { get; private set; }

        private GameSession(HostOptions options, Action<string> print)
        {
            Options = options;
            _print = print ?? System.Console.WriteLine;
        }

        public static GameSession Start(HostOptions options, Action<string> print = null)
        {
            var session = new GameSession(options, print);
            Directory.CreateDirectory(options.Root);
            Paths.SetRoot(Path.GetFullPath(options.Root));
            EngineHost.BatchMode = options.Mode == "server";
            if (!options.NoMod) session.LoadPlugins();
            GameHost.StartWorld(options.Mode, options.Name, options.Id, options.Port, options.Connect, Paths.BepInExRootPath);
            return session;
        }

        // The chainloader's way: the core plug-in first, then this one, each added to one manager object.
        private void LoadPlugins()
        {
            Assembly plugin = Assembly.Load(new AssemblyName("ValheimDiscordRelay"));
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            // Only the two assemblies named here go to the chainloader, so other DLLs under the
            // root's plug-in folder are never loaded, whereas BepInEx's chainloader finds plug-ins
            // by scanning the plugins folder.
            foreach (PluginInfo info in Chainloader.LoadPlugins(manager, typeof(KydlCore.KydlCorePlugin).Assembly, plugin))
                if (info.Instance != null && info.Instance.GetType().Assembly == plugin) _plugins.Add(info.Instance);
        }

        /// <summary>
        /// Every frame moves game time on by exactly one thirtieth of a second, however long it
        /// really took, unlike Unity, whose deltaTime follows the real time between frames.
        /// </summary>
        public void Frame() { EngineHost.Frame(FrameSeconds); }

        /// <summary>Runs frames in real time, about 30 a second.</summary>
        public void RunFor(double seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            do { FramePaced(); } while (DateTime.UtcNow < end && !Ended);
        }

        public void FramePaced()
        {
            DateTime start = DateTime.UtcNow;
            Frame();
            int left = (int)(FrameSeconds * 1000 - (DateTime.UtcNow - start).TotalMilliseconds);
            if (left > 0) Thread.Sleep(left);
        }

        /// <summary>Carries out one typed command; false when it ended the game.</summary>
        public bool Command(string line)
        {
            string[] args = SplitArgs(line);
            if (args.Length == 0) return !Ended;
            try
            {
                switch (args[0])
                {
                    case "quit": Quit(); return false;
                    case "wait": RunFor(double.Parse(args[1], CultureInfo.InvariantCulture)); break;
                    case "key":
                        EngineHost.HoldKeys(args[1].Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)));
                        FramePaced();
                        FramePaced(); // let go, so the same key typed again is a new press
                        break;
                    case "pad": GameHost.RunCommand(args, _print); FramePaced(); break; // held for one frame, as `key`
                    case "cfg": Cfg(string.Join(" ", args.Skip(1))); break;
                    case "hub":
                        if (args.Length > 2 && args[1] == "press") _print(KyHub.Press(string.Join(" ", args.Skip(2))) ? "pressed" : "no such button");
                        else _print(KyHub.Describe());
                        break;
                    case "ui": Ui(args); break;
                    case "hook": _print(Hook(args[1], args.Skip(2).ToArray())); break;
                    default:
                        if (!GameHost.RunCommand(args, _print)) _print("unknown command: " + args[0]);
                        break;
                }
            }
            catch (Exception ex)
            {
                _print("command failed: " + ex.Message);
            }
            return !Ended;
        }

        public void Quit()
        {
            if (Ended) return;
            GameHost.Shutdown();
            EngineHost.Quit();
            Ended = true;
        }

        private ConfigFile PluginConfig
        {
            get { return _plugins.Count > 0 ? _plugins[0].Config : null; }
        }

        // `cfg SECTION/KEY=VALUE` sets a setting the way the config manager does; `cfg SECTION/KEY` prints it.
        private void Cfg(string text)
        {
            ConfigFile file = PluginConfig;
            if (file == null) { _print("no plug-in loaded"); return; }
            int eq = text.IndexOf('=');
            string path = eq < 0 ? text : text.Substring(0, eq);
            int slash = path.IndexOf('/');
            var definition = new ConfigDefinition(path.Substring(0, slash).Trim(), path.Substring(slash + 1).Trim());
            ConfigEntryBase entry = file.Keys.Contains(definition) ? file[definition] : null;
            if (entry == null) { _print("no setting " + path); return; }
            if (eq >= 0) entry.SetSerializedValue(text.Substring(eq + 1));
            _print(path + " = " + entry.GetSerializedValue());
        }

        private void Ui(string[] args)
        {
            UIDocument doc = UIHost.OpenDocuments.LastOrDefault();
            if (doc == null) { _print("no window is open"); return; }
            if (args.Length == 1) { _print(UIHost.Dump(doc.rootVisualElement)); return; }
            bool done = args[1] == "click"
                ? UIHost.Click(doc.rootVisualElement, string.Join(" ", args.Skip(2)))
                : args[1] == "drag" && UIHost.Drag(doc.rootVisualElement, args[2],
                    float.Parse(args[3], CultureInfo.InvariantCulture), float.Parse(args[4], CultureInfo.InvariantCulture));
            _print(done ? "ok" : "not found");
            FramePaced();
        }

        /// <summary>Calls the [TestHook] method of that name (the full name or its last part).</summary>
        public string Hook(string name, string[] args)
        {
            foreach (BaseUnityPlugin plugin in _plugins)
            {
                foreach (Type type in plugin.GetType().Assembly.GetTypes())
                {
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        CustomAttributeData hook = method.CustomAttributes.FirstOrDefault(a => a.AttributeType.Name == "TestHookAttribute");
                        if (hook == null) continue;
                        string hookName = (string)hook.ConstructorArguments[0].Value;
                        if (hookName != name && !hookName.EndsWith("." + name, StringComparison.Ordinal)) continue;
                        ParameterInfo[] parameters = method.GetParameters();
                        object[] values = parameters.Select((p, i) => i < args.Length
                            ? Convert.ChangeType(args[i], p.ParameterType, CultureInfo.InvariantCulture)
                            : p.HasDefaultValue ? p.DefaultValue : null).ToArray();
                        object result = method.Invoke(null, values);
                        return result == null ? "(null)" : Convert.ToString(result, CultureInfo.InvariantCulture);
                    }
                }
            }
            return "no hook " + name;
        }

        private static string[] SplitArgs(string line)
        {
            return (line ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
