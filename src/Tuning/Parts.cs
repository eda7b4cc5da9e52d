/*
 * Registers every wheelchair tuning part with Chassis and also keeps each one in a local list. The
 * fixed stage parts come first, then the parts that Models supplies, and then the horn
 * registrations run. The log line reports the size of that list at the end. Every part goes
 * through the same Register step, so Chassis and the local list stay in step.
 */
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using Chassis.Api;
using Rollin.Chair;

namespace Rollin.Tuning
{
    /// <summary>
    /// The wheelchair's shop catalog: every tuning part is registered with Chassis
    /// at start, and the count is written to the log.
    /// </summary>
    internal static class Parts
    {
        /// <summary>
        /// Holds every part that has passed through Register, in the order it was registered.
        /// </summary>
        internal static readonly List<TuningPart> All = new List<TuningPart>();

        /// <summary>
        /// The order of these calls sets the order of All. The count in the final log line is
        /// whatever All holds once the horn and sound registrations have returned.
        /// </summary>
        internal static void RegisterAll()
        {
            // Engine
            Stage("rollin_engine_1", "engine", "Caffeine Drip", 500, new TuningStats { Torque = 1.6f, Gearing = 1.4f, EnginePitch = 1.1f });
            Stage("rollin_engine_2", "engine", "Lawnmower Swap", 1500, new TuningStats { Torque = 2.5f, Gearing = 2.2f, EnginePitch = 1.25f });
            Stage("rollin_engine_3", "engine", "Jet Turbine", 4000, new TuningStats { Torque = 4f, Gearing = 4f, EnginePitch = 1.5f });
            Stage("rollin_engine_4", "engine", "Illegal Rocket", 9999, new TuningStats { Torque = 7f, Gearing = 7f, EnginePitch = 1.9f });

            // Brakes
            Stage("rollin_brakes_1", "brakes", "Heel Drag Pads", 300, new TuningStats { Brake = 2f });
            Stage("rollin_brakes_2", "brakes", "Anchor Brakes", 1200, new TuningStats { Brake = 5f });

            Stage("rollin_suspension_1", "suspension", "Slammed", 800, new TuningStats { RideHeight = -0.03f, Spring = 1.3f });
            Stage("rollin_suspension_2", "suspension", "Monster Lift", 1500, new TuningStats
            {
                RideHeight = 0.25f,
                Spring = 0.7f,
                Damper = 0.7f
            });

            // Tyres
            Stage("rollin_tyres_drift", "tyres", "Buttered Tyres", 600, new TuningStats
            {
                Grip = 0.45f,
            });
            Stage("rollin_tyres_grip", "tyres", "Velcro Tyres", 900, new TuningStats { Grip = 1.6f });

            // Steering
            Stage("rollin_steer_1", "steering", "Shopping Cart Steering", 400, new TuningStats { Steer = 1.6f });

            // Weight - lighter
            Stage("rollin_mass_1", "weight", "Carbon Fibre Cushion", 2000, new TuningStats { Mass = 0.6f });

            // Weight - heavier
            Stage("rollin_mass_2", "weight", "Lead Underpants", 200, new TuningStats { Mass = 2.5f });

            // The model parts are passed to Register one by one, so they are counted in All just
            // like the stage parts.
            foreach (TuningPart part in Models.Parts())
                Register(part);

            Horns.RegisterAll();
            Sounds.RegisterHorns();
            Core.Log.Msg("[Parts] " + All.Count + " wheelchair tuning part(s) registered with Chassis.");
        }

        /// <summary>
        /// Builds a part that fits only the wheelchair type code and uses a default PartFit. The
        /// Fits initializer adds an entry to the collection the new TuningPart already holds; it
        /// does not replace that collection.
        /// </summary>
        private static void Stage(string id, string slot, string label, int price, TuningStats stats)
        {
            Register(new TuningPart
            {
                Id = id,
                Slot = slot,
                Label = label,
                Price = price,
                Stats = stats,
                Fits = { [WheelchairType.Code] = new PartFit() },
            });
        }

        /// <summary>
        /// Chassis is called first. If that call throws, the part is never added to All.
        /// </summary>
        internal static void Register(TuningPart part)
        {
            ChassisApi.RegisterTuningPart(part);
            All.Add(part);
        }
    }
}
