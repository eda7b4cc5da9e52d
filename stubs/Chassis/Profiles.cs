// Stand-in for the Chassis mod's data types (Chassis.Api): the mod is not available here, so this is
// a small working replacement written from the way Rollin uses it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json.Serialization;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace Chassis.Api
{
    /// <summary>How riders and pushers sit on one vehicle type. Vectors are in the Frame's local space.</summary>
    public class ChassisProfile
    {
        /// <summary>The LandVehicle.vehicleCode this profile is for.</summary>
        public string Code;
        /// <summary>Name of the vehicle's child that carries the rig; looked up when needed, it may be absent.</summary>
        public string Frame;
        // Filled in place when read from JSON, so the list made here is the one kept.
        [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
        public List<SeatProfile> Seats { get; } = new List<SeatProfile>();
        public PushProfile Push;
    }

    public class SeatProfile
    {
        /// <summary>Index into LandVehicle.Seats.</summary>
        public int Index;
        public Vector3 Root;
        public Vector3 Eyes;
        public string Pose;
        public HandProfile Hands;
        public FootProfile Feet;
    }

    public class HandProfile
    {
        public string Mode;
        public string LeftWheel;
        public string RightWheel;
        public Vector3 GripStart;
        public Vector3 GripEnd;
        public float Recovery;
        public Vector3 Elbow;
        public Vector3 LeanStart;
        public float LeanStartWeight;
        public Vector3 LeanEnd;
        public float LeanEndWeight;
    }

    public class FootProfile
    {
        public Vector3 Position;
        /// <summary>Euler degrees.</summary>
        public Vector3 Rotation;
        public float RotationWeight;
        public Vector3 Knee;
    }

    public class PushProfile
    {
        /// <summary>Where the pusher stands, in the Frame's space.</summary>
        public Vector3 Stand;
        public Vector3 Handle;
        public Vector3 Elbow;
        public float Reach;
    }

    /// <summary>A part that can be installed in one slot ("part.&lt;slot&gt;") of the vehicles it fits.</summary>
    public class TuningPart
    {
        public string Id;
        public string Slot;
        public string Label;
        public int Price;
        /// <summary>Null for a part that changes no numbers.</summary>
        public TuningStats Stats;
        /// <summary>Makes the part's object; Chassis hangs it under the vehicle. Null for a part with no looks.</summary>
        public Func<LandVehicle, GameObject> Build;
        /// <summary>Vehicle codes the part fits, with what it hides there.</summary>
        public Dictionary<string, PartFit> Fits { get; } = new Dictionary<string, PartFit>(StringComparer.OrdinalIgnoreCase);
    }

    public class PartFit
    {
        /// <summary>Names of the vehicle's objects whose renderers are off while the part is installed.</summary>
        public List<string> Hide { get; } = new List<string>();
    }

    /// <summary>Factors (1 = unchanged) and the ride height change in metres (0 = unchanged).</summary>
    public class TuningStats
    {
        public float Torque = 1f;
        public float Gearing = 1f;
        public float EnginePitch = 1f;
        public float Brake = 1f;
        public float RideHeight;
        public float Spring = 1f;
        public float Damper = 1f;
        public float Grip = 1f;
        public float Steer = 1f;
        public float Mass = 1f;

        /// <summary>One line naming only what differs from stock, e.g. "Torque x1.6, Ride height -0.03 m".</summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            Factor(sb, "Torque", Torque); Factor(sb, "Gearing", Gearing); Factor(sb, "Engine pitch", EnginePitch);
            Factor(sb, "Brake", Brake);
            if (Math.Abs(RideHeight) > 0.0005f)
                Add(sb, "Ride height " + (RideHeight > 0 ? "+" : "") + RideHeight.ToString("0.###", CultureInfo.InvariantCulture) + " m");
            Factor(sb, "Spring", Spring); Factor(sb, "Damper", Damper); Factor(sb, "Grip", Grip);
            Factor(sb, "Steer", Steer); Factor(sb, "Mass", Mass);
            return sb.Length == 0 ? "No stat changes" : sb.ToString();
        }

        private static void Factor(StringBuilder sb, string name, float f)
        {
            if (Math.Abs(f - 1f) > 0.0005f) Add(sb, name + " x" + f.ToString("0.##", CultureInfo.InvariantCulture));
        }

        private static void Add(StringBuilder sb, string text) => sb.Append(sb.Length > 0 ? ", " : "").Append(text);
    }

    /// <summary>What a key hint's condition is asked about: the local player's vehicle and whether they drive it.</summary>
    public class KeyHintContext
    {
        public bool Driver;
        public LandVehicle Vehicle;
    }
}
