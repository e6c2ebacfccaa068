// The start: does the host game's part and no more. It starts the host stand-in with the mod, makes
// a map with a bench, a colonist, a stockpile, a damaged item and material stacks, adds a
// maintenance bill, draws the settings window, the bill list and the bill's dialog once, lets the
// colonist take its work, saves and loads the game partway through, and ticks until the job ends.
// Arguments (all optional): recipe defName, item defName, item hit points.
using System;
using System.IO;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace MendAndRecycleUpdate.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var recipeName = args.Length > 0 ? args[0] : "MendAndRecycle_Update_Repair_Weapon";
            var itemName = args.Length > 1 ? args[1] : "MeleeWeapon_LongSword";
            var hitPoints = args.Length > 2 ? int.Parse(args[2]) : 50;

            PlayDataLoader.LoadAllPlayData();
            var recipe = DefDatabase<RecipeDef>.GetNamed(recipeName);
            var map = new Map(30, 30);
            Current.Game = new Game();
            Current.Game.maps.Add(map);

            // The player builds the first bench that offers the recipe for this item.
            var itemDef = DefDatabase<ThingDef>.GetNamed(itemName);
            var benchDef = recipe.recipeUsers.FirstOrDefault(def => MaintenanceUtility.IsAllowedProductForBench(itemDef, recipe, ThingMaker.MakeThing(def)))
                ?? recipe.recipeUsers.First();
            var bench = GenSpawn.Spawn(ThingMaker.MakeThing(benchDef), new IntVec3(10, 0, 10), map);
            var colonist = (Pawn)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Human"));
            colonist.name = "Engie";
            colonist.Faction = Faction.OfPlayer;
            GenSpawn.Spawn(colonist, new IntVec3(12, 0, 12), map);
            var stockpile = new SlotGroup { label = "stockpile" };
            stockpile.filter.SetAllow(ThingCategoryDefOf.Root, true);
            stockpile.cells.AddRange(GenRadial.RadialCellsAround(new IntVec3(20, 0, 20), 1.5f, true));
            map.slotGroups.Add(stockpile);

            var item = ThingMaker.MakeThing(itemDef);
            item.HitPoints = hitPoints;
            GenSpawn.Spawn(item, new IntVec3(5, 0, 5), map);
            var x = 3;
            foreach (var cost in CostListCalculator.CostListAdjusted(item.def, item.Stuff))
            {
                // Each material lies in two stacks that together hold its whole cost.
                foreach (var count in new[] { cost.count / 2, cost.count - cost.count / 2 })
                {
                    var stack = ThingMaker.MakeThing(cost.thingDef);
                    stack.stackCount = count;
                    GenSpawn.Spawn(stack, new IntVec3(x++, 0, 3), map);
                }
            }

            var bill = BillUtility.MakeNewBill(recipe);
            ((IBillGiver)bench).BillStack.AddBill(bill);
            Console.WriteLine($"{bill.Label} at the {bench.LabelCap}, done by {colonist.LabelShort}");

            // The player opens the mod's settings window, then the bench's bill list and the bill's dialog.
            var settingsWindow = new Dialog_ModSettings(LoadedModManager.ModHandles.OfType<MendAndRecycleUpdateMod>().Single());
            settingsWindow.DoWindowContents(new Rect(0f, 0f, 600f, 400f));
            settingsWindow.Close();
            ((IBillGiver)bench).BillStack.DoListing(400f);
            var dialog = new Dialog_BillConfig(bill, bench.Position);
            dialog.PreOpen();
            dialog.DoWindowContents(new Rect(0f, 0f, 800f, 600f));
            Print("before", item, map);

            var job = new WorkGiver_DoBill().JobOnThing(colonist, bench);
            if (job == null)
            {
                Console.WriteLine("no job: " + (JobFailReason.Reason ?? "nothing to work on"));
                return;
            }

            colonist.jobs.StartJob(job);
            var ticks = 0;
            while (colonist.jobs.curJob != null && ticks < 100000)
            {
                Current.Game.DoSingleTick();
                ticks++;
                if (ticks == 100)
                {
                    // The player saves partway through the work and goes on from the loaded save.
                    var path = Path.Combine(AppContext.BaseDirectory, "Saves", "example.xml");
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    GameDataSaveLoader.SaveGame(path);
                    GameDataSaveLoader.LoadGame(path);
                    map = Current.Game.maps.Single();
                    colonist = map.Pawns.Single();
                    item = map.listerThings.AllThings.Single(thing => thing.thingIDNumber == item.thingIDNumber);
                    Console.WriteLine($"saved and loaded at tick {ticks}: {colonist.LabelShort} is on {colonist.jobs.curJob?.RecipeDef?.label}, {((JobDriver_DoBill)colonist.jobs.curDriver).workLeft} work left");
                }
            }

            Console.WriteLine($"job ended after {ticks} ticks: {colonist.jobs.lastJobEndCondition}");
            Print("after", item, map);
            foreach (var skill in colonist.skills.skills)
            {
                Console.WriteLine($"  {skill.def.defName} XP: {skill.xpSinceLastLevel:0.#}");
            }
        }

        private static void Print(string when, Thing item, Map map)
        {
            Console.WriteLine(when + ":");
            var state = item.Destroyed ? "destroyed" : item.HitPoints + "/" + item.MaxHitPoints + " hp at " + Place(item, map);
            Console.WriteLine($"  {item.LabelCap}: {state}");
            foreach (var thing in map.listerThings.AllThings.Where(thing => thing != item && thing.def.category == ThingCategory.Item))
            {
                Console.WriteLine($"  {thing.LabelCap} x{thing.stackCount} at {Place(thing, map)}");
            }
        }

        private static string Place(Thing thing, Map map)
        {
            var place = map.slotGroups.Any(group => group.cells.Contains(thing.Position)) ? "stockpile" : "floor";
            return $"{thing.Position} ({place})";
        }
    }
}
