/*
 * Builds the wheelchair's tuning parts as plain GameObject trees and re-places the stock neon
 * under the seat. Parts() yields one TuningPart per item, and each part's Build goes through Part,
 * which stores the chair's "paint2" trim in the shared _trim field only while its builder runs.
 * Builders assemble copies of game meshes through Game, which turns, scales and anchors each copy,
 * together with collider-free primitives from Box, Tube and Strut. Materials come from Flat's
 * cache, or from Trim, which swaps in the trim paint while _trim is set. FitNeon is separate: it
 * reads the "neon" tuning and lays strips and lights along the seat.
 */
using System;
using System.Collections.Generic;
using Chassis.Api;
using WelteNia.Localization;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using Rollin.Chair;
using Rollin.Net;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Rollin.Tuning;

/// <summary>
/// Rollin's tuning parts for the wheelchair, built from copies of the game's meshes
/// and from primitives.
/// </summary>
internal static class Models
{
    /// <summary>
    /// Exact object names given to built pieces. Changing a string changes which objects carry that
    /// name.
    /// </summary>
    internal const string SpinLeft = "rollin_spin_L";

    internal const string SpinRight = "rollin_spin_R";

    internal const string Hat = "rollin_hat";

    internal const string SmokePoint = "rollin_smoke";

    internal const string SmokeFx = "rollin_smoke_fx";

    internal const string NitroPoint = "rollin_nitro";

    internal const string BlinkRed = "rollin_blink_red";

    internal const string BlinkBlue = "rollin_blink_blue";

    internal const string BlinkOn = "rollin_on";

    internal const string Pulse = "rollin_pulse";

    /// <summary>
    /// The numbers below are positions and sizes in metres in the chair root's local space: x is
    /// sideways, y is up and +z is forward, since Facing turns fronts to Vector3.forward and the
    /// front neon strip sits at positive z.
    /// </summary>
    private const float HandleY = 1.105f;

    private const float HandleX = 0.2f;

    private const float HandleFront = -0.27f;

    private const float HandleBore = 0.024f;

    private const float SeatUnderside = 0.479f;

    private const float BackPostX = 0.25f;

    /// <summary>
    /// Together with BackTilt, this places the jerry can rack behind the seat.
    /// </summary>
    private const float BackZ = -0.236f; // The cushion's back edge.

    private const float BackTilt = 5.5f;

    /// <summary>
    /// The wing's blade also uses this value as its width.
    /// </summary>
    private const float BackPostFoot = 0.46f;

    private const float PipeX = 0.17f; // Its two tubes' ±x.

    private const float PipeTop = 0.454f;

    private const float PipeFront = -0.2f;

    private const float PipeLength = 0.3f;

    private const float PipeLead = -0.02f;

    private const float PipeBore = 0.04f;

    private const float LightbarTop = 1.46f;

    private const float UmbrellaFoot = 1.54f;

    /// <summary>
    /// Nothing in this class reads this value.
    /// </summary>
    private const float TailpipeBoreRatio = 0.22222221f;

    /// <summary>
    /// The neon object carries this name. Its lights start with ChassisNeonLight followed by a
    /// suffix, and FitNeon picks them out by that ordinal prefix.
    /// </summary>
    internal const string ChassisNeon = "Chassis_Tune_neon";

    internal const string ChassisNeonLight = "Chassis_Tune_neon_light_";

    internal const string SeatNeon = "rollin_neon";

    /// <summary>The trim paint ("rrggbb,finish") of the chair being built; set only
    /// while a part's builder runs.</summary>
    private static string _trim;

    /// <summary>The parts Rollin offers for the wheelchair.</summary>
    internal static IEnumerable<TuningPart> Parts()
    {
        // Sports rims pass no stats, while muscle rims add grip. Both hide the stock wheels (see
        // Rims).
        yield return Rims("rollin_rims_sport", L10n.N("Sports Rims"), 1200, GameMeshes.RimSport, null);
        yield return Rims("rollin_rims_muscle", L10n.N("Muscle Rims"), 1600, GameMeshes.RimMuscle, new TuningStats { Grip = 1.1f });

        yield return Part("rollin_exhaust_twin", "exhaust", L10n.N("Twin Tailpipes"), 900,
            (Transform root) => TwinExhaust(root),
            new TuningStats { EnginePitch = 0.85f });

        yield return Part("rollin_box", "cargo", L10n.N("Moving Box"), 30,
            (Transform root) =>
            {
                // The box is turned 12° about y, scaled so its longest side is 0.26 and hung by
                // its top from the seat underside, so it sits below the seat.
                var box = Game(root, GameMeshes.Box, new Vector3(0f, SeatUnderside, 0.02f),
                    new Vector3(0f, 12f, 0f), 0.26f, Axis.Longest, Anchor.Top);
                // Without a mesh the builder returns before any trigger is added, so the part
                // exists but has nothing to open.
                if (box == null)
                {
                    Core.Log.Warning("[Models] no moving box mesh - the box cannot be opened.");
                    return;
                }
                // The trigger is sized from the box's bounds measured in the part root's space.
                Cargo.AddTrigger(root, GameMeshes.Measure(root, box));
            },
            new TuningStats { Mass = 1.05f });

        yield return Part("rollin_jerrycan", "booster", L10n.N("Jerry Can Rocket"), 15000, JerryCanRocket, null);

        yield return Part("rollin_wing", "spoiler", L10n.N("Handle Wing"), 2500, Wing,
            new TuningStats { Grip = 1.1f });

        yield return Part("rollin_lightbar", "lights", L10n.N("Police Lightbar"), 8000, Lightbar, null);

        yield return Part("rollin_umbrella", "roof", L10n.N("Sun Umbrella"), 60,
            (Transform root) =>
            {
                // The pole rises 0.22 above the canopy's foot at 1.54, so it runs up into the
                // umbrella rather than stopping under it.
                Pole(root, UmbrellaFoot + 0.22f);
                // The canopy is anchored by its bottom at the pole's x and z, and its wider
                // horizontal side is scaled to 0.6.
                Game(root, GameMeshes.Umbrella, new Vector3(PoleFoot.x, UmbrellaFoot, PoleFoot.z),
                    Vector3.zero, 0.6f, Axis.Widest, Anchor.Bottom);
            },
            new TuningStats { Mass = 0.9f });

        // Off to the side, no pole: it reaches for the armrest.
        yield return Part("rollin_radio", "audio", L10n.N("Armrest Radio"), 700,
            (Transform root) => Pulsing(Game(root, GameMeshes.Radio,
                new Vector3(-0.29f, 0.72f, 0.15f), new Vector3(0f, -90f, 0f), 0.18f,
                Axis.Longest, Anchor.Bottom, ownAxes: true)), null);

        // Stood up by its hat, faced forward by its beard.
        yield return Part("rollin_gnome", "mascot", L10n.N("Garden Gnome"), 3,
            (Transform root) => Game(root, GameMeshes.Gnome, new Vector3(0f, 0.52f, 0.16f),
                Vector3.zero, 0.24f, Axis.Height, Anchor.Bottom, upBy: "Hat", faceBy: "Beard"), null);

        // A child of its own in the gnome's copy: only the hat is kept.
        yield return Part("rollin_hat_gnome", "hat", L10n.N("Gnome Hat"), 420,
            (Transform root) => HatPiece(root, GameMeshes.Gnome, "Hat", HandleX, Axis.Widest, 0.02f), null);
    }

