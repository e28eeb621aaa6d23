/*
 * Tests of the mod's jobs through the stand-ins, then the rules they rest on. Startup runs once a
 * process, so the defs are set up once; each test has a fresh map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using RimWorld;
using Verse;
using Verse.AI;
using Vehicles;
using Xunit;
using static VehicleAutoCombat.AutoCombatUtility;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VehicleAutoCombat.Tests
{
    /// <summary>
    /// Tests share DefDatabase, Find.CurrentMap and the one static TickManager, whose tick count
    /// keeps rising from test to test, so they measure tick differences rather than absolute ticks,
    /// and parallel runs are switched off.
    /// </summary>
    public class AutoCombatTests
    {
        /// <summary>
        /// The defs carry no defName; BareVehicle, Human and Bunker start with a null comps list.
        /// </summary>
        private static readonly ThingDef BareVehicle = new ThingDef { thingClass = typeof(VehiclePawn) };
        private static readonly ThingDef ArmedVehicle = new ThingDef { thingClass = typeof(VehiclePawn), comps = new List<CompProperties> { new CompProperties_AutoCombat(), new CompProperties { compClass = typeof(CompVehicleTurrets) } } };
        private static readonly ThingDef Human = new ThingDef { thingClass = typeof(Pawn) };
        private static readonly ThingDef Bunker = new ThingDef { thingClass = typeof(Building) };
        private static readonly Faction Enemies = new Faction();

        /// <summary>
        /// Runs once per process, so the defs are registered before startup sees them and startup
        /// never runs twice.
        /// </summary>
        static AutoCombatTests()
        {
            new List<ThingDef> { BareVehicle, ArmedVehicle, Human, Bunker }.ForEach(DefDatabase<ThingDef>.Add);
            Startup.CallStaticConstructors(typeof(CompVehicleAutoCombat).Assembly);
        }

        [Fact]
        public void StartupGivesEachVehicleDefOneAutoCombatEntry()
        {
            // BareVehicle had no comps before startup, so the single entry shows startup created
            // the list; Human staying null shows non-vehicle defs are left untouched.
            Assert.Single(BareVehicle.comps.OfType<CompProperties_AutoCombat>());
            Assert.Single(ArmedVehicle.comps.OfType<CompProperties_AutoCombat>());
            Assert.Null(Human.comps);
        }

        [Fact]
        public void GizmoShowsForPlayerVehiclesAndIsDisabledWhenTheVehicleCannotMove()
        {
            VehiclePawn vehicle = SpawnArena(60, 0);
            VehiclePawn enemyVehicle = (VehiclePawn)ThingMaker.MakeThing(BareVehicle);
            enemyVehicle.Faction = Enemies;
            // An unspawned vehicle of another faction offers no gizmos at all.
            Assert.Empty(enemyVehicle.GetGizmos());

            Command_Toggle toggle = Toggle(vehicle);
            Assert.Equal("Auto-Combat", toggle.defaultLabel);
            toggle.Click();
            Assert.True(toggle.isActive());
            TickUntil(() => vehicle.vehiclePather.Moving);
            // Queuing a job just before switching off checks that switching off empties the queue.
            vehicle.jobs.jobQueue.EnqueueFirst(JobMaker.MakeJob(JobDefOf.Wait_Combat));
            toggle.Click();
            Assert.False(Comp(vehicle).isActive);
            Assert.Empty(vehicle.jobs.jobQueue);
            Assert.False(vehicle.vehiclePather.Moving);

            vehicle.CanMoveFinal = false;
            // The toggle is fetched again so its disabled state reflects CanMoveFinal being false.
            toggle = Toggle(vehicle);
            Assert.True(toggle.disabled);
            Assert.Equal("Vehicle cannot move (No driver, engine off, or broken).", toggle.disabledReason);
        }

        [Fact]
        public void SaveAndLoadKeepAutoCombatActive()
        {
            VehiclePawn saved = (VehiclePawn)ThingMaker.MakeThing(BareVehicle);
            Comp(saved).isActive = true;
            string path = Path.GetTempFileName();
            Scribe.SaveToFile(path, saved);
            // XElement writes a bool as lowercase text, so the saved element reads true.
            Assert.Equal("true", XElement.Load(path).Element("autoCombatActive")?.Value);
            VehiclePawn loaded = (VehiclePawn)ThingMaker.MakeThing(BareVehicle);
            Scribe.LoadFromFile(path, loaded);
            Assert.True(Comp(loaded).isActive);
        }

        [Fact]
        public void AdvancesNearTheHostileAndRetargetsOnlyToFarPicks()
        {
            // The vehicle takes over 300 ticks to reach the hostile at the far end.
            VehiclePawn vehicle = SpawnArena(1400, 1399);
            // The hostile is the last thing SpawnArena added.
            Pawn hostile = (Pawn)Find.CurrentMap.things.Last();
            Comp(vehicle).isActive = true;
            TickUntil(() => IsAdvancing(vehicle));
            IntVec3 dest = vehicle.CurJob.targetA.Cell;
            // 225 is 15 squared, so the destination must lie within 15 cells of the hostile.
            Assert.True(dest.DistanceToSquared(hostile.Position) <= 225);

            // Three retarget checks with the hostile still: picks 10 cells or less away are ignored.
            for (int i = 0; i < 1000; i++)
            {
                Tick(1);
                IntVec3 next = vehicle.CurJob.targetA.Cell;
                // 100 is 10 squared: a changed destination must move more than 10 cells from the
                // previous one.
                Assert.True(next == dest || next.DistanceToSquared(dest) > 100);
                dest = next;
            }
            hostile.Position = new IntVec3(1100, 0, 0);
            Tick(330);
            Assert.True(vehicle.CurJob.targetA.Cell.DistanceToSquared(hostile.Position) <= 225);
            int x = vehicle.Position.x;
            Tick(1);
            // x falling by one shows the vehicle heading back west toward the new destination, one
            // cell a tick as the pather moves.
            Assert.Equal(x - 1, vehicle.Position.x);
        }

        [Fact]
        public void EngagedTurretParksTheVehicleUntilNinetyTicksHavePassed()
        {
            VehiclePawn vehicle = SpawnArena(60, 59, ArmedVehicle);
            // The turret targets the hostile at x 59, the last thing spawned.
            VehicleTurret turret = new VehicleTurret { targetInfo = Find.CurrentMap.things.Last() };
            vehicle.AllComps.OfType<CompVehicleTurrets>().Single().turrets.Add(turret);
            Comp(vehicle).isActive = true;
            TickUntil(() => vehicle.CurJob != null);
            int engaged = Find.TickManager.TicksGame;
            Assert.Equal(JobDefOf.Goto, vehicle.CurJob.def);
            // A Goto to the vehicle's own cell gets an empty path, so the job tracker ends it on
            // the next tick.
            Assert.Equal(vehicle.Position, vehicle.CurJob.targetA.Cell);
            Tick(1);
            Assert.Equal(JobDefOf.Wait_Combat, vehicle.CurJob.def);

            turret.targetInfo = LocalTargetInfo.Invalid;
            // With the target cleared one tick after engaging, 88 more ticks bring the count to
            // 89, still short of the 90-tick hold.
            Tick(88);
            Assert.Equal(JobDefOf.Wait_Combat, vehicle.CurJob.def);
            TickUntil(() => IsAdvancing(vehicle));
            Assert.InRange(Find.TickManager.TicksGame - engaged, 90, 120);
        }

        [Fact]
        public void PlayerForcedJobIsLeftAlone()
        {
            VehiclePawn vehicle = SpawnArena(60, 5);
            // The vehicle at x 0 needs 59 ticks to reach x 59, so after 40 ticks the forced Goto
            // is still under way and cannot have ended by itself.
            Job forced = JobMaker.MakeJob(JobDefOf.Goto, new IntVec3(59, 0, 0));
            forced.playerForced = true;
            vehicle.jobs.StartJob(forced);
            Comp(vehicle).isActive = true;
            Tick(40);
            Assert.Same(forced, vehicle.CurJob);
            Assert.Equal(new IntVec3(59, 0, 0), forced.targetA.Cell);
        }

        [Fact]
        public void LosingMobilitySwitchesAutoCombatOff()
        {
            VehiclePawn vehicle = SpawnArena(60, 59);
            Comp(vehicle).isActive = true;
            TickUntil(() => vehicle.vehiclePather.Moving);
            vehicle.CanMoveFinal = false;
            Tick(1);
            Assert.False(Comp(vehicle).isActive);
            Assert.False(vehicle.vehiclePather.Moving);
        }

        [Fact]
        public void EnemyDestinationSkipsUnfitPawnsCountsBuildingsAndPicksTheClosest()
        {
            // No hostile on this 80-cell row; the downed, dead and unspawned hostiles at 5, 6 and
            // 7 must be skipped, and the wall at 78 leaves the one at 79 unreachable.
            VehiclePawn vehicle = SpawnArena(80, -1);
            ((Pawn)Spawn(Human, 5, Enemies)).Downed = true;
            ((Pawn)Spawn(Human, 6, Enemies)).Dead = true;
            Spawn(Human, 7, Enemies).Spawned = false;
            Find.CurrentMap.walls[78, 0] = true;
            Spawn(Human, 79, Enemies);
            Assert.False(GetEnemyDestination(vehicle).IsValid);

            // A hostile Building counts as a target too.
            Thing bunker = Spawn(Bunker, 20, Enemies);
            Assert.True(GetEnemyDestination(vehicle).DistanceToSquared(bunker.Position) <= 225);
            // A hostile at x 60 is farther from the vehicle at x 0 than the bunker at x 20, so the
            // destination stays by the bunker.
            Spawn(Human, 60, Enemies);
            Assert.True(GetEnemyDestination(vehicle).DistanceToSquared(bunker.Position) <= 225);
        }

        [Fact]
        public void TurretIsNotEngagedWithoutTurretsTargetOrSpawnedTarget()
        {
            // A bare vehicle has no turrets comp at all.
            Assert.False(IsTurretEngaged(SpawnArena(10, -1), out _));
            VehiclePawn vehicle = (VehiclePawn)Spawn(ArmedVehicle, 1, Faction.OfPlayer);
            VehicleTurret turret = new VehicleTurret();
            vehicle.AllComps.OfType<CompVehicleTurrets>().Single().turrets.Add(turret);
            // The turret's target is still LocalTargetInfo.Invalid.
            Assert.False(IsTurretEngaged(vehicle, out _));

            Thing target = Spawn(Human, 5, Enemies);
            target.Spawned = false;
            turret.targetInfo = target;
            Assert.False(IsTurretEngaged(vehicle, out _));
        }

        // A fresh one-row map with a player vehicle at its west end and, unless hostileX is negative, a hostile.
        private static VehiclePawn SpawnArena(int width, int hostileX, ThingDef vehicleDef = null)
        {
            // Replacing Find.CurrentMap means things left from earlier tests are no longer ticked
            // or seen as targets.
            Find.CurrentMap = new Map(width, 1);
            VehiclePawn vehicle = (VehiclePawn)Spawn(vehicleDef ?? BareVehicle, 0, Faction.OfPlayer);
            if (hostileX >= 0)
            {
                Spawn(Human, hostileX, Enemies);
            }
            return vehicle;
        }

        private static Thing Spawn(ThingDef def, int x, Faction faction)
        {
            Thing thing = ThingMaker.MakeThing(def);
            thing.Faction = faction;
            return GenSpawn.Spawn(thing, new IntVec3(x, 0, 0), Find.CurrentMap);
        }

        /// <summary>
        /// Single throws unless startup gave the def exactly one auto-combat comp.
        /// </summary>
        private static CompVehicleAutoCombat Comp(VehiclePawn vehicle) => vehicle.AllComps.OfType<CompVehicleAutoCombat>().Single();

        private static Command_Toggle Toggle(VehiclePawn vehicle) => vehicle.GetGizmos().OfType<Command_Toggle>().Single();

        private static void Tick(int ticks)
        {
            for (int i = 0; i < ticks; i++)
            {
                Find.TickManager.DoSingleTick();
            }
        }

        private static void TickUntil(Func<bool> condition)
        {
            // Capped at 1000 ticks and then asserted, so a condition that never holds fails the
            // test instead of hanging it.
            for (int i = 0; i < 1000 && !condition(); i++)
            {
                Tick(1);
            }
            Assert.True(condition());
        }
    }
}
