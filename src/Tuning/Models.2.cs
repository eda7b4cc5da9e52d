using System;
using System.Collections.Generic;
using Chassis.Api;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using UnityEngine.Rendering;

// The wheelchair's tuning catalogue. Each part is built from copies of game meshes and
// simple primitives, measured and fitted around the chair's own frame.

namespace Rollin.Tuning
{
    internal static class Models
    {
        internal const string SpinLeft = "rollin_spin_L";
        internal const string SpinRight = "rollin_spin_R";
        internal const string Hat = "rollin_hat";
        internal const string SmokePoint = "rollin_smoke";
        internal const string SmokeFx = "rollin_smoke_fx";
        internal const string BlinkRed = "rollin_blink_red";
        internal const string BlinkBlue = "rollin_blink_blue";
        internal const string BlinkOn = "rollin_on";
        internal const string Pulse = "rollin_pulse";

        private const float HandleY = 1.105f;
        private const float HandleX = 0.2f;
        private const float HandleFront = -0.27f;
        private const float HandleBore = 0.024f;
        private const float SeatUnderside = 0.479f;
        private const float BackPostX = 0.25f;
        private const float BackZ = -0.236f;
        private const float BackTilt = 5.5f;
        private const float BackPostFoot = 0.46f;
        private const float PipeX = 0.17f;
        private const float PipeTop = 0.454f;
        private const float PipeFront = -0.2f;
        private const float PipeLength = 0.3f;
        private const float PipeLead = -0.02f;
        private const float PipeBore = 0.04f;
        private const float LightbarTop = 1.46f;
        private const float UmbrellaFoot = 1.54f;
        private const float TailpipeBoreRatio = 0.22222221f;

        internal const string ChassisNeon = "Chassis_Tune_neon";
        internal const string ChassisNeonLight = "Chassis_Tune_neon_light_";
        internal const string SeatNeon = "rollin_neon";

        private static readonly string[] StockRims = { "Wheel", "Wheel (1)" };
        private static readonly Color DarkSlate = Hex(0x2C3E4F);
        private static readonly Color Steel = Hex(0x95A5A6);
        private static readonly Color PipeMetal = new Color(0.32f, 0.33f, 0.34f);
        private static readonly Vector3 PoleFoot = new Vector3(0f, HandleY, -0.3f);
        private static readonly float[] PipeHangers = { -0.06f, -0.16f };
        internal static readonly Vector3 HatSeat = new Vector3(0f, 0.5f, -0.08f);
        internal static Vector3 PipeTurn = new Vector3(0f, 180f, 0f);

        private static readonly Dictionary<string, Material> _mats = new Dictionary<string, Material>(StringComparer.Ordinal);

        // The trim paint of the wheelchair whose part is being built; null outside a build.
        private static string _trim;

        /// <summary>
        /// This names which point of the measured bounds is placed at the holder's origin.
        /// </summary>
        internal enum Anchor
        {
            Bottom = 0,
            Top = 1,
            Centre = 2,
            Back = 3,
            Front = 4,
            BottomFront = 5,
        }

        /// <summary>
        /// Widest ignores height; Longest takes the largest of all three sides.
        /// </summary>
        internal enum Axis
        {
            Longest = 0,
            Widest = 1,
            Height = 2,
        }