    /// <summary>One part's description; its Build reads the chair's trim paint
    /// before the builder runs, so trimmed pieces take that paint.</summary>
    private static TuningPart Part(string id, string slot, string label, int price,
        Action<Transform> build, TuningStats stats)
    {
        // Every part fits only "rollin_wheelchair", with a default PartFit that Rims then extends.
        return new TuningPart
        {
            Id = id, Slot = slot, Label = label, Price = price, Stats = stats,
            Build = (LandVehicle lv) =>
            {
                // _trim is read fresh on each build, so a repaint takes effect the next time the
                // part is built.
                _trim = ChassisApi.GetTuning(lv, "paint2");
                try
                {
                    GameObject obj = new GameObject("rollin_part_" + id);
                    build(obj.transform);
                    return obj;
                }
                finally
                {
                    // This runs even when the builder throws, so a later Trim call outside a build
                    // never picks up an earlier chair's paint.
                    _trim = null;
                }
            },
            Fits = { [WheelchairType.Code] = new PartFit() },
        };
    }

    /// <summary>One rim per side, on the spin anchors; the stock wheels are hidden.</summary>
    private static TuningPart Rims(string id, string label, int price, string source, TuningStats stats)
    {
        // The right rim sits at the big wheel's anchor. The left rim mirrors x and turns 180° so
        // both face outward.
        TuningPart part = Part(id, "rims", label, price, (Transform root) =>
        {
            Rim(root, SpinRight, source, WheelchairType.BigWheel, 0f);
            Rim(root, SpinLeft, source,
                new Vector3(-WheelchairType.BigWheel.x, WheelchairType.BigWheel.y, WheelchairType.BigWheel.z), 180f);
        }, stats);
        // The stock wheel objects are named here so the fit hides them while the rims are on.
        part.Fits[WheelchairType.Code].Hide.AddRange(StockRims);
        return part;
    }

    /// <summary>A rim mesh standing along the axle, centred on the anchor and
    /// scaled to the wheel.</summary>
    private static void Rim(Transform root, string name, string source, Vector3 at, float yaw)
    {
        // The piece is named as the spin anchor and carries only position and yaw. The child "fit"
        // carries the scale, so the anchor stays unscaled.
        Transform piece = new GameObject(name).transform;
        piece.SetParent(root, false);
        piece.localPosition = at;
        piece.localRotation = Quaternion.Euler(0f, yaw, 0f);

        Transform fit = new GameObject("fit").transform;
        fit.SetParent(piece, false);
        Transform copy = GameMeshes.Copy(source, fit, null);
        if (copy == null)
        {
            return;
        }
        // Any turn the copy came with is cleared first, so the thinnest-axis test sees the mesh's
        // own axes.
        copy.localRotation = Quaternion.identity;

        // Whichever axis the mesh is thinnest along turns to the axle.
        Bounds lie = GameMeshes.Measure(fit, copy);
        Vector3 size = lie.size;
        // The thinnest axis is turned onto x, the axle. If y is thinnest, 90° about z moves it to
        // x. If z is thinnest, 90° about y does. If x is already thinnest, or there is a tie,
        // nothing turns.
        if (size.y < size.x && size.y < size.z)
        {
            copy.localRotation = Quaternion.Euler(0f, 0f, 90f) * copy.localRotation;
        }
        else if (size.z < size.x && size.z < size.y)
        {
            copy.localRotation = Quaternion.Euler(0f, 90f, 0f) * copy.localRotation;
        }

        // The copy is measured again after turning, because the earlier bounds describe the old
        // lie.
        Bounds b = GameMeshes.Measure(fit, copy);
        const float rimSize = 0.66f;
        // Scaling is per axis: x becomes 0.06 thick and y and z become 0.66 across. For example,
        // bounds of 0.1×0.8×0.8 give a scale of 0.6, 0.825, 0.825. The 0.001 floor keeps a flat
        // mesh from dividing by zero.
        fit.localScale = new Vector3(0.06f / Mathf.Max(0.001f, b.size.x),
            rimSize / Mathf.Max(0.001f, b.size.y), rimSize / Mathf.Max(0.001f, b.size.z));
        // Subtracting the bounds' centre puts the rim's middle on the anchor, so it spins about
        // its own hub.
        copy.localPosition -= b.center;
    }

