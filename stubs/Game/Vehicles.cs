// Stand-in for the game's vehicles (LandVehicle, VehicleManager, VehicleSeat, Wheel, VehicleColor,
// VehicleFX) (the game is not available here). There is no physics: the driving step computes
// throttle, torque and steer from GameInput, and the vehicle rolls at Speed_Kmh, which the host sets.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.Core.Weather;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Storage;
using UnityEngine;

namespace Il2CppScheduleOne.Vehicles
{
    /// <summary>
    /// LandVehicle hooks its interactable's hover and interact events in Awake, so aiming at it
    /// sets a "Get in" or "Occupied" prompt and interacting seats the local player through Sit,
    /// which takes the driver seat when it is active and empty and otherwise the first active empty
    /// seat. Each Update runs throttle, then torque, then steering while the local player drives,
    /// then moves the vehicle forward by Speed_Kmh / 3.6 metres a second (36 km/h gives 10 m/s)
    /// unless its Rigidbody is kinematic, and finally snaps every occupant onto their seat. Leave
    /// clears the seat and the player's CurrentVehicle and puts the player at the first child of
    /// ExitPoints, or 1.5 units to the vehicle's left when there is none. VehicleManager finds
    /// prefabs by vehicleCode. VehicleColor puts one shared paint material into each listed
    /// material slot and rebuilds that material only when the colour changes.
    /// </summary>
    [Il2CppImplements(typeof(IWeatherEntity))]
    public class LandVehicle : NetworkBehaviour
    {
        public string vehicleCode = "";
        public string vehicleName = "";
        public float vehiclePrice;
        public float TopSpeed = 60f;
        public bool SpawnAsPlayerOwned;

        public float diffGearing = 1f;
        public AnimationCurve motorTorque = new AnimationCurve();
        public float BrakeForceMultiplier = 1f;
        public float handBrakeForce = 100f;
        public float maxSteeringAngle = 35f;
        public float steerRate = 60f;
        public float downforce = 10f;
        public float reverseMultiplier = 0.35f;

        public BoxCollider boundingBox;
        public Il2CppReferenceArray<WheelCollider> driveWheels;
        public Il2CppReferenceArray<WheelCollider> steerWheels;
        public Il2CppReferenceArray<WheelCollider> handbrakeWheels;
        public Il2CppReferenceArray<VehicleSeat> Seats;
        public StorageEntity Storage;
        public InteractableObject intObj;

        // Runtime state.
        [NonSerialized] public float currentThrottle;
        [NonSerialized] public float CurrentSteerAngle;
        [NonSerialized] public bool overrideControls;
        [NonSerialized] public float throttleOverride;
        [NonSerialized] public float steerOverride;
        [field: NonSerialized] public bool HandbrakeApplied { get; private set; }
        /// <summary>Signed speed, negative when reversing. Stand-in: the host sets it (no physics); the vehicle rolls at it.</summary>
        [field: NonSerialized] public float Speed_Kmh { get; set; }

        public float ActualMaxSteeringAngle => maxSteeringAngle;

        public VehicleSeat DriverSeat
        {
            get
            {
                if (Seats == null) return null;
                foreach (VehicleSeat s in Seats) if (s != null && s.isDriverSeat) return s;
                return Seats.Length > 0 ? Seats[0] : null;
            }
        }

        public bool IsOccupied
        {
            get
            {
                if (Seats == null) return false;
                foreach (VehicleSeat s in Seats) if (s != null && s.Occupant != null) return true;
                return false;
            }
        }

        public bool LocalPlayerIsDriver
        {
            get { VehicleSeat d = DriverSeat; return d != null && d.Occupant != null && d.Occupant.IsLocalPlayer; }
        }

        public bool IsPlayerOwned => SpawnAsPlayerOwned && IsSpawned;

        public void Awake()
        {
            // The vehicle's own interactable drives its hover and interact.
            if (intObj == null) return;
            intObj.onHovered.AddListener((Action)Hovered);
            intObj.onInteractStart.AddListener((Action)Interacted);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            EnvironmentHandler.RegisterWeatherEntity(this.Cast<IWeatherEntity>());
        }

        private void Update()
        {
            if (LocalPlayerIsDriver)
            {
                UpdateThrottle();
                ApplyThrottle();
                UpdateSteerAngle();
            }
            Rigidbody body = GetComponent<Rigidbody>();
            if (Speed_Kmh != 0f && (body == null || !body.isKinematic))
                transform.position = transform.position + transform.forward * (Speed_Kmh / 3.6f * Time.deltaTime);
            if (Seats != null)
                foreach (VehicleSeat s in Seats)
                    if (s != null && s.Occupant != null) s.Occupant.transform.position = s.transform.position;
        }

        /// <summary>currentThrottle from the drive axis, or from throttleOverride while overrideControls.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateThrottle()
        {
            if (overrideControls)
            {
                currentThrottle = throttleOverride;
                HandbrakeApplied = false;
                return;
            }
            bool typing = GameInput.IsTyping;
            currentThrottle = typing ? 0f : Mathf.Clamp(GameInput.VehicleDriveAxis, -1f, 1f);
            HandbrakeApplied = !typing && GameInput.GetButton(GameInput.ButtonCode.Handbrake);
        }

        /// <summary>Drive torque on every drive wheel: throttle x curve(speed) x diffGearing / 2; none under the handbrake.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyThrottle()
        {
            float speed = Mathf.Abs(Speed_Kmh);
            if (Speed_Kmh < -0.1f && currentThrottle < 0f && reverseMultiplier > 0f) speed /= reverseMultiplier;
            float torque = HandbrakeApplied || motorTorque == null ? 0f
                : currentThrottle * motorTorque.Evaluate(speed) * diffGearing / 2f;
            if (driveWheels != null)
                foreach (WheelCollider w in driveWheels) if (w != null) w.motorTorque = torque;
        }

