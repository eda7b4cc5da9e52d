using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Il2CppFishNet;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Quests;
using Chassis.Api;

namespace Rollin.Net
{
    /// <summary>
    /// Rollin's wire. Messages ride the game's synced quest state RPCs as
    /// "ROLL|" strings: the quest manager's send and receive RPC bodies are
    /// patched so a ROLL message is handled here and never reaches the game.
    /// </summary>
    internal static class RollinNet
    {
        private const string Prefix = "ROLL|";

        /// <summary>Fires on the HOST for a request.</summary>
        internal static Action<Msg> OnRequest;

        /// <summary>Fires on every client for a state broadcast by the host.</summary>
        internal static Action<Msg> OnState;

        /// <summary>
        /// Any failure to read the role counts as client, so requests go over the wire instead of
        /// being handled locally.
        /// </summary>
        internal static bool IsHost
        {
            get
            {
                try { return InstanceFinder.IsServer; }
                catch (Exception e) { Core.Log.Warning($"[Net] could not read the server role: {e.Message}"); return false; }
            }
        }

        /// <summary>On the host, dispatches to its own handlers; anywhere else, asks the host.</summary>
        internal static void ToHost(string op, params string[] args)
        {
            Msg m = new(op, args);
            // The host never sends to itself; its requests are dispatched directly to the same
            // handlers clients reach.
            if (IsHost)
            {
                Dispatch(OnRequest, m, "request");
                return;
            }

            try
            {
                QuestManager qm = NetworkSingleton<QuestManager>.Instance;
                if (qm == null)
                {
                    Core.Log.Warning($"[Net] no QuestManager - request {m} dropped.");
                    return;
                }
                // The quest state value is only a carrier; SendPrefix and ReceivePrefix catch the
                // ROLL string before the game reads it.
                qm.SendQuestState(m.Encode(), EQuestState.Inactive);
                // push input is sent every held frame, so it is not logged
                if (!Quiet(op))
                    Core.Log.Msg($"[Net] -> host {m}");
            }
            catch (Exception e) { Core.Log.Error($"[Net] sending {m} to the host failed: {e.Message}"); }
        }

        /// <summary>Host ONLY: handles the state locally, then sends it to every client.</summary>
        internal static void ToAll(string op, params string[] args)
        {
            Msg m = new(op, args);
            if (!IsHost)
            {
                Core.Log.Warning($"[Net] a client tried to broadcast {m} - only the host does.");
                return;
            }
            // The host applies a state before sending it, so its own copy is updated even when the
            // send fails.
            Dispatch(OnState, m, "state");
            try
            {
                QuestManager qm = NetworkSingleton<QuestManager>.Instance;
                if (qm == null)
                {
                    Core.Log.Warning($"[Net] no QuestManager - broadcast {m} reaches no client.");
                    return;
                }
                // Calling the receive RPC on the host sends it to clients; the null connection
                // targets all of them.
                qm.ReceiveQuestState(null, m.Encode(), EQuestState.Inactive);
            }
            catch (Exception e) { Core.Log.Error($"[Net] broadcasting {m} failed: {e.Message}"); }
        }

        private static bool Quiet(string op) => op == "req.pushin" || op == "pushin";

        private static void Dispatch(Action<Msg> handler, Msg m, string what)
        {
            if (handler == null)
            {
                Core.Log.Warning($"[Net] no handler for {what} {m}.");
                return;
            }
            try { handler(m); }
            catch (Exception e) { Core.Log.Error($"[Net] handling {what} {m} failed: {e}"); }
        }

        /// <summary>Patches the quest manager's send and receive RPC bodies, found by
        /// their name prefix.</summary>
        internal static void Apply(Harmony h)
        {
            // Matched by name prefix because the generated RPC method names carry a suffix.
            Patch(h, "RpcLogic___SendQuestState", nameof(SendPrefix));
            Patch(h, "RpcLogic___ReceiveQuestState", nameof(ReceivePrefix));
        }

        private static void Patch(Harmony h, string namePrefix, string prefix)
        {
            try
            {
                // The first method matching the prefix is patched; another matching method would
                // not be.
                MethodInfo target = typeof(QuestManager).GetMethods(
                        BindingFlags.Public |
                        BindingFlags.NonPublic |
                        BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name.StartsWith(namePrefix, StringComparison.Ordinal));
                if (target == null)
                {
                    Core.Log.Error($"[Net] {namePrefix} not found - Rollin co-op stays local.");
                    return;
                }
                h.Patch(target,
                    prefix: new HarmonyMethod(typeof(RollinNet).GetMethod(
                        prefix, BindingFlags.Static | BindingFlags.NonPublic)));
                Core.Log.Msg($"[Net] carrier patched: {target.Name}.");
            }
            catch (Exception e) { Core.Log.Error($"[Net] patching {namePrefix} failed - Rollin co-op stays local: {e.Message}"); }
        }

        /// <summary>Send RPC prefix: swallows ROLL messages and routes a request to
        /// the host's handlers.</summary>
        private static bool SendPrefix(string __0)
        {
            // Non-ROLL strings fall through to the game untouched.
            if (!Msg.TryDecode(__0, out Msg m))
                return true;
            // Returning false stops the game's own RPC body, so a ROLL string never becomes quest
            // state.
            if (IsHost && m.IsRequest)
                Dispatch(OnRequest, m, "request");
            return false;
        }

        /// <summary>Receive RPC prefix. Host: requests go to its handlers. Clients:
        /// states go to theirs.</summary>
        private static bool ReceivePrefix(string __1)
        {
            // The message is the second RPC argument, since the first is the connection.
            if (!Msg.TryDecode(__1, out Msg m))
                return true;

            // The host drops states here, because ToAll already applied them before sending.
            if (IsHost)
            {
                if (m.IsRequest)
                    Dispatch(OnRequest, m, "request");
                return false;
            }
            if (!m.IsRequest)
                Dispatch(OnState, m, "state");
            return false;
        }

        /// <summary>One ROLL message: "ROLL|op|arg|...".</summary>
        internal sealed class Msg
        {
            internal readonly string Op;
            internal readonly string[] Args;

            internal Msg(string op, string[] args)
            {
                Op = op;
                // A null args array becomes empty, so Arg and Encode never see null.
                Args = args ?? new string[0];
            }

            internal bool IsRequest => Op.StartsWith("req.", StringComparison.Ordinal);
            /// <summary>
            /// A missing argument reads as an empty string and never throws.
            /// </summary>
            internal string Arg(int i) => i < Args.Length ? Args[i] : string.Empty;

            /// <summary>-1 when the argument is missing or not an integer.</summary>
            internal int Int(int i) =>
                int.TryParse(Arg(i), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : -1;

            internal string Encode()
            {
                // '|' is the separator, so an argument holding it would split apart on decode and
                // is refused.
                foreach (string a in Args)
                    if (a != null && a.IndexOf('|') >= 0)
                        throw new ArgumentException($"a Rollin message argument may not contain '|': {a}");
                return Prefix + Op + (Args.Length != 0 ? "|" + string.Join("|", Args) : string.Empty);
            }

            internal static bool TryDecode(string s, out Msg m)
            {
                m = null;
                if (s == null || !s.StartsWith(Prefix, StringComparison.Ordinal))
                    return false;
                // "ROLL|" alone decodes to an empty op with no args; "ROLL|a||b" keeps an empty
                // middle argument.
                string[] parts = s.Substring(Prefix.Length).Split('|');
                m = new Msg(parts[0], parts.Skip(1).ToArray());
                return true;
            }

            public override string ToString() => Op + "(" + string.Join(", ", Args) + ")";
        }
    }
}