        internal static IEnumerable<TuningPart> Parts()
        {
            yield return Rims("rollin_rims_sport", "Sports Rims", 1200, "rim_sport", null);
            yield return Rims("rollin_rims_muscle", "Muscle Rims", 1600, "rim_muscle", new TuningStats { Grip = 1.1f });

            yield return Part("rollin_exhaust_twin", "exhaust", "Twin Tailpipes", 900, TwinExhaust,
                new TuningStats { EnginePitch = 0.85f });

            yield return Part("rollin_box", "cargo", "Moving Box", 30, root =>
            {
                Transform box = Game(root, "box", new Vector3(0f, SeatUnderside, 0.02f), new Vector3(0f, 12f, 0f), 0.26f, Axis.Longest, Anchor.Top);
                if (box == null)
                {
                    Core.Log.Warning("[Models] no moving box mesh - the box cannot be opened.");
                    return;
                }
                // The box's trigger is sized from the box's bounds as measured in the part's
                // space.
                Cargo.AddTrigger(root, GameMeshes.Measure(root, box));
            }, new TuningStats { Mass = 1.05f });

            yield return Part("rollin_jerrycan", "booster", "Jerry Can Rocket", 15000, JerryCanRocket,
                new TuningStats { Torque = 1.8f, Gearing = 1.8f, EnginePitch = 1.2f });

            yield return Part("rollin_wing", "spoiler", "Handle Wing", 2500, Wing, new TuningStats { Grip = 1.1f });

            yield return Part("rollin_lightbar", "lights", "Police Lightbar", 8000, Lightbar, null);

            yield return Part("rollin_umbrella", "roof", "Sun Umbrella", 60, root =>
            {
                Pole(root, 1.76f);
                Game(root, "umbrella", new Vector3(PoleFoot.x, UmbrellaFoot, PoleFoot.z), Vector3.zero, 0.6f, Axis.Widest, Anchor.Bottom);
            }, new TuningStats { Mass = 0.9f });

            yield return Part("rollin_radio", "audio", "Armrest Radio", 700, root =>
            {
                // ownAxes drops the source's own tilt before the −90 degree yaw is applied.
                Pulsing(Game(root, "radio", new Vector3(-0.29f, 0.72f, 0.15f), new Vector3(0f, -90f, 0f), 0.18f, Axis.Longest, Anchor.Bottom, ownAxes: true));
            }, null);

            yield return Part("rollin_gnome", "mascot", "Garden Gnome", 3, root =>
            {
                Game(root, "gnome", new Vector3(0f, 0.52f, 0.16f), Vector3.zero, 0.24f, Axis.Height, Anchor.Bottom, upBy: "Hat", faceBy: "Beard");
            }, null);

            yield return Part("rollin_hat_gnome", "hat", "Gnome Hat", 420, root =>
            {
                HatPiece(root, "gnome", "Hat", 0.2f, Axis.Widest, 0.02f);
            }, null);
        }

        private static TuningPart Part(string id, string slot, string label, int price, Action<Transform> build, TuningStats stats)
        {
            return new TuningPart
            {
                Id = id,
                Slot = slot,
                Label = label,
                Price = price,
                Stats = stats,
                Build = (LandVehicle lv) =>
                {
                    // Trim colours come from the chair's second paint slot. Trim() reads _trim
                    // only while a build is running, so it is set just for the length of this
                    // call.
                    _trim = ChassisApi.GetTuning(lv, "paint2");
                    try
                    {
                        GameObject part = new GameObject("rollin_part_" + id);
                        build(part.transform);
                        return part;
                    }
                    finally
                    {
                        // This is reset in finally so a build that throws cannot leak one chair's
                        // trim into the next part built.
                        _trim = null;
                    }
                },
                Fits = { ["rollin_wheelchair"] = new PartFit() },
            };
        }

        private static TuningPart Rims(string id, string label, int price, string source, TuningStats stats)
        {
            TuningPart part = Part(id, "rims", label, price, root =>
            {
                Vector3 wheel = Chair.WheelchairType.BigWheel;
                Rim(root, SpinRight, source, wheel, 0f);
                // The left rim mirrors x and is turned 180 degrees, so both faces point outward.
                Rim(root, SpinLeft, source, new Vector3(-wheel.x, wheel.y, wheel.z), 180f);
            }, stats);
            // The stock wheel meshes are hidden only while these rims are fitted.
            part.Fits["rollin_wheelchair"].Hide.AddRange(StockRims);
            return part;
        }

