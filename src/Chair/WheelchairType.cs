/*
 * Builds the wheelchair vehicle once, when the VehicleManager wakes, and registers it as a FishNet
 * spawnable. Build clones a stock donor vehicle under an inactive parent and keeps it inactive and
 * alive across scenes. Shrink then hides the donor's renderers, colliders, lights, audio and
 * storage visuals, and refits its body, entry trigger, wheels, seat, physics and torque. The
 * finished hull is held in _prefab, which Register and Spawn reuse. The constants here, such as
 * the code, frame name and pivot names, are shared with the Chassis profile and the model.
 */
using System;
using System.Linq;

using Il2CppFishNet;
using Il2CppFishNet.Managing.Object;
using Il2CppFishNet.Object;

using Il2CppInterop.Runtime.InteropTypes.Arrays;
using HarmonyLib;

using MelonLoader;

using UnityEngine;

using Object = UnityEngine.Object;
using LandVehicle = Il2CppScheduleOne.Vehicles.LandVehicle;
using VehicleManager = Il2CppScheduleOne.Vehicles.VehicleManager;
using VehicleSeat = Il2CppScheduleOne.Vehicles.VehicleSeat;
using Wheel = Il2CppScheduleOne.Vehicles.Wheel;

namespace Rollin.Chair;

/// <summary>
/// The Rollin Model wheelchair's vehicle type and its registration as a spawnable.
///
/// The prefab is a clone of the stock shitbox, stripped and refitted as the chair.
/// </summary>
internal static class WheelchairType
{
    /// <summary>
    /// Is compares vehicle codes to this value, and Shrink stamps it onto the clone, so every copy
    /// spawned from the prefab matches.
    /// </summary>
    internal const string Code = "rollin_wheelchair";

    /// <summary>The vehicle's display name.</summary>
    internal const string Name = "Wheelchair";

    /// <summary>The stock vehicle the chair is cloned from.</summary>
    private const string DonorCode = "shitbox";

    /// <summary>The frame name Chassis knows the chair's rig by.</summary>
    internal const string FrameName = "RollinModel";

    // Names of the wheel pivots the model and Chassis share.
    internal const string RimLeft = "RimPivot_L";
    internal const string RimRight = "RimPivot_R";
    /// <summary>
    /// Place uses these pivot names for the empty model pivots of the front wheels, as it does with
    /// the rim names for the rear wheels.
    /// </summary>
    internal const string CasterLeft = "CasterPivot_L";
    internal const string CasterRight = "CasterPivot_R";

    /// <summary>The chair's top speed.</summary>
    internal const float TopSpeedKmh = 10f;

    /// <summary>Height of the centre of mass above the hull's origin.</summary>
    private const float ComHeight = 0.22f;

    /// <summary>Local centre of the right big wheel; the left one mirrors it.</summary>
    internal static readonly Vector3 BigWheel = new(0.297f, 0.327f, -0.233f);

    /// <summary>Local centre of the right caster; the left one mirrors it.</summary>
    internal static readonly Vector3 Caster = new(0.28f, 0.099f, 0.306f);

    internal const float MassKg = 110f;
    /// <summary>
    /// With BigWheel.y at 0.327 plus Place's 0.02 lift, the wheel centre sits at 0.347, so the
    /// bottom of a 0.33 wheel is at 0.017 in hull space.
    /// </summary>
    internal const float BigRadius = 0.33f;
    internal const float CasterRadius = 0.1f;
    /// <summary>
    /// Given to every wheel collider as its suspension travel.
    /// </summary>
    private const float Suspension = 0.04f;

    /// <summary>Bottom of the seat's entry trigger.</summary>
    internal const float EnterFloor = 0.47f;

    /// <summary>Top of the seat's entry trigger.</summary>
    private const float EnterTop = 1.05f;

    /// <summary>The built hull, kept inactive.</summary>
    private static GameObject? _prefab;

    /// <summary>The layer the seat's interactor sits on.</summary>
    internal static int InteractionLayer { get; private set; }

    /// <summary>The built prefab's LandVehicle, once Build has run.</summary>
    internal static LandVehicle? Prefab => _prefab != null ? _prefab.GetComponent<LandVehicle>() : null;

    /// <summary>
    /// Null-safe, and the match must be exact and case-sensitive.
    /// </summary>
    internal static bool Is(LandVehicle? v) =>
        v != null && string.Equals(v.vehicleCode, Code, StringComparison.Ordinal);

