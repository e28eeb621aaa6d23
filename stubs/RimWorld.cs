/*
 * Stand-in for RimWorld, the game that loads this mod, written for this project: only what the mod
 * and its start call, done plainly on a grid map with walls, with paths found breadth-first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartupAttribute : Attribute
    {
    }

    public static class Startup
    {
        // As the game does for each mod after loading defs.
        public static void CallStaticConstructors(Assembly mod)
        {
            foreach (Type type in mod.GetTypes().Where(t => t.IsDefined(typeof(StaticConstructorOnStartupAttribute), false)))
            {
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            }
        }
    }

    public static class DefDatabase<T>
    {
        private static readonly List<T> defs = new List<T>();

        public static IEnumerable<T> AllDefs => defs;

        public static void Add(T def) => defs.Add(def);
    }

    public class ThingDef
    {
        public string defName;
        public Type thingClass;
        public List<CompProperties> comps;
    }

    public class CompProperties
    {
        public Type compClass;
    }

    public class JobDef
    {
        public string defName;
    }

    public enum Danger { Deadly }

    public struct IntVec3
    {
        public int x, y, z;

        public IntVec3(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static IntVec3 Invalid => new IntVec3(-1000, -1000, -1000);
        public bool IsValid => this.y >= 0;

        public int DistanceToSquared(IntVec3 other)
        {
            int dx = this.x - other.x;
            int dz = this.z - other.z;
            return dx * dx + dz * dz;
        }

        public override bool Equals(object obj) => obj is IntVec3 o && this.x == o.x && this.y == o.y && this.z == o.z;

        public override int GetHashCode() => (this.x * 397 + this.y) * 397 + this.z;
        public override string ToString() => $"({this.x}, {this.y}, {this.z})";

        public static bool operator ==(IntVec3 a, IntVec3 b) => a.Equals(b);
        public static bool operator !=(IntVec3 a, IntVec3 b) => !a.Equals(b);
    }

    public struct LocalTargetInfo
    {
        private Thing thing;
        private IntVec3 cell;

        public static LocalTargetInfo Invalid => IntVec3.Invalid;
        public bool IsValid => this.thing != null || this.cell.IsValid;
        public bool HasThing => this.thing != null;
        public Thing Thing => this.thing;
        public IntVec3 Cell => this.thing != null ? this.thing.Position : this.cell;

        public static implicit operator LocalTargetInfo(Thing thing) => new LocalTargetInfo { thing = thing, cell = IntVec3.Invalid };

        public static implicit operator LocalTargetInfo(IntVec3 cell) => new LocalTargetInfo { cell = cell };
    }

    public class Thing
    {
        private static int nextId;

        public ThingDef def;
        public int thingIDNumber = nextId++;

        public Faction Faction { get; set; }
        public IntVec3 Position { get; set; }
        public Map Map { get; set; }
        public bool Spawned { get; set; }

        /// <summary>
        /// The offset here is the raw thingIDNumber; the game hashes the id before adding it to the
        /// tick count.
        /// </summary>
        public bool IsHashIntervalTick(int interval) => (Find.TickManager.TicksGame + this.thingIDNumber) % interval == 0;

        public virtual void Tick()
        {
        }
    }

    public class ThingWithComps : Thing
    {
        private readonly List<ThingComp> comps = new List<ThingComp>();

        public List<ThingComp> AllComps => this.comps;

        public void InitializeComps()
        {
            foreach (CompProperties props in this.def.comps ?? new List<CompProperties>())
            {
                ThingComp comp = (ThingComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                this.comps.Add(comp);
            }
        }

        public override void Tick() => this.comps.ForEach(c => c.CompTick());

        public IEnumerable<Gizmo> GetGizmos() => this.comps.SelectMany(c => c.CompGetGizmosExtra());

        public void ExposeData() => this.comps.ForEach(c => c.PostExposeData());
    }

    public class ThingComp
    {
        public ThingWithComps parent;

        public virtual void CompTick()
        {
        }

        public virtual IEnumerable<Gizmo> CompGetGizmosExtra() => Enumerable.Empty<Gizmo>();

        public virtual void PostExposeData()
        {
        }
    }

    public class Pawn : ThingWithComps, IAttackTarget
    {
        public Pawn_JobTracker jobs;
        public Pawn_PathFollower pather;

        public Pawn()
        {
            this.jobs = new Pawn_JobTracker { pawn = this };
            this.pather = new Pawn_PathFollower { pawn = this };
        }

        public bool Dead { get; set; }
        public bool Downed { get; set; }

        public Job CurJob => this.jobs.curJob;
        Thing IAttackTarget.Thing => this;

        /// <summary>
        /// maxDanger and canBashDoors are ignored here, and Touch accepts any reached cell next to
        /// dest, whereas the game checks reachability under those traversal rules.
        /// </summary>
        public bool CanReach(IntVec3 dest, PathEndMode peMode, Danger maxDanger, bool canBashDoors)
        {
            IEnumerable<IntVec3> reached = this.Map.PathsFrom(this.Position).Keys;
            return peMode == PathEndMode.OnCell ? reached.Contains(dest) : reached.Any(c => Math.Abs(c.x - dest.x) <= 1 && Math.Abs(c.z - dest.z) <= 1);
        }

        public override void Tick()
        {
            this.pather.PatherTick();
            this.jobs.JobTrackerTick();
            base.Tick();
        }
    }

    public class Building : ThingWithComps, IAttackTarget
    {
        Thing IAttackTarget.Thing => this;
    }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def)
        {
            Thing thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            (thing as ThingWithComps)?.InitializeComps();
            return thing;
        }
    }

    public static class GenSpawn
    {
        /// <summary>
        /// This stub only places the thing; unlike the game, no SpawnSetup runs, so comps get no
        /// PostSpawnSetup.
        /// </summary>
        public static Thing Spawn(Thing thing, IntVec3 cell, Map map)
        {
            thing.Position = cell;
            thing.Map = map;
            thing.Spawned = true;
            map.things.Add(thing);
            return thing;
        }
    }

    public class Map
    {
        public readonly bool[,] walls;
        public readonly List<Thing> things = new List<Thing>();
        public readonly AttackTargetsCache attackTargetsCache;

        public Map(int width, int height)
        {
            this.walls = new bool[width, height];
            this.attackTargetsCache = new AttackTargetsCache { map = this };
        }

        public bool InBounds(IntVec3 c) => c.x >= 0 && c.z >= 0 && c.x < this.walls.GetLength(0) && c.z < this.walls.GetLength(1);

        // Breadth-first over standable cells: each cell reached, with the cell it came from.
        public Dictionary<IntVec3, IntVec3> PathsFrom(IntVec3 start)
        {
            var from = new Dictionary<IntVec3, IntVec3> { [start] = start };
            var open = new Queue<IntVec3>(new[] { start });
            while (open.Count > 0)
            {
                IntVec3 c = open.Dequeue();
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        IntVec3 next = new IntVec3(c.x + dx, 0, c.z + dz);
                        if (next.Standable(this) && !from.ContainsKey(next))
                        {
                            from[next] = c;
                            open.Enqueue(next);
                        }
                    }
                }
            }
            return from;
        }
    }

    public static class GenGrid
    {
        public static bool Standable(this IntVec3 c, Map map) => map.InBounds(c) && !map.walls[c.x, c.z];
    }

    public static class CellFinder
    {
        private static readonly Random random = new Random();

        /// <summary>
        /// Every in-bounds cell within the radius, walls included, goes to extraValidator in random
        /// order, with root returned when none passes; the game only offers standable cells
        /// reachable from root.
        /// </summary>
        public static IntVec3 RandomClosewalkCellNear(IntVec3 root, Map map, int radius, Predicate<IntVec3> extraValidator)
        {
            IEnumerable<int> offsets = Enumerable.Range(-radius, 2 * radius + 1);
            IEnumerable<IntVec3> cells = offsets.SelectMany(dx => offsets.Select(dz => new IntVec3(root.x + dx, 0, root.z + dz)));
            return cells.Where(c => map.InBounds(c) && c.DistanceToSquared(root) <= radius * radius).OrderBy(c => random.Next())
                .Where(c => extraValidator(c)).DefaultIfEmpty(root).First();
        }
    }

    public static class Find
    {
        public static readonly TickManager TickManager = new TickManager();
        public static Map CurrentMap;
    }

    public class TickManager
    {
        public int TicksGame { get; private set; }

        public void DoSingleTick()
        {
            this.TicksGame++;
            // Every spawned thing on the current map ticks once per call; the game ticks things by
            // their tick type, rare and long ones less often.
            foreach (Thing thing in Find.CurrentMap.things.Where(t => t.Spawned).ToList())
            {
                thing.Tick();
            }
        }
    }

    public class Gizmo
    {
        public bool disabled;
        public string disabledReason;

        public void Disable(string reason)
        {
            this.disabled = true;
            this.disabledReason = reason;
        }
    }

    public class Command_Toggle : Gizmo
    {
        public string defaultLabel;
        public string defaultDesc;
        public Texture2D icon;
        public Func<bool> isActive;
        public Action toggleAction;

        public void Click()
        {
            if (!this.disabled) this.toggleAction();
        }
    }

    public static class ContentFinder<T> where T : class, new()
    {
        // There are no textures here: every path gives a blank placeholder.
        public static T Get(string itemPath) => new T();
    }

    public static class Scribe
    {
        internal static XElement saving;
        internal static XElement loading;

        public static void SaveToFile(string path, ThingWithComps thing)
        {
            saving = new XElement("thing");
            thing.ExposeData();
            saving.Save(path);
            saving = null;
        }

        public static void LoadFromFile(string path, ThingWithComps thing)
        {
            loading = XElement.Load(path);
            thing.ExposeData();
            loading = null;
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default(T))
        {
            if (Scribe.saving != null)
            {
                // Every value is written, even one equal to defaultValue, which the game leaves
                // out of the save unless forced.
                Scribe.saving.Add(new XElement(label, value));
            }
            else if (Scribe.loading != null)
            {
                XElement element = Scribe.loading.Element(label);
                value = element == null ? defaultValue : (T)Convert.ChangeType(element.Value, typeof(T));
            }
        }
    }
}

namespace Verse.AI
{
    public enum PathEndMode { OnCell, Touch }

    public enum JobCondition { None, Succeeded, InterruptForced }

    public interface IAttackTarget
    {
        Thing Thing { get; }
    }

    public class AttackTargetsCache
    {
        internal Map map;

        // Like a cache, it can still hold a thing that has since despawned.
        public IEnumerable<IAttackTarget> TargetsHostileToFaction(Faction faction) =>
            this.map.things.OfType<IAttackTarget>().Where(t => t.Thing.Faction != null && t.Thing.Faction.HostileTo(faction));
    }

    public class Job
    {
        public JobDef def;
        public LocalTargetInfo targetA = LocalTargetInfo.Invalid;
        public bool playerForced;
        public int expiryInterval = -1;
        public bool checkOverrideOnExpire;
        public int startTick;
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def) => new Job { def = def };

        public static Job MakeJob(JobDef def, LocalTargetInfo targetA) => new Job { def = def, targetA = targetA };
    }

    public class JobQueue : List<Job>
    {
        public void EnqueueFirst(Job job) => this.Insert(0, job);
    }

    public class Pawn_JobTracker
    {
        internal Pawn pawn;
        public Job curJob;
        public readonly JobQueue jobQueue = new JobQueue();

        /// <summary>
        /// The extra arguments are ignored and the job being replaced is not ended, unlike the
        /// game, which cleans it up before starting the new one.
        /// </summary>
        public void StartJob(Job newJob, JobCondition lastJobEndCondition = JobCondition.None, object jobGiver = null, bool resumeCurJobAfterwards = false, bool cancelBusyStances = true)
        {
            this.curJob = newJob;
            newJob.startTick = Find.TickManager.TicksGame;
            if (newJob.def == JobDefOf.Goto)
            {
                this.pawn.pather.StartPath(newJob.targetA.Cell, PathEndMode.OnCell);
            }
        }

        public void EndCurrentJob(JobCondition condition)
        {
            this.curJob = null;
            if (this.jobQueue.Count > 0)
            {
                Job next = this.jobQueue[0];
                this.jobQueue.RemoveAt(0);
                this.StartJob(next);
            }
        }

        public void ClearQueuedJobs() => this.jobQueue.Clear();

        // A job ends when it expires; a Goto, also when its path follower stops.
        public void JobTrackerTick()
        {
            Job job = this.curJob;
            // checkOverrideOnExpire is ignored and an expired job simply ends, where the game
            // looks for an overriding job instead when that flag is set.
            if (job != null && ((job.expiryInterval > 0 && Find.TickManager.TicksGame - job.startTick >= job.expiryInterval) || (job.def == JobDefOf.Goto && !this.pawn.pather.Moving)))
            {
                this.EndCurrentJob(JobCondition.Succeeded);
            }
        }
    }

    public class Pawn_PathFollower
    {
        internal Pawn pawn;
        private readonly List<IntVec3> path = new List<IntVec3>();

        public bool Moving => this.path.Count > 0;

        public void StartPath(IntVec3 dest, PathEndMode peMode)
        {
            this.path.Clear();
            Dictionary<IntVec3, IntVec3> from = this.pawn.Map.PathsFrom(this.pawn.Position);
            for (IntVec3 c = dest; from.ContainsKey(c) && c != this.pawn.Position; c = from[c])
            {
                this.path.Insert(0, c);
            }
        }

        public void StopDead() => this.path.Clear();

        /// <summary>
        /// The pawn steps one cell per tick whatever the terrain or diagonal, where the game moves
        /// by path cost.
        /// </summary>
        public void PatherTick()
        {
            if (this.Moving)
            {
                this.pawn.Position = this.path[0];
                this.path.RemoveAt(0);
            }
        }
    }
}

namespace RimWorld
{
    public class Faction
    {
        public static readonly Faction OfPlayer = new Faction();

        public bool HostileTo(Faction other) => other != null && other != this;
    }

    public static class JobDefOf
    {
        public static readonly JobDef Goto = new JobDef { defName = "Goto" };
        public static readonly JobDef Wait = new JobDef { defName = "Wait" };
        public static readonly JobDef Wait_Combat = new JobDef { defName = "Wait_Combat" };
    }
}