        private static void Rim(Transform root, string name, string source, Vector3 at, float yaw)
        {
            Transform spin = new GameObject(name).transform;
            spin.SetParent(root, false);
            spin.localPosition = at;
            spin.localRotation = Quaternion.Euler(0f, yaw, 0f);

            Transform fit = new GameObject("fit").transform;
            fit.SetParent(spin, false);
            Transform copy = GameMeshes.Copy(source, fit, null);
            if (copy == null)
                return;

            // Turn the rim so its thin side runs along x, the axle.
            copy.localRotation = Quaternion.identity;
            // The rim is measured again after each turn, because the thin side is found from the
            // unturned bounds. The scale needs the turned bounds.
            Bounds bounds = GameMeshes.Measure(fit, copy);
            Vector3 size = bounds.size;
            if (size.y < size.x && size.y < size.z)
                copy.localRotation = Quaternion.Euler(0f, 0f, 90f) * copy.localRotation;
            else if (size.z < size.x && size.z < size.y)
                copy.localRotation = Quaternion.Euler(0f, 90f, 0f) * copy.localRotation;

            bounds = GameMeshes.Measure(fit, copy);
            float diameter = 0.66f;
            // Each axis is scaled on its own, so any rim is squashed to 0.06 wide and 0.66 across.
            // The 0.001 floor keeps a flat mesh from dividing by zero.
            fit.localScale = new Vector3(
                0.06f / Mathf.Max(0.001f, bounds.size.x),
                diameter / Mathf.Max(0.001f, bounds.size.y),
                diameter / Mathf.Max(0.001f, bounds.size.z));
            // Centring the mesh on the spin pivot makes it turn about the axle rather than about
            // the source's origin.
            copy.localPosition -= bounds.center;
        }

        private static void HatPiece(Transform root, string source, string child, float size, Axis axis, float sink)
        {
            Transform seat = new GameObject(Hat).transform;
            seat.SetParent(root, false);
            seat.localPosition = HatSeat;
            if (Game(seat, source, new Vector3(0f, -sink, 0f), Vector3.zero, size, axis, Anchor.Bottom, child: child) == null)
                Core.Log.Warning("[Models] hat from '" + source + "' did not build.");
        }

        private static void TwinExhaust(Transform root)
        {
            Material metal = Flat(PipeMetal, 0.55f, 0.5f);
            Material hangerMat = Trim(DarkSlate, 0.3f, 0.4f);
            // The bore is 0.3 × 0.2222 ≈ 0.0667.
            float bore = PipeLength * TailpipeBoreRatio;
            int built = 0;

            foreach (float side in new[] { 1f, -1f })
            {
                Transform pipe = Game(root, "tailpipe", new Vector3(side * PipeX, PipeTop, PipeFront), PipeTurn, PipeLength,
                    Axis.Longest, Anchor.Front, metal, ownAxes: true);
                if (pipe == null)
                    continue;
                built++;

                Bounds bounds = GameMeshes.Measure(root, pipe);
                // This lifts the pipe so its lowest point sits one bore below PipeTop. The lead at
                // PipeTop − bore/2 (≈0.421) then meets the pipe's middle.
                pipe.localPosition += new Vector3(0f, PipeTop - (bounds.min.y + bore), 0f);

                float x = side * PipeX;
                float y = PipeTop - bore * 0.5f;
                // Only the right pipe is logged, so each build logs once.
                if (side > 0f)
                    Core.Log.Msg("[Models] tailpipe turned " + PipeTurn + ": " + bounds.size.ToString("F3") + ", bore " + bore.ToString("F3") + ".");

                Marker(root, SmokePoint, new Vector3(x, 0.484f, -0.5f));
                Tube(root, "lead", new Vector3(x, y, PipeLead), new Vector3(x, y, -0.22f), PipeBore, metal);
                foreach (float z in PipeHangers)
                    Box(root, "hanger", new Vector3(x, 0.4665f, z), new Vector3(0.012f, 0.031f, 0.02f), hangerMat);
            }

            // The built counter lets one missing pipe pass quietly and warns only when both fail.
            if (built == 0)
                Core.Log.Warning("[Models] no tailpipe built - the exhaust part shows nothing.");
        }