    /// <summary>
    /// Called when the VehicleManager wakes: builds the hull once and registers it
    /// with FishNet as a spawnable.
    /// </summary>
    internal static void Register(VehicleManager manager)
    {
        if (manager == null)
        {
            Core.Log.Error("[Wheelchair] no VehicleManager - the wheelchair is not registered.");
            return;
        }

        // The hull is built only once. A later Awake reuses the kept prefab and only re-checks the
        // FishNet registration.
        if (_prefab == null && !Build(manager))
        {
            return;
        }

        // _prefab is set here, because a failed Build has already returned.
        var network = _prefab!.GetComponent<NetworkObject>();
        if (network == null)
        {
            Core.Log.Error("[Wheelchair] the hull has no NetworkObject - it cannot spawn.");
            return;
        }

        PrefabObjects? objects = InstanceFinder.NetworkManager?.SpawnablePrefabs;
        if (objects == null)
        {
            Core.Log.Error("[Wheelchair] FishNet's SpawnablePrefabs is not available - the wheelchair is not registered.");
            return;
        }

        // The existing entries are scanned first, so a repeated Awake never adds the hull twice.
        var count = objects.GetObjectCount();
        for (var i = 0; i < count; i++)
        {
            if (Compat.Interop.Same(objects.GetObject(true, i), network))
            {
                Core.Log.Msg("[Wheelchair] already spawnable at index " + i + ".");
                return;
            }
        }

        // The new entry's index is the count taken before adding. For example, with five prefabs
        // listed, the chair becomes #5.
        objects.AddObject(network, false);
        Core.Log.Msg("[Wheelchair] registered 'rollin_wheelchair' as FishNet spawnable #" + count
            + ", prefab id " + network.PrefabId + ".");
    }

    /// <summary>
    /// Clones the donor into the wheelchair hull, inactive and kept across scenes.
    /// </summary>
    private static bool Build(VehicleManager manager)
    {
        LandVehicle? donor = manager.GetVehiclePrefab(DonorCode);
        if (donor == null)
        {
            Core.Log.Error("[Wheelchair] donor '" + DonorCode + "' not found - the wheelchair is not registered.");
            return false;
        }

        // Cloned under an inactive parent, so Awake and Start do not fire on the copy.
        var staging = new GameObject("Rollin_InactiveStaging");
        staging.SetActive(false);

        GameObject clone;
        try
        {
            clone = Object.Instantiate(donor.gameObject, staging.transform, false);
            // The clone is switched off itself before it leaves the inactive staging parent, so it
            // stays inactive once unparented.
            clone.SetActive(false);
            // Unparenting makes the clone a root object, which Unity needs before
            // DontDestroyOnLoad can apply to it.
            clone.transform.SetParent(null, worldPositionStays: false);
        }
        finally
        {
            // The staging object is destroyed even if Instantiate throws. By then the clone has
            // already been moved out from under it.
            Object.DestroyImmediate(staging);
        }

        clone.name = "RollinWheelchair";
        // The hull is parked well below the origin, out of the way, while it is stored.
        clone.transform.position = new Vector3(0f, -100f, 0f);

        Object.DontDestroyOnLoad(clone);

        try
        {
            Shrink(clone.GetComponent<LandVehicle>());
        }
        catch (Exception e)
        {
            Core.Log.Error("[Wheelchair] shrinking the hull failed - the wheelchair is not registered: " + e);
            // The clone is dropped and _prefab stays null, so the next VehicleManager Awake tries
            // to build again.
            Object.DestroyImmediate(clone);
            return false;
        }

        _prefab = clone;

        Core.Log.Msg("[Wheelchair] built the 'rollin_wheelchair' hull from '" + DonorCode + "'.");
        return true;
    }

    /// <summary>The first child of <paramref name="root"/> named <paramref name="name"/>, at any depth.</summary>
    internal static Transform? Find(Transform root, string name)
    {
        // The search includes root itself and inactive children, and returns the first match in
        // GetComponentsInChildren order, or null if there is none.
        foreach (Transform t in root.GetComponentsInChildren<Transform>(includeInactive: true))
        {
            if (t.name == name)
            {
                return t;
            }
        }

        return null;
    }

