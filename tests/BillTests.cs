/*
 * These tests check how a maintenance bill's settings, filter and ingredient checks depend on the
 * global default and on the bench it is added to. A fresh bill takes its allowBiocodedAndTainted
 * flag from the mod settings. Adding it to a bench's bill stack narrows its ingredient filter to
 * that bench's products of the recipe's kind. The game's private IsUsableIngredient check is
 * reached through reflection. Each test asserts which bills can ever be completed and which items
 * may be used.
 */
using System.Linq;
using System.Reflection;
using MendAndRecycleUpdate;
using RimWorld;
using Verse;
using Xunit;

namespace MendAndRecycleUpdate.Tests
{
    public class BillTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so play data is loaded again before each
        /// test runs.
        /// </summary>
        public BillTests()
        {
            PlayDataLoader.LoadAllPlayData();
        }

        private static ThingDef Def(string defName)
        {
            return DefDatabase<ThingDef>.GetNamed(defName);
        }

        private static Bill_Maintenance NewBill(string recipe)
        {
            // The cast throws if the recipe's bill class is not Bill_Maintenance, so every recipe
            // named here must be one of the mod's maintenance recipes.
            return (Bill_Maintenance)BillUtility.MakeNewBill(DefDatabase<RecipeDef>.GetNamed("MendAndRecycle_Update_" + recipe));
        }

        private static Bill_Maintenance AddBill(string recipe, string bench)
        {
            var bill = NewBill(recipe);
            ((IBillGiver)ThingMaker.MakeThing(Def(bench))).BillStack.AddBill(bill);
            return bill;
        }

        private static Thing Item(string defName, int hitPoints)
        {
            var thing = ThingMaker.MakeThing(Def(defName));
            thing.HitPoints = hitPoints;
            return thing;
        }

        private static bool IsUsableIngredient(Thing thing, Bill bill)
        {
            // GetMethod returns null if no non-public static method has this name, and the Invoke
            // below would then throw a NullReferenceException.
            var method = typeof(WorkGiver_DoBill).GetMethod("IsUsableIngredient", BindingFlags.NonPublic | BindingFlags.Static);
            return (bool)method.Invoke(null, new object[] { thing, bill });
        }

        [Fact]
        public void NewBillTakesTheGlobalDefaultAndAddBillNarrowsItsFilterToTheBench()
        {
            // The setting is static and shared by every test, so the finally block puts it back to
            // false before anything else reads it.
            MendAndRecycleUpdateMod.Settings.allowBiocodedAndTaintedByDefault = true;
            try
            {
                Assert.True(NewBill("Repair_Weapon").allowBiocodedAndTainted);
            }
            finally
            {
                MendAndRecycleUpdateMod.Settings.allowBiocodedAndTaintedByDefault = false;
            }

            // With the default off, a new bill starts with the flag cleared.
            Assert.False(NewBill("Repair_Weapon").allowBiocodedAndTainted);
            var bill = NewBill("Repair_ApparelArmor");
            // A bill that is on no bench still allows utility apparel such as the shield belt,
            // because its filter has not been narrowed yet.
            Assert.True(bill.ingredientFilter.Allows(Def("Apparel_ShieldBelt")));
            ((IBillGiver)ThingMaker.MakeThing(Def("ElectricSmithy"))).BillStack.AddBill(bill);
            // The names are sorted so the comparison does not depend on the order in which the
            // filter yields its allowed defs.
            Assert.Equal(new[] { "Apparel_FlakVest", "Apparel_PlateArmor" }, bill.ingredientFilter.AllowedThingDefs.Select(def => def.defName).OrderBy(name => name));
        }

        [Fact]
        public void BillIsCompletableOnlyWhileItsBenchCraftsSomethingOfItsKind()
        {
            Assert.True(AddBill("Repair_ApparelArmor", "ElectricSmithy").CompletableEver);
            // The fueled smithy crafts no armor, so the same recipe can never be completed there.
            Assert.False(AddBill("Repair_ApparelArmor", "FueledSmithy").CompletableEver);
            // A bill that was never added to a bench is not completable either.
            Assert.False(NewBill("Repair_ApparelArmor").CompletableEver);
        }

        [Fact]
        public void IngredientChecksAcceptOnlyValidTargetsOfTheBench()
        {
            // The parka is plain apparel that only the electric tailoring bench crafts; a player
            // widening the filter does not make it an ingredient at the hand tailoring bench.
            var apparel = AddBill("Repair_Apparel", "HandTailoringBench");
            apparel.ingredientFilter.SetAllow(Def("Apparel_Parka"), true);
            // The def overload and the thing overload must both reject the parka, even though its
            // filter entry was switched on.
            Assert.False(apparel.IsFixedOrAllowedIngredient(Def("Apparel_Parka")));
            Assert.False(apparel.IsFixedOrAllowedIngredient(Item("Apparel_Parka", 50)));
            Assert.True(apparel.IsFixedOrAllowedIngredient(Item("Apparel_TribalA", 50)));

            var repair = AddBill("Repair_ApparelArmor", "ElectricSmithy");
            var plate = Item("Apparel_PlateArmor", 100);
            // Damaged plate armor that is neither biocoded nor tainted is accepted.
            Assert.True(IsUsableIngredient(plate, repair));
            // Coding it to a null pawn is enough to mark it as biocoded.
            plate.TryGetComp<CompBiocodable>().CodeFor(null);
            var vest = (Apparel)Item("Apparel_FlakVest", 10);
            // The vest counts as worn by a dead pawn, which the check below treats as tainted.
            vest.Notify_PawnKilled();
            Assert.False(IsUsableIngredient(plate, repair));
            Assert.False(IsUsableIngredient(vest, repair));
            // Turning the flag on for this bill alone lets both special items through.
            repair.allowBiocodedAndTainted = true;
            Assert.True(IsUsableIngredient(plate, repair));
            Assert.True(IsUsableIngredient(vest, repair));

            var undamaged = Item("Apparel_PlateArmor", 250);
            // At 250 hit points the plate armor counts as undamaged: repair rejects it, while
            // disassembly of the same kind accepts it.
            Assert.False(IsUsableIngredient(undamaged, repair));
            Assert.True(IsUsableIngredient(undamaged, AddBill("Disassemble_ApparelArmor", "ElectricSmithy")));
        }
    }
}