        private static void JerryCanRocket(Transform root)
        {
            Transform rack = new GameObject("rollin_rack").transform;
            rack.SetParent(root, false);
            rack.localPosition = new Vector3(0f, 0.5f, BackZ);
            rack.localRotation = Quaternion.Euler(-BackTilt, 0f, 0f);

            Transform can = Game(rack, "jerrycan", Vector3.zero, Vector3.zero, 0.28f, Axis.Height, Anchor.BottomFront, flatSideBack: true);
            if (can == null)
                return;

            Bounds bounds = GameMeshes.Measure(rack, can);
            // BottomFront puts the can's front at z 0, so min.z is negative. For example, min.z
            // −0.2 gives back −0.206, shelf centre −0.103 and depth 0.206, drawn 0.226 deep.
            float back = bounds.min.z - 0.006f;
            float shelfCentre = back * 0.5f;
            float shelfDepth = -back;
            Material steel = Trim(Steel, 0.4f, 0.6f);
            Material strapMat = Flat(DarkSlate, 0.1f, 0f);
            float shelfWidth = 2f * BackPostX;

            Box(rack, "shelf", new Vector3(0f, -0.008f, shelfCentre), new Vector3(shelfWidth, 0.016f, shelfDepth + 0.02f), steel);

            foreach (float side in new[] { -1f, 1f })
            {
                if (Strut(rack, "brace", new Vector3(side * BackPostX, -0.016f, back + 0.012f), new Vector3(side * BackPostX, -0.034f, 0f), 0.012f, steel) == null)
                    Core.Log.Warning("[Models] the jerry can rack has no brace on side " + side + ".");
            }

            foreach (float strapY in new[] { 0.084f, 0.21f })
            {
                Box(rack, "strap", new Vector3(0f, strapY, back - 0.004f), new Vector3(bounds.size.x + 0.01f, 0.03f, 0.008f), strapMat);
                foreach (float side in new[] { -1f, 1f })
                {
                    // Each side strap spans from just past the can's edge out to the post at
                    // 0.264. Its centre and width are taken from those two x values.
                    float canEdge = side * (bounds.size.x * 0.5f + 0.005f);
                    float postX = side * 0.264f;
                    Box(rack, "strap", new Vector3((canEdge + postX) * 0.5f, strapY, back - 0.004f),
                        new Vector3(Mathf.Abs(postX - canEdge) + 0.01f, 0.03f, 0.008f), strapMat);
                    // This strap runs from the back face to z 0.014. Its depth is 0.014 − back,
                    // centred halfway between.
                    Box(rack, "strap", new Vector3(postX, strapY, (back + 0.014f) * 0.5f),
                        new Vector3(0.008f, 0.03f, 0.014f - back), strapMat);
                }
            }
        }

        private static void Wing(Transform root)
        {
            Material paint = Trim(DarkSlate, 0.15f, 0.1f);
            Transform wing = new GameObject("rollin_wing").transform;
            wing.SetParent(root, false);
            wing.localPosition = new Vector3(0f, 1.2f, -0.37f);
            wing.localRotation = Quaternion.Euler(-8f, 0f, 0f);

            Box(wing, "blade", Vector3.zero, new Vector3(0.46f, 0.018f, 0.11f), paint);
            Box(wing, "plate_L", new Vector3(-0.235f, 0.015f, 0f), new Vector3(0.01f, 0.06f, 0.12f), paint);
            Box(wing, "plate_R", new Vector3(0.235f, 0.015f, 0f), new Vector3(0.01f, 0.06f, 0.12f), paint);

            Material steel = Flat(Steel, 0.4f, 0.6f);
            foreach (float x in new[] { -HandleX, HandleX })
            {
                float foot = HandleY + 0.012f;
                // The strut runs from just above the handle (1.117) up to the blade at 1.2, so it
                // is 0.083 tall, centred between.
                Box(root, "strut", new Vector3(x, (foot + 1.2f) * 0.5f, -0.35f), new Vector3(0.015f, 1.2f - foot, 0.015f), steel);
                Clamp(root, new Vector3(x, HandleY, -0.35f), steel);
            }
        }

        private static void Lightbar(Transform root)
        {
            Pole(root, LightbarTop);
            Transform bar = Game(root, "lightbar", new Vector3(PoleFoot.x, LightbarTop, PoleFoot.z), Vector3.zero, 0.38f, Axis.Widest, Anchor.Bottom);
            if (bar == null)
                return;

            GameMeshes.LightbarMaterials(out Material redOn, out Material redOff, out Material blueOn, out Material blueOff);
            Lens(bar, "Red", BlinkRed, redOn, new Color(1f, 0.13f, 0f));
            Lens(bar, "Blue", BlinkBlue, blueOn, new Color(0f, 0.56f, 1f));
        }