    private static void Shrink(LandVehicle lv)
    {
        Transform hull = lv.transform;

        // Setting the code here means Is recognises every spawned copy, and the Start postfix
        // builds the chair's look.
        lv.vehicleCode = Code;
        lv.vehicleName = Name;

        lv.vehiclePrice = 0f;
        lv.TopSpeed = TopSpeedKmh;
        lv.SpawnAsPlayerOwned = true;

        // The interactor is looked up before the collider pass because its colliders are the only
        // non-wheel ones kept enabled.
        Transform? interactor = Find(hull, "IntObj");
        // Renderers are disabled, not destroyed, so the donor's hierarchy and references stay
        // intact.
        var bodyParts = hull.GetComponentsInChildren<Renderer>(includeInactive: true);
        for (var i = 0; i < bodyParts.Length; i++)
        {
            bodyParts[i].enabled = false;
        }

        // Every collider but the wheels' and the interactor's is switched off.
        Collider[] bodyColliders = hull.GetComponentsInChildren<Collider>(includeInactive: true);
        for (var i = 0; i < bodyColliders.Length; i++)
        {
            if (Compat.Interop.As<WheelCollider>(bodyColliders[i]) != null)
            {
                continue;
            }

            // When the donor has no IntObj, every collider other than the wheel colliders is
            // disabled.
            bool keep = interactor != null &&
                (bodyColliders[i].transform == interactor ||
                 bodyColliders[i].transform.IsChildOf(interactor));
            bodyColliders[i].enabled = keep;
        }

        Light[] lights = hull.GetComponentsInChildren<Light>(includeInactive: true);
        for (var i = 0; i < lights.Length; i++)
        {
            lights[i].enabled = false;
        }

        // The donor's audio is silenced.
        AudioSource[] sources = hull.GetComponentsInChildren<AudioSource>(includeInactive: true);
        for (var i = 0; i < sources.Length; i++)
        {
            sources[i].enabled = false;
            sources[i].playOnAwake = false;
        }

        Il2CppScheduleOne.Storage.StorageEntityVisualizer[] visualizers =
            hull.GetComponentsInChildren<Il2CppScheduleOne.Storage.StorageEntityVisualizer>(includeInactive: true);
        for (var i = 0; i < visualizers.Length; i++)
        {
            visualizers[i].enabled = false;
        }

        // A box collider for the chair's body.
        GameObject body = new("RollinBody");
        body.transform.SetParent(hull, worldPositionStays: false);
        body.layer = hull.gameObject.layer;
        BoxCollider bodyCollider = body.AddComponent<BoxCollider>();
        bodyCollider.center = new Vector3(0f, 0.68f, -0.06f);
        bodyCollider.size = new Vector3(0.62f, 0.72f, 0.72f);

        if (interactor != null)
        {
            interactor.SetParent(hull, worldPositionStays: false);
            // With the sensor centred here and 0.58 tall (1.05 - 0.47), the trigger spans 0.76 ±
            // 0.29, which is exactly EnterFloor to EnterTop in hull space.
            interactor.localPosition = new Vector3(0f, 0.76f, 0f);
            interactor.localRotation = Quaternion.identity;

            // The entry trigger spans EnterFloor to EnterTop.
            BoxCollider[] sensors = interactor.GetComponentsInChildren<BoxCollider>(includeInactive: true);
            for (var i = 0; i < sensors.Length; i++)
            {
                sensors[i].enabled = true;
                sensors[i].isTrigger = true;
                sensors[i].center = Vector3.zero;
                sensors[i].size = new Vector3(0.7f, EnterTop - EnterFloor, 0.9f);
                // Only the sensor's own scale is reset, so its size is not stretched by the
                // donor's local scale.
                sensors[i].transform.localScale = Vector3.one;

                // This keeps the last sensor's layer, and stays 0 if the interactor has no box
                // colliders.
                InteractionLayer = sensors[i].gameObject.layer;
            }
        }
        else
        {
            Core.Log.Warning("[Wheelchair] the donor has no IntObj - nobody can get in.");
        }

        // Wheels and Seat throw when the donor lacks named wheels or any seat. Build catches the
        // exception and discards the clone.
        Wheels(lv);
        Seat(lv);

        Rigidbody hullBody = lv.GetComponent<Rigidbody>();
        hullBody.mass = MassKg;
        hullBody.drag = 0.15f;

        // Low, near the seat.
        hullBody.angularDrag = 2f;
        // The hull's CenterOfMass child, if present, is moved to the same local point that is set
        // on the Rigidbody below.
        var centreOfMass = new Vector3(0f, ComHeight, -0.02f);
        Transform? central = Find(hull, "CenterOfMass");
        if (central != null)
        {
            central.localPosition = centreOfMass;
        }

        // Rigidbody.centerOfMass is in this body's local space.
        hullBody.centerOfMass = centreOfMass;

        // Rear-wheel drive only.
        lv.diffGearing = 1f;
        // Torque is 100 at rest, 90 at 7, 40 at the top speed of 10, and 0 at 11.5, so drive fades
        // out just past TopSpeedKmh.
        AnimationCurve curve = new();
        curve.AddKey(0f, 100f);
        curve.AddKey(7f, 90f);
        curve.AddKey(TopSpeedKmh, 40f);
        curve.AddKey(TopSpeedKmh + 1.5f, 0f);
        lv.motorTorque = curve;

        lv.BrakeForceMultiplier = 0.06f;
        lv.handBrakeForce = 60f;
        lv.maxSteeringAngle = 45f;
        lv.downforce = 0f;
        lv.reverseMultiplier = 0.6f;

        // The box is reset to 0.7 × 1.1 × 0.9 centred at 0.55, so it spans from the hull's origin
        // up to 1.1.
        if (lv.boundingBox != null)
        {
            lv.boundingBox.transform.localPosition = Vector3.zero;
            lv.boundingBox.transform.localRotation = Quaternion.identity;
            lv.boundingBox.transform.localScale = Vector3.one;
            lv.boundingBox.center = new Vector3(0f, 0.55f, 0f);
            lv.boundingBox.size = new Vector3(0.7f, 1.1f, 0.9f);
        }

        Transform? eye = Find(hull, "CameraOrigin");
        if (eye != null)
        {
            eye.localPosition = new Vector3(0f, 1.2f, 0f);
        }
    }