    /// <summary>One hat onto the chair's hat seat: a child named
    /// <see cref="Hat"/>, lowered so its base sits sunk into the seat.</summary>
    private static void HatPiece(Transform root, string source, string child, float size, Axis axis, float sink)
    {
        // The holder named Hat sits at HatSeat. The copy is placed sink below it, so its base dips
        // into the seat.
        Transform holder = new GameObject(Hat).transform;
        holder.SetParent(root, false);
        holder.localPosition = HatSeat;
        if (Game(holder, source, new Vector3(0f, -sink, 0f), Vector3.zero, size, axis,
            Anchor.Bottom, child: child) == null)
        {
            Core.Log.Warning("[Models] hat from '" + source + "' did not build.");
        }
    }

    /// <summary>Twin outlets, one stock tailpipe per side, each with its smoke and
    /// nitro markers, a lead tube and hangers.</summary>
    private static void TwinExhaust(Transform root)
    {
        // The plain metal goes to the pipes and leads. The hangers use Trim, so they take the
        // chair's paint.
        Material metal = Flat(PipeMetal, 0.55f, 0.5f);
        Material band = Trim(DarkSlate, 0.3f, 0.4f);
        // This gap, about 0.0667, is left between the pipe's underside and PipeTop. The lead
        // tube's axle sits at half the gap below PipeTop.
        const float airGap = 0.2f / 3f;

        int built = 0;
        // Side +1 builds the right pipe and side -1 the left. A side whose copy fails is skipped,
        // and the rest of that side is not built either.
        foreach (float side in new[] { 1f, -1f })
        {
            // The copy keeps its own axes, turns by PipeTurn, is scaled so its longest side is 0.3
            // and is anchored by its front at PipeFront.
            Transform main = Game(root, GameMeshes.Tailpipe,
                new Vector3(side * PipeX, PipeTop, PipeFront), PipeTurn, PipeLength,
                Axis.Longest, Anchor.Front, fallback: metal, ownAxes: true);
            if (main == null)
            {
                continue;
            }
            built++;

            Bounds mb = GameMeshes.Measure(root, main);
            // This lifts or drops the pipe so its lowest point lands at PipeTop − gap (0.454 −
            // 0.0667 ≈ 0.387), whatever the mesh's height.
            main.localPosition += new Vector3(0f, PipeTop - (mb.min.y + airGap), 0f);

            float pipeX = side * PipeX;
            float axle = PipeTop - airGap * 0.5f;
            if (side > 0f)
            {
                // Only the right side logs, so each build writes one line.
                Core.Log.Msg("[Models] tailpipe turned " + PipeTurn + ": " + mb.size.ToString("F3")
                    + ", bore " + airGap.ToString("F3") + ".");
            }

            // Both markers sit 0.5 behind the root at the pipe's x. The smoke marker sits at 0.484
            // high and the nitro marker at the axle height (≈0.421).
            Marker(root, SmokePoint, new Vector3(pipeX, 0.484f, -0.5f));
            Marker(root, NitroPoint, new Vector3(pipeX, axle, -0.5f));

            // A lead tube in the pipe's metal, from under the seat back to the pipe.
            Tube(root, "lead", new Vector3(pipeX, axle, PipeLead), new Vector3(pipeX, axle, -0.22f), PipeBore, metal);
            // Each side gets one hanger at every z in PipeHangers, just under the tube.
            foreach (float z in PipeHangers)
            {
                Box(root, "hanger", new Vector3(pipeX, 0.4665f, z),
                    new Vector3(0.012f, 0.031f, 0.02f), band);
            }
        }
        if (built == 0)
        {
            Core.Log.Warning("[Models] no tailpipe built - the exhaust part shows nothing.");
        }
    }

