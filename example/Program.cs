/*
 * Does RimWorld's part through the stand-ins in stubs/ and runs each job of the mod, printing what
 * its component does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;
using Vehicles;

namespace VehicleAutoCombat.Example
{
    public static class Program
    {
        /// <summary>
        /// A 500-by-1 map is a single row of cells, so every position here has z 0 and a wall
        /// blocks the whole row.
        /// </summary>
        private static readonly Map map = new Map(500, 1);
        private static readonly Faction enemies = new Faction();
        /// <summary>
        /// Set in Main and read by Toggle, so Toggle only works once the armed vehicle has been
        /// spawned.
        /// </summary>
        private static VehiclePawn vehicle;

        public static void Main()
        {
            ThingDef bare = new ThingDef { defName = "BareVehicle", thingClass = typeof(VehiclePawn) };
            ThingDef armed = new ThingDef { defName = "ArmedVehicle", thingClass = typeof(VehiclePawn), comps = new List<CompProperties> { new CompProperties_AutoCombat(), new CompProperties { compClass = typeof(CompVehicleTurrets) } } };
            ThingDef human = new ThingDef { defName = "Human", thingClass = typeof(Pawn) };
            // Registering the defs before CallStaticConstructors lets the startup code see them;
            // the tests expect it to leave each vehicle def, the bare one included, with one
            // auto-combat entry and Human with none.
            new List<ThingDef> { bare, armed, human }.ForEach(DefDatabase<ThingDef>.Add);
            Startup.CallStaticConstructors(typeof(CompVehicleAutoCombat).Assembly);
            // Counts the CompProperties_AutoCombat entries on each def; a def whose comps list is
            // null prints 0.
            Print("1. auto-combat entries: " + string.Join(", ", DefDatabase<ThingDef>.AllDefs.Select(d => $"{d.defName} {d.comps?.Count(c => c is CompProperties_AutoCombat) ?? 0}")));

            Find.CurrentMap = map;
            // The wall at x 20 cuts the row in two, so the hostile spawned at x 10 cannot be
            // reached from the vehicle at x 60; with the downed hostile at x 55 also left out, the
            // hostile at x 499 is the one to advance on.
            map.walls[20, 0] = true;
            vehicle = (VehiclePawn)Spawn(armed, 60, Faction.OfPlayer);
            VehicleTurret turret = new VehicleTurret();
            vehicle.AllComps.OfType<CompVehicleTurrets>().Single().turrets.Add(turret);
            // Made but never spawned; it only shows that a vehicle of another faction offers no
            // auto-combat toggle, so its description prints empty.
            VehiclePawn enemyVehicle = (VehiclePawn)ThingMaker.MakeThing(bare);
            enemyVehicle.Faction = enemies;
            Pawn hostile = (Pawn)Spawn(human, 499, enemies);
            Spawn(human, 10, enemies);
            ((Pawn)Spawn(human, 55, enemies)).Downed = true;
            Print($"2. gizmos: player vehicle [{Describe(vehicle)}], enemy vehicle [{Describe(enemyVehicle)}]");

            // Clicking the toggle is what switches auto-combat on in this run.
            Toggle().Click();
            // TickUntil gives up silently after 2000 ticks, so each step prints whatever state it
            // reached even if its condition never held.
            TickUntil(() => AutoCombatUtility.IsAdvancing(vehicle));
            IntVec3 dest = vehicle.CurJob.targetA.Cell;
            // The distance is Euclidean: a destination of (486, 0, 0) with the hostile at (499, 0,
            // 0) would print 13.0; the tests require 15 or less.
            Print($"3. {vehicle.CurJob.def.defName} to {dest}, {Math.Sqrt(dest.DistanceToSquared(hostile.Position)):0.0} cells from the hostile at {hostile.Position}");

            hostile.Position = new IntVec3(250, 0, 0);
            // Moving the hostile 249 cells west makes the old destination stale, and waiting for
            // targetA to change shows a new pick near x 250.
            TickUntil(() => vehicle.CurJob.targetA.Cell != dest);
            Print($"4. hostile moved to {hostile.Position}; new destination {vehicle.CurJob.targetA.Cell}");

            // An engaged turret parks the vehicle: the tests show a Goto to its own cell, then
            // Wait_Combat on the next tick.
            turret.targetInfo = hostile;
            TickUntil(() => vehicle.CurJob.targetA.Cell == vehicle.Position);
            // The wait starts at this tick; the tests expect advancing to resume 90 to 120 ticks
            // later.
            int engaged = Find.TickManager.TicksGame;
            Print($"5. turret engaged: {vehicle.CurJob.def.defName} to {vehicle.CurJob.targetA.Cell} at {vehicle.Position}");
            Tick(1);
            turret.targetInfo = LocalTargetInfo.Invalid;
            Print($"   then {vehicle.CurJob.def.defName}; target cleared");
            TickUntil(() => AutoCombatUtility.IsAdvancing(vehicle));
            Print($"   advancing {Find.TickManager.TicksGame - engaged} ticks after the last engagement");

            Job forced = JobMaker.MakeJob(JobDefOf.Goto, new IntVec3(60, 0, 0));
            forced.playerForced = true;
            vehicle.jobs.StartJob(forced);
            Tick(60);
            Print($"6. player-forced Goto still current: {vehicle.CurJob == forced}");

            string path = Path.Combine(Path.GetTempPath(), "vehicle-auto-combat-save.xml");
            Scribe.SaveToFile(path, vehicle);
            // A fresh vehicle of the same def prints its comp's starting flag before the load
            // overwrites it.
            VehiclePawn loaded = (VehiclePawn)ThingMaker.MakeThing(armed);
            Print($"7. saved isActive {Comp(vehicle).isActive}; new vehicle {Comp(loaded).isActive}");
            // Loading goes through ExposeData on every comp, which reads the saved element back
            // into the fresh vehicle's comp.
            Scribe.LoadFromFile(path, loaded);
            Print($"   after load {Comp(loaded).isActive}");

            // Losing mobility switches auto-combat off within one tick and disables the toggle
            // with a reason.
            vehicle.CanMoveFinal = false;
            Tick(1);
            Print($"8. cannot move: isActive {Comp(vehicle).isActive}, gizmo [{Describe(vehicle)}]");
            // Command_Toggle.Click does nothing while the gizmo is disabled, so isActive stays
            // false.
            Toggle().Click();
            Print($"   after a click isActive {Comp(vehicle).isActive}");

            vehicle.CanMoveFinal = true;
            Toggle().Click();
            TickUntil(() => vehicle.vehiclePather.Moving);
            Print($"9. toggled on: {vehicle.CurJob.def.defName} to {vehicle.CurJob.targetA.Cell}, moving {vehicle.vehiclePather.Moving}");
            // Switching off while moving clears the queued jobs and stops the pather, as the queue
            // count and Moving show.
            Toggle().Click();
            Print($"   toggled off: queued jobs {vehicle.jobs.jobQueue.Count}, moving {vehicle.vehiclePather.Moving}");
        }

        private static Thing Spawn(ThingDef def, int x, Faction faction)
        {
            Thing thing = ThingMaker.MakeThing(def);
            thing.Faction = faction;
            return GenSpawn.Spawn(thing, new IntVec3(x, 0, 0), map);
        }

        /// <summary>
        /// Single throws unless the vehicle has exactly one auto-combat comp.
        /// </summary>
        private static CompVehicleAutoCombat Comp(VehiclePawn pawn) => pawn.AllComps.OfType<CompVehicleAutoCombat>().Single();

        /// <summary>
        /// Queries the gizmos afresh on each call, so a click acts on the current state; Single
        /// throws if the vehicle offers no toggle.
        /// </summary>
        private static Command_Toggle Toggle() => vehicle.GetGizmos().OfType<Command_Toggle>().Single();

        private static string Describe(VehiclePawn pawn) => string.Join("; ", pawn.GetGizmos().OfType<Command_Toggle>().Select(g => $"{g.defaultLabel}, disabled {g.disabled} {g.disabledReason}"));

        /// <summary>
        /// Prefixes the game tick, right-aligned to four digits, so the timings between steps can
        /// be read off.
        /// </summary>
        private static void Print(string line) => Console.WriteLine($"tick {Find.TickManager.TicksGame,4}  {line}");

        private static void Tick(int ticks)
        {
            for (int i = 0; i < ticks; i++)
            {
                Find.TickManager.DoSingleTick();
            }
        }

        private static void TickUntil(Func<bool> condition)
        {
            for (int i = 0; i < 2000 && !condition(); i++)
            {
                Tick(1);
            }
        }
    }
}
