/*
 * Lets each player vehicle drive itself toward enemies and stop while its turrets fight. The
 * component shows a toggle and saves its state. While the toggle is on, it runs its logic every 30
 * ticks. A player-forced job always takes priority. Any turret engagement within the last 90 ticks
 * parks the vehicle through ForceWait; otherwise it starts a Goto near the closest reachable
 * hostile, and every 300 ticks it re-aims that Goto if the target has moved far. The tick stamps
 * and current destination are shared between ticks and are not saved.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;
using Vehicles;

namespace VehicleAutoCombat
{
    /// <summary>
    /// Sets the component class, so the entry added by the injector creates a CompVehicleAutoCombat
    /// on each vehicle.
    /// </summary>
    public class CompProperties_AutoCombat : CompProperties
    {
        public CompProperties_AutoCombat()
        {
            this.compClass = typeof(CompVehicleAutoCombat);
        }
    }

    public class CompVehicleAutoCombat : ThingComp
    {
        /// <summary>
        /// Both the gizmo and CompTick flip this flag, and it is the only field written to the
        /// save.
        /// </summary>
        public bool isActive = false;
        /// <summary>
        /// The tick of the last turret engagement. Starting at -9999 puts a new component far
        /// outside the 90-tick stance window.
        /// </summary>
        private int combatStanceTicks = -9999;
        /// <summary>
        /// The tick when a path was last set. Starting at -9999 means the first retarget check
        /// passes at once.
        /// </summary>
        private int lastPathRecalcTicks = -9999;
        /// <summary>
        /// The destination of the current advance, which new picks are measured against before the
        /// path is replaced.
        /// </summary>
        private IntVec3 currentDest = IntVec3.Invalid;

        public VehiclePawn Vehicle => this.parent as VehiclePawn;

        public override void PostExposeData()
        {
            base.PostExposeData();
            // After a load, the tick stamps and destination start again from their defaults.
            Scribe_Values.Look(ref isActive, "autoCombatActive", false);
        }

        public override IEnumerable<Gizmo> CompGetGizmosExtra()
        {
            // Vehicles not owned by the player get no gizmo at all.
            if (this.Vehicle.Faction == Faction.OfPlayer)
            {
                Command_Toggle toggle = new Command_Toggle
                {
                    defaultLabel = "Auto-Combat",
                    defaultDesc = "Toggle automated movement and engaging for this vehicle.",
                    icon = ContentFinder<Texture2D>.Get("UI/Commands/Draft"),
                    isActive = () => isActive,
                    toggleAction = delegate
                    {
                        isActive = !isActive;
                        // Turning the toggle off clears queued jobs and stops the pather, so a
                        // queued Wait_Combat or an advance in progress does not carry on.
                        if (!isActive)
                        {
                            this.Vehicle.jobs?.ClearQueuedJobs();
                            this.Vehicle.vehiclePather?.StopDead();
                        }
                    }
                };
                
                // The toggle is still shown but disabled when the vehicle can't move. CompTick
                // also switches it off in that case.
                if (!this.Vehicle.CanMoveFinal)
                {
                    toggle.Disable("Vehicle cannot move (No driver, engine off, or broken).");
                }

                yield return toggle;
            }
        }

        public override void CompTick()
        {
            base.CompTick();
            // A dead or despawned vehicle keeps isActive set but does nothing until these
            // conditions hold again.
            if (isActive && this.Vehicle.Faction == Faction.OfPlayer && !this.Vehicle.Dead && this.Vehicle.Spawned)
            {
                // Losing mobility switches automation off instead of pausing it, so the player has
                // to turn it on again.
                if (!this.Vehicle.CanMoveFinal)
                {
                    isActive = false;
                    this.Vehicle.jobs?.ClearQueuedJobs();
                    this.Vehicle.vehiclePather?.StopDead();
                    return;
                }

                // The check is staggered by the vehicle's hash, so the 90-tick and 300-tick
                // windows below are only tested every 30 ticks.
                if (this.Vehicle.IsHashIntervalTick(30))
                {
                    ProcessAutoCombatLogic();
                }
            }
        }

        private void ProcessAutoCombatLogic()
        {
            // 玩家手动指令保护：避免战车在执行拖拽等强制指令时被错误打断或锁死
            if (this.Vehicle.CurJob != null && this.Vehicle.CurJob.playerForced)
            {
                // The stance stamp is still refreshed during a forced job, so the vehicle holds
                // position after the forced job ends if its turrets were busy.
                if (AutoCombatUtility.IsTurretEngaged(this.Vehicle, out _))
                {
                    combatStanceTicks = Find.TickManager.TicksGame;
                }
                return;
            }

            if (AutoCombatUtility.IsTurretEngaged(this.Vehicle, out _))
            {
                combatStanceTicks = Find.TickManager.TicksGame;
            }

            // Example: an engagement is stamped at tick 1000. The checks at 1030 and 1060 stay in
            // stance, and at 1090 the difference is exactly 90, so the vehicle may move again.
            bool inCombatStance = (Find.TickManager.TicksGame - combatStanceTicks) < 90; // 约 1.5 秒冷却

            if (inCombatStance)
            {
                // ForceWait returns early when the vehicle is already waiting or parked, so
                // repeated calls during the stance don't restart jobs.
                AutoCombatUtility.ForceWait(this.Vehicle);
                return;
            }

            // The first check after the stance only ends the leftover wait job; the advance starts
            // at the next check 30 ticks later.
            if (this.Vehicle.CurJob != null && (this.Vehicle.CurJob.def == JobDefOf.Wait_Combat || this.Vehicle.CurJob.def == JobDefOf.Wait))
            {
                this.Vehicle.jobs.EndCurrentJob(JobCondition.InterruptForced);
                return;
            }

            // Both an idle vehicle and ForceWait's Goto to its own cell count as not advancing, so
            // either one triggers a new target search.
            if (!AutoCombatUtility.IsAdvancing(this.Vehicle))
            {
                currentDest = AutoCombatUtility.GetEnemyDestination(this.Vehicle);
                if (currentDest.IsValid)
                {
                    Job job = JobMaker.MakeJob(JobDefOf.Goto, currentDest);
                    // Once this job ends or expires, IsAdvancing turns false and the next check
                    // picks a fresh destination.
                    job.expiryInterval = 5000;
                    this.Vehicle.jobs.StartJob(job, JobCondition.InterruptForced, null, false, true);
                    lastPathRecalcTicks = Find.TickManager.TicksGame;
                }
            }
            else
            {
                // 每隔约 5 秒允许重新计算一次路径（重寻敌）
                if (Find.TickManager.TicksGame - lastPathRecalcTicks > 300)
                {
                    lastPathRecalcTicks = Find.TickManager.TicksGame;
                    IntVec3 newDest = AutoCombatUtility.GetEnemyDestination(this.Vehicle);
                    // The squared distance must exceed 100, which means more than 10 cells. A move
                    // from (10,10) to (17,18) gives 49+64=113 and replans, while (16,16) gives 72
                    // and is ignored.
                    if (newDest.IsValid && newDest.DistanceToSquared(currentDest) > 100) // 如果新目的地距离超过 10 格
                    {
                        currentDest = newDest;
                        // The job target is updated together with the path, so IsAdvancing
                        // compares the position against the new cell.
                        this.Vehicle.CurJob.targetA = currentDest;
                        this.Vehicle.vehiclePather?.StartPath(currentDest, PathEndMode.OnCell);
                    }
                }
            }
        }
    }

    public static class AutoCombatUtility
    {
        /// <summary>
        /// A Goto whose target is the current cell counts as not advancing, whether the vehicle has
        /// arrived or was parked by ForceWait.
        /// </summary>
        public static bool IsAdvancing(VehiclePawn vp)
        {
            return vp.CurJob != null && vp.CurJob.def == JobDefOf.Goto && vp.CurJob.targetA.IsValid && vp.CurJob.targetA.Cell != vp.Position;
        }

        public static void ForceWait(VehiclePawn vp)
        {
            // Nothing is done when the vehicle is already waiting or already parked by a Goto to
            // its own cell.
            if (vp.CurJob != null && (vp.CurJob.def == JobDefOf.Wait_Combat || vp.CurJob.def == JobDefOf.Wait)) return;
            if (vp.CurJob != null && vp.CurJob.def == JobDefOf.Goto && vp.CurJob.targetA.Cell == vp.Position) return;

            // 停车固化逻辑
            if (vp.jobs != null) vp.jobs.ClearQueuedJobs();
            vp.vehiclePather?.StopDead();

            // A Goto to the vehicle's own cell becomes the current job, and Wait_Combat is put at
            // the front of the queue to follow it.
            Job gotoJob = JobMaker.MakeJob(JobDefOf.Goto, vp.Position);
            vp.jobs?.StartJob(gotoJob, JobCondition.InterruptForced, null, false, true);

            // 将长效待命注入为当前任务结束后的下一步
            Job waitJob = JobMaker.MakeJob(JobDefOf.Wait_Combat);
            // The long expiry keeps the vehicle waiting, and checkOverrideOnExpire lets the job
            // system look for other work once the wait lapses.
            waitJob.expiryInterval = 9999;
            waitJob.checkOverrideOnExpire = true;
            vp.jobs?.jobQueue.EnqueueFirst(waitJob);
        }

        /// <summary>
        /// 深度反射检查：检查是否有载具炮台组件正在瞄准或开火
        /// </summary>
        public static bool IsTurretEngaged(VehiclePawn vp, out Thing target)
        {
            // Turret state is read by reflection through Harmony's Traverse, which finds the
            // component by its type name and the fields by name. If any read throws, the result is
            // false, though the target may already have been set.
            target = null;
            try
            {
                // 遍历载具组件
                var turretComp = vp.AllComps.FirstOrDefault(c => c.GetType().Name == "CompVehicleTurrets");
                if (turretComp != null)
                {
                    var turretsList = Traverse.Create(turretComp).Field("turrets").GetValue() as System.Collections.IEnumerable;
                    if (turretsList != null)
                    {
                        foreach (var turret in turretsList)
                        {
                            var tTraverse = Traverse.Create(turret);
                            var targetField = tTraverse.Field("targetInfo");
                            if (targetField.FieldExists())
                            {
                                LocalTargetInfo t = targetField.GetValue<LocalTargetInfo>();
                                // The first turret whose valid target is a spawned thing sets
                                // target and returns true; the prefire, burst and queued-shot
                                // checks below give the same result.
                                if (t.IsValid && t.HasThing && t.Thing.Spawned)
                                {
                                    target = t.Thing;
                                    
                                    // 检查是否处于预热发射层、正在射击间歇，或者队列队伍中
                                    if (tTraverse.Property("PrefireTickCount", null).PropertyExists() && tTraverse.Property("PrefireTickCount", null).GetValue<int>() > 0)
                                    {
                                        return true;
                                    }
                                    if (tTraverse.Field("burstTicks").FieldExists() && tTraverse.Field("burstTicks").GetValue<int>() > 0)
                                    {
                                        return true;
                                    }
                                    if (tTraverse.Field("queuedToFire").FieldExists() && tTraverse.Field("queuedToFire").GetValue<bool>())
                                    {
                                        return true;
                                    }
                                    
                                    // 存在有效的已生成目标，即视为战斗活跃状态
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Finds the closest reachable hostile pawn or building by squared distance, then returns a
        /// standable, reachable cell within 15 cells of it, or Invalid when no hostile qualifies.
        /// </summary>
        public static IntVec3 GetEnemyDestination(VehiclePawn vp)
        {
            Thing closest = null;
            float closestDist = float.MaxValue;
            
            // 扫描敌方威胁
            var targets = vp.Map.attackTargetsCache.TargetsHostileToFaction(vp.Faction);
            foreach (var target in targets)
            {
                // Only pawns that are alive, not downed and spawned, and buildings that are
                // spawned, are counted. Danger.Deadly keeps a dangerous route from excluding a
                // target.
                if (target.Thing is Pawn pawn && !pawn.Downed && !pawn.Dead && pawn.Spawned && vp.CanReach(pawn.Position, PathEndMode.Touch, Danger.Deadly, false))
                {
                    // Squared distances are enough for comparing: a target 5 cells away scores 25
                    // and one 7 cells away scores 49.
                    float dist = vp.Position.DistanceToSquared(pawn.Position);
                    if (dist < closestDist)
                    {
                        closestDist = dist;
                        closest = pawn;
                    }
                }
                else if (target.Thing is Building building && building.Spawned && vp.CanReach(building.Position, PathEndMode.Touch, Danger.Deadly, false))
                {
                    float dist = vp.Position.DistanceToSquared(building.Position);
                    if (dist < closestDist)
                    {
                        closestDist = dist;
                        closest = building;
                    }
                }
            }

            if (closest != null)
            {
                // 返回目标附近 15 格内可站立且可到达的位置
                return CellFinder.RandomClosewalkCellNear(closest.Position, vp.Map, 15, c => c.Standable(vp.Map) && vp.CanReach(c, PathEndMode.OnCell, Danger.Deadly, false));
            }

            return IntVec3.Invalid;
        }
    }
}