    /// <summary>The booster's body: a stock jerry can on a rack tilted back behind
    /// the seat, standing on a shelf with two braces and held by straps. The can
    /// keeps its own colours.</summary>
    private static void JerryCanRocket(Transform root)
    {
        // The rack sits 0.5 up at the cushion's back edge and tilts back by BackTilt. Everything
        // below is placed in the rack's tilted space.
        Transform rack = new GameObject("rollin_rack").transform;
        rack.SetParent(root, false);
        rack.localPosition = new Vector3(0f, 0.5f, BackZ);
        rack.localRotation = Quaternion.Euler(-BackTilt, 0f, 0f);

        // The can is scaled to 0.28 tall and anchored at its bottom front on the rack's origin, so
        // it extends toward −z. flatSideBack turns its wider side across the chair.
        Transform piece = Game(rack, GameMeshes.JerryCan, Vector3.zero, Vector3.zero, 0.28f, Axis.Height,
            Anchor.BottomFront, flatSideBack: true);
        if (piece == null)
        {
            return;
        }

        // These bounds are in rack space, so lowest is the can's back face less 6 mm and is
        // negative. For example, min.z = −0.2 gives lowest = −0.206, centreZ = −0.103 and
        // newLowest = 0.206.
        Bounds measure = GameMeshes.Measure(rack, piece);
        float lowest = measure.min.z - 0.006f;
        float centreZ = lowest / 2f;
        float newLowest = -lowest;

        Material steel = Trim(Steel, 0.4f, 0.6f);
        // The shelf and braces take the trim paint through Trim. The straps stay in a fixed flat
        // colour.
        Material band = Flat(DarkSlate, 0.1f, 0f);

        // The shelf under the can, resting on the rack.
        const float shelfWidth = 0.5f;
        // The shelf is newLowest + 0.02 deep and centred at lowest/2, so it runs from 1 cm behind
        // the can to 1 cm in front of the rack's origin. With the example above, that is −0.216 to
        // 0.01.
        Box(rack, "shelf", new Vector3(0f, -0.008f, centreZ), new Vector3(shelfWidth, 0.016f, newLowest + 0.02f), steel);

        foreach (float side in new[] { -1f, 1f })
        {
            // Each brace is a strut at the back post's x, sloping down from near the shelf's rear
            // to the rack's origin under the shelf.
            if (Strut(rack, "brace",
                new Vector3(side * BackPostX, -0.016f, lowest + 0.012f), new Vector3(side * BackPostX, -0.034f, 0f), 0.012f, steel) == null)
            {
                Core.Log.Warning("[Models] the jerry can rack has no brace on side " + side + ".");
            }
        }

        // Straps around the can at two heights: one across the back, and on each
        // side one out to the shelf's edge and one along it.
        foreach (float y in new[] { 0.28f * 0.3f, 0.28f * 0.75f })
        {
            // The back strap spans the can's measured width plus 1 cm, just behind its back face.
            Box(rack, "strap", new Vector3(0f, y, lowest - 0.004f), new Vector3(measure.size.x + 0.01f, 0.03f, 0.008f), band);
            foreach (float side in new[] { -1f, 1f })
            {
                // outer is the can's side plus 5 mm and inner is the fixed ±0.264. For a can 0.3
                // wide, a bridge strap centred at x ±0.2095 is 0.119 wide, and a side strap runs
                // along z from behind the can to 0.014.
                float outer = side * (measure.size.x / 2f + 0.005f);
                float inner = side * 0.264f;
                Box(rack, "strap", new Vector3((outer + inner) / 2f, y, lowest - 0.004f), new Vector3(Mathf.Abs(inner - outer) + 0.01f, 0.03f, 0.008f), band);
                Box(rack, "strap", new Vector3(inner, y, (lowest + 0.014f) / 2f), new Vector3(0.008f, 0.03f, 0.014f - lowest), band);
            }
        }
    }

    /// <summary>
    /// Builds a tilted wing on two short stays that rise from clamps on the handles.
    /// </summary>
    private static void Wing(Transform root)
    {
        // The blade and end plates take the trim paint. The stays below use a fixed steel.
        Material carbon = Trim(DarkSlate, 0.15f, 0.1f);

        Transform wing = new GameObject("rollin_wing").transform;
        wing.SetParent(root, false);
        // The wing's centre sits 1.2 up and 0.37 back, pitched 8°. The end plates at ±0.235 sit
        // just past the blade's half-width of 0.23.
        wing.localPosition = new Vector3(0f, 1.2f, -0.37f);
        wing.localRotation = Quaternion.Euler(-8f, 0f, 0f);
        Box(wing, "blade", Vector3.zero, new Vector3(BackPostFoot, 0.018f, 0.11f), carbon);
        Box(wing, "plate_L", new Vector3(-0.235f, 0.015f, 0f), new Vector3(0.01f, 0.06f, 0.12f), carbon);
        Box(wing, "plate_R", new Vector3(0.235f, 0.015f, 0f), new Vector3(0.01f, 0.06f, 0.12f), carbon);

        Material stays = Flat(Steel, 0.4f, 0.6f);
        foreach (float side in new[] { -HandleX, HandleX })
        {
            // Each stay starts at the top of its handle (1.105 + 0.012 = 1.117) and rises to the
            // wing's height of 1.2. That makes it 0.083 tall, centred at 1.1585.
            const float stayBase = HandleY + HandleBore / 2f;
            Box(root, "strut", new Vector3(side, (stayBase + 1.2f) / 2f, -0.35f),
                new Vector3(0.015f, 1.2f - stayBase, 0.015f), stays);
            Clamp(root, new Vector3(side, HandleY, -0.35f), stays);
        }
    }

    /// <summary>A stock lightbar on a pole over the handles; its red and blue lenses
    /// get a lit copy and a light each for blinking.</summary>
    private static void Lightbar(Transform root)
    {
        // The pole top equals the bar's anchor height, so the bar's bottom rests on the pole's
        // end.
        Pole(root, LightbarTop);
        Transform bar = Game(root, GameMeshes.Lightbar, new Vector3(PoleFoot.x, LightbarTop, PoleFoot.z),
            Vector3.zero, 0.38f, Axis.Widest, Anchor.Bottom);
        if (bar == null)
        {
            return;
        }

        // Only the lit red and blue materials are used here.
        GameMeshes.LightbarMaterials(out Material redOn, out Material redOff, out Material blueOn, out Material blueOff);
        // Each lens is looked up by its name in the copy, renamed to its blink name and given a
        // light in its colour.
        Lens(bar, "Red", BlinkRed, redOn, new Color(1f, 0.13f, 0f));
        Lens(bar, "Blue", BlinkBlue, blueOn, new Color(0f, 0.56f, 1f));
    }

