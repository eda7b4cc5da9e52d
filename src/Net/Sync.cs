using UnityEngine;
using System.Globalization;
using MelonLoader;
using Il2CppFishNet;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Chassis.Api;
using Rollin.Chair;
using Rollin.Tuning;

namespace Rollin.Net
{
    /// <summary>
    /// Rollin's request and state handlers on the ROLL rail. A client that joins
    /// asks the host once for the current wheelchairs, and the host replays its
    /// swaps and pushes.
    /// </summary>
    internal static class Sync
    {
        /// <summary>
        /// Set even on the host, so the check runs once per session until Reset.
        /// </summary>
        private static bool _synced;

        internal static void Init()
        {
            RollinNet.OnRequest = OnRequest;
            RollinNet.OnState = OnState;
        }

        internal static void Reset()
        {
            _synced = false;
        }

        internal static void Tick()
        {
            // Waits for the local player so the request carries a valid ID.
            if (_synced || Player.Local == null)
                return;
            _synced = true;
            if (RollinNet.IsHost)
                return;
            RollinNet.ToHost("req.sync", Ids.Of(Player.Local).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Host ONLY - the host's own requests dispatch here too.</summary>
        private static void OnRequest(RollinNet.Msg m)
        {
            switch (m.Op)
            {
                case "req.sit":    PropSwap.HostSit(m.Arg(0), m.Int(1)); break;
                // "1" is the only value read as true; anything else is false.
                case "req.push":   Push.HostRequest(m.Int(0), m.Int(1), m.Arg(2) == "1"); break;
                case "req.pushin": Push.HostInput(m.Int(0), m.Int(1), m.Int(2)); break;
                case "req.tune":   Garage.HostRequest(m.Int(0), m.Arg(1), m.Arg(2)); break;
                case "req.nitro":  Boost.HostNitro(m.Int(0), m.Arg(1) == "1"); break;
                case "req.sync":
                    Core.Log.Msg($"[Net] player {m.Arg(0)} asked for the current wheelchairs.");
                    // Swaps are replayed before pushes, so a push is sent after the chair state it
                    // depends on.
                    PropSwap.HostReplay();
                    Push.HostReplay();
                    break;
                default: Core.Log.Warning($"[Net] unknown request {m} - ignored."); break;
            }
        }

        /// <summary>Every client.</summary>
        private static void OnState(RollinNet.Msg m)
        {
            switch (m.Op)
            {
                case "swap":    PropSwap.OnSwap(m.Arg(0), m.Int(1), m.Int(2)); break;
                case "unswap":
                {
                    // Parse reads the exit position and yaw from the args; argument 0 is the prop's key.
                    PropSwap.Parse(m.Args, out Vector3 exit, out float yaw);
                    PropSwap.OnUnswap(m.Arg(0), exit, yaw);
                    break;
                }
                case "push":    Push.OnPush(m.Int(0), m.Int(1)); break;
                // Axis values come as integers; a missing one reads as -1.
                case "pushin":  Push.OnInput(m.Int(0), new Vector2(m.Int(1), m.Int(2))); break;
                default: Core.Log.Warning($"[Net] unknown state {m} - ignored."); break;
            }
        }
    }
}
