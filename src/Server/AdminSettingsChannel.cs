/*
 * Keeps server-only config entries in step between a Valheim server and its adminlist clients over
 * three routed calls. Track collects the entries and hooks the config file's change event, which
 * marks local edits as dirty. Register binds the handlers to the current routed interface. Tick is
 * called repeatedly and drains the dirty set: on the server, a drained change or an accepted Set
 * sends the full set of values to every admin peer, while an admin client sends a Get once and
 * then sends its own edits with Set. Every package starts with the protocol version, and Get and
 * Set are checked against the adminlist before anything past the version is read.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using ValheimDiscordRelay.Core;

namespace ValheimDiscordRelay.Server
{
    /// <summary>
    /// Carries the ModSettings entries that only exist on the server to the admins who edit
    /// them from their own client.
    /// </summary>
    /// <remarks>
    /// <para>Nothing is sent until someone asks. An admin's client asks the server once; the
    /// server keeps the connected admins up to date from then on.</para>
    ///
    /// <para>Only adminlist peers are ever sent these settings, or may change them. An
    /// incoming value never re-announces itself as a change to send, so two copies of the
    /// mod cannot pass one value back and forth.</para>
    /// </remarks>
    internal static class AdminSettingsChannel
    {
        /// <summary>
        /// The three routed call names: Get asks the server for its values, Set carries an admin's
        /// edits to the server, and Values carries the server's values back to a client.
        /// </summary>
        internal const string GetRpc = "ValheimDiscordRelay.AdminSettingsGet.v1";
        internal const string SetRpc = "ValheimDiscordRelay.AdminSettingsSet.v1";
        internal const string ValuesRpc = "ValheimDiscordRelay.AdminSettingsValues.v1";

        /// <summary>
        /// Written first into every package and compared on receipt; all three handlers ignore a
        /// package that carries any other number.
        /// </summary>
        private const int ProtocolVersion = 1;

        /// <summary>A cap on what one package may claim, so that a corrupt count cannot turn
        /// into an enormous allocation.</summary>
        private const int MaxEntries = 64;

        /// <summary>The longest value accepted.</summary>
        private const int MaxValueChars = 2048;

        /// <summary>
        /// The routed interface the handlers are registered on; a new one gets them
        /// registered again.
        /// </summary>
        private static ZRoutedRpc _registeredRpc;
        /// <summary>
        /// The tracked entries in the order Track was called; Pack(Entries) sends them in this
        /// order, and Apply looks up each incoming id here.
        /// </summary>
        private static readonly List<ConfigEntryBase> Entries = new List<ConfigEntryBase>();
        /// <summary>
        /// Ensures the SettingChanged handler is attached only once, however many entries are
        /// tracked.
        /// </summary>
        private static bool _subscribed;
        /// <summary>
        /// True while Apply writes incoming values, so OnSettingChanged ignores those writes and
        /// they are neither marked dirty nor sent back.
        /// </summary>
        private static bool _applying;
        /// <summary>
        /// Whether this client has already sent its Get for the current routed interface; Register
        /// clears it.
        /// </summary>
        private static bool _asked;
        /// <summary>
        /// Holds the entries edited locally since the last Tick. Because it is a set, an entry
        /// edited several times between ticks is sent once.
        /// </summary>
        private static readonly HashSet<ConfigEntryBase> Dirty = new HashSet<ConfigEntryBase>();

        /// <summary>
        /// True when this side may edit these settings.
        /// </summary>
        internal static bool CanEdit
        {
            get
            {
                try
                {
                    // Any failure while reading the admin flag counts as not an admin.
                    return SyncedConfig.Sync.IsAdmin;
                }
                catch (Exception ex) { if (RuleLog.IsOn()) { RuleLog.Verbose("AdminSettingsChannel.68: caught " + ex.GetType().FullName + ": " + ex.Message); }
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns 0 while there is no server peer.
        /// </summary>
        static long ServerUid()
        {
            ZNetPeer peer = ZNet.instance == null ? null : ZNet.instance.GetServerPeer();
            long _ret0 = peer == null ? 0L : peer.m_uid;
            if (RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("AdminSettingsChannel.ServerUid:77", 2.0, $"AdminSettingsChannel.ServerUid: returns {_ret0} (line 77)"); }
            return _ret0;
        }

        static bool IsServer
        {
            get { return ZNet.instance != null && ZNet.instance.IsServer(); }
        }

        /// <summary>Registers a server-only setting.</summary>
        internal static void Track(ConfigEntryBase entry)
        {
            if (RuleLog.IsOn()) { KydlCore.Common.ModLog.Verbose($"AdminSettingsChannel.Track(entry={entry})"); }
            // Entries added after Register are still served, because Pack and Apply read this list
            // at call time.
            Entries.Add(entry);

            if (!_subscribed)
            {
                _subscribed = true;
                // The event fires for every entry of the file; OnSettingChanged keeps only the
                // tracked ones.
                ModSettings.File.SettingChanged += OnSettingChanged;
            }
        }

        static void OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            if (RuleLog.IsOn()) { KydlCore.Common.ModLog.Verbose($"AdminSettingsChannel.OnSettingChanged(sender={sender}, e={e})"); }
            // Both writes made by Apply and edits to untracked entries are ignored here.
            if (_applying || !Entries.Contains(e.ChangedSetting))
            {
                if (RuleLog.IsOn()) { KydlCore.Common.ModLog.Verbose($"AdminSettingsChannel.OnSettingChanged: returns (line 98) - inputs (sender={sender}, e={e})"); }
                return;
            }
            // The lock pairs with the one in TakeDirty, so an add cannot land between its copy and
            // its Clear.
            lock (Dirty) { Dirty.Add(e.ChangedSetting); }
        }

        internal static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // This is cleared before the early return as well, so every call makes the next client
            // Tick ask again.
            _asked = false; // a new routed interface: ask the server again for its values
            // Handlers are registered once per routed interface; a null or already-handled
            // instance is left alone.
            if (rpc == null || rpc == _registeredRpc)
            {
                if (RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("AdminSettingsChannel.Register:109", 2.0, $"AdminSettingsChannel.Register: returns (line 109) - when rpc == null || rpc == _registeredRpc: rpc={rpc}, _registeredRpc={_registeredRpc}"); }
                return;
            }

            _registeredRpc = rpc;
            rpc.Register<ZPackage>(GetRpc, OnGet);
            rpc.Register<ZPackage>(SetRpc, OnSet);
            rpc.Register<ZPackage>(ValuesRpc, OnValues);
            KydlCore.Common.ModLog.Verbose("AdminSettingsChannel: registered, " + Entries.Count + " server-only setting(s)");
        }

        internal static void Tick()
        {
            try
            {
                // This also stops when the routed interface has been replaced but Register has not
                // yet run for the new one.
                if (_registeredRpc == null || ZRoutedRpc.instance != _registeredRpc || ZNet.instance == null)
                {
                    if (RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("AdminSettingsChannel.Tick:124", 2.0, $"AdminSettingsChannel.Tick: returns (line 124) - when _registeredRpc == null || ZRoutedRpc.instance != _registeredRpc || ZNet.instance: _registeredRpc={_registeredRpc}, ZRoutedRpc.instance={ZRoutedRpc.instance}, ZNet.instance={ZNet.instance}"); }
                    return; // not connected yet
                }

                // The dirty set is drained on every connected tick and is never carried over. On
                // the server the changes trigger a push, on an admin client they are sent, and
                // otherwise they are dropped.
                List<ConfigEntryBase> changed = TakeDirty();

                if (IsServer)
                {
                    // The whole tracked list is sent rather than only the changed entries, so
                    // every admin ends with the full current state.
                    if (changed.Count > 0) { PushToAdmins(); }
                    if (RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("AdminSettingsChannel.Tick:131", 2.0, $"AdminSettingsChannel.Tick: returns (line 131) - when IsServer: IsServer={IsServer}"); }
                    return;
                }

                // _asked is set before the call. If no server peer exists yet (uid 0), the request
                // is skipped and not repeated until Register runs again.
                if (!_asked && CanEdit && !ZNet.instance.IsDedicated())
                {
                    _asked = true;
                    long server = ServerUid();
                    if (server != 0) { ZRoutedRpc.instance.InvokeRoutedRPC(server, GetRpc, Header()); }
                    KydlCore.Common.ModLog.Verbose("AdminSettingsChannel: asked the server (peer " + server + ") for the server-only settings");
                }

                if (changed.Count > 0 && CanEdit)
                {
                    // Only the changed entries are sent. The server applies them and, if any
                    // differ, pushes the result back to all admins, including this one.
                    ZRoutedRpc.instance.InvokeRoutedRPC(ServerUid(), SetRpc, Pack(changed));
                }
            }
            catch (Exception ex)
            {
                // Entries drained before a failure are not put back into the dirty set.
                KydlCore.Common.ModLog.Error("AdminSettingsChannel: tick failed. " + ex);
            }
        }

        static List<ConfigEntryBase> TakeDirty()
        {
            lock (Dirty)
            {
                List<ConfigEntryBase> result = new List<ConfigEntryBase>(Dirty);
                Dirty.Clear();
                List<ConfigEntryBase> _ret0 = result;
            if (RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("AdminSettingsChannel.TakeDirty:158", 2.0, $"AdminSettingsChannel.TakeDirty: returns {_ret0} (line 158)"); }
            return _ret0;
            }
        }

        static ZPackage Header()
        {
            // A bare header, which the Get request sends on its own with no entries.
            ZPackage package = new ZPackage();
            package.Write(ProtocolVersion);
            ZPackage _ret0 = package;
            if (RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("AdminSettingsChannel.Header:167", 2.0, $"AdminSettingsChannel.Header: returns {_ret0} (line 167)"); }
            return _ret0;
        }

        static ZPackage Pack(IList<ConfigEntryBase> entries)
        {
            if (RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("AdminSettingsChannel.Pack", 2.0, $"AdminSettingsChannel.Pack(entries={entries})"); }
            // The layout is the version int, the entry count int, then for each entry its Id
            // string followed by its serialized value string; Apply reads them back in this order.
            ZPackage package = Header();
            package.Write(entries.Count);
            foreach (ConfigEntryBase entry in entries)
            {
                package.Write(Id(entry));
                package.Write(entry.GetSerializedValue());
            }
            ZPackage _ret0 = package;
            if (RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("AdminSettingsChannel.Pack:180", 2.0, $"AdminSettingsChannel.Pack: returns {_ret0} (line 180)"); }
            return _ret0;
        }

        /// <summary>"Section/Key", which is unique.</summary>
        static string Id(ConfigEntryBase e)
        {
            // For example, section General and key Enabled give General/Enabled. Apply matches
            // incoming entries by comparing this string.
            return e.Definition.Section + "/" + e.Definition.Key;
        }

        // ---------------- server side ----------------

        static void OnGet(long sender, ZPackage package)
        {
            try
            {
                if (!IsServer || !AcceptsFrom(sender, package))
                {
                    if (RuleLog.IsOn()) { KydlCore.Common.ModLog.Verbose($"AdminSettingsChannel.OnGet: returns (line 191) - inputs (sender={sender}, package={package})"); }
                    return;
                }

                // The answer goes only to the requesting peer; later changes reach it through
                // PushToAdmins.
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, ValuesRpc, Pack(Entries));
            }
            catch (Exception ex)
            {
                KydlCore.Common.ModLog.Error("AdminSettingsChannel: could not answer a request. " + ex);
            }
        }

        static void OnSet(long sender, ZPackage package)
        {
            try
            {
                if (!IsServer || !AcceptsFrom(sender, package))
                {
                    if (RuleLog.IsOn()) { KydlCore.Common.ModLog.Verbose($"AdminSettingsChannel.OnSet: returns (line 205) - inputs (sender={sender}, package={package})"); }
                    return;
                }

                // Apply writes these values with _applying set, so the dirty path never fires for
                // them. The push is made here instead, and only when at least one value really
                // differed.
                if (Apply(package, "from admin " + sender) > 0)
                {
                    PushToAdmins();
                }
            }
            catch (Exception ex)
            {
                KydlCore.Common.ModLog.Error("AdminSettingsChannel: could not apply a change. " + ex);
            }
        }

        static bool AcceptsFrom(long sender, ZPackage package)
        {
            // The adminlist check comes before the version is read, so a refused sender's package
            // is left unread.
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null || !IsAdminPeer(peer))
            {
                KydlCore.Common.ModLog.Warn("AdminSettingsChannel: refused a request from " + sender + " (not on the adminlist).");
                return false;
            }

            // Reading the version advances the package, which leaves the caller positioned at the
            // entry count.
            bool _ret0 = package.ReadInt() == ProtocolVersion;
            if (RuleLog.IsOn()) { KydlCore.Common.ModLog.Verbose($"AdminSettingsChannel.AcceptsFrom: returns {_ret0} (line 224)"); }
            return _ret0;
        }

        /// <summary>
        /// Everyone on the adminlist is sent the same values, not only the one who asked, so
        /// that two admins watching the menu cannot disagree.
        /// </summary>
        static void PushToAdmins()
        {
            if (RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("AdminSettingsChannel.PushToAdmins", 2.0, $"AdminSettingsChannel.PushToAdmins: peers={(ZNet.instance != null ? ZNet.instance.GetPeers().Count : -1)}"); }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // Peers with uid 0 are skipped because 0 is not a usable routed target.
                if (peer == null || peer.m_uid == 0 || !IsAdminPeer(peer)) { continue; }
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, ValuesRpc, Pack(Entries));
            }
        }

        /// <summary>
        /// Uses ZNet.ListContainsId when it can be found; otherwise checks the admin list by
        /// its own Contains method.
        /// </summary>
        static bool IsAdminPeer(ZNetPeer peer)
        {
            if (RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("AdminSettingsChannel.IsAdminPeer", 2.0, $"AdminSettingsChannel.IsAdminPeer(peer={peer})"); }
            try
            {
                ZNet net = ZNet.instance;
                // m_adminList and ListContainsId are reached by reflection, and the peer's socket
                // host name is the id looked up in the list.
                object adminList = AccessTools.Field(typeof(ZNet), "m_adminList").GetValue(net);
                string hostName = peer.m_rpc.GetSocket().GetHostName();

                MethodInfo listContains = AccessTools.Method(typeof(ZNet), "ListContainsId", null, null);
                // If ListContainsId cannot be found, the list object's own Contains method is
                // called with the same host name.
                if (listContains != null)
                {
                    bool _ret0 = (bool)listContains.Invoke(net, new object[] { adminList, hostName });
                    if (RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("AdminSettingsChannel.IsAdminPeer:249", 2.0, $"AdminSettingsChannel.IsAdminPeer: returns {_ret0} (line 249)"); }
                    return _ret0;
                }

                bool _ret1 = (bool)AccessTools.Method(adminList.GetType(), "Contains", null, null).Invoke(adminList, new object[] { hostName });
                if (RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("AdminSettingsChannel.IsAdminPeer:250", 2.0, $"AdminSettingsChannel.IsAdminPeer: returns {_ret1} (line 250)"); }
                return _ret1;
            }
            catch (Exception ex) { if (RuleLog.IsOn()) { RuleLog.Verbose("AdminSettingsChannel.249: caught " + ex.GetType().FullName + ": " + ex.Message); }
                if (RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("AdminSettingsChannel.IsAdminPeer:254", 2.0, $"AdminSettingsChannel.IsAdminPeer: returns false (line 254) - inputs (peer={peer})"); }
                return false; // refuse rather than guess
            }
        }

        // ---------------- client side ----------------

        static void OnValues(long sender, ZPackage package)
        {
            try
            {
                // Values is taken only on a client, only from the current server peer and only
                // with the matching version.
                if (IsServer || sender != ServerUid() || package.ReadInt() != ProtocolVersion)
                {
                    if (RuleLog.IsOn()) { KydlCore.Common.ModLog.Verbose($"AdminSettingsChannel.OnValues: returns (line 264) - inputs (sender={sender}, package={package})"); }
                    return;
                }

                // The values are written with _applying set, so Tick does not treat them as local
                // edits or send them back.
                Apply(package, "from the server");
            }
            catch (Exception ex)
            {
                KydlCore.Common.ModLog.Error("AdminSettingsChannel: could not read the server's values. " + ex);
            }
        }

        /// <summary>
        /// Returns how many values changed. An unknown id is skipped rather than failing the
        /// whole package, so an older client still takes the entries it knows.
        /// </summary>
        static int Apply(ZPackage package, string source)
        {
            // For example, a count of 65 exceeds MaxEntries, so the whole package is refused and 0
            // is returned before any entry is read.
            int count = package.ReadInt();
            if (count < 0 || count > MaxEntries)
            {
                KydlCore.Common.ModLog.Warn("AdminSettingsChannel: bad entry count " + count + " " + source);
                return 0;
            }

            int changed = 0;
            _applying = true;
            try
            {
                for (int i = 0; i < count; i++)
                {
                    string id = package.ReadString();
                    string value = package.ReadString();
                    // Both strings are read before any check, so a skipped entry still leaves the
                    // package positioned at the next pair.
                    ConfigEntryBase entry = Entries.Find(delegate(ConfigEntryBase e) { return Id(e) == id; });
                    if (entry == null || value == null || value.Length > MaxValueChars) { continue; }
                    // For example, three pairs where one id is unknown, one value equals the
                    // current one and one differs give a result of 1.
                    if (entry.GetSerializedValue() == value) { continue; }

                    // This raises SettingChanged, which OnSettingChanged ignores because _applying
                    // is still true.
                    entry.SetSerializedValue(value);
                    changed++;
                }
            }
            finally
            {
                // _applying is reset in finally, so an exception during a write cannot leave later
                // local edits ignored.
                _applying = false;
            }

            KydlCore.Common.ModLog.Verbose("AdminSettingsChannel: " + changed + " setting(s) changed " + source);
            return changed;
        }
    }
}