    /// <summary>A crossbar between the handles with a pole rising from its middle
    /// to <paramref name="top"/>.</summary>
    private static void Pole(Transform root, float top)
    {
        // The crossbar, clamps and foot use fixed steel. The pole itself takes the trim paint.
        Material steel = Flat(Steel, 0.4f, 0.6f);
        Material paint = Trim(Steel, 0.4f, 0.6f);
        // The crossbar is 0.4 wide at PoleFoot, reaching the handles at ±HandleX.
        Box(root, "crossbar", PoleFoot, new Vector3(0.4f, 0.02f, 0.02f), steel);
        foreach (float side in new[] { -HandleX, HandleX })
        {
            Clamp(root, new Vector3(side, HandleY, PoleFoot.z), steel);
        }
        Box(root, "pole_foot", PoleFoot + new Vector3(0f, 0.01f, 0f), new Vector3(PipeBore, 0.03f, 0.036f), steel);
        // The pole spans from PoleFoot.y up to top. For the lightbar's 1.46 that gives 0.355 tall,
        // centred at 1.2825.
        Box(root, "pole", new Vector3(PoleFoot.x, (PoleFoot.y + top) / 2f, PoleFoot.z),
            new Vector3(0.022f, top - PoleFoot.y, 0.022f), paint);
    }

    private static void Clamp(Transform root, Vector3 at, Material mat)
    {
        Box(root, "clamp", at, new Vector3(0.034f, 0.034f, 0.028f), mat);
    }

    /// <summary>Renames a lightbar lens for the blinker, adds a hidden lit copy of
    /// its mesh and a dark point light.</summary>
    private static void Lens(Transform bar, string lens, string name, Material on, Color lightColour)
    {
        // The first transform with that name, inactive ones included, is taken as the lens. Later
        // matches are ignored.
        Transform found = null;
        foreach (Transform t in bar.GetComponentsInChildren<Transform>(true))
        {
            if (t.name == lens)
            {
                found = t;
                break;
            }
        }
        if (found == null)
        {
            Core.Log.Warning("[Models] the lightbar copy has no '" + lens + "' lens - it does not blink.");
            return;
        }
        // Renaming gives the lens its blink name, so a later search by BlinkRed or BlinkBlue finds
        // this piece.
        found.name = name;

        MeshFilter filter = found.GetComponent<MeshFilter>();
        if (filter != null && on != null)
        {
            // The lit copy shares the lens mesh and is 1% larger, so it covers the lens when
            // shown. Its renderer starts disabled, so the lens begins unlit.
            GameObject lit = new GameObject(BlinkOn);
            lit.transform.SetParent(found, false);
            lit.transform.localScale = Vector3.one * 1.01f;
            lit.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            lit.AddComponent<MeshRenderer>().sharedMaterial = on;
            lit.GetComponent<MeshRenderer>().enabled = false;
        }

        // The point light reaches 2.5 but starts at intensity 0, so it gives no light until
        // raised.
        Light light = new GameObject("light").AddComponent<Light>();
        light.transform.SetParent(found, false);
        light.transform.localPosition = Vector3.zero;
        light.type = LightType.Point;
        light.color = lightColour;
        light.range = 2.5f;
        light.intensity = 0f;
    }

    /// <summary>
    /// An empty transform that only marks a named position for the exhaust's smoke and nitro
    /// points.
    /// </summary>
    private static void Marker(Transform root, string name, Vector3 at)
    {
        Transform marker = new GameObject(name).transform;
        marker.SetParent(root, false);
        marker.localPosition = at;
    }

    /// <summary>
    /// Renames the piece to Pulse and passes null through unchanged, so a failed radio copy yields
    /// nothing to rename.
    /// </summary>
    private static Transform Pulsing(Transform piece)
    {
        if (piece != null)
        {
            piece.name = Pulse;
        }
        return piece;
    }

    /// <summary>
    /// A copy of one of the game's meshes, turned as asked, scaled so the chosen
    /// axis measures <paramref name="size"/> and placed by its anchor at
    /// <paramref name="at"/>.
    /// </summary>
    private static Transform Game(Transform parent, string source, Vector3 at, Vector3 euler,
        float size, Axis axis, Anchor anchor, Material fallback = null,
        bool lengthAlongZ = false, string child = null, string upBy = null,
        bool flatSideBack = false, string faceBy = null, bool ownAxes = false)
    {
        // The layers split the work: holder carries the placement, fit carries the uniform scale,
        // and piece carries the turns and the anchor offset.
        Transform holder = new GameObject("rollin_" + source).transform;
        holder.SetParent(parent, false);
        holder.localPosition = at;

        Transform fit = new GameObject("fit").transform;
        fit.SetParent(holder, false);
        Transform piece = GameMeshes.Copy(source, fit, fallback);
        // If no copy can be made, null is returned and the empty holder stays under the parent.
        if (piece == null)
        {
            return null;
        }

        if (child != null)
        {
            // Only the named child of the copy is kept.
            Transform sub = null;
            foreach (Transform t in piece.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == child)
                {
                    sub = t;
                    break;
                }
            }
            if (sub == null)
            {
                Core.Log.Warning("[Models] '" + source + "' has no '" + child + "'.");
                Object.Destroy(piece.gameObject);
                return null;
            }
            // Reparenting while keeping the world pose leaves the child where it sat in the copy.
            // The rest of the copy is then removed at once.
            sub.SetParent(fit, true);
            Object.DestroyImmediate(piece.gameObject);
            piece = sub;
        }

