/*
 * Builds the Chassis profile that places the wheelchair's rider and pusher, then hands it to
 * Chassis. The profile refers to the chair through WheelchairType's code, frame name and rim pivot
 * names. Renaming any of those there also changes what this profile points at.
 */
using ChassisApi = Chassis.Api.ChassisApi;
using ChassisProfile = Chassis.Api.ChassisProfile;
using HandProfile = Chassis.Api.HandProfile;
using FootProfile = Chassis.Api.FootProfile;
using PushProfile = Chassis.Api.PushProfile;
using SeatProfile = Chassis.Api.SeatProfile;

using UnityEngine;

namespace Rollin.Chair;

/// <summary>
/// The wheelchair's rider and pusher poses, registered with Chassis.
/// </summary>
internal static class WheelchairProfile
{
    /// <summary>
    /// The bool from ChassisApi.Register only chooses the log line: false means a JSON file under
    /// UserData/Chassis takes the place of the built profile.
    /// </summary>
    internal static void Register()
    {
        var inUse = ChassisApi.Register(Build());
        Core.Log.Msg("[Profile] 'rollin_wheelchair' " + (inUse
            ? "registered with Chassis."
            : "registered, but a JSON file in UserData/Chassis overrides it."));
    }

    /// <summary>
    /// Each call returns a new profile object. Register passes the result straight to Chassis.
    /// </summary>
    internal static ChassisProfile Build() => new()
    {
        Code = WheelchairType.Code,
        Frame = WheelchairType.FrameName,
        Seats =
        {
            new SeatProfile
            {
                // This is the only seat, at index 0, which matches the single-entry seat array
                // WheelchairType.Seat leaves on the hull.
                Index = 0,
                Root = new Vector3(0f, -0.300f, -0.100f),
                Eyes = new Vector3(0f, 1.340f, 0.100f),
                Pose = "Sitting",
                Hands = new HandProfile
                {
                    Mode = "rim",
                    LeftWheel = WheelchairType.RimLeft,
                    RightWheel = WheelchairType.RimRight,
                    GripStart = new Vector3(0.040f, 0.260f, 0.150f),
                    GripEnd = new Vector3(0.040f, 0.150f, 0.270f),
                    Recovery = 0.35f,
                    Elbow = new Vector3(0.55f, 0.85f, -0.40f),
                    LeanStart = new Vector3(0f, 1.350f, 0.050f),
                    LeanStartWeight = 0.30f,
                    LeanEnd = new Vector3(0f, 1.300f, 0.120f),
                    LeanEndWeight = 0.40f,
                },
                Feet = new FootProfile
                {
                    Position = new Vector3(0.165f, 0.170f, 0.460f),
                    Rotation = new Vector3(-92f, 180f, 0f),
                    RotationWeight = 1f,
                    Knee = new Vector3(0.14f, 0.75f, 0.9f),
                },
            },
        },
        Push = new PushProfile
        {
            Stand = new Vector3(0f, 0f, -0.950f),
            Handle = new Vector3(0.20f, 0.95f, -0.45f),
            Elbow = new Vector3(0.45f, 0.90f, -1.20f),
            Reach = 1.2f,
        },
    };
}