        private static void Pole(Transform root, float top)
        {
            Material steel = Flat(Steel, 0.4f, 0.6f);
            Material paint = Trim(Steel, 0.4f, 0.6f);

            Box(root, "crossbar", PoleFoot, new Vector3(0.4f, 0.02f, 0.02f), steel);
            foreach (float x in new[] { -HandleX, HandleX })
                Clamp(root, new Vector3(x, HandleY, PoleFoot.z), steel);

            Box(root, "pole_foot", PoleFoot + new Vector3(0f, 0.01f, 0f), new Vector3(0.04f, 0.03f, 0.036f), steel);
            // The pole spans from the foot up to top. For the lightbar that is 1.105 to 1.46:
            // 0.355 long, centred at 1.2825.
            Box(root, "pole", new Vector3(PoleFoot.x, (PoleFoot.y + top) * 0.5f, PoleFoot.z), new Vector3(0.022f, top - PoleFoot.y, 0.022f), paint);
        }

        private static void Clamp(Transform root, Vector3 at, Material mat)
        {
            Box(root, "clamp", at, new Vector3(0.034f, 0.034f, 0.028f), mat);
        }

        private static void Lens(Transform bar, string lens, string name, Material on, Color lightColour)
        {
            Transform found = FindChild(bar, lens);
            if (found == null)
            {
                Core.Log.Warning("[Models] the lightbar copy has no '" + lens + "' lens - it does not blink.");
                return;
            }
            // The lens is renamed so it can later be found by the blink names.
            found.name = name;

            MeshFilter filter = found.GetComponent<MeshFilter>();
            if (filter != null && on != null)
            {
                GameObject glow = new GameObject(BlinkOn);
                glow.transform.SetParent(found, false);
                // The glow copy is 1% larger so it draws over the lens instead of fighting it for
                // depth. It starts hidden.
                glow.transform.localScale = Vector3.one * 1.01f;
                glow.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                glow.AddComponent<MeshRenderer>().sharedMaterial = on;
                glow.GetComponent<MeshRenderer>().enabled = false;
            }

            Light light = new GameObject("light").AddComponent<Light>();
            light.transform.SetParent(found, false);
            light.transform.localPosition = Vector3.zero;
            light.type = LightType.Point;
            light.color = lightColour;
            light.range = 2.5f;
            // The light starts dark. Only its intensity is meant to change when blinking.
            light.intensity = 0f;
        }

        private static void Marker(Transform root, string name, Vector3 at)
        {
            Transform marker = new GameObject(name).transform;
            marker.SetParent(root, false);
            marker.localPosition = at;
        }

        private static Transform Pulsing(Transform piece)
        {
            if (piece != null)
                piece.name = Pulse;
            return piece;
        }

        private static Transform FindChild(Transform root, string name)
        {
            // The search includes root itself and inactive children, and returns the first match.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == name)
                    return t;
            }
            return null;
        }