        // The orientation fixes run in a fixed order: reset, stand up, face, flat side back, long
        // axis along z, then the caller's euler. Each one premultiplies, so the next works on the
        // result of the one before.
        if (ownAxes)
        {
            piece.localRotation = Quaternion.identity;
        }
        if (upBy != null)
        {
            Upright(fit, piece, upBy);
        }
        if (faceBy != null)
        {
            Facing(fit, piece, faceBy);
        }

        if (flatSideBack)
        {
            Vector3 lie = GameMeshes.Measure(fit, piece).size;
            // When the piece is deeper than it is wide, 90° about y swaps x and z, so the broader
            // face runs across the chair.
            if (lie.z > lie.x)
            {
                piece.localRotation = Quaternion.Euler(0f, 90f, 0f) * piece.localRotation;
            }
        }

        if (lengthAlongZ)
        {
            // The longest axis goes along the chair's depth.
            Vector3 m = GameMeshes.Measure(fit, piece).size;
            // When x is longest, 90° about y lays it along z. When y is longest, 90° about x does.
            // When z is already longest, nothing turns.
            if (m.x >= m.y && m.x >= m.z)
            {
                piece.localRotation = Quaternion.Euler(0f, 90f, 0f) * piece.localRotation;
            }
            else if (m.y >= m.x && m.y >= m.z)
            {
                piece.localRotation = Quaternion.Euler(90f, 0f, 0f) * piece.localRotation;
            }
        }

        // The caller's euler is applied last in fit's space, so it turns the already corrected
        // piece.
        piece.localRotation = Quaternion.Euler(euler) * piece.localRotation;

        // The bounds are taken after every turn, so the size and anchor describe the final lie.
        Bounds b = GameMeshes.Measure(fit, piece);
        Vector3 sz = b.size;
        // Height uses y alone, Widest uses the larger of x and z, and Longest uses the largest of
        // all three. For example, Height with sz.y = 0.5 and size 0.24 gives a factor of 0.48. The
        // 0.0001 floor keeps a flat piece from dividing by zero.
        float strip = axis == Axis.Height ? sz.y : axis == Axis.Widest ? Mathf.Max(sz.x, sz.z) : Mathf.Max(sz.x, Mathf.Max(sz.y, sz.z));
        float factor = size / Mathf.Max(0.0001f, strip);
        fit.localScale = new Vector3(factor, factor, factor);

        Vector3 origin;
        switch (anchor)
        {
            case Anchor.BottomFront:
                origin = new Vector3(b.center.x, b.min.y, b.max.z);
                break;
            case Anchor.Front:
                origin = new Vector3(b.center.x, b.center.y, b.max.z);
                break;
            case Anchor.Back:
                origin = new Vector3(b.center.x, b.center.y, b.min.z);
                break;
            case Anchor.Top:
                origin = new Vector3(b.center.x, b.max.y, b.center.z);
                break;
            default:
                // Bottom takes the lowest centre point. Every other anchor not handled above uses
                // the bounds' centre.
                origin = anchor == Anchor.Bottom ? new Vector3(b.center.x, b.min.y, b.center.z) : b.center;
                break;
        }

