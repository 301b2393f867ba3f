/*
 * Forwards chat that the local player sends to the Discord relay, as a Harmony prefix on
 * Chat.SendText that never blocks the original call. The text passes a fixed chain of filters: the
 * plugin's suppression flag, the client chat switch, the relayed message types, empty text,
 * player-arrival shouts while player notifications are on, and a missing network instance. On the
 * host the text goes straight to ServerRelay.RelayHostChat. On a client it is cut to the
 * configured length and sent as a routed RPC to the server peer. Any exception is reported through
 * RelayDiagnostics instead of reaching the game's chat code.
 */
using HarmonyLib;
using KydlCore.Common;
using ValheimDiscordRelay.Core;

namespace ValheimDiscordRelay.Client
{
    [HarmonyPatch(typeof(Chat), nameof(Chat.SendText))]
    internal static class ChatSendTextPatch
    {
        /// <summary>
        /// Returning void makes this a prefix that cannot skip SendText, so each early return only
        /// stops relaying and the message still reaches game chat.
        /// </summary>
        private static void Prefix(Talker.Type type, string text)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("ChatSendTextPatch.Prefix", 2d, string.Format("ChatSendTextPatch.Prefix(type={0}, text={1})", type, text));
            }
            try
            {
                // This flag is checked before everything else, so while the plugin sets it no
                // other condition is evaluated.
                if (ValheimDiscordRelayPlugin.SuppressChatRelay)
                {
                    if (RuleLog.IsOn())
                    {
                        ModLog.Every("ChatSendTextPatch.Prefix:65", 2d, string.Format("ChatSendTextPatch.Prefix: returns (line 65) - inputs (type={0}, text={1})", type, text));
                    }
                    return;
                }
                if (!ClientConfig.ChatOn)
                {
                    if (RuleLog.IsOn())
                    {
                        ModLog.Every("ChatSendTextPatch.Prefix:68", 2d, string.Format("ChatSendTextPatch.Prefix: returns (line 68) - inputs (type={0}, text={1})", type, text));
                    }
                    return;
                }
                if (!RelayProtocol.IsRelayedType(type))
                {
                    if (RuleLog.IsOn())
                    {
                        ModLog.Every("ChatSendTextPatch.Prefix:71", 2d, string.Format("ChatSendTextPatch.Prefix: returns (line 71) - inputs (type={0}, text={1})", type, text));
                    }
                    return;
                }

                if (string.IsNullOrEmpty(text))
                {
                    if (RuleLog.IsOn())
                    {
                        ModLog.Every("ChatSendTextPatch.Prefix:74", 2d, string.Format("ChatSendTextPatch.Prefix: returns (line 74) - inputs (type={0}, text={1})", type, text));
                    }
                    return;
                }
                // With player notifications off, an arrival shout passes this filter and is
                // relayed like any other chat line.
                if (PlayerNotificationConfig.On && ArrivalTextDetector.IsPlayerArrivedShout(type, text))
                {
                    if (RuleLog.IsOn())
                    {
                        ModLog.Every("ChatSendTextPatch.Prefix:79", 2d, string.Format("ChatSendTextPatch.Prefix: returns (line 79) - inputs (type={0}, text={1})", type, text));
                    }
                    return;
                }
                if (ZNet.instance == null)
                {
                    if (RuleLog.IsOn())
                    {
                        ModLog.Every("ChatSendTextPatch.Prefix:82", 2d, string.Format("ChatSendTextPatch.Prefix: returns (line 82) - inputs (type={0}, text={1})", type, text));
                    }
                    return;
                }

                // The host relays in-process and returns here, so the length cut and the RPC below
                // apply only to connected clients.
                if (ZNet.instance.IsServer())
                {
                    Server.ServerRelay.RelayHostChat(type, text);
                    if (RuleLog.IsOn())
                    {
                        ModLog.Every("ChatSendTextPatch.Prefix:89", 2d, string.Format("ChatSendTextPatch.Prefix: returns (line 89) - inputs (type={0}, text={1})", type, text));
                    }
                    return;
                }
                if (ZRoutedRpc.instance == null)
                {
                    if (RuleLog.IsOn())
                    {
                        ModLog.Every("ChatSendTextPatch.Prefix:93", 2d, string.Format("ChatSendTextPatch.Prefix: returns (line 93) - inputs (type={0}, text={1})", type, text));
                    }
                    return;
                }
                // A client without a server peer has nowhere to route the RPC, so the line is
                // dropped.
                ZNetPeer serverPeer = ZNet.instance.GetServerPeer();
                if (serverPeer == null)
                {
                    if (RuleLog.IsOn())
                    {
                        ModLog.Every("ChatSendTextPatch.Prefix:97", 2d, string.Format("ChatSendTextPatch.Prefix: returns (line 97) - inputs (type={0}, text={1})", type, text));
                    }
                    return;
                }
                string cleanText = text;
                // Example: with a limit of 200, a 250-character line is sent as its first 200
                // characters, and shorter lines go out unchanged.
                int limit = ClientConfig.ChatMaxMessageLength.Value;
                if (cleanText.Length > limit)
                {
                    cleanText = cleanText.Substring(0, limit);
                }

                // The receiver must read the fields in this order: the int 1, the chat type as an
                // int, then the text. The RPC name carries the matching v1.
                ZPackage pkg = new ZPackage();
                pkg.Write(1);
                pkg.Write((int)type);
                pkg.Write(cleanText);
                ZRoutedRpc.instance.InvokeRoutedRPC(serverPeer.m_uid, "ValheimDiscordRelay.Chat.v1", new object[] { pkg });
            }
            catch (System.Exception ex)
            {
                // Both logs run, so the failure is visible even when verbose rule logging is off.
                if (RuleLog.IsOn())
                {
                    RuleLog.Verbose("ChatRelayPatches.115: caught " + ex.GetType().FullName + ": " + ex.Message);
                }
                RelayDiagnostics.Error("Could not relay chat message.", ex);
            }
        }
    }
}