        /// <summary>
        /// Order matters: pick the child, reset axes, stand upright, face forward, then the
        /// flat-side and length turns, then euler. Bounds are measured only after every turn,
        /// because each turn changes them.
        /// </summary>
        private static Transform Game(Transform parent, string source, Vector3 at, Vector3 euler, float size, Axis axis, Anchor anchor,
            Material fallback = null, bool lengthAlongZ = false, string child = null, string upBy = null, bool flatSideBack = false,
            string faceBy = null, bool ownAxes = false)
        {
            Transform holder = new GameObject("rollin_" + source).transform;
            holder.SetParent(parent, false);
            holder.localPosition = at;

            Transform fit = new GameObject("fit").transform;
            fit.SetParent(holder, false);
            Transform copy = GameMeshes.Copy(source, fit, fallback);
            if (copy == null)
                return null;

            if (child != null)
            {
                Transform piece = FindChild(copy, child);
                if (piece == null)
                {
                    Core.Log.Warning("[Models] '" + source + "' has no '" + child + "'.");
                    UnityEngine.Object.Destroy(copy.gameObject);
                    return null;
                }
                // worldPositionStays keeps the child's pose as it sat inside the source. The rest
                // of the copy is destroyed immediately so it is gone before the next measurement.
                piece.SetParent(fit, true);
                UnityEngine.Object.DestroyImmediate(copy.gameObject);
                copy = piece;
            }

            if (ownAxes)
                copy.localRotation = Quaternion.identity;
            if (upBy != null)
                Upright(fit, copy, upBy);
            if (faceBy != null)
                Facing(fit, copy, faceBy);

            if (flatSideBack)
            {
                Vector3 s = GameMeshes.Measure(fit, copy).size;
                // This turns the copy so its thinner side faces front and back.
                if (s.z > s.x)
                    copy.localRotation = Quaternion.Euler(0f, 90f, 0f) * copy.localRotation;
            }

            if (lengthAlongZ)
            {
                // This turns the longest side onto z. Ties go to x first, then y.
                Vector3 s = GameMeshes.Measure(fit, copy).size;
                if (s.x >= s.y && s.x >= s.z)
                    copy.localRotation = Quaternion.Euler(0f, 90f, 0f) * copy.localRotation;
                else if (s.y >= s.x && s.y >= s.z)
                    copy.localRotation = Quaternion.Euler(90f, 0f, 0f) * copy.localRotation;
            }

            copy.localRotation = Quaternion.Euler(euler) * copy.localRotation;

            // Bounds are measured in fit's own space, so scaling fit afterwards does not change
            // them. For example, a longest side of 0.52 with size 0.26 gives a scale of 0.5.
            Bounds bounds = GameMeshes.Measure(fit, copy);
            Vector3 extent = bounds.size;
            float measured = axis == Axis.Height ? extent.y
                : axis == Axis.Widest ? Mathf.Max(extent.x, extent.z)
                : Mathf.Max(extent.x, Mathf.Max(extent.y, extent.z));
            // The floor keeps a degenerate (zero-size) mesh from dividing by zero.
            float scale = size / Mathf.Max(0.0001f, measured);
            fit.localScale = new Vector3(scale, scale, scale);

            Vector3 pivot;
            switch (anchor)
            {
                case Anchor.Bottom:
                    pivot = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
                    break;
                case Anchor.Top:
                    pivot = new Vector3(bounds.center.x, bounds.max.y, bounds.center.z);
                    break;
                case Anchor.Back:
                    pivot = new Vector3(bounds.center.x, bounds.center.y, bounds.min.z);
                    break;
                case Anchor.Front:
                    pivot = new Vector3(bounds.center.x, bounds.center.y, bounds.max.z);
                    break;
                case Anchor.BottomFront:
                    pivot = new Vector3(bounds.center.x, bounds.min.y, bounds.max.z);
                    break;
                default:
                    pivot = bounds.center;
                    break;
            }
            // The chosen bounds point is moved onto the holder's origin, so "at" names where that
            // point lands. The later scale on fit scales this offset with the mesh.
            copy.localPosition -= pivot;
            return holder;
        }

        private static void Upright(Transform space, Transform copy, string top)
        {
            Transform marker = FindChild(copy, top);
            if (marker == null)
            {
                Core.Log.Warning("[Models] " + copy.name + " has no '" + top + "' to stand it up by - it keeps the source's lie.");
                return;
            }
            // This tilts the copy so the line from its centre to the marker's centre points
            // straight up. A marker closer than 1e-4 to the centre gives no usable direction.
            Vector3 up = GameMeshes.Measure(space, marker).center - GameMeshes.Measure(space, copy).center;
            if (up.sqrMagnitude < 1e-08f)
            {
                Core.Log.Warning("[Models] " + copy.name + "'s '" + top + "' sits in its middle - it keeps the source's lie.");
                return;
            }
            copy.localRotation = Quaternion.FromToRotation(up, Vector3.up) * copy.localRotation;
        }

        private static void Facing(Transform space, Transform copy, string front)
        {
            Transform marker = FindChild(copy, front);
            if (marker == null)
            {
                Core.Log.Warning("[Models] " + copy.name + " has no '" + front + "' to face it forward by - it keeps its heading.");
                return;
            }
            Vector3 forward = GameMeshes.Measure(space, marker).center - GameMeshes.Measure(space, copy).center;
            // Height is dropped so the turn is only a heading change and does not undo Upright.
            forward.y = 0f;
            if (forward.sqrMagnitude < 1e-08f)
            {
                Core.Log.Warning("[Models] " + copy.name + "'s '" + front + "' sits in its middle - it keeps its heading.");
                return;
            }
            copy.localRotation = Quaternion.FromToRotation(forward, Vector3.forward) * copy.localRotation;
        }

