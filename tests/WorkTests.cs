/*
 * Runs real bill jobs on a small map and checks the end state: hit points, destroyed items, steel
 * left on the map, skill gained, where products are stored, and save and load. Each test gets a
 * fresh 30 by 30 map holding a fueled smithy, a player colonist and a stockpile that accepts
 * everything. Work starts a job and ticks the game until the job ends or 10000 ticks pass.
 * SaveAndLoad replaces Current.Game, so the helpers that count or look up things read the current
 * game, not the fields set up in the constructor.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

namespace MendAndRecycleUpdate.Tests
{
    public class WorkTests
    {
        /// <summary>
        /// Each test instance builds its own map, so no state carries over between tests.
        /// </summary>
        private readonly Map map = new Map(30, 30);
        private readonly Thing bench;
        private readonly Pawn colonist;
        private readonly SlotGroup stockpile;

        public WorkTests()
        {
            PlayDataLoader.LoadAllPlayData();
            // Replacing Current.Game drops any game left by an earlier test before the map is
            // added.
            Current.Game = new Game();
            Current.Game.maps.Add(map);
            bench = GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("FueledSmithy")), new IntVec3(10, 0, 10), map);
            colonist = (Pawn)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Human"));
            colonist.Faction = Faction.OfPlayer;
            GenSpawn.Spawn(colonist, new IntVec3(12, 0, 12), map);
            stockpile = AddStockpile(new IntVec3(20, 0, 20));
        }

        private SlotGroup AddStockpile(IntVec3 center)
        {
            var group = new SlotGroup();
            // Allowing the root category lets the stockpile take every item, including the
            // repaired products.
            group.filter.SetAllow(ThingCategoryDefOf.Root, true);
            group.cells.AddRange(GenRadial.RadialCellsAround(center, 1.5f, true));
            map.slotGroups.Add(group);
            return group;
        }

        /// <summary>
        /// A hitPoints of 0 or less leaves the default hit points, so this helper cannot spawn an
        /// item at zero hit points.
        /// </summary>
        private Thing Spawn(string defName, int count, IntVec3 cell, int hitPoints = 0)
        {
            var thing = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(defName));
            thing.stackCount = count;
            if (hitPoints > 0)
            {
                thing.HitPoints = hitPoints;
            }

            return GenSpawn.Spawn(thing, cell, map);
        }

        private Bill AddBill(string recipe)
        {
            var bill = BillUtility.MakeNewBill(DefDatabase<RecipeDef>.GetNamed("MendAndRecycle_Update_" + recipe));
            ((IBillGiver)bench).BillStack.AddBill(bill);
            return bill;
        }

        private int Count(string defName)
        {
            // Reads the current game's single map rather than the map field, so counts stay
            // correct after SaveAndLoad has replaced the game.
            return Current.Game.maps.Single().listerThings.AllThings.Where(thing => thing.def.defName == defName).Sum(thing => thing.stackCount);
        }

        private static Map SaveAndLoad()
        {
            var path = Path.GetTempFileName();
            GameDataSaveLoader.SaveGame(path);
            // Loading replaces the whole game, so the objects held before the call are no longer
            // the ones on the loaded map.
            GameDataSaveLoader.LoadGame(path);
            File.Delete(path);
            return Current.Game.maps.Single();
        }

        private void Work(Job job, System.Action<int> everyTick = null)
        {
            colonist.jobs.StartJob(job);
            // The tick cap keeps a job that never ends from hanging the test; the assertions then
            // fail instead.
            for (var tick = 0; colonist.jobs.curJob != null && tick < 10000; tick++)
            {
                // The callback runs before each tick and receives its index, so a test can act at
                // an exact tick.
                everyTick?.Invoke(tick);
                Current.Game.DoSingleTick();
            }
        }

        [Fact]
        public void RepairUsesTheMissingShareOfMaterialsTrainsTheColonistAndStoresTheItem()
        {
            var sword = Spawn("MeleeWeapon_LongSword", 1, new IntVec3(5, 0, 5), 50);
            Spawn("Steel", 20, new IntVec3(3, 0, 3));
            Spawn("Steel", 20, new IntVec3(4, 0, 3));
            var bill = AddBill("Repair_Weapon");

            Work(new WorkGiver_DoBill().JobOnThing(colonist, bench));

            Assert.Equal(JobCondition.Succeeded, colonist.jobs.lastJobEndCondition);
            Assert.Equal(sword.MaxHitPoints, sword.HitPoints);
            Assert.Contains(sword.Position, stockpile.cells);
            // 40 steel was spawned in two stacks and 15 remain, so the repair consumed 25, the
            // share matching the sword's missing hit points.
            Assert.Equal(15, Count("Steel"));
            Assert.True(colonist.skills.GetSkill(bill.recipe.workSkill).xpSinceLastLevel > 0f);
        }

        [Fact]
        public void RepairSavedMidWorkResumesFromTheLoadedGameOnTheLoadedItem()
        {
            var sword = Spawn("MeleeWeapon_LongSword", 1, new IntVec3(5, 0, 5), 50);
            Spawn("Steel", 25, new IntVec3(3, 0, 3));
            AddBill("Repair_Weapon");
            colonist.jobs.StartJob(new WorkGiver_DoBill().JobOnThing(colonist, bench));
            // After 100 ticks the job is still running, so the save happens mid-work.
            for (var tick = 0; tick < 100; tick++)
            {
                Current.Game.DoSingleTick();
            }

            var workLeft = ((JobDriver_DoBill)colonist.jobs.curDriver).workLeft;

            var loadedMap = SaveAndLoad();
            var loadedColonist = loadedMap.Pawns.Single();
            var loadedSword = loadedMap.listerThings.AllThings.Single(thing => thing.def == sword.def);
            var driver = Assert.IsType<JobDriver_MaintenanceBill>(loadedColonist.jobs.curDriver);
            Assert.NotSame(sword, loadedSword);
            // The driver's private target must point to the loaded sword, not the pre-save
            // instance, or the resumed work would repair an object that is no longer on the map.
            Assert.Same(loadedSword, typeof(JobDriver_MaintenanceBill).GetField("maintenanceTarget", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(driver));
            // Work already done survives the save, so the job resumes rather than restarting.
            Assert.Equal(workLeft, driver.workLeft);
            for (var tick = 0; loadedColonist.jobs.curJob != null && tick < 10000; tick++)
            {
                Current.Game.DoSingleTick();
            }

            Assert.Equal(JobCondition.Succeeded, loadedColonist.jobs.lastJobEndCondition);
            Assert.Equal(loadedSword.MaxHitPoints, loadedSword.HitPoints);
            // All 25 steel is consumed once the resumed repair finishes.
            Assert.Equal(0, Count("Steel"));
        }

        [Fact]
        public void LoadingDropsABillTheBenchCannotServeAndKeepsTheOthersNarrowedWithTheirFlag()
        {
            // The fueled smithy crafts no armor, so this bill is expected to be gone after
            // loading.
            AddBill("Repair_ApparelArmor");
            var weaponBill = (Bill_Maintenance)AddBill("Repair_Weapon");
            weaponBill.allowBiocodedAndTainted = true;
            // The revolver, widened into the filter before saving, is removed again on load; only
            // the longsword stays allowed.
            weaponBill.ingredientFilter.SetAllow(DefDatabase<ThingDef>.GetNamed("Gun_Revolver"), true);

            var loadedBench = SaveAndLoad().listerThings.AllThings.OfType<Building_WorkTable>().Single();

            var loadedBill = Assert.IsType<Bill_Maintenance>(Assert.Single(loadedBench.BillStack.Bills));
            Assert.Equal(weaponBill.recipe, loadedBill.recipe);
            Assert.True(loadedBill.allowBiocodedAndTainted);
            Assert.Equal(new[] { "MeleeWeapon_LongSword" }, loadedBill.ingredientFilter.AllowedThingDefs.Select(def => def.defName));
        }

        [Fact]
        public void DisassemblyDestroysTheItemAndReturnsMaterialsByRemainingHitPointsRoundedDown()
        {
            var sword = Spawn("MeleeWeapon_LongSword", 1, new IntVec3(5, 0, 5), 33);
            AddBill("Disassemble_Weapon");

            Work(new WorkGiver_DoBill().JobOnThing(colonist, bench));

            Assert.True(sword.Destroyed);
            // The sword is destroyed and 16 steel comes back for its 33 remaining hit points, the
            // share rounded down as the test name states.
            Assert.Equal(16, Count("Steel"));
        }

        [Fact]
        public void TooFewMaterialsGiveTheMissingMaterialsReasonAndDestroyNothing()
        {
            var sword = Spawn("MeleeWeapon_LongSword", 1, new IntVec3(5, 0, 5), 50);
            var steel = Spawn("Steel", 10, new IntVec3(3, 0, 3));
            AddBill("Repair_Weapon");

            // With only 10 of the 25 needed steel, no job is made and the fail reason names the
            // missing amount.
            Assert.Null(new WorkGiver_DoBill().JobOnThing(colonist, bench));
            Assert.Equal("Missing materials: 25x steel", JobFailReason.Reason);
            // Both the sword and the steel are still spawned, so failing to start a job consumes
            // nothing.
            Assert.True(sword.Spawned && steel.Spawned);
        }

        [Fact]
        public void RepairTargetNotAmongTheChosenIngredientsIsFoundByTheMapScan()
        {
            var sword = Spawn("MeleeWeapon_LongSword", 1, new IntVec3(5, 0, 5), 50);
            Spawn("Steel", 25, new IntVec3(3, 0, 3));
            var bill = AddBill("Repair_Weapon");
            var method = typeof(WorkGiver_DoBill).GetMethod("TryStartNewDoBillJob", BindingFlags.NonPublic | BindingFlags.Static);
            // The chosen ingredient list is empty, so the sword can only come from a scan of the
            // map.
            var args = new object[] { colonist, bill, bench, new List<ThingCount>(), null, true };

            var job = (Job)method.Invoke(null, args);

            Assert.Equal(sword, job.targetQueueB[0].Thing);
            // The count queue lists one sword first, then 25 steel.
            Assert.Equal(new[] { 1, 25 }, job.countQueue);
        }

        [Fact]
        public void ProductsGoWhereTheBillsStoreModeSends()
        {
            var sword = Spawn("MeleeWeapon_LongSword", 1, new IntVec3(5, 0, 5), 60);
            Spawn("Steel", 50, new IntVec3(3, 0, 3));
            var bill = AddBill("Repair_Weapon");
            bill.SetStoreMode(BillStoreModeDefOf.DropOnFloor);
            Work(new WorkGiver_DoBill().JobOnThing(colonist, bench));
            Assert.Equal(sword.MaxHitPoints, sword.HitPoints);
            // With drop on floor the repaired sword stays spawned but outside the stockpile.
            Assert.True(sword.Spawned);
            Assert.DoesNotContain(sword.Position, stockpile.cells);

            var second = AddStockpile(new IntVec3(25, 0, 5));
            bill.SetStoreMode(BillStoreModeDefOf.SpecificStockpile, second);
            // Hit points are lowered again so the sword is damaged and a second repair job can be
            // made.
            sword.HitPoints = 60;
            Work(new WorkGiver_DoBill().JobOnThing(colonist, bench));
            Assert.Contains(sword.Position, second.cells);
        }

        [Fact]
        public void ConsumptionFallingShortLeavesItemAndMaterialsAndEndsTheJobIncompletable()
        {
            var sword = Spawn("MeleeWeapon_LongSword", 1, new IntVec3(5, 0, 5), 50);
            Spawn("Steel", 25, new IntVec3(3, 0, 3));
            AddBill("Repair_Weapon");
            var job = new WorkGiver_DoBill().JobOnThing(colonist, bench);

            // Part of the placed steel is lost while the colonist works.
            Work(job, tick =>
            {
                if (tick == 10)
                {
                    // Splitting 5 off the last placed stack and destroying it leaves too little
                    // steel to finish the repair.
                    job.placedThings.Last().thing.SplitOff(5).Destroy();
                }
            });

            Assert.Equal(JobCondition.Incompletable, colonist.jobs.lastJobEndCondition);
            // The repair is not applied and the remaining 20 steel (25 minus the 5 destroyed) is
            // left on the map.
            Assert.Equal(50, sword.HitPoints);
            Assert.True(sword.Spawned);
            Assert.Equal(20, Count("Steel"));
            // Assert.Single fails unless exactly one such warning was logged; removing it keeps
            // the shared log free of warnings for later log checks.
            Log.Messages.Remove(Assert.Single(Log.Messages, line => line.StartsWith("[warning] [MAR Repair] Repair was blocked")));
        }

        [Fact]
        public void BenchThatMustBeClearedFirstGivesTheHaulJob()
        {
            Spawn("MeleeWeapon_LongSword", 1, new IntVec3(5, 0, 5), 50);
            Spawn("Steel", 25, new IntVec3(3, 0, 3));
            // Five steel on the bench's own cell is clutter that has to be hauled off before work
            // can start.
            var clutter = Spawn("Steel", 5, bench.Position);
            AddBill("Repair_Weapon");

            var job = new WorkGiver_DoBill().JobOnThing(colonist, bench);

            Assert.Equal("HaulToCell", job.def.defName);
            // The haul job targets that clutter rather than an ingredient.
            Assert.Equal(clutter, job.targetA.Thing);
        }
    }
}