        // The bounds were measured against fit, and piece's local position is in fit's space.
        // Subtracting moves the anchor point onto fit's origin, which the uniform scale leaves in
        // place, so the anchor lands at `at`.
        piece.localPosition -= origin;
        return holder;
    }

    /// <summary>Turns the copy so its named child points up from its middle.</summary>
    private static void Upright(Transform space, Transform copy, string top)
    {
        Transform mark = null;
        foreach (Transform t in copy.GetComponentsInChildren<Transform>(true))
        {
            if (t.name == top)
            {
                mark = t;
                break;
            }
        }
        if (mark == null)
        {
            Core.Log.Warning("[Models] " + copy.name + " has no '" + top + "' to stand it up by - it keeps the source's lie.");
            return;
        }

        // The direction runs from the whole copy's centre to the marker child's centre, both
        // measured in space.
        Vector3 dir = GameMeshes.Measure(space, mark).center - GameMeshes.Measure(space, copy).center;
        // A squared length under 1e-8 means the two centres are less than 0.0001 apart. No
        // direction can be taken from that, so the lie is kept.
        if (dir.sqrMagnitude < 1e-08f)
        {
            Core.Log.Warning("[Models] " + copy.name + "'s '" + top + "' sits in its middle - it keeps the source's lie.");
            return;
        }
        // The rotation turns that direction onto +y and is premultiplied, so it acts in space on
        // top of the copy's current turn.
        copy.localRotation = Quaternion.FromToRotation(dir, Vector3.up) * copy.localRotation;
    }

    /// <summary>Turns the copy about the vertical so its named child points forward.</summary>
    private static void Facing(Transform space, Transform copy, string front)
    {
        Transform mark = null;
        foreach (Transform t in copy.GetComponentsInChildren<Transform>(true))
        {
            if (t.name == front)
            {
                mark = t;
                break;
            }
        }
        if (mark == null)
        {
            Core.Log.Warning("[Models] " + copy.name + " has no '" + front + "' to face it forward by - it keeps its heading.");
            return;
        }

        Vector3 dir = GameMeshes.Measure(space, mark).center - GameMeshes.Measure(space, copy).center;
        // Dropping the vertical part limits the turn to one about y, so a piece already stood up
        // by Upright stays upright.
        dir.y = 0f;
        if (dir.sqrMagnitude < 1e-08f)
        {
            Core.Log.Warning("[Models] " + copy.name + "'s '" + front + "' sits in its middle - it keeps its heading.");
            return;
        }
        copy.localRotation = Quaternion.FromToRotation(dir, Vector3.forward) * copy.localRotation;
    }

    /// <summary>Moves the neon tuning under the seat: strips on the sides the
    /// tuning names ("colour,fblr"), and the neon lights spread along the seat.</summary>
    internal static void FitNeon(LandVehicle lv, Transform neon)
    {
        // A missing tuning counts as empty. With no comma, all four sides "fblr" get strips. A
        // comma followed by nothing gives no strips.
        string tuning = ChassisApi.GetTuning(lv, "neon") ?? "";
        int comma = tuning.IndexOf(',');
        string sides = comma >= 0 ? tuning.Substring(comma + 1).ToLowerInvariant() : "fblr";

        Transform strips = new GameObject(SeatNeon).transform;
        strips.SetParent(neon, false);

        // Strips are built only when the neon has its own renderer. That renderer is hidden and
        // its material is shared by the strips. Without it, only the lights move.
        MeshRenderer stock = neon.GetComponent<MeshRenderer>();
        if (stock != null)
        {
            stock.enabled = false;
            const float stripY = 0.468f;
            Material mat = stock.sharedMaterial;
            if (sides.IndexOf('l') >= 0)
            {
                // The letters map to strips by position: 'l' is at x −0.21 and 'r' at +0.21, both
                // spanning z −0.195 to 0.24. 'f' sits at z 0.24 and 'b' at −0.195, both 0.442
                // wide. Letters may appear in any order, and other characters are ignored.
                Strip(strips, new Vector3(-0.21f, stripY, 0.0225f), new Vector3(0.022f, 0.022f, 0.435f), mat);
            }
            if (sides.IndexOf('r') >= 0)
            {
                Strip(strips, new Vector3(0.21f, stripY, 0.0225f), new Vector3(0.022f, 0.022f, 0.435f), mat);
            }
            if (sides.IndexOf('f') >= 0)
            {
                Strip(strips, new Vector3(0f, stripY, 0.24f), new Vector3(0.442f, 0.022f, 0.022f), mat);
            }
            if (sides.IndexOf('b') >= 0)
            {
                Strip(strips, new Vector3(0f, stripY, -0.195f), new Vector3(0.442f, 0.022f, 0.022f), mat);
            }
        }

        List<Transform> lights = new List<Transform>();
        // The search covers the whole subtree, inactive ones included, in hierarchy order.
        foreach (Transform t in neon.GetComponentsInChildren<Transform>(true))
        {
            if (t.name.StartsWith(ChassisNeonLight, StringComparison.Ordinal))
            {
                lights.Add(t);
            }
        }
        for (int i = 0; i < lights.Count; i++)
        {
            // Each light sits at the middle of an equal share of the seat's length. For 2 lights,
            // t = 0.25 and 0.75, giving z = 0.13125 and −0.08625.
            lights[i].localPosition = new Vector3(0f, 0.419f, Mathf.Lerp(0.24f, -0.195f, (i + 0.5f) / lights.Count));
        }

        Core.Log.Msg("[Models] neon on net " + Ids.Of(lv) + " moved under the seat (" + sides + "), "
            + lights.Count + " light(s)" + (stock != null ? ", strips along the seat." : ", lights only."));
    }

    private static void Strip(Transform parent, Vector3 at, Vector3 size, Material mat)
    {
        // Strips cast no shadows, so a strip under the seat does not darken the ground with its
        // own shape.
        Box(parent, "strip", at, size, mat).GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
    }

    private static Transform Box(Transform parent, string name, Vector3 at, Vector3 size, Material mat)
    {
        // The cube primitive is 1 unit on each side, so localScale equals the box's size in
        // metres.
        GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
        Collider collider = box.GetComponent<Collider>();
        if (collider != null)
        {
            // The collider is removed immediately rather than at the end of the frame, so the part
            // never collides or blocks.
            Object.DestroyImmediate(collider);
        }
        box.name = name;
        box.transform.SetParent(parent, false);
        box.transform.localPosition = at;
        box.transform.localScale = size;
        box.GetComponent<Renderer>().sharedMaterial = mat;
        return box.transform;
    }

    private static Transform Tube(Transform parent, string name, Vector3 from, Vector3 to, float bore, Material mat)
    {
        // The cylinder primitive is 2 units tall with a diameter of 1. That is why its y scale is
        // half the length and its x and z scales equal the bore.
        GameObject tube = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        Collider collider = tube.GetComponent<Collider>();
        if (collider != null)
        {
            Object.DestroyImmediate(collider);
        }
        tube.name = name;
        Transform t = tube.transform;
        t.SetParent(parent, false);
        t.localPosition = (from + to) * 0.5f;
        // This turns the cylinder's +y onto the from-to line. The centre is the midpoint, so the
        // ends land on from and to.
        t.localRotation = Quaternion.FromToRotation(Vector3.up, to - from);
        t.localScale = new Vector3(bore, (to - from).magnitude * 0.5f, bore);
        tube.GetComponent<Renderer>().sharedMaterial = mat;
        return t;
    }

    private static Transform Strut(Transform parent, string name, Vector3 from, Vector3 to, float width, Material mat)
    {
        Vector3 run = to - from;
        // A run shorter than 0.0001 gives no direction for LookRotation, so no strut is built and
        // null is returned.
        if (run.sqrMagnitude < 1e-08f)
        {
            return null;
        }
        Transform strut = Box(parent, name, (from + to) * 0.5f, new Vector3(width, width, run.magnitude), mat);
        // The box's z axis follows the run, and its depth of run.magnitude spans from the start to
        // the end.
        strut.localRotation = Quaternion.LookRotation(run, Vector3.up);
        return strut;
    }

    /// <summary>A cached lit material in the given colour and finish.</summary>
    private static Material Flat(Color c, float smoothness, float metallic)
    {
        // The key joins the RGB hex code with both values to two decimals. Equal colours and
        // finishes share one material.
        string key = "flat" + ColorUtility.ToHtmlStringRGB(c) + smoothness.ToString("F2") + metallic.ToString("F2");
        // The null check catches a cached material that has since been destroyed, which Unity
        // reports as null, and builds a new one.
        if (_mats.TryGetValue(key, out Material mat) && mat != null)
        {
            return mat;
        }

        mat = new Material(LitShader()) { name = "rollin_" + key };
        mat.SetColor("_BaseColor", c);
        mat.SetFloat("_Smoothness", smoothness);
        mat.SetFloat("_Metallic", metallic);
        // The flag keeps the material through unused-asset unloads while it is cached.
        mat.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        return _mats[key] = mat;
    }

    /// <summary>The material a trim paint ("rrggbb,finish") gives, or null when the
    /// paint is missing or not RRGGBB.</summary>
    internal static Material TrimPaint(string trim)
    {
        if (string.IsNullOrEmpty(trim))
        {
            return null;
        }

        // Only the text before the first comma is the colour, with a leading '#' allowed. Exactly
        // six hex digits are required.
        string hex = trim.Split(',', StringSplitOptions.None)[0].Trim().TrimStart('#');
        if (hex.Length != 6 || !ColorUtility.TryParseHtmlString("#" + hex, out Color _))
        {
            Core.Log.Warning("[Models] trim paint '" + trim + "' is not RRGGBB - the stock trim keeps its own look.");
            return null;
        }

        // The colour was checked above, so Trim always uses the paint here and the black fallback
        // is never used. The previous _trim is restored, so a call made during a build leaves that
        // build's paint in place.
        string saved = _trim;
        _trim = trim;
        try
        {
            return Trim(Color.black, 0f, 0f);
        }
        finally
        {
            _trim = saved;
        }
    }

    /// <summary>The chair's trim paint in its finish while a part builds, else the
    /// given colour and finish.</summary>
    private static Material Trim(Color c, float smoothness, float metallic)
    {
        if (string.IsNullOrEmpty(_trim))
        {
            return Flat(c, smoothness, metallic);
        }

        // For example, "ff8800,chrome" gives that colour with metallic 1 and smoothness 0.95. The
        // finish is trimmed and lowercased before matching.
        string[] parts = _trim.Split(',', StringSplitOptions.None);
        string hex = parts[0].Trim().TrimStart('#');
        if (hex.Length != 6 || !ColorUtility.TryParseHtmlString("#" + hex, out Color paint))
        {
            Core.Log.Warning("[Models] trim paint '" + _trim + "' is not RRGGBB - the parts keep their own colours.");
            return Flat(c, smoothness, metallic);
        }

        string finish = parts.Length > 1 ? parts[1].Trim().ToLowerInvariant() : "classic";
        float paintMetallic, paintSmoothness;
        switch (finish)
        {
            case "metallic":
                paintMetallic = 0.6f;
                paintSmoothness = 0.75f;
                break;
            case "matte":
                paintMetallic = 0f;
                paintSmoothness = 0.15f;
                break;
            case "metal":
                paintMetallic = 0.9f;
                paintSmoothness = 0.45f;
                break;
            case "chrome":
                paintMetallic = 1f;
                paintSmoothness = 0.95f;
                break;
            // An unknown finish, or no finish at all ("classic"), gets metallic 0.1 and smoothness
            // 0.6.
            default:
                paintMetallic = 0.1f;
                paintSmoothness = 0.6f;
                break;
        }
        return Flat(paint, paintSmoothness, paintMetallic);
    }

    private static Shader LitShader()
    {
        // The URP Lit shader is tried first. The _BaseColor and _Smoothness properties set by Flat
        // are read by that shader.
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
        // Each byte is shifted down and divided by 255. For example, 0x102030 gives 16/255, 32/255
        // and 48/255.
        return new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f);
    }

    /// <summary>
    /// Names of the stock wheel objects that every rims part hides.
    /// </summary>
    private static readonly string[] StockRims = { "Wheel", "Wheel (1)" };

    private static readonly Color DarkSlate = Hex(0x2C3E4F);

    private static readonly Color Steel = Hex(0x95A5A6);

    private static readonly Color PipeMetal = new Color(0.32f, 0.33f, 0.34f);

    private static readonly Vector3 PoleFoot = new Vector3(0f, HandleY, -0.3f);

    private static readonly float[] PipeHangers = { -0.06f, -0.16f };

    internal static readonly Vector3 HatSeat = new Vector3(0f, 0.5f, -0.08f);

    /// <summary>
    /// This value is read each time the exhaust builds, so changing it affects only parts built
    /// afterwards.
    /// </summary>
    internal static Vector3 PipeTurn = new Vector3(0f, 180f, 0f);

    /// <summary>
    /// The material cache, keyed by Flat's key strings with ordinal comparison. Entries are never
    /// removed.
    /// </summary>
    private static readonly Dictionary<string, Material> _mats
        = new Dictionary<string, Material>(StringComparer.Ordinal);

    internal enum Anchor
    {
        Bottom,
        Top,
        Centre,
        Back,
        Front,
        BottomFront,
    }

    internal enum Axis
    {
        Longest,
        Widest,
        Height,
    }
}