    /// <summary>
    /// Moves the donor's four wheels onto the chair: two casters in front, the two
    /// big wheels behind, which alone drive and hold the handbrake.
    /// </summary>
    private static void Wheels(LandVehicle lv)
    {
        Transform hull = lv.transform;

        Wheel? frontLeft = null;
        Wheel? frontRight = null;
        Wheel? rearLeft = null;
        Wheel? rearRight = null;

        Wheel[] wheels = hull.GetComponentsInChildren<Wheel>(includeInactive: true);
        for (var i = 0; i < wheels.Length; i++)
        {
            // Names are lower-cased and stripped of underscores and spaces, so "Wheel_FL" becomes
            // "wheelfl". The first tag found wins, and a later wheel with the same tag replaces an
            // earlier one.
            string id = wheels[i].name.ToLowerInvariant().Replace("_", "").Replace(" ", "");
            if (id.Contains("fl"))
            {
                frontLeft = wheels[i];
            }
            else if (id.Contains("fr"))
            {
                frontRight = wheels[i];
            }
            else if (id.Contains("rl"))
            {
                rearLeft = wheels[i];
            }
            else if (id.Contains("rr"))
            {
                rearRight = wheels[i];
            }
        }

        if (frontLeft == null || frontRight == null || rearLeft == null || rearRight == null)
        {
            throw new InvalidOperationException("the donor's wheels are not named FL/FR/RL/RR");
        }

        // The left wheels mirror the right-hand centres by negating x.
        Place(lv, frontLeft, new Vector3(-Caster.x, Caster.y, Caster.z), CasterRadius, CasterLeft);
        Place(lv, frontRight, Caster, CasterRadius, CasterRight);
        Place(lv, rearLeft, new Vector3(-BigWheel.x, BigWheel.y, BigWheel.z), BigRadius, RimLeft);
        Place(lv, rearRight, BigWheel, BigRadius, RimRight);

        // The rear big wheels drive and take the handbrake, and the front casters steer.
        lv.driveWheels = Compat.Interop.Arr(new[] { rearLeft.wheelCollider, rearRight.wheelCollider });
        lv.steerWheels = Compat.Interop.Arr(new[] { frontLeft.wheelCollider, frontRight.wheelCollider });
        lv.handbrakeWheels = Compat.Interop.Arr(new[] { rearLeft.wheelCollider, rearRight.wheelCollider });
    }

