/*
 * Turns selected bench recipes into mending and recycling bills that only ever use items the bench
 * could craft. The mod class loads one global setting and applies every Harmony patch. A new bill
 * copies that setting into its own flag. Patches on bill creation, loading, the bill dialog and
 * the ingredient checks keep each such bill's filter narrowed to the bench. The
 * TryStartNewDoBillJob prefix builds the work job itself: it picks the first usable target, adds
 * any repair materials found nearby, and queues the target and materials in parallel lists.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace MendAndRecycleUpdate
{
    public sealed class MendAndRecycleUpdateMod : Mod
    {
        /// <summary>
        /// Assigned once in the constructor, so it stays null until the mod is built; readers such
        /// as the bill constructor guard with ?. and fall back to false.
        /// </summary>
        public static MendAndRecycleUpdateSettings Settings;

        public MendAndRecycleUpdateMod(ModContentPack content) : base(content)
        {
            Settings = GetSettings<MendAndRecycleUpdateSettings>();
            // PatchAll applies every [HarmonyPatch] class in this assembly, which includes all the
            // patch classes below.
            new Harmony("zenvelix.mendandrecycle.update").PatchAll();
        }

        public override string SettingsCategory()
        {
            return "MendAndRecycle_Update_ModName".Translate();
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            var listing = new Listing_Standard();
            listing.Begin(inRect);
            listing.CheckboxLabeled(
                "MendAndRecycle_Update_AllowSpecialGlobal".Translate(),
                ref Settings.allowBiocodedAndTaintedByDefault);
            listing.Gap();
            listing.Label("MendAndRecycle_Update_SettingsHint".Translate());
            listing.End();
        }
    }

    public sealed class MendAndRecycleUpdateSettings : ModSettings
    {
        /// <summary>
        /// Only the starting value for new bills; each bill keeps its own copy afterwards, so
        /// changing this leaves existing bills as they are.
        /// </summary>
        public bool allowBiocodedAndTaintedByDefault;

        public override void ExposeData()
        {
            Scribe_Values.Look(
                ref allowBiocodedAndTaintedByDefault,
                "allowBiocodedAndTaintedByDefault",
                false);
        }
    }

    [StaticConstructorOnStartup]
    public static class MaintenanceStartup
    {
        static MaintenanceStartup()
        {
            // Deferred until the current long loading event finishes, so the recipe filters are
            // built after startup work is complete.
            LongEventHandler.ExecuteWhenFinished(MaintenanceUtility.InitializeRecipeFilters);
        }
    }

    [DefOf]
    public static class MAR_DefOf
    {
        /// <summary>
        /// Filled by the DefOf mechanism with the JobDef whose defName matches this field name, and
        /// used by MakeMaintenanceJob.
        /// </summary>
        public static JobDef MAR_DoMaintenanceBill;

        static MAR_DefOf()
        {
            DefOfHelper.EnsureInitializedInCtor(typeof(MAR_DefOf));
        }
    }

    public sealed class Bill_Maintenance : Bill_Production
    {
        /// <summary>
        /// Per-bill copy of the global setting, shown as a checkbox on the bill's status line and
        /// saved with the bill.
        /// </summary>
        public bool allowBiocodedAndTainted;

        public override bool CompletableEver
        {
            get
            {
                // The bill counts as never completable while its bench has no craft product the
                // recipe can use, including when the bill has no stack or its giver isn't a Thing.
                return MaintenanceUtility.BenchHasAvailableCraftProductForRecipe(billStack?.billGiver as Thing, recipe);
            }
        }

        protected override string StatusString
        {
            get
            {
                return " ";
            }
        }

        protected override float StatusLineMinHeight
        {
            get
            {
                // Matches the 24f height of the checkbox drawn in DoStatusLineInterface, so the
                // row has room for it.
                return 24f;
            }
        }

        /// <summary>
        /// Used when bills are loaded, where the flag is then read by ExposeData instead of being
        /// taken from the global setting.
        /// </summary>
        public Bill_Maintenance()
        {
        }

        public Bill_Maintenance(RecipeDef recipe, Precept_ThingStyle precept=null)
            : base(recipe, precept)
        {
            // Falls back to false if the settings object was never created.
            allowBiocodedAndTainted = MendAndRecycleUpdateMod.Settings?.allowBiocodedAndTaintedByDefault ?? false;
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref allowBiocodedAndTainted, "allowBiocodedAndTainted", false);
        }

        public override void DoStatusLineInterface(Rect rect)
        {
            // Re-narrows the filter each time the status line is drawn, before the checkbox is
            // shown.
            MaintenanceUtility.ConstrainBillFilterToBench(this);
            Widgets.CheckboxLabeled(
                new Rect(rect.x + 28f, rect.y, Mathf.Min(360f, rect.width - 28f), 24f),
                "MendAndRecycle_Update_AllowSpecialBill".Translate(),
                ref allowBiocodedAndTainted);
        }

        protected override void DoConfigInterface(Rect baseRect, Color baseColor)
        {
            // Narrowing both before and after the base UI means any def enabled while the base
            // config is drawn is removed again in the same frame.
            MaintenanceUtility.ConstrainBillFilterToBench(this);
            MaintenanceUtility.DebugLogBillFilter(this, "Bill_DoConfigInterface_Pre");
            base.DoConfigInterface(baseRect, baseColor);
            MaintenanceUtility.ConstrainBillFilterToBench(this);
            MaintenanceUtility.DebugLogBillFilter(this, "Bill_DoConfigInterface_Post");
        }

        public override Bill Clone()
        {
            var clone = (Bill_Maintenance)base.Clone();
            // Copied explicitly so a copied bill keeps the same choice as its source.
            clone.allowBiocodedAndTainted = allowBiocodedAndTainted;
            return clone;
        }
    }

    public sealed class RecipeWorker_Maintenance : RecipeWorker
    {
        public override bool AvailableOnNow(Thing thing, BodyPartRecord part=null)
        {
            // Hides the recipe on a bench that has no craftable product it could act on.
            return MaintenanceUtility.BenchHasAvailableCraftProductForRecipe(thing, recipe);
        }
    }

    [HarmonyPatch(typeof(BillUtility), nameof(BillUtility.MakeNewBill))]
    public static class Patch_MakeNewBill
    {
        public static void Postfix(RecipeDef recipe, Precept_ThingStyle precept, ref Bill __result)
        {
            if (MaintenanceUtility.IsMaintenanceRecipe(recipe))
            {
                // Replaces whatever bill the base method built with a Bill_Maintenance for
                // maintenance recipes. Other recipes keep the original result.
                __result = new Bill_Maintenance(recipe, precept);
            }
        }
    }

    [HarmonyPatch(typeof(BillStack), nameof(BillStack.AddBill))]
    public static class Patch_BillStackAddBill
    {
        public static void Postfix(Bill bill)
        {
            if (bill is Bill_Maintenance maintenanceBill)
            {
                // Narrows the filter as soon as the bill joins a stack, which is the first point
                // at which its bench is known.
                MaintenanceUtility.ConstrainBillFilterToBench(maintenanceBill);
            }
        }
    }

    [HarmonyPatch(typeof(BillStack), nameof(BillStack.ExposeData))]
    public static class Patch_BillStackExposeData
    {
        public static void Postfix(BillStack __instance)
        {
            // Runs only in the cross-reference pass of loading, when each bill's recipe and the
            // stack's bill giver are available.
            if (Scribe.mode != LoadSaveMode.ResolvingCrossRefs)
            {
                return;
            }

            // Walks backwards so that RemoveAt does not shift the bills still to be visited.
            for (int i = __instance.Bills.Count - 1; i >= 0; i--)
            {
                Bill bill = __instance.Bills[i];
                if (!MaintenanceUtility.IsMaintenanceRecipe(bill?.recipe))
                {
                    continue;
                }

                if (!MaintenanceUtility.BenchHasAvailableCraftProductForRecipe(__instance.billGiver as Thing, bill.recipe))
                {
                    // Drops a loaded maintenance bill whose bench can no longer make any product
                    // for it.
                    __instance.Bills.RemoveAt(i);
                    continue;
                }

                // A bill with a maintenance recipe that isn't a Bill_Maintenance is kept but left
                // unconstrained.
                if (bill is Bill_Maintenance maintenanceBill)
                {
                    MaintenanceUtility.ConstrainBillFilterToBench(maintenanceBill);
                }
            }
        }
    }

    [HarmonyPatch(typeof(Dialog_BillConfig), "PreOpen")]
    public static class Patch_DialogBillConfigPreOpen
    {
        public static void Prefix(Dialog_BillConfig __instance)
        {
            // The filter is narrowed before the dialog opens and again around each frame of its
            // contents, so the dialog never shows a filter wider than the bench allows.
            MaintenanceUtility.ConstrainDialogBillFilter(__instance, "PreOpen");
        }
    }

    [HarmonyPatch(typeof(Dialog_BillConfig), "DoWindowContents")]
    public static class Patch_DialogBillConfigDoWindowContents
    {
        public static void Prefix(Dialog_BillConfig __instance)
        {
            MaintenanceUtility.ConstrainDialogBillFilter(__instance, "DoWindowContentsPrefix");
        }

        public static void Postfix(Dialog_BillConfig __instance)
        {
            MaintenanceUtility.ConstrainDialogBillFilter(__instance, "DoWindowContentsPostfix");
        }
    }

    [HarmonyPatch(typeof(Dialog_BillConfig), "DoIngredientConfigPane")]
    public static class Patch_DialogBillConfigDoIngredientConfigPane
    {
        public static void Prefix(Dialog_BillConfig __instance)
        {
            // Begin and End bracket the ingredient pane in the same prefix and postfix pair, so
            // each Begin is matched by an End for that dialog.
            MaintenanceUtility.BeginDialogIngredientFilter(__instance);
            MaintenanceUtility.ConstrainDialogBillFilter(__instance, "IngredientPanePrefix");
        }

        public static void Postfix(Dialog_BillConfig __instance)
        {
            MaintenanceUtility.ConstrainDialogBillFilter(__instance, "IngredientPanePostfix");
            MaintenanceUtility.EndDialogIngredientFilter(__instance);
        }
    }

    [HarmonyPatch(typeof(ThingFilterUI), nameof(ThingFilterUI.DoThingFilterConfigWindow))]
    public static class Patch_ThingFilterUIHideInvalidMaintenanceDefs
    {
        /// <summary>
        /// Harmony binds __5 to the sixth argument of DoThingFilterConfigWindow by position, and
        /// ref lets the prefix replace that def list before the window draws it.
        /// </summary>
        public static void Prefix(ref IEnumerable<ThingDef> __5)
        {
            MaintenanceUtility.HideInvalidMaintenanceDefsInActiveDialog(ref __5);
        }
    }

    [HarmonyPatch(typeof(Bill), "IsFixedOrAllowedIngredient", new[] { typeof(Thing) })]
    public static class Patch_BillAllowsThing
    {
        public static void Postfix(Bill __instance, Thing thing, ref bool __result)
        {
            // Only narrows: a thing the base check already rejected stays rejected.
            if (!__result)
            {
                return;
            }
            if (MaintenanceUtility.IsMaintenanceRecipe(__instance?.recipe))
            {
                // For maintenance bills, a thing passes only if its def is an allowed product of
                // this bill's bench. A null thing passes a null def along.
                __result = MaintenanceUtility.IsAllowedProductForBench(
                    thing?.def,
                    __instance.recipe,
                    __instance.billStack?.billGiver as Thing);
            }
        }
    }

    [HarmonyPatch(typeof(Bill), "IsFixedOrAllowedIngredient", new[] { typeof(ThingDef) })]
    public static class Patch_BillAllowsThingDef
    {
        public static void Postfix(Bill __instance, ThingDef def, ref bool __result)
        {
            if (!__result)
            {
                return;
            }
            if (MaintenanceUtility.IsMaintenanceRecipe(__instance?.recipe))
            {
                __result = MaintenanceUtility.IsAllowedProductForBench(
                    def,
                    __instance.recipe,
                    __instance.billStack?.billGiver as Thing);
            }
        }
    }

    [HarmonyPatch(typeof(WorkGiver_DoBill), "IsUsableIngredient")]
    public static class Patch_IsUsableIngredient
    {
        /// <summary>
        /// Runs after the base usability check, so only ingredients the base method accepted get
        /// the extra maintenance-target check.
        /// </summary>
        public static void Postfix(Thing t, Bill bill, ref bool __result)
        {
            if (!__result)
            {
                return;
            }
            if (MaintenanceUtility.IsMaintenanceRecipe(bill?.recipe))
            {
                Thing billGiver = bill.billStack?.billGiver as Thing;
                __result = MaintenanceUtility.IsValidMaintenanceTarget(
                    t,
                    bill.recipe,
                    billGiver,
                    bill as Bill_Maintenance);
            }
        }
    }

    [HarmonyPatch(typeof(WorkGiver_DoBill), "TryStartNewDoBillJob")]
    public static class Patch_TryStartNewDoBillJob
    {
        public static bool Prefix(
            Pawn pawn,
            Bill bill,
            IBillGiver giver,
            List<ThingCount> chosenIngThings,
            out Job haulOffJob,
            bool dontCreateJobIfHaulOffRequired,
            ref Job __result)
        {
            // The out parameter has to be assigned on every path, including the early return that
            // hands non-maintenance bills to the original method.
            haulOffJob = null;
            if (!MaintenanceUtility.IsMaintenanceRecipe(bill?.recipe))
            {
                // True lets the original method run. Every maintenance path below returns false,
                // so the original is skipped and __result is the answer.
                return true;
            }

            haulOffJob = WorkGiverUtility.HaulStuffOffBillGiverJob(pawn, giver, null);
            // If the bench must be cleared first and the caller wants no job in that case, the
            // haul job itself becomes the result. Otherwise the haul job stays in the out
            // parameter and a maintenance job is still built.
            if (haulOffJob != null && dontCreateJobIfHaulOffRequired)
            {
                __result = haulOffJob;
                return false;
            }

            var billGiver = giver as Thing;
            int vanillaCandidates = 0;
            int skippedMissingMaterials = 0;
            int scannedCandidates = 0;
            // Distinct keeps a thing that appears in several chosen entries from being tried
            // twice. Candidates keep the order of chosenIngThings.
            var targetCandidates = chosenIngThings
                .Select(x => x.Thing)
                .Distinct()
                .Where(x => MaintenanceUtility.IsValidMaintenanceTarget(
                    x,
                    bill.recipe,
                    billGiver,
                    bill as Bill_Maintenance))
                .ToList();
            vanillaCandidates = targetCandidates.Count;

            List<IngredientCount> firstMissingRequirements = null;
            Thing selectedTarget;
            // First pass: only targets the base ingredient search already picked.
            if (TryMakeJobForTargets(pawn, bill, billGiver, targetCandidates, out __result, out selectedTarget, ref skippedMissingMaterials, ref firstMissingRequirements))
            {
                MaintenanceUtility.DebugLogMaintenanceJobSelection(bill, billGiver, pawn, selectedTarget, vanillaCandidates, scannedCandidates, skippedMissingMaterials, "selected");
                return false;
            }

            // Only repair recipes get a second pass over the map. For recycling, the chosen
            // ingredients are the only targets tried.
            if (MaintenanceUtility.IsRepairRecipe(bill.recipe))
            {
                List<Thing> extraTargets = new List<Thing>();
                foreach (Thing thing in FindRepairTargetsOnMap(pawn, bill, billGiver))
                {
                    // Skips things the first pass already tried, so each target is attempted at
                    // most once per call.
                    if (!targetCandidates.Contains(thing))
                    {
                        extraTargets.Add(thing);
                    }
                }

                scannedCandidates = extraTargets.Count;
                if (TryMakeJobForTargets(pawn, bill, billGiver, extraTargets, out __result, out selectedTarget, ref skippedMissingMaterials, ref firstMissingRequirements))
                {
                    MaintenanceUtility.DebugLogMaintenanceJobSelection(bill, billGiver, pawn, selectedTarget, vanillaCandidates, scannedCandidates, skippedMissingMaterials, "selected-scan");
                    return false;
                }
            }

            // Only the first target's missing requirements are reported. For example, if targets A
            // and B both lack materials, the reason names what A needed.
            if (!firstMissingRequirements.NullOrEmpty())
            {
                JobFailReason.Is("MissingMaterials".Translate(firstMissingRequirements.Select(x => x.Summary).ToCommaList()), bill.Label);
            }

            MaintenanceUtility.DebugLogMaintenanceJobSelection(bill, billGiver, pawn, null, vanillaCandidates, scannedCandidates, skippedMissingMaterials, "no-material-target");
            __result = null;
            // Returning null with false tells the caller no job is possible, and the original
            // search does not run.
            return false;
        }

        private static bool TryMakeJobForTargets(
            Pawn pawn,
            Bill bill,
            Thing billGiver,
            List<Thing> targetCandidates,
            out Job job,
            out Thing selectedTarget,
            ref int skippedMissingMaterials,
            ref List<IngredientCount> firstMissingRequirements)
        {
            // The first target whose materials are found wins. Later targets are not tried once a
            // job is made.
            for (int i = 0; i < targetCandidates.Count; i++)
            {
                Thing target = targetCandidates[i];
                // The target always comes first with a count of 1, so it sits at index 0 of the
                // job queues and any repair materials follow it.
                var finalIngredients = new List<ThingCount> { new ThingCount(target, 1) };
                if (MaintenanceUtility.IsRepairRecipe(bill.recipe))
                {
                    // Repair costs come from the recipe that would craft this item at this bench,
                    // so the materials depend on which bench holds the bill.
                    RecipeDef craftRecipe = MaintenanceUtility.FindCraftRecipe(target.def, billGiver?.def, null);
                    Dictionary<ThingDef, int> costs = MaintenanceUtility.CalculateRequirements(target, craftRecipe, true);
                    var repairIngredients = MaintenanceUtility.MakeIngredientCounts(costs);
                    // With nothing to gather, the target is skipped and a warning is logged
                    // instead of making a job.
                    if (repairIngredients.Count == 0)
                    {
                        skippedMissingMaterials++;
                        MaintenanceUtility.WarnNoRepairMaterials(bill, billGiver, target, craftRecipe);
                        continue;
                    }
                    var foundIngredients = new List<ThingCount>();
                    if (!WorkGiver_DoBill.TryFindBestFixedIngredients(repairIngredients, pawn, billGiver, foundIngredients, bill.ingredientSearchRadius))
                    {
                        skippedMissingMaterials++;
                        if (firstMissingRequirements == null)
                        {
                            firstMissingRequirements = repairIngredients;
                        }
                        continue;
                    }
                    // The found stacks are checked again against the exact per-def costs. A
                    // target is skipped when the fixed-ingredient search succeeds but the
                    // stacks it returns add up to less than the costs.
                    if (!MaterialsSatisfyRequirements(foundIngredients, costs))
                    {
                        skippedMissingMaterials++;
                        if (firstMissingRequirements == null)
                        {
                            firstMissingRequirements = repairIngredients;
                        }
                        MaintenanceUtility.WarnInsufficientFoundRepairMaterials(bill, billGiver, target, costs, foundIngredients);
                        continue;
                    }
                    finalIngredients.AddRange(foundIngredients);
                }

                // Reached straight away for recycling recipes, where the target alone is the
                // ingredient.
                job = MakeMaintenanceJob(bill, billGiver, finalIngredients);
                selectedTarget = target;
                return true;
            }

            job = null;
            selectedTarget = null;
            return false;
        }

        private static bool MaterialsSatisfyRequirements(List<ThingCount> materials, Dictionary<ThingDef, int> requirements)
        {
            // Empty or null requirements give false, so an empty cost table never counts as
            // satisfied.
            if (requirements.NullOrEmpty())
            {
                return false;
            }

            foreach (KeyValuePair<ThingDef, int> requirement in requirements)
            {
                // Sums every found stack of the required def. For example, Steel stacks of 12 and
                // 10 against a cost of 20 give 22, which passes; stacks of 12 and 5 give 17, which
                // fails.
                int count = materials
                    .Where(material => material.Thing?.def == requirement.Key)
                    .Sum(material => material.Count);
                if (count < requirement.Value)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Lazy: things are yielded one at a time, so the caller's loop can stop the scan early.
        /// Here the caller first copies all results into a list.
        /// </summary>
        private static IEnumerable<Thing> FindRepairTargetsOnMap(Pawn pawn, Bill bill, Thing billGiver)
        {
            if (pawn?.Map == null)
            {
                yield break;
            }

            if (billGiver == null)
            {
                yield break;
            }

            // A radius of 0 or less means no distance limit. Otherwise squared distances are
            // compared; for example, a radius of 10 admits things whose squared distance from the
            // bench is at most 100.
            float radius = bill.ingredientSearchRadius;
            foreach (Thing thing in pawn.Map.listerThings.AllThings)
            {
                if (thing == null || thing.Destroyed || !thing.Spawned)
                {
                    continue;
                }

                if (radius > 0f && thing.Position.DistanceToSquared(billGiver.Position) > (radius * radius))
                {
                    continue;
                }

                if (thing.IsForbidden(pawn))
                {
                    continue;
                }

                if (!MaintenanceUtility.IsValidMaintenanceTarget(
                    thing,
                    bill.recipe,
                    billGiver,
                    bill as Bill_Maintenance))
                {
                    continue;
                }
                // The reservation and path check comes last, so it runs only for things that
                // passed every earlier test.
                if (!pawn.CanReserveAndReach(thing, PathEndMode.ClosestTouch, Danger.Deadly))
                {
                    continue;
                }

                yield return thing;
            }
        }

        private static Job MakeMaintenanceJob(Bill bill, Thing billGiver, List<ThingCount> finalIngredients)
        {
            // The bench is the job's main target, and targetQueueB and countQueue are built as
            // parallel lists, so entry i of one matches entry i of the other.
            Job job = JobMaker.MakeJob(MAR_DefOf.MAR_DoMaintenanceBill, billGiver);
            job.targetQueueB = new List<LocalTargetInfo>(finalIngredients.Count);
            job.countQueue = new List<int>(finalIngredients.Count);
            foreach (ThingCount ingredient in finalIngredients)
            {
                job.targetQueueB.Add(ingredient.Thing);
                job.countQueue.Add(ingredient.Count);
            }
            // The finished work goes to cell storage.
            job.haulMode = HaulMode.ToCellStorage;
            job.bill = bill;
            return job;
        }
    }
}
