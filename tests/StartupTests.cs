/*
 * Checks what play-data loading sets up for the mod and the rules that decide where its recipes
 * are offered. The first test covers a clean log, the single mod handle, the job def and its
 * driver, the translated strings, and that only the mod's recipes produce Bill_Maintenance. The
 * second checks recipe availability per bench. The third calls
 * MaintenanceUtility.IsAllowedProductForBench directly to test the kind rules: ranged against
 * melee weapons, and armor against plain and utility apparel.
 */
using System.Linq;
using MendAndRecycleUpdate;
using RimWorld;
using Verse;
using Xunit;

namespace MendAndRecycleUpdate.Tests
{
    public class StartupTests
    {
        public StartupTests()
        {
            // Loading runs before every test because xUnit creates a new instance for each one.
            PlayDataLoader.LoadAllPlayData();
        }

        private static RecipeDef Recipe(string name)
        {
            return DefDatabase<RecipeDef>.GetNamed("MendAndRecycle_Update_" + name);
        }

        private static Thing Bench(string defName)
        {
            return ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(defName));
        }

        [Fact]
        public void StartupLoadsTheModItsJobDefAndStrings()
        {
            // Any logged line that is not a plain message, such as a warning or an error, fails
            // the test.
            Assert.DoesNotContain(Log.Messages, line => !line.StartsWith("[message]"));
            var mod = Assert.Single(LoadedModManager.ModHandles.OfType<MendAndRecycleUpdateMod>());
            // The DefOf field must be the very instance in the def database, not merely a def with
            // the same name.
            Assert.Same(DefDatabase<JobDef>.GetNamed("MAR_DoMaintenanceBill"), MAR_DefOf.MAR_DoMaintenanceBill);
            Assert.Equal(typeof(JobDriver_MaintenanceBill), MAR_DefOf.MAR_DoMaintenanceBill.driverClass);
            Assert.Equal("Mend and recycle (update)", mod.SettingsCategory());
            Assert.Equal("Allow biocoded and tainted", "MendAndRecycle_Update_AllowSpecialBill".Translate());
            Assert.IsType<Bill_Maintenance>(BillUtility.MakeNewBill(Recipe("Repair_Weapon")));
            // A vanilla crafting recipe still makes an ordinary bill, so the bill class is chosen
            // per recipe.
            Assert.IsNotType<Bill_Maintenance>(BillUtility.MakeNewBill(DefDatabase<RecipeDef>.GetNamed("Make_Apparel_TribalA")));
        }

        [Fact]
        public void EachRecipeIsOfferedOnlyOnBenchesThatCraftItsKind()
        {
            // Repair and disassembly recipes of one kind are expected on the same benches.
            foreach (var action in new[] { "Repair_", "Disassemble_" })
            {
                Assert.True(Recipe(action + "Weapon").Worker.AvailableOnNow(Bench("FueledSmithy")));
                Assert.True(Recipe(action + "WeaponRanged").Worker.AvailableOnNow(Bench("TableMachining")));
                Assert.True(Recipe(action + "Apparel").Worker.AvailableOnNow(Bench("HandTailoringBench")));
                Assert.True(Recipe(action + "ApparelArmor").Worker.AvailableOnNow(Bench("ElectricSmithy")));
            }

            // A recipe user that crafts nothing of the kind, and a bench that is no recipe user.
            Assert.False(Recipe("Repair_ApparelArmor").Worker.AvailableOnNow(Bench("FueledSmithy")));
            Assert.False(Recipe("Repair_WeaponRanged").Worker.AvailableOnNow(Bench("ElectricSmithy")));
        }

        [Fact]
        public void KindRulesSplitRangedFromMeleeAndArmorFromPlainAndUtilityApparel()
        {
            // Each call makes a fresh, unspawned bench, so only its def decides the result.
            bool Allowed(string recipe, string product, string bench)
            {
                return MaintenanceUtility.IsAllowedProductForBench(DefDatabase<ThingDef>.GetNamed(product), Recipe(recipe), Bench(bench));
            }

            Assert.True(Allowed("Repair_Weapon", "MeleeWeapon_LongSword", "ElectricSmithy"));
            // A revolver is ranged, so the melee weapon recipe rejects it even though the bench is
            // valid for that recipe.
            Assert.False(Allowed("Repair_Weapon", "Gun_Revolver", "ElectricSmithy"));
            Assert.True(Allowed("Repair_WeaponRanged", "Gun_Revolver", "TableMachining"));
            // A shield belt is no weapon, so the ranged recipe rejects it.
            Assert.False(Allowed("Repair_WeaponRanged", "Apparel_ShieldBelt", "TableMachining"));
            Assert.True(Allowed("Repair_ApparelArmor", "Apparel_PlateArmor", "ElectricSmithy"));
            Assert.True(Allowed("Repair_ApparelArmor", "Apparel_FlakVest", "ElectricSmithy"));
            // Utility apparel is excluded from the armor recipe.
            Assert.False(Allowed("Repair_ApparelArmor", "Apparel_ShieldBelt", "ElectricSmithy"));
            Assert.True(Allowed("Repair_Apparel", "Apparel_Parka", "ElectricTailoringBench"));
            Assert.True(Allowed("Repair_Apparel", "Apparel_TribalA", "ElectricTailoringBench"));
            // The flak vest counts as armor, so the plain apparel recipe rejects it.
            Assert.False(Allowed("Repair_Apparel", "Apparel_FlakVest", "ElectricTailoringBench"));
        }
    }
}