        internal static void FitNeon(LandVehicle lv, Transform neon)
        {
            MeshRenderer renderer = neon.GetComponent<MeshRenderer>();
            if (renderer == null)
            {
                Core.Log.Warning("[Models] the Chassis neon on net " + Net.Ids.Of(lv) + " has no renderer - it stays where Chassis put it.");
                return;
            }

            // The setting may carry side letters after a comma. With no comma, or no setting, all
            // four sides (fblr) are drawn.
            string setting = ChassisApi.GetTuning(lv, "neon") ?? "";
            int comma = setting.IndexOf(',');
            string sides = comma >= 0 ? setting.Substring(comma + 1).ToLowerInvariant() : "fblr";

            // The Chassis neon mesh is hidden and its material reused on strips moved under the
            // seat.
            renderer.enabled = false;
            Transform strips = new GameObject(SeatNeon).transform;
            strips.SetParent(neon, false);
            float y = 0.468f;
            Material mat = renderer.sharedMaterial;

            if (sides.IndexOf('l') >= 0)
                Strip(strips, new Vector3(-0.21f, y, 0.0225f), new Vector3(0.022f, 0.022f, 0.435f), mat);
            if (sides.IndexOf('r') >= 0)
                Strip(strips, new Vector3(0.21f, y, 0.0225f), new Vector3(0.022f, 0.022f, 0.435f), mat);
            if (sides.IndexOf('f') >= 0)
                Strip(strips, new Vector3(0f, y, 0.24f), new Vector3(0.442f, 0.022f, 0.022f), mat);
            if (sides.IndexOf('b') >= 0)
                Strip(strips, new Vector3(0f, y, -0.195f), new Vector3(0.442f, 0.022f, 0.022f), mat);

            int lights = 0;
            foreach (Transform t in neon.GetComponentsInChildren<Transform>(true))
            {
                if (t.name.StartsWith(ChassisNeonLight, StringComparison.Ordinal))
                {
                    // The first light found goes forward at z 0.1. Every later light is placed at
                    // −0.2.
                    t.localPosition = new Vector3(0f, 0.419f, lights == 0 ? 0.1f : -0.2f);
                    lights++;
                }
            }

            Core.Log.Msg("[Models] neon on net " + Net.Ids.Of(lv) + " moved under the seat (" + sides + "), " + lights + " light(s).");
        }

        private static void Strip(Transform parent, Vector3 at, Vector3 size, Material mat)
        {
            // The strips cast no shadow under the seat.
            Box(parent, "strip", at, size, mat).GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
        }

        private static Transform Box(Transform parent, string name, Vector3 at, Vector3 size, Material mat)
        {
            GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The collider is removed at once so added parts never collide with the chair.
            Collider collider = box.GetComponent<Collider>();
            if (collider != null)
                UnityEngine.Object.DestroyImmediate(collider);
            box.name = name;
            box.transform.SetParent(parent, false);
            box.transform.localPosition = at;
            box.transform.localScale = size;
            box.GetComponent<Renderer>().sharedMaterial = mat;
            return box.transform;
        }

        private static Transform Tube(Transform parent, string name, Vector3 from, Vector3 to, float bore, Material mat)
        {
            GameObject tube = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Collider collider = tube.GetComponent<Collider>();
            if (collider != null)
                UnityEngine.Object.DestroyImmediate(collider);
            tube.name = name;
            Transform t = tube.transform;
            t.SetParent(parent, false);
            t.localPosition = (from + to) * 0.5f;
            t.localRotation = Quaternion.FromToRotation(Vector3.up, to - from);
            // Unity's cylinder is 2 units tall and 1 unit across, so the y scale is half the
            // length and the x/z scale is the diameter.
            t.localScale = new Vector3(bore, (to - from).magnitude * 0.5f, bore);
            tube.GetComponent<Renderer>().sharedMaterial = mat;
            return t;
        }

