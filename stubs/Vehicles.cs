/*
 * Stand-in for Vehicle Framework, written for this project: a vehicle pawn whose mobility can be set,
 * and turrets with the members that the mod reads by name.
 */
using System.Collections.Generic;
using Verse;
using Verse.AI;

namespace Vehicles
{
    public class VehiclePawn : Pawn
    {
        public bool CanMoveFinal { get; set; } = true;

        // Vehicles move by vehiclePather, the follower that Pawn's code drives; their own pather is unset.
        public new Pawn_PathFollower pather = null;

        public Pawn_PathFollower vehiclePather => base.pather;
    }

    public class CompVehicleTurrets : ThingComp
    {
        public List<VehicleTurret> turrets = new List<VehicleTurret>();
    }

    public class VehicleTurret
    {
        public LocalTargetInfo targetInfo = LocalTargetInfo.Invalid;
        public int burstTicks;
        public bool queuedToFire;

        public int PrefireTickCount { get; set; }
    }
}
