/*
 * Runs once at game startup and gives every vehicle type the auto-combat component. It scans all
 * ThingDefs whose thing class is VehiclePawn or a subclass and adds one CompProperties_AutoCombat
 * entry to each, creating the comps list when it is missing.
 */
using System.Collections.Generic;
using System.Linq;
using Verse;
using Vehicles;

namespace VehicleAutoCombat
{
    [StaticConstructorOnStartup]
    public static class AutoCombatInjector
    {
        static AutoCombatInjector()
        {
            // 动态遍历所有继承自 VehiclePawn 的载具定义并注入组件
            foreach (ThingDef def in DefDatabase<ThingDef>.AllDefs)
            {
                if (typeof(VehiclePawn).IsAssignableFrom(def.thingClass))
                {
                    if (def.comps == null)
                    {
                        def.comps = new List<CompProperties>();
                    }
                    // This check skips defs that already list the component, so no vehicle ends up
                    // with two.
                    if (!def.comps.Any(c => c is CompProperties_AutoCombat))
                    {
                        def.comps.Add(new CompProperties_AutoCombat());
                    }
                }
            }
        }
    }
}
