// Stand-in content for the game's world, scene "Main" (the game is not available here), and the
// stand-in-only controls a test or the person at the terminal uses to play. Missing art is a blank
// placeholder: every mesh is a plain box with bounds.
using System;
using System.IO;
using Il2CppFishNet;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.Core.Weather;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Lighting;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Il2CppScheduleOne
{
    /// <summary>
    /// Builds scene "Main" from code once the registered builder runs: a ground collider, two prop
    /// wheelchairs, shelf decor, the game's manager singletons, a gasoline item, a local and a
    /// remote player, an umbrella resource and a vehicle manager with five donor vehicle prefabs,
    /// every visible part a bounds-only box with a flat-coloured material. Install must run first,
    /// since Build hands the save folder it fixes to LoadManager. Player ObjectIds depend on
    /// InstanceFinder.IsServer, so both machines give the same player the same id. The public
    /// members after the builders drive a session without real input: aiming the camera, pressing
    /// interact, seating or unseating the remote player, setting a vehicle's speed and saving.
    /// </summary>
    public static class GameWorld
    {
        public const string SceneName = "Main";
        /// <summary>ObjectIds of the two players: the host's and the client's, the same on both machines.</summary>
        public const int HostPlayerId = 0, ClientPlayerId = 1;
        public const string UmbrellaPath = "equippables/umbrella/Umbrella_TP";
        public const int InteractionLayer = 9;

        /// <summary>The save folder LoadManager reports.</summary>
        public static string SaveFolder { get; private set; }

        /// <summary>Registers scene "Main"'s content; safe to call again (the last folder wins).</summary>
        public static void Install(string saveFolder)
        {
            SaveFolder = Path.GetFullPath(saveFolder);
            Directory.CreateDirectory(SaveFolder);
            // Unity's SceneManager has no RegisterContent method; here Build is handed over as the
            // scene's content, in place of a scene authored in the editor.
            SceneManager.RegisterContent(SceneName, Build);
        }

        // ---- the world ----------------------------------------------------------------------

        private static void Build()
        {
            GameInput.MotionAxis = Vector2.zero;
            GameInput.VehicleDriveAxis = 0f;
            GameInput.IsTyping = false;

            GameObject ground = new GameObject("Ground");
            BoxCollider g = ground.AddComponent<BoxCollider>();
            g.center = new Vector3(0f, -0.5f, 0f);
            g.size = new Vector3(400f, 1f, 400f);

            // Props first: their keys are built from their index among the scene's roots. The second
            // stands within reach (2.5 m) of someone seated in a chair made from the first.
            Wheelchair("Wheelchair", new Vector3(0f, 0f, 2f), 180f);
            Wheelchair("Wheelchair (1)", new Vector3(2f, 0f, 2f), 180f);
            Decor();

            Manager<GameInput>("GameInput");
            Manager<InteractionManager>("Interaction");
            Manager<EnvironmentHandler>("EnvironmentHandler");
            Manager<LoadManager>("LoadManager").LoadedGameFolderPath = SaveFolder;
            Manager<SaveManager>("SaveManager");
            Manager<QuestManager>("QuestManager");
            Registry registry = Manager<Registry>("Registry");
            registry.ItemRegistry.Add(Gasoline());

            // The host's player is spawned as 0 and the client's as 1 on both machines.
            bool host = InstanceFinder.IsServer;
            PlayerObject("LocalPlayer", true, new Vector3(0f, 0.9f, 0f), host ? HostPlayerId : ClientPlayerId);
            PlayerObject("RemotePlayer", false, new Vector3(2.5f, 0.9f, -1f), host ? ClientPlayerId : HostPlayerId);

            if (Resources.Load<GameObject>(UmbrellaPath) == null) Umbrella();

            // The manager wakes last, with its prefabs in place.
            GameObject vmObject = new GameObject("VehicleManager");
            vmObject.SetActive(false);
            VehicleManager vm = vmObject.AddComponent<VehicleManager>();
            vm.VehiclePrefabs.Add(Shitbox());
            vm.VehiclePrefabs.Add(WheelCar("cheetah", "Cheetah", "SportsCarWheel_FL", "Sports car wheel", "sports car wheel"));
            vm.VehiclePrefabs.Add(WheelCar("hounddog", "Hounddog", "MuscleCarWheel_FR", "Muscle Car Wheel", "muscle car wheel"));
            vm.VehiclePrefabs.Add(Bruiser("bruiser", false));
            vm.VehiclePrefabs.Add(Bruiser("bruiser_police", true));
            vmObject.SetActive(true);
        }

        private static T Manager<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();

        // A prop wheelchair: a body with a frame whose submeshes sit at the grip, the armrests and the footrest.
        private static void Wheelchair(string name, Vector3 at, float yaw)
        {
            GameObject root = new GameObject(name);
            root.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, yaw, 0f));
            root.AddComponent<Rigidbody>().mass = 15f;
            BoxCollider solid = root.AddComponent<BoxCollider>();
            solid.center = new Vector3(0f, 0.5f, 0f);
            solid.size = new Vector3(0.65f, 1f, 0.8f);

            Transform chair = Node("wheelchair", root.transform, Vector3.zero);
            Mesh frame = Box("SM_Wheelchair_Frame", new Vector3(0f, 0.6f, -0.02f), new Vector3(0.6f, 1.1f, 0.75f));
            frame.subMeshCount = 5;
            SubMesh(frame, 1, new Vector3(0f, 1.1f, -0.3f), new Vector3(0.44f, 0.05f, 0.08f));     // grip
            SubMesh(frame, 2, new Vector3(-0.27f, 0.78f, 0f), new Vector3(0.05f, 0.05f, 0.35f));   // armrest L
            SubMesh(frame, 3, new Vector3(0.27f, 0.78f, 0f), new Vector3(0.05f, 0.05f, 0.35f));    // armrest R
            SubMesh(frame, 4, new Vector3(0f, 0.15f, 0.35f), new Vector3(0.4f, 0.04f, 0.15f));     // footrest
            Draw(Node("Frame", chair, Vector3.zero), frame, Mat("Wheelchair_Frame", 0.6f, 0.6f, 0.65f),
                 Mat("Wheelchair_Grip", 0.1f, 0.1f, 0.1f), Mat("Wheelchair_Armrest", 0.15f, 0.15f, 0.15f),
                 Mat("Wheelchair_Armrest", 0.15f, 0.15f, 0.15f), Mat("Wheelchair_Footrest", 0.2f, 0.2f, 0.2f));
            Material tyre = Mat("Wheelchair_Tyre", 0.05f, 0.05f, 0.05f);
            Draw(Node("Wheel", chair, new Vector3(0.3f, 0.33f, -0.23f)), Box("SM_Wheelchair_Wheel", Vector3.zero, new Vector3(0.04f, 0.66f, 0.66f)), tyre);
            Draw(Node("Wheel (1)", chair, new Vector3(-0.3f, 0.33f, -0.23f)), Box("SM_Wheelchair_Wheel", Vector3.zero, new Vector3(0.04f, 0.66f, 0.66f)), tyre);
            Draw(Node("SmallWheel", chair, new Vector3(0.28f, 0.1f, 0.3f)), Box("SM_Wheelchair_Caster", Vector3.zero, new Vector3(0.03f, 0.2f, 0.2f)), tyre);
            Draw(Node("SmallWheel (1)", chair, new Vector3(-0.28f, 0.1f, 0.3f)), Box("SM_Wheelchair_Caster", Vector3.zero, new Vector3(0.03f, 0.2f, 0.2f)), tyre);
        }

        // Loaded objects GameMeshes takes meshes from by name.
        private static void Decor()
        {
            Transform shelf = new GameObject("Shelf").transform;
            shelf.position = new Vector3(12f, 0f, 12f);
            Transform box = Node("smallbox", shelf, Vector3.zero);
            Draw(Node("Box", box, new Vector3(0f, 0.15f, 0f)), Box("SM_SmallBox", Vector3.zero, new Vector3(0.4f, 0.3f, 0.3f)), Mat("Cardboard", 0.6f, 0.45f, 0.3f));
            Draw(Node("SM_Item_Radio_01", shelf, new Vector3(1f, 0f, 0f)), Box("SM_Item_Radio_01", new Vector3(0f, 0.09f, 0f), new Vector3(0.3f, 0.18f, 0.1f)), Mat("Radio", 0.2f, 0.2f, 0.2f));
            Transform gnome = Node("gnome", shelf, new Vector3(2f, 0f, 0f));
            Draw(Node("Body", gnome, Vector3.zero), Box("SM_Gnome_Body", new Vector3(0f, 0.15f, 0f), new Vector3(0.2f, 0.3f, 0.2f)), Mat("Gnome_Coat", 0.2f, 0.3f, 0.7f));
            Draw(Node("Hat", gnome, new Vector3(0f, 0.38f, 0f)), Box("SM_Gnome_Hat", Vector3.zero, new Vector3(0.14f, 0.16f, 0.14f)), Mat("Gnome_Hat", 0.8f, 0.1f, 0.1f));
            Draw(Node("Beard", gnome, new Vector3(0f, 0.24f, 0.09f)), Box("SM_Gnome_Beard", Vector3.zero, new Vector3(0.12f, 0.1f, 0.04f)), Mat("Gnome_Beard", 0.95f, 0.95f, 0.95f));
        }

        // The gasoline item, with a stored model holding a jerry can.
        private static ItemDefinition Gasoline()
        {
            GameObject stored = new GameObject("Gasoline_Stored");
            stored.SetActive(false);
            StoredItem model = stored.AddComponent<StoredItem>();
            Draw(Node("jerry can", stored.transform, Vector3.zero), Box("SM_JerryCan", new Vector3(0f, 0.17f, 0f), new Vector3(0.16f, 0.34f, 0.26f)), Mat("JerryCan_Red", 0.7f, 0.05f, 0.05f));
            return new StorableItemDefinition { name = "Gasoline", ID = "gasoline", StoredItem = model };
        }

        // The umbrella model, a Resources asset (made once; assets outlive scenes).
        private static void Umbrella()
        {
            GameObject tp = new GameObject("Umbrella_TP");
            Draw(Node("Umbrella (Static)", tp.transform, Vector3.zero), Box("SM_Umbrella", new Vector3(0f, 0.25f, 0f), new Vector3(1f, 0.5f, 1f)), Mat("Umbrella", 0.9f, 0.2f, 0.3f));
            Resources.Register(UmbrellaPath, tp);
        }

        // A player: NetworkObject, Player, an avatar with a humanoid head and a small hair renderer;
        // the local one also moves (PlayerMovement) and sees (the main camera).
        private static Player PlayerObject(string name, bool local, Vector3 at, int id)
        {
            GameObject go = new GameObject(name);
            go.SetActive(false);
            go.transform.position = at;
            NetworkObject nob = go.AddComponent<NetworkObject>();
            Player p = go.AddComponent<Player>();
            p.IsLocalPlayer = local;
            CharacterController cc = go.AddComponent<CharacterController>();
            cc.height = 1.8f;

            Transform av = Node("Avatar", go.transform, new Vector3(0f, -0.9f, 0f));
            Il2CppScheduleOne.AvatarFramework.Avatar avatar = av.gameObject.AddComponent<Il2CppScheduleOne.AvatarFramework.Avatar>();
            avatar.Animation = av.gameObject.AddComponent<AvatarAnimation>();
            Animator anim = av.gameObject.AddComponent<Animator>();
            avatar.Animation._animator = anim;
            Transform hips = Node("Hips", av, new Vector3(0f, 1f, 0f));
            Transform spine = Node("Spine", hips, new Vector3(0f, 0.3f, 0f));
            Transform head = Node("Head", spine, new Vector3(0f, 0.35f, 0f));
            anim.SetBoneTransform(HumanBodyBones.Head, head);
            Draw(Node("Body", av, Vector3.zero), Box("SM_Avatar_Body", new Vector3(0f, 0.85f, 0f), new Vector3(0.5f, 1.7f, 0.3f)), Mat("Skin", 0.8f, 0.6f, 0.5f));
            Draw(Node("Hair", head, new Vector3(0f, 0.12f, 0f)), Box("SM_Avatar_Hair", Vector3.zero, new Vector3(0.2f, 0.08f, 0.22f)), Mat("Hair", 0.3f, 0.2f, 0.1f));
            p.Avatar = avatar;

            if (local)
            {
                go.AddComponent<PlayerMovement>().Controller = cc;
                GameObject cam = new GameObject("Main Camera");
                cam.transform.SetParent(go.transform, false);
                cam.transform.localPosition = new Vector3(0f, 0.7f, 0f);
                cam.tag = "MainCamera";
                cam.AddComponent<Camera>();
                cam.AddComponent<PlayerCamera>();
            }
            go.SetActive(true);
            Wire.AddSpawned(nob, id);
            return p;
        }

        // The donor the wheelchair is cloned from: everything the mod strips and refits.
        private static LandVehicle Shitbox()
        {
            GameObject go = new GameObject("Shitbox");
            go.SetActive(false);
            go.AddComponent<NetworkObject>();
            go.AddComponent<Rigidbody>().mass = 900f;
            LandVehicle lv = go.AddComponent<LandVehicle>();
            lv.vehicleCode = "shitbox";
            lv.vehicleName = "Shitbox";
            lv.vehiclePrice = 12800f;
            lv.TopSpeed = 60f;
            lv.motorTorque = new AnimationCurve();
            lv.motorTorque.AddKey(0f, 300f);
            lv.motorTorque.AddKey(50f, 200f);
            lv.motorTorque.AddKey(65f, 0f);
            go.AddComponent<AudioSource>();
            Transform t = go.transform;

            Material paint = Mat("Shitbox_Body", 0.5f, 0.55f, 0.4f);
            Transform body = Node("Body", t, Vector3.zero);
            MeshRenderer bodyRenderer = Draw(body, Box("SM_Shitbox_Body", new Vector3(0f, 0.9f, 0f), new Vector3(1.8f, 1.4f, 4f)), paint, Mat("Shitbox_Glass", 0.2f, 0.3f, 0.4f));
            BoxCollider shell = body.gameObject.AddComponent<BoxCollider>();
            shell.center = new Vector3(0f, 0.9f, 0f);
            shell.size = new Vector3(1.8f, 1.4f, 4f);
            VehicleColor colour = go.AddComponent<VehicleColor>();
            colour.BodyMeshes = new Il2CppReferenceArray<VehicleColor.BodyMesh>(new[] { new VehicleColor.BodyMesh { Renderer = bodyRenderer, MaterialIndex = 0 } });

            Wheel fl = CarWheel(t, "Wheel_FL", new Vector3(-0.8f, 0.35f, 1.3f));
            Wheel fr = CarWheel(t, "Wheel_FR", new Vector3(0.8f, 0.35f, 1.3f));
            Wheel rl = CarWheel(t, "Wheel_RL", new Vector3(-0.8f, 0.35f, -1.3f));
            Wheel rr = CarWheel(t, "Wheel_RR", new Vector3(0.8f, 0.35f, -1.3f));
            lv.driveWheels = new Il2CppReferenceArray<WheelCollider>(new[] { fl.wheelCollider, fr.wheelCollider });
            lv.steerWheels = new Il2CppReferenceArray<WheelCollider>(new[] { fl.wheelCollider, fr.wheelCollider });
            lv.handbrakeWheels = new Il2CppReferenceArray<WheelCollider>(new[] { rl.wheelCollider, rr.wheelCollider });

            Transform seats = Node("Seats", t, Vector3.zero);
            VehicleSeat driver = Node("DriverSeat", seats, new Vector3(-0.4f, 0.8f, 0f)).gameObject.AddComponent<VehicleSeat>();
            driver.isDriverSeat = true;
            VehicleSeat passenger = Node("PassengerSeat", seats, new Vector3(0.4f, 0.8f, 0f)).gameObject.AddComponent<VehicleSeat>();
            lv.Seats = new Il2CppReferenceArray<VehicleSeat>(new[] { driver, passenger });

            Transform intObj = Node("IntObj", t, new Vector3(0f, 0.9f, 0f));
            intObj.gameObject.layer = InteractionLayer;
            BoxCollider sensor = intObj.gameObject.AddComponent<BoxCollider>();
            sensor.isTrigger = true;
            sensor.size = new Vector3(2f, 1.5f, 4.2f);
            lv.intObj = intObj.gameObject.AddComponent<InteractableObject>();
            lv.intObj.MaxInteractionRange = 3f;
            lv.intObj.SetMessage("Get in");

            Transform exits = Node("ExitPoints", t, Vector3.zero);
            Node("ExitPoint_L", exits, new Vector3(-1.5f, 0.9f, 0f));
            Node("ExitPoint_R", exits, new Vector3(1.5f, 0.9f, 0f));
            Node("CenterOfMass", t, new Vector3(0f, 0.5f, 0f));
            Node("CameraOrigin", t, new Vector3(0f, 1.8f, 0f));
            BoxCollider bounds = Node("boundingBox", t, Vector3.zero).gameObject.AddComponent<BoxCollider>();
            bounds.isTrigger = true;
            bounds.center = new Vector3(0f, 0.9f, 0f);
            bounds.size = new Vector3(1.9f, 1.6f, 4.2f);
            lv.boundingBox = bounds;

            Transform trunk = Node("Storage", t, new Vector3(0f, 0.8f, -1.7f));
            StorageEntity storage = trunk.gameObject.AddComponent<StorageEntity>();
            storage.StorageEntityName = "Trunk";
            storage.SlotCount = 8;
            for (int i = 0; i < 8; i++) storage.ItemSlots.Add(new ItemSlot());
            trunk.gameObject.AddComponent<StorageEntityVisualizer>();
            lv.Storage = storage;

            Transform fx = Node("VehicleFX", t, Vector3.zero);
            GameObject exhaust = Node("Exhaust", fx, new Vector3(0.5f, 0.3f, -2f)).gameObject;
            ParticleSystem smoke = exhaust.AddComponent<ParticleSystem>();
            exhaust.AddComponent<ParticleSystemRenderer>().sharedMaterial = Mat("Smoke", 0.5f, 0.5f, 0.5f);
            fx.gameObject.AddComponent<VehicleFX>().exhaustFX = new Il2CppReferenceArray<ParticleSystem>(new[] { smoke });

            Node("Headlight", t, new Vector3(0f, 0.8f, 2f)).gameObject.AddComponent<Light>().type = LightType.Spot;
            return lv;
        }

        private static Wheel CarWheel(Transform car, string name, Vector3 at)
        {
            Transform t = Node(name, car, at);
            Wheel w = t.gameObject.AddComponent<Wheel>();
            w.wheelCollider = t.gameObject.AddComponent<WheelCollider>();
            w.wheelCollider.radius = 0.35f;
            w.modelContainer = Node("ModelContainer", t, Vector3.zero);
            w.wheelModel = Draw(Node("Model", w.modelContainer, Vector3.zero), Box("SM_Shitbox_Wheel", Vector3.zero, new Vector3(0.2f, 0.7f, 0.7f)), Mat("Tyre", 0.05f, 0.05f, 0.05f)).transform;
            GameObject drift = Node("DriftAudio", t, Vector3.zero).gameObject;
            w.DriftAudioSource = drift.AddComponent<WheelDriftAudio>();
            drift.AddComponent<AudioSource>().playOnAwake = false;
            BoxCollider fixedCollider = Node("StaticCollider", t, Vector3.zero).gameObject.AddComponent<BoxCollider>();
            fixedCollider.size = new Vector3(0.2f, 0.7f, 0.7f);
            w.staticCollider = fixedCollider;
            return w;
        }

        // A vehicle known only for one wheel mesh, at root/<wheel>/ModelContainer/Model/<model>/<mesh>.
        private static LandVehicle WheelCar(string code, string name, string wheel, string model, string mesh)
        {
            LandVehicle lv = Car(code, name);
            Transform m = Node("Model", Node("ModelContainer", Node(wheel, lv.transform, new Vector3(-0.8f, 0.35f, 1.3f)), Vector3.zero), Vector3.zero);
            Draw(Node(mesh, Node(model, m, Vector3.zero), Vector3.zero), Box(mesh, Vector3.zero, new Vector3(0.25f, 0.7f, 0.7f)),
                 Mat(name + "_Rim", 0.8f, 0.8f, 0.85f), Mat(name + "_Tyre", 0.05f, 0.05f, 0.05f));
            return lv;
        }

        // The SUV: a tailpipe at SUV/suv/TailPipe; the police one has SUV/Lightbar/lightbar with Red and Blue
        // lenses and a PoliceLight on Lightbar (the lightbar's parent).
        private static LandVehicle Bruiser(string code, bool police)
        {
            LandVehicle lv = Car(code, police ? "Bruiser (Police)" : "Bruiser");
            Transform suv = Node("SUV", lv.transform, Vector3.zero);
            Transform shell = Node("suv", suv, Vector3.zero);
            Draw(shell, Box("SM_SUV", new Vector3(0f, 1f, 0f), new Vector3(2f, 1.7f, 4.6f)), Mat("SUV_Body", 0.1f, 0.1f, 0.12f));
            Draw(Node("TailPipe", shell, new Vector3(0.6f, 0.35f, -2.3f)), Box("SM_TailPipe", Vector3.zero, new Vector3(0.09f, 0.09f, 0.3f)), Mat("Chrome", 0.8f, 0.8f, 0.8f));
            if (!police) return lv;

            Transform holder = Node("Lightbar", suv, new Vector3(0f, 1.9f, 0f));
            PoliceLight pl = holder.gameObject.AddComponent<PoliceLight>();
            pl.RedOnMat = Mat("Lightbar_Red_On", 1f, 0.1f, 0f);
            pl.RedOffMat = Mat("Lightbar_Red_Off", 0.3f, 0.05f, 0f);
            pl.BlueOnMat = Mat("Lightbar_Blue_On", 0f, 0.5f, 1f);
            pl.BlueOffMat = Mat("Lightbar_Blue_Off", 0f, 0.1f, 0.3f);
            Transform bar = Node("lightbar", holder, Vector3.zero);
            Draw(bar, Box("SM_Lightbar", Vector3.zero, new Vector3(1.2f, 0.12f, 0.3f)), Mat("Lightbar_Base", 0.1f, 0.1f, 0.1f));
            Draw(Node("Red", bar, new Vector3(-0.35f, 0.06f, 0f)), Box("SM_Lightbar_Lens", Vector3.zero, new Vector3(0.45f, 0.1f, 0.25f)), pl.RedOffMat);
            Draw(Node("Blue", bar, new Vector3(0.35f, 0.06f, 0f)), Box("SM_Lightbar_Lens", Vector3.zero, new Vector3(0.45f, 0.1f, 0.25f)), pl.BlueOffMat);
            Node("Spot", bar, new Vector3(0f, 0.1f, 0f)).gameObject.AddComponent<Light>();
            return lv;
        }

        private static LandVehicle Car(string code, string name)
        {
            GameObject go = new GameObject(name);
            go.SetActive(false);
            go.AddComponent<NetworkObject>();
            go.AddComponent<Rigidbody>().mass = 1200f;
            LandVehicle lv = go.AddComponent<LandVehicle>();
            lv.vehicleCode = code;
            lv.vehicleName = name;
            return lv;
        }

        // ---- building blocks ----------------------------------------------------------------

        private static Transform Node(string name, Transform parent, Vector3 localPosition)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = localPosition;
            return t;
        }

        // A placeholder mesh: a box with bounds (mesh space).
        private static Mesh Box(string name, Vector3 center, Vector3 size) => new Mesh { name = name, bounds = new Bounds(center, size) };

        private static void SubMesh(Mesh mesh, int index, Vector3 center, Vector3 size) =>
            mesh.SetSubMesh(index, new SubMeshDescriptor { bounds = new Bounds(center, size) });

        private static Material Mat(string name, float r, float g, float b)
        {
            Material m = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name };
            m.color = new Color(r, g, b);
            return m;
        }

        private static MeshRenderer Draw(Transform t, Mesh mesh, params Material[] materials)
        {
            t.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = t.gameObject.AddComponent<MeshRenderer>();
            r.sharedMaterials = new Il2CppReferenceArray<Material>(materials);
            return r;
        }

        // ---- stand-in controls for the person at the terminal and the tests ------------------

        public static Player LocalPlayer => Player.Local;

        public static Player RemotePlayer
        {
            get
            {
                var list = Player.PlayerList;
                for (int i = 0; i < list.Count; i++) if (list[i] != null && !list[i].IsLocalPlayer) return list[i];
                return null;
            }
        }

        /// <summary>The prompt the interaction shows this frame, or null.</summary>
        public static string Prompt => InteractionManager.InstanceExists ? InteractionManager.Instance.Prompt : null;

        /// <summary>
        /// Aims the local player's camera at the active object named <paramref name="name"/>: at its
        /// interactable's collider (a vehicle's own intObj first), else at the object itself. A player on
        /// foot first steps within reach of it. Returns what is aimed at, or null when nothing has that name.
        /// </summary>
        public static string LookAt(string name)
        {
            Player me = Player.Local;
            Camera cam = Camera.main;
            Transform target = null;
            foreach (Transform t in Object.FindObjectsOfType<Transform>())
                if (t.name == name && (target == null || Aim(t) != null && Aim(target) == null)) target = t;
            if (me == null || cam == null || target == null) return null;

            Collider aim = Aim(target);
            Vector3 point = aim != null ? aim.bounds.center : target.position;
            if (me.CurrentVehicle == null && Vector3.Distance(cam.transform.position, point) > 2f)
            {
                // Stand 1 m outside the aimed collider, on the side away from the thing it belongs to.
                Transform owner = target;
                while (owner.parent != null) owner = owner.parent;
                Vector3 away = point - owner.position;
                away.y = 0f;
                if (away.magnitude < 0.2f) { away = me.transform.position - point; away.y = 0f; }
                if (away.magnitude < 0.01f) away = Vector3.back;
                Vector3 reach = aim != null ? aim.bounds.extents : Vector3.zero;
                Vector3 stand = point + away.normalized * (Mathf.Max(reach.x, reach.z) + 1f);
                me.transform.position = new Vector3(stand.x, me.transform.position.y, stand.z);
            }
            Vector3 flat = point - me.transform.position;
            flat.y = 0f;
            if (flat.magnitude > 0.01f) me.transform.rotation = Quaternion.LookRotation(flat.normalized, Vector3.up);
            cam.transform.rotation = Quaternion.LookRotation((point - cam.transform.position).normalized, Vector3.up);
            return aim != null ? aim.name + " of " + target.name : target.name;
        }

        // The collider to aim at: a vehicle's intObj, else the first enabled collider of an interactable below.
        private static Collider Aim(Transform t)
        {
            LandVehicle lv = t.GetComponent<LandVehicle>();
            InteractableObject io = lv != null && lv.intObj != null ? lv.intObj : null;
            foreach (InteractableObject candidate in t.GetComponentsInChildren<InteractableObject>(false))
            {
                if (io != null) break;
                if (candidate.enabled) io = candidate;
            }
            if (io == null) return null;
            foreach (Collider c in io.GetComponentsInChildren<Collider>(false))
                if (c.enabled && c.GetComponentInParent<InteractableObject>() == io) return c;
            return null;
        }

        /// <summary>Presses the interact button for the next frame.</summary>
        public static void Use() => GameInput.Press(GameInput.ButtonCode.Interact);

        /// <summary>The local player gets out of their vehicle. False when on foot.</summary>
        public static bool Exit()
        {
            LandVehicle lv = VehicleOf(Player.Local);
            if (lv == null) return false;
            lv.ExitVehicle();
            return true;
        }

        /// <summary>The remote player takes a seat: in the vehicle with that net id, else the first wheelchair
        /// (else vehicle) with a free seat. Returns the vehicle, or null.</summary>
        public static LandVehicle RemoteEnter(int netId = -1)
        {
            Player remote = RemotePlayer;
            if (remote == null) return null;
            LandVehicle pick = null;
            foreach (LandVehicle lv in Object.FindObjectsOfType<LandVehicle>())
            {
                if (lv.FreeSeat() == null) continue;
                int id = lv.GetComponent<NetworkObject>() != null ? lv.GetComponent<NetworkObject>().ObjectId : -1;
                if (netId >= 0 ? id == netId : pick == null || lv.vehicleCode == "rollin_wheelchair" && pick.vehicleCode != "rollin_wheelchair")
                    pick = lv;
            }
            return pick != null && pick.Sit(remote) ? pick : null;
        }

        /// <summary>The remote player leaves their seat. False when they sit nowhere.</summary>
        public static bool RemoteExit()
        {
            Player remote = RemotePlayer;
            LandVehicle lv = VehicleOf(remote);
            return lv != null && lv.Leave(remote);
        }

        /// <summary>Sets Speed_Kmh of the local player's vehicle, else the remote player's, else the first
        /// spawned vehicle. Returns the vehicle, or null.</summary>
        public static LandVehicle SetSpeed(float kmh)
        {
            LandVehicle lv = VehicleOf(Player.Local) ?? VehicleOf(RemotePlayer);
            if (lv == null)
                foreach (LandVehicle v in Object.FindObjectsOfType<LandVehicle>())
                    if (v.IsSpawned) { lv = v; break; }
            if (lv != null) lv.Speed_Kmh = kmh;
            return lv;
        }

        /// <summary>The game's save into the loaded folder (with the cleanup after it).</summary>
        public static bool Save()
        {
            if (!SaveManager.InstanceExists) return false;
            SaveManager.Instance.Save();
            return true;
        }

        public static LandVehicle VehicleOf(Player p) =>
            p != null && p.CurrentVehicle != null ? p.CurrentVehicle.GetComponent<LandVehicle>() : null;
    }
}