    private static void Place(LandVehicle lv, Wheel w, Vector3 centre, float radius, string pivotName)
    {
        Transform hull = lv.transform;

        w.transform.SetParent(hull, worldPositionStays: false);
        // The 0.02 lift also applies to casters: 0.099 + 0.02 = 0.119, so a 0.1 caster's bottom
        // sits at 0.019.
        w.transform.localPosition = centre + (Vector3.up * 0.02f);
        w.transform.localRotation = Quaternion.identity;
        w.transform.localScale = Vector3.one;

        WheelCollider collider = w.wheelCollider;
        if (collider.transform != w.transform)
        {
            // A collider on a child of the wheel is reset to the wheel's own place.
            collider.transform.localPosition = Vector3.zero;
            collider.transform.localRotation = Quaternion.identity;
            collider.transform.localScale = Vector3.one;
        }

        collider.center = Vector3.zero;
        collider.radius = radius;
        collider.mass = 2f;
        collider.suspensionDistance = Suspension;
        // JointSpring is a struct, so it is copied, changed, and assigned back to take effect.
        JointSpring spring = collider.suspensionSpring;
        spring.spring = 9000f;
        spring.damper = 900f;
        spring.targetPosition = 0.5f;
        collider.suspensionSpring = spring;
        // Forces are applied at ComHeight, the same 0.22 height as the centre of mass.
        collider.forceAppPointDistance = ComHeight;

        // These empty pivots carry the rig names (for example RimPivot_L), which the Chassis
        // profile's LeftWheel and RightWheel refer to.
        Transform container = new GameObject(pivotName + "_Container").transform;
        container.SetParent(w.transform, worldPositionStays: false);
        Transform model = new GameObject(pivotName).transform;
        model.SetParent(container, worldPositionStays: false);

        // The wheel's model container and model are empty pivots, named for the rig.
        w.modelContainer = container;
        w.wheelModel = model;
        w.DriftParticlesEnabled = false;

        // The tyre sound is the drift audio's own source.
        AudioSource? tyre = null;
        if (w.DriftAudioSource != null)
        {
            tyre = w.DriftAudioSource.GetComponentInChildren<AudioSource>(includeInactive: true);
        }

        if (tyre != null)
        {
            tyre.enabled = true;
        }
        else
        {
            Core.Log.Warning("[Wheelchair] wheel " + w.name + " has no tyre sound - it slides silently.");
        }

        // Drift audio is enabled only when a tyre source was found.
        w.DriftAudioEnabled = tyre != null;

        if (w.staticCollider != null)
        {
            w.staticCollider.enabled = false;
        }
    }

    /// <summary>Keeps the driver's seat, moved onto the chair; the other seats are switched off.</summary>
    private static void Seat(LandVehicle lv)
    {
        Il2CppReferenceArray<VehicleSeat>? seats = lv.Seats;
        if (seats == null || seats.Length == 0)
        {
            throw new InvalidOperationException("the donor has no seats");
        }

        VehicleSeat? driver = null;
        for (var i = 0; i < seats.Length; i++)
        {
            VehicleSeat seat = seats[i];
            if (seat != null && seat.isDriverSeat)
            {
                driver = seat;
                break;
            }
        }

        if (driver == null)
        {
            // Seat index 0 is used without a null check.
            driver = seats[0]; // No seat is marked as the driver's: the first one is taken.
        }

        driver.transform.SetParent(lv.transform, worldPositionStays: false);
        // The seat is placed 0.5 above the hull's origin and 0.12 behind it.
        driver.transform.localPosition = new Vector3(0f, 0.5f, -0.12f);
        driver.transform.localRotation = Quaternion.identity;
        driver.transform.localScale = Vector3.one;

        for (var i = 0; i < seats.Length; i++)
        {
            VehicleSeat seat = seats[i];
            if (seat != null && seat != driver)
            {
                seat.gameObject.SetActive(false);
            }
        }

        // Seats is replaced by a one-element array, so the driver is always index 0.
        lv.Seats = Compat.Interop.Arr(new[] { driver });

        Transform? exits = Find(lv.transform, "ExitPoints");
        if (exits == null)
        {
            Core.Log.Warning("[Wheelchair] the donor has no ExitPoints - leaving drops the player at the car's old doors.");
            return;
        }

        exits.SetParent(lv.transform, worldPositionStays: false);
        exits.localPosition = Vector3.zero;
        exits.localRotation = Quaternion.identity;
        exits.localScale = Vector3.one;

        Vector3[] sides = new[]
        {
            new Vector3(-0.85f, 1f, 0f),
            new Vector3(0.85f, 1f, 0f),
            new Vector3(0f, 1f, -1f),
            new Vector3(0f, 1f, 1f),
        };

        for (var i = 0; i < exits.childCount; i++)
        {
            // Children 0 to 3 go left, right, behind and in front (casters sit at +z), and any
            // further child reuses the last spot, in front.
            exits.GetChild(i).localPosition = sides[Mathf.Min(i, sides.Length - 1)];
            exits.GetChild(i).localRotation = Quaternion.identity;
        }
    }

    [HarmonyPatch(typeof(VehicleManager), "Awake")]
    private static class RegisterOnAwake
    {
        /// <summary>
        /// Harmony applies this by its name, Postfix. A failure is logged, and VehicleManager.Awake
        /// still completes.
        /// </summary>
        private static void Postfix(VehicleManager __instance)
        {
            try { Register(__instance); }
            catch (Exception e) { Core.Log.Error("[Wheelchair] registration failed: " + e); }
        }
    }
}
