// Stand-in for ServerSync's network part, over the game's ZNet and routed RPCs: a player's game
// asks the server for the synced values once connected and uses them over its own file's until it
// leaves; changes go to the server, which checks the lock and the adminlist, saves and sends them
// on; on connect the player's game sends its versions and a server that requires the same version
// refuses a player whose version differs or is missing. Own code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ServerSync
{
    public sealed partial class ConfigSync
    {
        const int Protocol = 1;

        readonly HashSet<ConfigFile> _watched = new HashSet<ConfigFile>();
        // This player's own values of the entries the server overrode, put back on leaving.
        readonly Dictionary<ConfigEntryBase, string> _localValues = new Dictionary<ConfigEntryBase, string>();
        readonly Dictionary<ConfigEntryBase, string> _serverValues = new Dictionary<ConfigEntryBase, string>();
        ZRoutedRpc _rpc;
        bool _requested, _connected, _adminOnServer, _applying;

        string RequestRpc { get { return Name + " ServerSync Request"; } }
        string ValuesRpc { get { return Name + " ServerSync Values"; } }
        string SetRpc { get { return Name + " ServerSync Set"; } }

        static string Id(ConfigEntryBase e) { return e.Definition.Section + "/" + e.Definition.Key; }

        IEnumerable<ConfigEntryBase> Synced { get { return _entries.Where(e => e.SynchronizedConfig).Select(e => e.BaseConfig); } }

        ConfigEntryBase Find(string id) { return Synced.FirstOrDefault(e => Id(e) == id); }

        void Watch(ConfigFile file)
        {
            if (_watched.Add(file))
                file.SettingChanged += OnSettingChanged;
        }

        // Runs every frame (SyncNetwork's driver).
        internal void Tick()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc != _rpc)
            {
                _rpc = rpc;
                _requested = false;
                if (rpc != null)
                {
                    rpc.Register<ZPackage>(RequestRpc, OnRequest);
                    rpc.Register<ZPackage>(ValuesRpc, OnValues);
                    rpc.Register<ZPackage>(SetRpc, OnSet);
                }
            }
            CheckLeft();
            ZNetPeer server = SyncNetwork.IsClient ? ZNet.instance.GetServerPeer() : null;
            if (!_requested && _rpc != null && server != null && server.m_uid != 0)
            {
                _requested = true;
                _rpc.InvokeRoutedRPC(server.m_uid, RequestRpc, Package(new ConfigEntryBase[0]));
            }
        }

        static ZPackage Package(ICollection<ConfigEntryBase> entries, bool? admin = null)
        {
            var package = new ZPackage();
            package.Write(Protocol);
            package.Write(admin.HasValue);
            package.Write(admin == true);
            package.Write(entries.Count);
            foreach (ConfigEntryBase entry in entries)
            {
                package.Write(Id(entry));
                package.Write(entry.GetSerializedValue());
            }
            return package;
        }

        // Null when the package is of another protocol; else the admin flag (if any) and the values.
        static List<KeyValuePair<string, string>> Unpack(ZPackage package, out bool? admin)
        {
            admin = null;
            if (package.ReadInt() != Protocol)
                return null;
            bool hasAdmin = package.ReadBool();
            bool isAdmin = package.ReadBool();
            if (hasAdmin)
                admin = isAdmin;
            int count = package.ReadInt();
            var values = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < count && i < 1000; i++)
                values.Add(new KeyValuePair<string, string>(package.ReadString(), package.ReadString()));
            return values;
        }

        // Sets values that came from elsewhere: they raise no sync of their own, and on a player's
        // game they are not saved into its file.
        void Apply(ConfigEntryBase entry, string value, bool save)
        {
            ConfigFile file = entry.ConfigFile;
            bool saveOnSet = file.SaveOnConfigSet;
            _applying = true;
            file.SaveOnConfigSet = save && saveOnSet;
            try { entry.SetSerializedValue(value); }
            finally
            {
                file.SaveOnConfigSet = saveOnSet;
                _applying = false;
            }
        }

        // ---- server ----

        void OnRequest(long sender, ZPackage package)
        {
            if (!SyncNetwork.IsServer)
                return;
            bool admin = SyncNetwork.IsAdminPeer(ZNet.instance.GetPeer(sender));
            _rpc.InvokeRoutedRPC(sender, ValuesRpc, Package(Synced.ToList(), admin));
        }

        void OnSet(long sender, ZPackage package)
        {
            if (!SyncNetwork.IsServer)
                return;
            var values = Unpack(package, out _);
            if (values == null)
                return;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            bool admin = SyncNetwork.IsAdminPeer(peer);
            bool locked = IsLocked;
            var refused = new List<ConfigEntryBase>();
            foreach (var kv in values)
            {
                ConfigEntryBase entry = Find(kv.Key);
                if (entry == null)
                    continue;
                if (!admin && (locked || entry == _lock?.BaseConfig))
                    refused.Add(entry);
                else if (entry.GetSerializedValue() != kv.Value)
                {
                    SyncNetwork.Log.LogInfo("[" + entry.Definition.Section + "] " + entry.Definition.Key + " changed by " + SyncNetwork.Describe(peer, sender));
                    entry.SetSerializedValue(kv.Value);
                }
            }
            if (refused.Count == 0)
                return;
            SyncNetwork.Log.LogWarning("Refused a change of " + string.Join(", ", refused.Select(Id)) + " from " + SyncNetwork.Describe(peer, sender)
                + ": the configuration is locked and that player is not on adminlist.txt");
            // Its game goes back to the server's values.
            _rpc.InvokeRoutedRPC(sender, ValuesRpc, Package(refused));
        }

        void OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            if (_applying || !Synced.Contains(e.ChangedSetting))
                return;
            ConfigEntryBase entry = e.ChangedSetting;
            if (SyncNetwork.IsServer && _rpc != null)
            {
                _rpc.InvokeRoutedRPC(ZRoutedRpc.Everybody, ValuesRpc, Package(new[] { entry }));
                return;
            }
            if (!_connected || !SyncNetwork.IsClient)
                return;
            if (!IsAdmin && (IsLocked || entry == _lock?.BaseConfig))
            {
                SyncNetwork.Log.LogWarning("[" + entry.Definition.Section + "] " + entry.Definition.Key
                    + " is locked by the server: only admins can change it. The server's value is kept.");
                if (_serverValues.TryGetValue(entry, out string serverValue))
                    Apply(entry, serverValue, false);
                return;
            }
            _rpc.InvokeRoutedRPC(ZNet.instance.GetServerPeer().m_uid, SetRpc, Package(new[] { entry }));
        }

        // ---- player's game ----

        void OnValues(long sender, ZPackage package)
        {
            ZNetPeer server = SyncNetwork.IsClient ? ZNet.instance.GetServerPeer() : null;
            if (server == null || sender != server.m_uid)
                return;
            var values = Unpack(package, out bool? admin);
            if (values == null)
                return;
            if (admin.HasValue)
                _adminOnServer = admin.Value;
            int changed = 0;
            foreach (var kv in values)
            {
                ConfigEntryBase entry = Find(kv.Key);
                if (entry == null)
                    continue;
                if (!_localValues.ContainsKey(entry))
                    _localValues[entry] = entry.GetSerializedValue();
                _serverValues[entry] = kv.Value;
                if (entry.GetSerializedValue() != kv.Value)
                {
                    Apply(entry, kv.Value, false);
                    changed++;
                }
            }
            // The answer to this game's request carries the admin flag; changes sent on later do not.
            if (admin.HasValue)
                SyncNetwork.Log.LogInfo("Received " + values.Count + " synced setting(s) of " + DisplayName + " from the server (" + changed
                    + " differ from this game's file); this player is " + (_adminOnServer ? "an admin" : "not an admin") + ", the configuration is "
                    + (IsLocked ? "locked" : "unlocked"));
            _connected = true;
        }

        // Left the server (or quitting): this game's own values come back, into its file too.
        internal void CheckLeft()
        {
            if (!_connected || (SyncNetwork.IsClient && _rpc != null && ZNet.instance.GetServerPeer() != null))
                return;
            foreach (var kv in _localValues)
                Apply(kv.Key, kv.Value, false);
            // Saves made meanwhile (by changes of this game's own settings) wrote the server's values.
            foreach (ConfigFile file in _localValues.Keys.Select(e => e.ConfigFile).Distinct())
                file.Save();
            _localValues.Clear();
            _serverValues.Clear();
            _connected = false;
            _adminOnServer = false;
            _requested = false;
            SyncNetwork.Log.LogInfo("Left the server: " + DisplayName + " uses this game's own settings again");
        }
    }

    internal static class SyncNetwork
    {
        internal const string VersionRpc = "ServerSync VersionCheck";
        // The game's ZNet.ConnectionStatus.ErrorVersion, sent with its "Error" RPC: the player sees
        // "Incompatible version".
        const int ErrorVersion = 3;

        internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("ServerSync");
        static readonly List<ConfigSync> Syncs = new List<ConfigSync>();
        // Versions each connecting player's game sent: mod id -> version.
        static readonly ConditionalWeakTable<ZRpc, Dictionary<string, string>> Versions = new ConditionalWeakTable<ZRpc, Dictionary<string, string>>();
        static GameObject _driver;

        internal static bool IsServer { get { return ZNet.instance != null && ZNet.instance.IsServer(); } }
        internal static bool IsClient { get { return ZNet.instance != null && !ZNet.instance.IsServer(); } }

        internal static void Add(ConfigSync sync)
        {
            Syncs.Add(sync);
            if (_driver != null)
                return;
            _driver = new GameObject("ServerSync");
            UnityEngine.Object.DontDestroyOnLoad(_driver);
            _driver.AddComponent<Driver>();
            PatchHandshake();
        }

        sealed class Driver : MonoBehaviour
        {
            void Update()
            {
                foreach (ConfigSync sync in Syncs)
                {
                    try { sync.Tick(); }
                    catch (Exception ex) { Log.LogError("Sync of " + sync.DisplayName + " failed: " + ex); }
                }
            }
        }

        internal static string Describe(ZNetPeer peer, long uid)
        {
            return peer == null ? "peer " + uid : "'" + peer.m_playerName + "' (id " + peer.m_socket.GetHostName() + ")";
        }

        /// <summary>The peer's platform id (its socket's host name) is on the server's adminlist.txt.</summary>
        internal static bool IsAdminPeer(ZNetPeer peer)
        {
            if (peer == null || ZNet.instance == null)
                return false;
            object list = AccessTools.Field(typeof(ZNet), "m_adminList")?.GetValue(ZNet.instance);
            MethodInfo contains = list?.GetType().GetMethod("Contains", new[] { typeof(string) });
            return contains != null && (bool)contains.Invoke(list, new object[] { peer.m_socket.GetHostName() });
        }

        // The version handshake rides on the game's own connection handshake: each side registers
        // the version RPC on a new connection, the player's game sends its versions before its
        // PeerInfo, and the server checks them when that info arrives, before the player is let in.
        static void PatchHandshake()
        {
            MethodInfo onNew = AccessTools.Method(typeof(ZNet), "OnNewConnection");
            MethodInfo peerInfo = AccessTools.Method(typeof(ZNet), "RPC_PeerInfo");
            if (onNew == null || peerInfo == null)
            {
                Log.LogWarning("The game has no ZNet.OnNewConnection / RPC_PeerInfo: versions are not checked");
                return;
            }
            var harmony = new Harmony("ServerSync");
            harmony.Patch(onNew, prefix: new HarmonyMethod(typeof(SyncNetwork), nameof(OnNewConnectionPrefix)));
            harmony.Patch(peerInfo, prefix: new HarmonyMethod(typeof(SyncNetwork), nameof(PeerInfoPrefix)));
            MethodInfo disconnect = AccessTools.Method(typeof(ZNet), "Disconnect");
            if (disconnect != null)
                harmony.Patch(disconnect, postfix: new HarmonyMethod(typeof(SyncNetwork), nameof(DisconnectPostfix)));
        }

        // Restores a player's own values at once, before a quit can end the frames.
        static void DisconnectPostfix()
        {
            foreach (ConfigSync sync in Syncs)
                sync.CheckLeft();
        }

        static void OnNewConnectionPrefix(ZNet __instance, object[] __args)
        {
            var peer = (ZNetPeer)__args[0];
            peer.m_rpc.Register<ZPackage>(VersionRpc, (rpc, package) =>
            {
                var got = new Dictionary<string, string>();
                int count = package.ReadInt();
                for (int i = 0; i < count && i < 100; i++)
                    got[package.ReadString()] = package.ReadString();
                Versions.AddOrUpdate(rpc, got);
            });
            if (__instance.IsServer())
                return;
            var versions = new ZPackage();
            versions.Write(Syncs.Count);
            foreach (ConfigSync sync in Syncs)
            {
                versions.Write(sync.Name);
                versions.Write(sync.CurrentVersion ?? "");
            }
            peer.m_rpc.Invoke(VersionRpc, versions);
        }

        // Who the refused player says it is: the game's PeerInfo starts with its uid, name and
        // platform id (the socket learns the id from it only once the player is let in).
        static string Introduced(ZRpc rpc, ZPackage peerInfo)
        {
            try
            {
                peerInfo.ReadLong();
                string name = peerInfo.ReadString();
                return "'" + name + "' (id " + peerInfo.ReadString() + ")";
            }
            catch (Exception)
            {
                return "the player with id " + rpc.GetSocket().GetHostName();
            }
        }

        static bool PeerInfoPrefix(ZNet __instance, object[] __args)
        {
            if (!__instance.IsServer())
                return true;
            var rpc = (ZRpc)__args[0];
            Versions.TryGetValue(rpc, out var got);
            foreach (ConfigSync sync in Syncs.Where(s => s.RequireExactVersion))
            {
                string version = null;
                got?.TryGetValue(sync.Name, out version);
                if (version == sync.CurrentVersion)
                    continue;
                Log.LogWarning("Refused " + Introduced(rpc, (ZPackage)__args[1]) + ": "
                    + (version == null ? "it runs no copy of " + sync.DisplayName : "it runs " + sync.DisplayName + " " + version)
                    + ", and this server requires " + sync.DisplayName + " " + sync.CurrentVersion + " ('Require Same Version')");
                rpc.Invoke("Error", ErrorVersion);
                return false;
            }
            return true;
        }
    }
}
