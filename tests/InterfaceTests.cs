/*
 * Drives the mod's settings window, the bill configuration dialog and the bill rows through the
 * widget layer, and checks both what gets drawn and what a click changes. Every line the widgets
 * output is collected in drawn, in drawing order. A click is queued by label before the window is
 * drawn. Dispose restores console output and clears the global default, which one of these tests
 * turns on. The settings test points the config folder at a temporary directory, so the written
 * file can be read back and deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MendAndRecycleUpdate;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;

namespace MendAndRecycleUpdate.Tests
{
    public class InterfaceTests : IDisposable
    {
        /// <summary>
        /// Holds every widget output of the current test, so assertions can compare the whole drawn
        /// sequence.
        /// </summary>
        private readonly List<string> drawn = new List<string>();

        public InterfaceTests()
        {
            PlayDataLoader.LoadAllPlayData();
            // Widgets.Output is static, so redirecting it here affects all drawing until Dispose
            // sets it back.
            Widgets.Output = drawn.Add;
        }

        public void Dispose()
        {
            Widgets.Output = Console.WriteLine;
            MendAndRecycleUpdateMod.Settings.allowBiocodedAndTaintedByDefault = false;
        }

        private static Bill_Maintenance AddBill(string recipe, Thing bench)
        {
            var bill = (Bill_Maintenance)BillUtility.MakeNewBill(DefDatabase<RecipeDef>.GetNamed("MendAndRecycle_Update_" + recipe));
            ((IBillGiver)bench).BillStack.AddBill(bill);
            return bill;
        }

        private static Thing Bench(string defName)
        {
            return ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(defName));
        }

        [Fact]
        public void ClickOnTheSettingsCheckboxTurnsTheDefaultOnForNewBills()
        {
            var label = "MendAndRecycle_Update_AllowSpecialGlobal".Translate();
            // The click is queued before drawing; the checkbox with this label is shown ticked and
            // its setting is on once the window has been drawn.
            Widgets.QueueClick(label);
            new Dialog_ModSettings(LoadedModManager.ModHandles.OfType<MendAndRecycleUpdateMod>().Single()).DoWindowContents(new Rect(0f, 0f, 600f, 400f));

            // The first two outputs are the settings category title, then the checkbox shown
            // ticked.
            Assert.Equal(new[] { "Mend and recycle (update)", "[x] " + label }, drawn.Take(2));
            Assert.True(MendAndRecycleUpdateMod.Settings.allowBiocodedAndTaintedByDefault);
            // A bill made after the click picks up the new default, even at a bench that crafts
            // nothing of its kind.
            Assert.True(AddBill("Repair_Weapon", Bench("FueledSmithy")).allowBiocodedAndTainted);
        }

        [Fact]
        public void SettingsWrittenWhenTheWindowClosesComeBackOnTheNextLoad()
        {
            var configFolder = GenFilePaths.ConfigFolderPath;
            // A random folder under the temp path keeps the settings file away from the real
            // config folder; the finally block restores the path.
            GenFilePaths.ConfigFolderPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            try
            {
                var mod = LoadedModManager.ModHandles.OfType<MendAndRecycleUpdateMod>().Single();
                MendAndRecycleUpdateMod.Settings.allowBiocodedAndTaintedByDefault = true;
                // Closing the dialog is what writes the settings; the window is never drawn.
                new Dialog_ModSettings(mod).Close();

                // Reading back from disk, keyed by the package id and the mod class name, proves
                // the flag was saved rather than only kept in memory.
                Assert.True(LoadedModManager.ReadModSettings<MendAndRecycleUpdateSettings>(mod.Content.PackageId, nameof(MendAndRecycleUpdateMod)).allowBiocodedAndTaintedByDefault);
            }
            finally
            {
                // Recursive delete removes the temporary folder and the settings file written into
                // it.
                Directory.Delete(GenFilePaths.ConfigFolderPath, true);
                GenFilePaths.ConfigFolderPath = configFolder;
            }
        }

        [Fact]
        public void BillDialogListsOnlyTheBenchProductsOfTheRecipeKind()
        {
            var bill = AddBill("Repair_ApparelArmor", Bench("ElectricSmithy"));
            // A filter widened outside the dialog is narrowed again before the tree is drawn.
            bill.ingredientFilter.SetAllow(DefDatabase<ThingDef>.GetNamed("Apparel_ShieldBelt"), true);
            var dialog = new Dialog_BillConfig(bill, new IntVec3(0, 0, 0));
            dialog.PreOpen();
            dialog.DoWindowContents(new Rect(0f, 0f, 800f, 600f));

            // The shield belt is absent: only the bill label and the two indented, ticked armor
            // entries are drawn.
            Assert.Equal(new[] { "Repair armor", "  [x] Flak vest", "  [x] Plate armor" }, drawn);
        }

        [Fact]
        public void ClickOnOneBillRowChangesThatBillOnlyAndCloneKeepsTheFlag()
        {
            var bench = Bench("ElectricSmithy");
            var first = AddBill("Repair_Weapon", bench);
            var second = AddBill("Disassemble_Weapon", bench);
            // Both rows draw a checkbox with this same label, yet only the first bill ends up
            // changed, so the queued click is used up by the first row drawn.
            Widgets.QueueClick("MendAndRecycle_Update_AllowSpecialBill".Translate());
            ((IBillGiver)bench).BillStack.DoListing(400f);

            Assert.Equal(new[] { "Repair weapon", "[x] Allow biocoded and tainted", "Disassemble weapon", "[ ] Allow biocoded and tainted" }, drawn);
            Assert.True(first.allowBiocodedAndTainted);
            Assert.False(second.allowBiocodedAndTainted);
            // Clone carries the flag over both ways, set and cleared.
            Assert.True(((Bill_Maintenance)first.Clone()).allowBiocodedAndTainted);
            Assert.False(((Bill_Maintenance)second.Clone()).allowBiocodedAndTainted);
        }
    }
}