        /// <summary>CurrentSteerAngle toward stick x ActualMaxSteeringAngle at steerRate degrees a second.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateSteerAngle()
        {
            float input = overrideControls ? steerOverride : GameInput.IsTyping ? 0f : GameInput.MotionAxis.x;
            CurrentSteerAngle = Mathf.MoveTowards(CurrentSteerAngle, Mathf.Clamp(input, -1f, 1f) * ActualMaxSteeringAngle,
                                                  steerRate * Time.deltaTime);
        }

        /// <summary>The local player aims at intObj: the prompt to get in.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Hovered()
        {
            if (intObj == null) return;
            bool free = FreeSeat() != null;
            intObj.SetMessage(free ? "Get in" : "Occupied");
            intObj.SetInteractableState(free ? InteractableObject.EInteractableState.Default
                                             : InteractableObject.EInteractableState.Invalid);
        }

        /// <summary>The local player presses interact on intObj: they get in.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Interacted()
        {
            EnterVehicle();
        }

        /// <summary>The local player gets in: the driver seat when free, else the first free seat.</summary>
        public void EnterVehicle() => Sit(Player.Local);

        /// <summary>The local player gets out at the first exit point.</summary>
        public void ExitVehicle() => Leave(Player.Local);

        public VehicleSeat FreeSeat()
        {
            if (Seats == null) return null;
            VehicleSeat d = DriverSeat;
            if (d != null && d.Occupant == null && d.gameObject.activeSelf) return d;
            foreach (VehicleSeat s in Seats) if (s != null && s.Occupant == null && s.gameObject.activeSelf) return s;
            return null;
        }

        /// <summary>Stand-in: seats any player (the local one, or a remote one as seen here). False when none is free.</summary>
        public bool Sit(Player p)
        {
            if (p == null || p.CurrentVehicle != null) return false;
            VehicleSeat seat = FreeSeat();
            if (seat == null) return false;
            seat.Occupant = p;
            p.CurrentVehicle = GetComponent<NetworkObject>();
            p.transform.position = seat.transform.position;
            return true;
        }

        /// <summary>Stand-in: the player leaves their seat in this vehicle. False when they were not in it.</summary>
        public bool Leave(Player p)
        {
            if (p == null || Seats == null) return false;
            foreach (VehicleSeat s in Seats)
            {
                if (s == null || s.Occupant != p) continue;
                s.Occupant = null;
                p.CurrentVehicle = null;
                Transform exits = transform.Find("ExitPoints");
                p.transform.position = exits != null && exits.childCount > 0 ? exits.GetChild(0).position
                                                                             : transform.TransformPoint(new Vector3(-1.5f, 0f, 0f));
                return true;
            }
            return false;
        }
    }

    public class VehicleManager : Il2CppScheduleOne.DevUtilities.NetworkSingleton<VehicleManager>
    {
        public List<LandVehicle> VehiclePrefabs = new List<LandVehicle>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Awake() { base.Awake(); }

        public LandVehicle GetVehiclePrefab(string vehicleCode)
        {
            foreach (LandVehicle v in VehiclePrefabs)
                if (v != null && v.vehicleCode == vehicleCode) return v;
            return null;
        }
    }

    public class VehicleSeat : MonoBehaviour
    {
        public bool isDriverSeat;
        [NonSerialized] public Player Occupant;
    }

    public class Wheel : MonoBehaviour
    {
        public WheelCollider wheelCollider;
        public Transform modelContainer;
        public Transform wheelModel;
        public Collider staticCollider;
        public bool DriftParticlesEnabled = true;
        public bool DriftAudioEnabled = true;
        public WheelDriftAudio DriftAudioSource;
    }

    /// <summary>The tyre squeal of a wheel: IsPlaying while its AudioSource (on it or a child) plays.</summary>
    public class WheelDriftAudio : MonoBehaviour
    {
        public bool IsPlaying
        {
            get { AudioSource s = GetComponentInChildren<AudioSource>(true); return s != null && s.isPlaying; }
        }
    }

    public class VehicleColor : MonoBehaviour
    {
        public class BodyMesh : Il2CppSystem.Object
        {
            public MeshRenderer Renderer;
            public int MaterialIndex;
        }

        public Il2CppReferenceArray<BodyMesh> BodyMeshes;
        /// <summary>The paint ApplyColor puts on the body.</summary>
        public Color color = new Color(0.8f, 0.1f, 0.1f);
        [NonSerialized] private Material _paint;

        /// <summary>Tints BodyMeshes[i].Renderer.sharedMaterials[MaterialIndex] with the paint colour.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyColor()
        {
            if (BodyMeshes == null) return;
            foreach (BodyMesh bm in BodyMeshes)
            {
                if (bm == null || bm.Renderer == null) continue;
                Il2CppReferenceArray<Material> mats = bm.Renderer.sharedMaterials;
                if (bm.MaterialIndex < 0 || bm.MaterialIndex >= mats.Length) continue;
                if (_paint == null || _paint.color != color)
                {
                    Material was = mats[bm.MaterialIndex];
                    _paint = new Material(was != null ? was.shader : Shader.Find("Universal Render Pipeline/Lit"))
                             { name = "VehiclePaint_" + ColorUtility.ToHtmlStringRGB(color) };
                    _paint.color = color;
                }
                mats[bm.MaterialIndex] = _paint;
                bm.Renderer.sharedMaterials = mats;
            }
        }
    }

    public class VehicleFX : MonoBehaviour
    {
        public Il2CppReferenceArray<ParticleSystem> exhaustFX;
    }
}