        private static Transform Strut(Transform parent, string name, Vector3 from, Vector3 to, float width, Material mat)
        {
            Vector3 span = to - from;
            // A zero span has no direction for LookRotation, so no strut is made.
            if (span.sqrMagnitude < 1e-08f)
                return null;
            Transform strut = Box(parent, name, (from + to) * 0.5f, new Vector3(width, width, span.magnitude), mat);
            // The box's z scale holds the length, so z is pointed along the span.
            strut.localRotation = Quaternion.LookRotation(span, Vector3.up);
            return strut;
        }

        private static Material Flat(Color c, float smoothness, float metallic)
        {
            // Materials are shared by colour and two-decimal finish, so values within 0.005 of
            // each other reuse one material.
            string key = "flat" + ColorUtility.ToHtmlStringRGB(c) + smoothness.ToString("F2") + metallic.ToString("F2");
            // A destroyed Unity material compares equal to null, so it is rebuilt rather than
            // reused.
            if (_mats.TryGetValue(key, out Material cached) && cached != null)
                return cached;

            Material mat = new Material(LitShader());
            mat.name = "rollin_" + key;
            mat.SetColor("_BaseColor", c);
            mat.SetFloat("_Smoothness", smoothness);
            mat.SetFloat("_Metallic", metallic);
            // This keeps cached materials from being unloaded while nothing renders them.
            mat.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            return _mats[key] = mat;
        }

        internal static Material TrimPaint(string trim)
        {
            if (string.IsNullOrEmpty(trim))
                return null;

            // Only the part before the first comma is the colour. A bad or empty value returns
            // null so the stock trim is left alone.
            string hex = trim.Split(',', StringSplitOptions.None)[0].Trim().TrimStart('#');
            if (hex.Length != 6 || !ColorUtility.TryParseHtmlString("#" + hex, out Color _))
            {
                Core.Log.Warning("[Models] trim paint '" + trim + "' is not RRGGBB - the stock trim keeps its own look.");
                return null;
            }

            // This saves and restores the current value, so TrimPaint can be called in the middle
            // of a build without wiping that build's trim.
            string saved = _trim;
            _trim = trim;
            try
            {
                // The black base is never used here: _trim is non-empty and was just checked as
                // RRGGBB, so Trim always takes the parsed colour.
                return Trim(Color.black, 0f, 0f);
            }
            finally
            {
                _trim = saved;
            }
        }

        private static Material Trim(Color c, float smoothness, float metallic)
        {
            if (string.IsNullOrEmpty(_trim))
                return Flat(c, smoothness, metallic);

            string[] parts = _trim.Split(',', StringSplitOptions.None);
            string hex = parts[0].Trim().TrimStart('#');
            if (hex.Length != 6 || !ColorUtility.TryParseHtmlString("#" + hex, out Color colour))
            {
                Core.Log.Warning("[Models] trim paint '" + _trim + "' is not RRGGBB - the parts keep their own colours.");
                return Flat(c, smoothness, metallic);
            }

            // A missing or unknown finish falls back to the classic values.
            string finish = parts.Length > 1 ? parts[1].Trim().ToLowerInvariant() : "classic";
            float metal, smooth;
            switch (finish)
            {
                case "metallic":
                    metal = 0.6f;
                    smooth = 0.75f;
                    break;
                case "matte":
                    metal = 0f;
                    smooth = 0.15f;
                    break;
                case "metal":
                    metal = 0.9f;
                    smooth = 0.45f;
                    break;
                case "chrome":
                    metal = 1f;
                    smooth = 0.95f;
                    break;
                default:
                    metal = 0.1f;
                    smooth = 0.6f;
                    break;
            }
            return Flat(colour, smooth, metal);
        }

        private static Shader LitShader()
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null)
            {
                Core.Log.Warning("[Models] URP/Lit shader not found - the parts use the default shader.");
                shader = Shader.Find("Standard");
            }
            return shader;
        }

        private static Color Hex(int rgb)
        {
            // Each byte becomes one channel, so 0xFF8000 gives (1, 0.5, 0).
            return new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f);
        }
    }
}
