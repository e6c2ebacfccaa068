/*
 * Decides which damaged apparel and weapons a workbench's repair or disassemble bill may take, and
 * how many materials each job costs or returns. On first use, EnsureProductSourceIndex scans the
 * def database once and records, for each bench, every apparel or weapon def it can craft. It also
 * records the first single-product craft recipe seen for each product and bench pair. Lookups then
 * narrow that set by the kind the maintenance recipe's defName encodes (weapon, ranged weapon,
 * armor apparel, plain apparel) and cache the result per bench and recipe. Bill ingredient filters
 * and the bill dialog's hidden-def list are rewritten from the same cached sets.
 * CalculateRequirements scales the item's cost list, or its craft recipe's ingredients, by missing
 * or remaining hit points.
 */
using HarmonyLib;
using RimWorld;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Verse;
using Verse.AI;

namespace MendAndRecycleUpdate
{
    public static class MaintenanceUtility
    {
        /// <summary>
        /// Prefix that marks a recipe as one of this add-on's maintenance recipes;
        /// IsMaintenanceRecipe matches it ordinally, so case must match exactly.
        /// </summary>
        private const string DefPrefix = "MendAndRecycle_Update_";
        /// <summary>
        /// Gates the DebugLog methods and the product-index dumps; while false they return before
        /// building any strings. The Warn methods below ignore it.
        /// </summary>
        private static readonly bool DebugLogging = false;
        /// <summary>
        /// Reflection handle for the dialog's "bill" field. If the field is not found it is null,
        /// and the dialog helpers then do nothing.
        /// </summary>
        private static readonly FieldInfo DialogBillField = AccessTools.Field(typeof(Dialog_BillConfig), "bill");
        /// <summary>
        /// Keyed "product|bench|maintenanceRecipe", with an empty last segment when no maintenance
        /// recipe is given. Null results are stored too, so a failed lookup is not repeated.
        /// </summary>
        private static readonly Dictionary<string, RecipeDef> CraftRecipeCache = new();
        /// <summary>
        /// Bench def to the set of apparel and weapon defs that bench can craft, filled only by
        /// EnsureProductSourceIndex.
        /// </summary>
        private static readonly Dictionary<ThingDef, HashSet<ThingDef>> ProductsByBench = new();
        /// <summary>
        /// Keyed "bench|maintenanceRecipe": the part of ProductsByBench that fits the recipe's
        /// kind. The cached list itself is handed to callers, so they must not change it.
        /// </summary>
        private static readonly Dictionary<string, List<ThingDef>> AllowedProductsCache = new();
        /// <summary>
        /// Same key as AllowedProductsCache, holding every maintenance-capable def that is not
        /// allowed there, sorted by defName.
        /// </summary>
        private static readonly Dictionary<string, List<ThingDef>> HiddenProductsCache = new();
        /// <summary>
        /// Keyed "product|bench": the first craft recipe registered for that pair during indexing.
        /// </summary>
        private static readonly Dictionary<string, RecipeDef> CraftRecipeByProductBench = new();
        /// <summary>
        /// Keyed "product|bench": labels of the index passes that added the pair, read only by
        /// debug output.
        /// </summary>
        private static readonly Dictionary<string, List<string>> ProductSourceLog = new();
        /// <summary>
        /// Case-insensitive defName substrings that pick which products DebugLogWatchedProducts
        /// reports.
        /// </summary>
        private static readonly string[] WatchedProductFragments = new[]
        {
            "Cataphract", "Grenadier", "Phoenix", "Locust", "Recon", "Marine", "PowerArmor",
            "AssaultRifle", "Charge", "Bow", "Crossbow", "SimpleHelmet", "KidHelmet",
            "Handcuffs", "LegShackles", "ShockLance", "InsanityLance", "Biomutation"
        };
        /// <summary>
        /// Category refs looked up by name when the index is built. Each stays null if the def
        /// database has no such category, and the category tests then fall back or return false.
        /// </summary>
        private static ThingCategoryDef apparelArmorCategory;
        private static ThingCategoryDef apparelUtilityCategory;
        private static ThingCategoryDef weaponsRangedCategory;
        /// <summary>
        /// The bill whose dialog is drawing its ingredient filter, set by
        /// BeginDialogIngredientFilter and read by HideInvalidMaintenanceDefsInActiveDialog.
        /// </summary>
        private static Bill_Maintenance activeDialogIngredientBill;
        /// <summary>
        /// Set once the index is built. Nothing in this class clears it, so the index and caches
        /// are built once and kept from then on.
        /// </summary>
        private static bool productSourceIndexBuilt;
        private static bool recipeFiltersConstrained;

        /// <summary>
        /// Null-safe: a null recipe or a recipe with no defName is not a maintenance recipe.
        /// </summary>
        public static bool IsMaintenanceRecipe(RecipeDef recipe)
        {
            return recipe?.defName != null && recipe.defName.StartsWith(DefPrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Checks only for "_Repair_" anywhere in the defName, whatever the prefix.
        /// "MendAndRecycle_Update_Repair_Weapon" matches;
        /// "MendAndRecycle_Update_Disassemble_Weapon" does not.
        /// </summary>
        public static bool IsRepairRecipe(RecipeDef recipe)
        {
            return recipe?.defName?.Contains("_Repair_") == true;
        }

        /// <summary>
        /// True only when the recipe lists this bench's def among its recipeUsers and the bench can
        /// craft at least one product of the recipe's kind. The first call also builds the product
        /// index.
        /// </summary>
        public static bool BenchHasAvailableCraftProductForRecipe(Thing bench, RecipeDef maintenanceRecipe)
        {
            return bench?.def != null &&
                   MaintenanceRecipeCanUseBench(maintenanceRecipe, bench.def) &&
                   AllowedProductsFor(bench.def, maintenanceRecipe).Count > 0;
        }

        public static void InitializeRecipeFilters()
        {
            EnsureRecipeFiltersConstrained();
        }

        /// <summary>
        /// A maintenance item has hit points and is apparel or a weapon; the def test is shared
        /// with the product index.
        /// </summary>
        public static bool IsMaintenanceItem(Thing thing)
        {
            return thing != null && IsMaintenanceThingDef(thing.def);
        }

        /// <summary>
        /// Runs the cheap per-thing checks first and the indexed bench check last. The bench check
        /// repeats the kind match, so a thing that passes the explicit apparel and weapon checks
        /// can still fail there.
        /// </summary>
        public static bool IsValidMaintenanceTarget(Thing thing, RecipeDef recipe, Thing billGiver, Bill_Maintenance bill)
        {
            if (!IsMaintenanceItem(thing))
            {
                return false;
            }

            // Repair needs missing durability: a thing at 100/100 is rejected here, while
            // disassembly accepts it.
            if (IsRepairRecipe(recipe) && thing.HitPoints >= thing.MaxHitPoints)
            {
                return false;
            }

            // Armor recipes also pass the first test because IsApparelMaintenanceRecipe excludes
            // them, so both have to be checked.
            if (IsApparelMaintenanceRecipe(recipe) || IsApparelArmorMaintenanceRecipe(recipe))
            {
                if (!thing.def.IsApparel)
                {
                    return false;
                }
            }

            if (IsWeaponMaintenanceRecipe(recipe) && !thing.def.IsWeapon)
            {
                return false;
            }

            // The bill's own setting decides whenever a bill is given. With no bill, the mod-wide
            // default applies, and a missing settings object counts as not allowed.
            var allowBiocodedAndTainted = bill?.allowBiocodedAndTainted
                ?? MendAndRecycleUpdateMod.Settings?.allowBiocodedAndTaintedByDefault == true;
            if (!allowBiocodedAndTainted && IsSpecialBlockedThing(thing))
            {
                return false;
            }

            // Requires the def to be among the bench's indexed craft products of the matching
            // kind.
            return IsAllowedProductForBench(thing.def, recipe, billGiver);
        }

        /// <summary>
        /// Rewrites the bill's ingredient filter so that only products this bench can craft, of the
        /// recipe's kind, stay allowed. If the bill giver is not a Thing or is not a recipe user,
        /// the list is empty and every thing def ends up disallowed.
        /// </summary>
        public static void ConstrainBillFilterToBench(Bill_Maintenance bill)
        {
            if (bill?.ingredientFilter == null)
            {
                return;
            }

            // Called directly because AllowedProductsFor returns before building the index when
            // the bench cannot use the recipe. The flag makes repeat calls cheap.
            EnsureProductSourceIndex();
            var billGiver = bill.billStack?.billGiver as Thing;
            var allowedProducts = AllowedProductsFor(billGiver?.def, bill.recipe);
            ApplyAllowedProducts(bill.ingredientFilter, allowedProducts);
        }

        /// <summary>
        /// Only Bill_Maintenance bills are touched; other bills in the dialog are left alone. The
        /// source label goes to the debug log, where "PreOpen" forces a log line even when the
        /// filter already matches.
        /// </summary>
        public static void ConstrainDialogBillFilter(Dialog_BillConfig dialog, string source)
        {
            if (dialog == null || DialogBillField == null)
            {
                return;
            }

            if (DialogBillField.GetValue(dialog) is Bill_Maintenance bill)
            {
                ConstrainBillFilterToBench(bill);
                DebugLogBillFilter(bill, source);
            }
        }

        /// <summary>
        /// Opens the window in which HideInvalidMaintenanceDefsInActiveDialog acts, and overwrites
        /// any earlier bill without checking it. A non-maintenance bill stores null, which disables
        /// hiding.
        /// </summary>
        public static void BeginDialogIngredientFilter(Dialog_BillConfig dialog)
        {
            activeDialogIngredientBill = DialogBillField?.GetValue(dialog) as Bill_Maintenance;
        }

        /// <summary>
        /// Clears the active bill only if this dialog holds the same bill, so an End call from a
        /// different dialog leaves the current one in place.
        /// </summary>
        public static void EndDialogIngredientFilter(Dialog_BillConfig dialog)
        {
            if (DialogBillField?.GetValue(dialog) == activeDialogIngredientBill)
            {
                activeDialogIngredientBill = null;
            }
        }

        /// <summary>
        /// Appends defs this bench and recipe cannot handle to the caller's force-hidden set, so
        /// the dialog's filter tree does not list them. Outside a Begin/End window, or with nothing
        /// to hide, the set is left unchanged.
        /// </summary>
        public static void HideInvalidMaintenanceDefsInActiveDialog(ref IEnumerable<ThingDef> forceHiddenDefs)
        {
            var bench = activeDialogIngredientBill?.billStack?.billGiver as Thing;
            if (bench == null || !IsMaintenanceRecipe(activeDialogIngredientBill.recipe))
            {
                return;
            }

            var hidden = HiddenProductsFor(bench.def, activeDialogIngredientBill.recipe);
            if (hidden.Count == 0)
            {
                return;
            }

            // With no incoming set, the cached list itself is assigned. Otherwise the two sets are
            // joined, duplicates dropped and the result copied: incoming [A] with hidden [A, B]
            // gives [A, B].
            forceHiddenDefs = forceHiddenDefs == null
                ? hidden
                : forceHiddenDefs.Concat(hidden).Distinct().ToList();
        }

        /// <summary>
        /// The kind check rejects non-maintenance defs and null recipes before the bench's product
        /// list is looked up.
        /// </summary>
        public static bool IsAllowedProductForBench(ThingDef product, RecipeDef maintenanceRecipe, Thing bench)
        {
            if (product == null || bench?.def == null || !ProductMatchesMaintenanceRecipe(product, maintenanceRecipe, null))
            {
                return false;
            }

            var allowed = AllowedProductsFor(bench.def, maintenanceRecipe);
            return allowed.Contains(product);
        }

        /// <summary>
        /// Returns the first craft recipe indexed for this product at this bench, or null. Products
        /// known only through a def's recipeMaker have no recipe stored, so they give null. A
        /// recipe is dropped when the product does not fit the given maintenance recipe's kind.
        /// </summary>
        public static RecipeDef FindCraftRecipe(ThingDef thingDef, ThingDef benchDef, RecipeDef maintenanceRecipe = null)
        {
            if (thingDef == null || benchDef == null)
            {
                return null;
            }

            // The maintenance recipe is part of the key because the same pair can be valid for one
            // recipe kind and rejected for another.
            var key = thingDef.defName + "|" + benchDef.defName + "|" + (maintenanceRecipe?.defName ?? string.Empty);
            if (CraftRecipeCache.TryGetValue(key, out var cached))
            {
                return cached;
            }

            EnsureProductSourceIndex();

            RecipeDef craftRecipe = null;
            CraftRecipeByProductBench.TryGetValue(ProductBenchKey(thingDef, benchDef), out craftRecipe);
            if (craftRecipe != null && maintenanceRecipe != null && !ProductMatchesMaintenanceRecipe(thingDef, maintenanceRecipe, craftRecipe))
            {
                craftRecipe = null;
            }

            // Null is cached as well, so a pair with no usable recipe is not looked up again.
            CraftRecipeCache[key] = craftRecipe;
            return craftRecipe;
        }

        /// <summary>
        /// Repair charges the missing fraction of the cost rounded up; disassembly returns the
        /// remaining fraction rounded down. A 50-steel item at 30/100 hp costs ceil(50 × 0.7) = 35
        /// to repair and yields floor(50 × 0.3) = 15. A 45-steel item at 99/100 costs ceil(0.45) =
        /// 1 and yields floor(44.55) = 44.
        /// </summary>
        public static Dictionary<ThingDef, int> CalculateRequirements(Thing item, RecipeDef craftRecipe, bool forRepair)
        {
            var requirements = new Dictionary<ThingDef, int>();
            if (item == null)
            {
                return requirements;
            }

            // Clamping keeps the fraction within 0..1 when hit points are above their maximum, so
            // repair cost cannot go negative.
            var baseFraction = Mathf.Clamp01((float)item.HitPoints / item.MaxHitPoints);
            var fraction = forRepair ? 1f - baseFraction : baseFraction;

            // The stuff-adjusted cost list is used whenever it has entries; the craft recipe is
            // only a fallback for defs without one.
            var scaledCostList = CostListCalculator.CostListAdjusted(item.def, item.Stuff, true);
            if (!scaledCostList.NullOrEmpty())
            {
                foreach (var cost in scaledCostList)
                {
                    var count = forRepair
                        ? Mathf.CeilToInt(cost.count * fraction)
                        : Mathf.FloorToInt(cost.count * fraction);
                    // Zero counts are skipped so the result never holds zero entries. A full-hp
                    // repair or a nearly destroyed disassembly gives an empty dictionary.
                    if (count <= 0)
                    {
                        continue;
                    }

                    if (!requirements.ContainsKey(cost.thingDef))
                    {
                        requirements[cost.thingDef] = 0;
                    }

                    requirements[cost.thingDef] += count;
                }

                // Returns here so cost-list materials are never mixed with recipe ingredients.
                return requirements;
            }

            if (craftRecipe == null)
            {
                return requirements;
            }

            var productCount = 1;
            var product = craftRecipe.products?.FirstOrDefault(p => p.thingDef == item.def);
            // Per-item share when the recipe makes several: a recipe making 2 items with a 30-unit
            // ingredient counts 15 per item. The minimum of 1 guards against dividing by zero or a
            // negative count.
            productCount = Math.Max(productCount, product?.count ?? 1);

            var compIngredients = item.TryGetComp<CompIngredients>();
            foreach (var ingredient in craftRecipe.ingredients)
            {
                // An ingredient that cannot be tied to a concrete def adds nothing.
                var ingredientDef = ResolveIngredientDef(ingredient, item, compIngredients, craftRecipe);
                if (ingredientDef == null)
                {
                    continue;
                }

                // GetBaseCount is a float, so the division keeps fractions until the rounding
                // below.
                var baseCount = ingredient.GetBaseCount() / productCount;
                var count = forRepair
                    ? Mathf.CeilToInt(baseCount * fraction)
                    : Mathf.FloorToInt(baseCount * fraction);
                if (count <= 0)
                {
                    continue;
                }

                if (!requirements.ContainsKey(ingredientDef))
                {
                    requirements[ingredientDef] = 0;
                }

                requirements[ingredientDef] += count;
            }

            return requirements;
        }

        /// <summary>
        /// Turns each material into a fixed ingredient whose filter allows only that def and whose
        /// base count is the required amount.
        /// </summary>
        public static List<IngredientCount> MakeIngredientCounts(Dictionary<ThingDef, int> requirements)
        {
            var result = new List<IngredientCount>();
            foreach (var req in requirements)
            {
                var ic = new IngredientCount();
                ic.filter.SetAllow(req.Key, true);
                ic.SetBaseCount(req.Value);
                result.Add(ic);
            }

            return result;
        }

        /// <summary>
        /// Creates one stack per material def, with its stack count set to the computed amount.
        /// </summary>
        public static List<Thing> MakeProducts(Dictionary<ThingDef, int> requirements)
        {
            var result = new List<Thing>();
            foreach (var req in requirements)
            {
                var thing = ThingMaker.MakeThing(req.Key);
                thing.stackCount = req.Value;
                result.Add(thing);
            }

            return result;
        }

        /// <summary>
        /// Returns unless debug logging is on and the job runs a maintenance recipe. It then logs
        /// the bench (target A), the placed things, consumed ingredients with destroyed flags, and
        /// products.
        /// </summary>
        public static void DebugLogMaintenanceFinish(Job job, Pawn pawn, Thing target, List<Thing> ingredients, List<Thing> products, string result, string trackedMaterials = null)
        {
            if (!DebugLogging)
            {
                return;
            }

            if (job?.RecipeDef == null || !IsMaintenanceRecipe(job.RecipeDef))
            {
                return;
            }

            var bench = job.GetTarget(TargetIndex.A).Thing;
            var placed = job.placedThings.NullOrEmpty() ? "none" : string.Join(", ", job.placedThings.Select(x => x.thing?.def?.defName + "x" + x.Count));
            var ingredientText = ingredients.NullOrEmpty() ? "none" : string.Join(", ", ingredients.Select(x => x.def.defName + "#" + x.thingIDNumber + "x" + x.stackCount + (x.Destroyed ? "(destroyed)" : string.Empty)));
            var productText = products.NullOrEmpty() ? "none" : string.Join(", ", products.Select(x => x.def.defName + "x" + x.stackCount));
            Log.Message(
                "[MAR Finish] " + result +
                " pawn=" + pawn?.LabelShort +
                " recipe=" + job.RecipeDef.defName +
                " bench=" + bench?.def?.defName +
                " target=" + (target == null
                    ? "null"
                    : target.def.defName + "#" + target.thingIDNumber + " hp=" + target.HitPoints + "/" + target.MaxHitPoints + " destroyed=" + target.Destroyed) +
                " placed=" + placed +
                " ingredients=" + ingredientText +
                " trackedMaterials=" + (trackedMaterials ?? "n/a") +
                " products=" + productText);
        }

        /// <summary>
        /// Logs only repair recipes, when debug logging is on, with the candidate counts the caller
        /// gathered while choosing a target.
        /// </summary>
        public static void DebugLogMaintenanceJobSelection(Bill bill, Thing billGiver, Pawn pawn, Thing target, int vanillaCandidates, int scannedCandidates, int skippedMissingMaterials, string result)
        {
            if (!DebugLogging)
            {
                return;
            }

            if (!IsMaintenanceRecipe(bill?.recipe) || !IsRepairRecipe(bill.recipe))
            {
                return;
            }

            Log.Message(
                "[MAR Select] " + result +
                " pawn=" + pawn?.LabelShort +
                " recipe=" + bill.recipe.defName +
                " bench=" + billGiver?.def?.defName +
                " vanillaCandidates=" + vanillaCandidates +
                " scannedCandidates=" + scannedCandidates +
                " skippedMissingMaterials=" + skippedMissingMaterials +
                " target=" + (target == null
                    ? "null"
                    : target.def.defName + "#" + target.thingIDNumber + " hp=" + target.HitPoints + "/" + target.MaxHitPoints));
        }

        /// <summary>
        /// Runs whether or not debug logging is on, and only for repair maintenance recipes. The
        /// cost list is included so an empty calculation can be traced to its inputs.
        /// </summary>
        public static void WarnNoRepairMaterials(Bill bill, Thing billGiver, Thing target, RecipeDef craftRecipe)
        {
            if (!IsMaintenanceRecipe(bill?.recipe) || !IsRepairRecipe(bill.recipe))
            {
                return;
            }

            Log.Warning(
                "[MAR Repair] Skipped repair target because no repair materials could be calculated. " +
                "recipe=" + bill.recipe.defName +
                " bench=" + billGiver?.def?.defName +
                " target=" + (target == null
                    ? "null"
                    : target.def.defName + "#" + target.thingIDNumber + " hp=" + target.HitPoints + "/" + target.MaxHitPoints) +
                " craftRecipe=" + (craftRecipe == null ? "null" : craftRecipe.defName) +
                " costList=" + CostListText(target));
        }

        /// <summary>
        /// Repair-only warning that names the target's current hit points and the materials the
        /// caller tracked.
        /// </summary>
        public static void WarnRepairConsumptionFailed(Job job, Pawn pawn, Thing target, string trackedMaterials)
        {
            if (!IsMaintenanceRecipe(job?.RecipeDef) || !IsRepairRecipe(job.RecipeDef))
            {
                return;
            }

            var bench = job.GetTarget(TargetIndex.A).Thing;
            Log.Warning(
                "[MAR Repair] Repair was blocked because required materials were not fully consumed. " +
                "pawn=" + pawn?.LabelShort +
                " recipe=" + job.RecipeDef.defName +
                " bench=" + bench?.def?.defName +
                " target=" + (target == null
                    ? "null"
                    : target.def.defName + "#" + target.thingIDNumber + " hp=" + target.HitPoints + "/" + target.MaxHitPoints) +
                " materials=" + trackedMaterials);
        }

        /// <summary>
        /// Repair-only warning comparing the computed requirement with what the ingredient search
        /// returned.
        /// </summary>
        public static void WarnInsufficientFoundRepairMaterials(Bill bill, Thing billGiver, Thing target, Dictionary<ThingDef, int> requiredMaterials, List<ThingCount> foundMaterials)
        {
            if (!IsMaintenanceRecipe(bill?.recipe) || !IsRepairRecipe(bill.recipe))
            {
                return;
            }

            Log.Warning(
                "[MAR Repair] Skipped repair target because found ingredients did not satisfy required materials. " +
                "recipe=" + bill.recipe.defName +
                " bench=" + billGiver?.def?.defName +
                " target=" + (target == null
                    ? "null"
                    : target.def.defName + "#" + target.thingIDNumber + " hp=" + target.HitPoints + "/" + target.MaxHitPoints) +
                " required=" + MaterialDictionaryText(requiredMaterials) +
                " found=" + ThingCountListText(foundMaterials));
        }

        /// <summary>
        /// Uses the same stuff-adjusted cost list as CalculateRequirements, so the warning shows
        /// exactly what was scaled.
        /// </summary>
        private static string CostListText(Thing thing)
        {
            if (thing == null)
            {
                return "null";
            }

            var costs = CostListCalculator.CostListAdjusted(thing.def, thing.Stuff, true);
            if (costs.NullOrEmpty())
            {
                return "empty";
            }

            return string.Join(",", costs.Select(cost => cost.thingDef.defName + "x" + cost.count));
        }

        /// <summary>
        /// Entries with zero or negative counts are left out of the text.
        /// </summary>
        private static string MaterialDictionaryText(Dictionary<ThingDef, int> materials)
        {
            return materials.NullOrEmpty()
                ? "none"
                : string.Join(",", materials.Where(pair => pair.Value > 0).Select(pair => pair.Key.defName + "x" + pair.Value));
        }

        private static string ThingCountListText(List<ThingCount> materials)
        {
            return materials.NullOrEmpty()
                ? "none"
                : string.Join(",", materials.Select(material => material.Thing?.def?.defName + "#" + material.Thing?.thingIDNumber + "x" + material.Count));
        }

        /// <summary>
        /// Picks the concrete def in this order: the item's own stuff, then an ingredient recorded
        /// on the item, then the fixed ingredient, then the first def allowed by both the
        /// ingredient filter and the recipe's fixed filter. A steel item whose ingredient filter
        /// allows steel resolves to steel at the first step.
        /// </summary>
        private static ThingDef ResolveIngredientDef(IngredientCount ingredient, Thing item, CompIngredients compIngredients, RecipeDef craftRecipe)
        {
            if (item.Stuff != null && ingredient.filter.Allows(item.Stuff))
            {
                return item.Stuff;
            }

            var recorded = compIngredients?.ingredients?.FirstOrDefault(x => ingredient.filter.Allows(x));
            if (recorded != null)
            {
                return recorded;
            }

            if (ingredient.IsFixedIngredient)
            {
                return ingredient.FixedIngredient;
            }

            return ingredient.filter.AllowedThingDefs.FirstOrDefault(x => craftRecipe.fixedIngredientFilter.Allows(x));
        }

        /// <summary>
        /// Biocoded things and apparel taken from a corpse are blocked unless the bill or the
        /// default allows them.
        /// </summary>
        private static bool IsSpecialBlockedThing(Thing thing)
        {
            if (CompBiocodable.IsBiocoded(thing))
            {
                return true;
            }

            return thing is Apparel apparel && apparel.WornByCorpse;
        }

        /// <summary>
        /// Returns a fresh, uncached empty list when the bench cannot use the recipe. Otherwise it
        /// returns the cached, kind-filtered list, whose order follows the hash set and is not
        /// sorted.
        /// </summary>
        private static List<ThingDef> AllowedProductsFor(ThingDef benchDef, RecipeDef maintenanceRecipe)
        {
            if (benchDef == null || !MaintenanceRecipeCanUseBench(maintenanceRecipe, benchDef))
            {
                return new List<ThingDef>();
            }

            EnsureProductSourceIndex();

            var cacheKey = AllowedProductsKey(benchDef, maintenanceRecipe);
            if (AllowedProductsCache.TryGetValue(cacheKey, out var cached))
            {
                return cached;
            }

            var allowed = ProductsByBench.TryGetValue(benchDef, out var products)
                ? products.Where(product => ProductMatchesMaintenanceRecipe(product, maintenanceRecipe, null)).ToList()
                : new List<ThingDef>();

            AllowedProductsCache[cacheKey] = allowed;
            return allowed;
        }

        private static void EnsureRecipeFiltersConstrained()
        {
            if (recipeFiltersConstrained || Current.ProgramState != ProgramState.Playing)
            {
                return;
            }

            EnsureProductSourceIndex();

            foreach (var recipe in DefDatabase<RecipeDef>.AllDefsListForReading.Where(IsMaintenanceRecipe).ToList())
            {
                var allProducts = recipe.recipeUsers.NullOrEmpty()
                    ? new List<ThingDef>()
                    : recipe.recipeUsers
                        .SelectMany(benchDef => AllowedProductsFor(benchDef, recipe))
                        .Distinct()
                        .OrderBy(def => def.defName)
                        .ToList();

                var sample = string.Join(", ", allProducts.Take(20).Select(def => def.defName + "[" + ProductKind(def) + "]"));
                if (DebugLogging)
                {
                    Log.Message("[MAR RecipeAllowed] " + recipe.defName + " => " + allProducts.Count + " products: " + sample);
                }
            }

            recipeFiltersConstrained = true;
        }

        /// <summary>
        /// Step order matters. Disallowing Root clears the whole tree. Re-allowing each allowed
        /// product's categories and their ancestors keeps those branches in the tree, but allowing
        /// a category in a ThingFilter also allows every def under it. So every def outside the
        /// list is then disallowed one by one, and the listed defs are allowed last.
        /// </summary>
        private static void ApplyAllowedProducts(ThingFilter filter, List<ThingDef> allowedProducts)
        {
            if (filter == null)
            {
                return;
            }

            // A null list is treated as empty, which leaves the filter with nothing allowed.
            allowedProducts ??= new List<ThingDef>();
            var allowed = new HashSet<ThingDef>(allowedProducts);

            filter.SetAllow(ThingCategoryDefOf.Root, false);
            var categories = new HashSet<ThingCategoryDef>();
            foreach (var def in allowedProducts)
            {
                if (!def.thingCategories.NullOrEmpty())
                {
                    foreach (var category in def.thingCategories)
                    {
                        categories.Add(category);
                    }
                }
            }

            foreach (var category in categories)
            {
                AllowCategoryAndParents(filter, category);
            }

            // Loops over every thing def in the database, not only maintenance items, so resources
            // and other defs under a re-allowed category are cleared too.
            foreach (var def in DefDatabase<ThingDef>.AllDefsListForReading)
            {
                if (!allowed.Contains(def))
                {
                    filter.SetAllow(def, false);
                }
            }

            foreach (var def in allowedProducts)
            {
                filter.SetAllow(def, true);
            }
        }

        private static bool HasCreatedAtSource(ThingDef product, ThingDef benchDef, RecipeDef maintenanceRecipe)
        {
            if (product == null || benchDef == null || !ProductMatchesMaintenanceRecipe(product, maintenanceRecipe, null))
            {
                return false;
            }

            var allowed = AllowedProductsFor(benchDef, maintenanceRecipe);
            return allowed.Contains(product);
        }

        /// <summary>
        /// Reads the item kind from substrings of the maintenance recipe's defName. Weapon recipes
        /// are tested first: "_WeaponRanged" recipes accept only ranged weapons, the two base
        /// weapon recipes accept only non-ranged ones, and any other "_Weapon" recipe accepts every
        /// weapon. Armor recipes accept any non-utility apparel, plain apparel recipes also exclude
        /// armor, and every other recipe matches nothing.
        /// </summary>
        private static bool ProductMatchesMaintenanceRecipe(ThingDef product, RecipeDef maintenanceRecipe, RecipeDef craftRecipe)
        {
            if (!IsMaintenanceThingDef(product) || maintenanceRecipe == null)
            {
                return false;
            }

            if (IsWeaponMaintenanceRecipe(maintenanceRecipe))
            {
                if (!product.IsWeapon)
                {
                    return false;
                }

                if (IsRangedWeaponMaintenanceRecipe(maintenanceRecipe))
                {
                    return IsRangedWeapon(product);
                }

                // Passes when the recipe is not one of the two base weapon recipes, or when the
                // weapon is not ranged.
                return !IsBaseSmithyWeaponMaintenanceRecipe(maintenanceRecipe) || !IsRangedWeapon(product);
            }

            if (IsApparelArmorMaintenanceRecipe(maintenanceRecipe))
            {
                return product.IsApparel && !IsUtilityApparel(product);
            }

            if (IsApparelMaintenanceRecipe(maintenanceRecipe))
            {
                return product.IsApparel && !IsArmorApparel(product) && !IsUtilityApparel(product);
            }

            return false;
        }

        private static bool IsWeaponMaintenanceRecipe(RecipeDef recipe)
        {
            // "_WeaponRanged" also contains "_Weapon", so ranged recipes count as weapon recipes
            // too.
            return recipe != null && recipe.defName != null && recipe.defName.Contains("_Weapon");
        }

        private static bool IsRangedWeaponMaintenanceRecipe(RecipeDef recipe)
        {
            return recipe != null && recipe.defName != null && recipe.defName.Contains("_WeaponRanged");
        }

        private static bool IsBaseSmithyWeaponMaintenanceRecipe(RecipeDef recipe)
        {
            return recipe?.defName == "MendAndRecycle_Update_Repair_Weapon" ||
                   recipe?.defName == "MendAndRecycle_Update_Disassemble_Weapon";
        }

        private static bool IsApparelArmorMaintenanceRecipe(RecipeDef recipe)
        {
            return recipe != null && recipe.defName != null && recipe.defName.Contains("ApparelArmor");
        }

        private static bool IsApparelMaintenanceRecipe(RecipeDef recipe)
        {
            // An armor recipe's defName can also contain "_Apparel", so armor recipes are excluded
            // here explicitly.
            return recipe != null && recipe.defName != null && recipe.defName.Contains("_Apparel") && !IsApparelArmorMaintenanceRecipe(recipe);
        }

        /// <summary>
        /// The bench must be listed in the recipe's own recipeUsers; a bench that lists the recipe
        /// only in its own recipes list is not enough.
        /// </summary>
        private static bool MaintenanceRecipeCanUseBench(RecipeDef recipe, ThingDef benchDef)
        {
            return IsMaintenanceRecipe(recipe) && benchDef != null && recipe.recipeUsers != null && recipe.recipeUsers.Contains(benchDef);
        }

        /// <summary>
        /// Walks up the parent chain and stops below Root, so Root stays disallowed after
        /// ApplyAllowedProducts cleared it.
        /// </summary>
        private static void AllowCategoryAndParents(ThingFilter filter, ThingCategoryDef category)
        {
            var current = category;
            while (current != null && current != ThingCategoryDefOf.Root)
            {
                filter.SetAllow(current, true);
                current = current.parent;
            }
        }

        /// <summary>
        /// Builds the index in three passes: recipes' recipeUsers, benches' own recipe lists, then
        /// each def's recipeMaker users. Only non-maintenance recipes with exactly one product
        /// count. Because the first recipe stored for a pair wins, the recipeUsers pass takes
        /// precedence. The recipeMaker pass adds benches without a recipe.
        /// </summary>
        private static void EnsureProductSourceIndex()
        {
            if (productSourceIndexBuilt)
            {
                return;
            }

            // Derived caches are cleared with the index so they cannot hold results from before
            // the rebuild.
            ProductsByBench.Clear();
            AllowedProductsCache.Clear();
            HiddenProductsCache.Clear();
            CraftRecipeByProductBench.Clear();
            ProductSourceLog.Clear();
            apparelArmorCategory = DefDatabase<ThingCategoryDef>.GetNamedSilentFail("ApparelArmor");
            apparelUtilityCategory = DefDatabase<ThingCategoryDef>.GetNamedSilentFail("ApparelUtility");
            weaponsRangedCategory = DefDatabase<ThingCategoryDef>.GetNamedSilentFail("WeaponsRanged");

            foreach (var recipe in DefDatabase<RecipeDef>.AllDefsListForReading)
            {
                // Recipes with no products or with several products are ignored, so their items
                // are not counted as craftable there.
                if (IsMaintenanceRecipe(recipe) || recipe.products == null || recipe.products.Count != 1)
                {
                    continue;
                }

                var product = recipe.products[0].thingDef;
                if (!IsMaintenanceThingDef(product) || recipe.recipeUsers == null)
                {
                    continue;
                }

                foreach (var benchDef in recipe.recipeUsers)
                {
                    AddProductSource(product, benchDef, recipe, "recipeUsers:" + recipe.defName);
                }
            }

            foreach (var benchDef in DefDatabase<ThingDef>.AllDefsListForReading)
            {
                if (benchDef.recipes == null)
                {
                    continue;
                }

                foreach (var recipe in benchDef.recipes)
                {
                    if (recipe == null || IsMaintenanceRecipe(recipe) || recipe.products == null || recipe.products.Count != 1)
                    {
                        continue;
                    }

                    var product = recipe.products[0].thingDef;
                    if (!IsMaintenanceThingDef(product))
                    {
                        continue;
                    }

                    AddProductSource(product, benchDef, recipe, "bench.recipes:" + recipe.defName);
                }
            }

            foreach (var product in DefDatabase<ThingDef>.AllDefsListForReading)
            {
                if (!IsMaintenanceThingDef(product))
                {
                    continue;
                }

                if (product.recipeMaker?.recipeUsers != null)
                {
                    foreach (var benchDef in product.recipeMaker.recipeUsers)
                    {
                        AddProductSource(product, benchDef, null, "thing.recipeMaker");
                    }
                }
            }

            // Set before the debug dumps because those call AllowedProductsFor, which would
            // otherwise re-enter this method.
            productSourceIndexBuilt = true;
            DebugLogProductIndex();
            DebugLogWatchedProducts();
        }

        /// <summary>
        /// Bench sets and source lists drop duplicates, and only the first craft recipe for a
        /// product and bench pair is kept.
        /// </summary>
        private static void AddProductSource(ThingDef product, ThingDef benchDef, RecipeDef craftRecipe, string source)
        {
            if (product == null || benchDef == null)
            {
                return;
            }

            if (!ProductsByBench.TryGetValue(benchDef, out var products))
            {
                products = new HashSet<ThingDef>();
                ProductsByBench[benchDef] = products;
            }

            products.Add(product);
            if (craftRecipe != null)
            {
                var craftKey = ProductBenchKey(product, benchDef);
                if (!CraftRecipeByProductBench.ContainsKey(craftKey))
                {
                    CraftRecipeByProductBench[craftKey] = craftRecipe;
                }
            }

            var key = ProductBenchKey(product, benchDef);
            if (!ProductSourceLog.TryGetValue(key, out var sources))
            {
                sources = new List<string>();
                ProductSourceLog[key] = sources;
            }

            if (!source.NullOrEmpty() && !sources.Contains(source))
            {
                sources.Add(source);
            }
        }

        /// <summary>
        /// A def qualifies only if it uses hit points and is apparel or a weapon.
        /// </summary>
        private static bool IsMaintenanceThingDef(ThingDef def)
        {
            return def != null && def.useHitPoints && (def.IsApparel || def.IsWeapon);
        }

        /// <summary>
        /// Lists every maintenance-capable def this bench and recipe do not accept, cached and
        /// sorted by defName. For a bench that is not a recipe user, the allowed set is empty, so
        /// every such def is hidden.
        /// </summary>
        private static List<ThingDef> HiddenProductsFor(ThingDef benchDef, RecipeDef maintenanceRecipe)
        {
            if (benchDef == null || maintenanceRecipe == null)
            {
                return new List<ThingDef>();
            }

            EnsureProductSourceIndex();

            var key = AllowedProductsKey(benchDef, maintenanceRecipe);
            if (HiddenProductsCache.TryGetValue(key, out var cached))
            {
                return cached;
            }

            var allowed = new HashSet<ThingDef>(AllowedProductsFor(benchDef, maintenanceRecipe));
            var hidden = DefDatabase<ThingDef>.AllDefsListForReading
                .Where(IsMaintenanceThingDef)
                .Where(def => !allowed.Contains(def))
                .OrderBy(def => def.defName)
                .ToList();

            HiddenProductsCache[key] = hidden;
            return hidden;
        }

        /// <summary>
        /// Depends on apparelArmorCategory, which only the index build fills; while it is null this
        /// returns false.
        /// </summary>
        private static bool IsArmorApparel(ThingDef def)
        {
            return def?.IsApparel == true && apparelArmorCategory != null && def.IsWithinCategory(apparelArmorCategory);
        }

        /// <summary>
        /// Any one of five tests marks apparel as utility: the ApparelUtility category, a Belt
        /// layer, the UtilitySlot body part group, a category whose name contains "Utility", or
        /// such a trade tag. The last two ignore case.
        /// </summary>
        private static bool IsUtilityApparel(ThingDef def)
        {
            if (def?.IsApparel != true)
            {
                return false;
            }

            if (apparelUtilityCategory != null && def.IsWithinCategory(apparelUtilityCategory))
            {
                return true;
            }

            if (def.apparel?.layers?.Any(layer => layer?.defName == "Belt") == true)
            {
                return true;
            }

            if (def.apparel?.bodyPartGroups?.Any(group => group?.defName == "UtilitySlot") == true)
            {
                return true;
            }

            if (def.thingCategories?.Any(category => category != null && category.defName?.IndexOf("Utility", StringComparison.OrdinalIgnoreCase) >= 0) == true)
            {
                return true;
            }

            return def.tradeTags?.Any(tag => tag.IndexOf("Utility", StringComparison.OrdinalIgnoreCase) >= 0) == true;
        }

        /// <summary>
        /// A weapon counts as ranged if it is in the ranged category, has a weapon class whose name
        /// contains "Ranged", or has a verb with a projectile or a range above 2. A verb with range
        /// 2 and no projectile does not count.
        /// </summary>
        private static bool IsRangedWeapon(ThingDef def)
        {
            if (def?.IsWeapon != true)
            {
                return false;
            }

            if (weaponsRangedCategory != null && def.IsWithinCategory(weaponsRangedCategory))
            {
                return true;
            }

            if (def.weaponClasses?.Any(weaponClass => weaponClass.defName.IndexOf("Ranged", StringComparison.OrdinalIgnoreCase) >= 0) == true)
            {
                return true;
            }

            return def.Verbs?.Any(verb => verb?.defaultProjectile != null || verb?.range > 2f) == true;
        }

        /// <summary>
        /// Dumps, for each maintenance recipe and each of its benches, the allowed products with
        /// their kind and index sources.
        /// </summary>
        private static void DebugLogProductIndex()
        {
            if (!DebugLogging)
            {
                return;
            }

            foreach (var recipe in DefDatabase<RecipeDef>.AllDefsListForReading.Where(IsMaintenanceRecipe))
            {
                if (recipe.recipeUsers.NullOrEmpty())
                {
                    continue;
                }

                foreach (var benchDef in recipe.recipeUsers)
                {
                    var products = AllowedProductsFor(benchDef, recipe);
                    var sample = string.Join(", ", products.OrderBy(product => product.defName).Select(product => product.defName + "[" + ProductKind(product) + "|" + SourcesFor(product, benchDef) + "]"));
                    Log.Message("[MAR Debug] " + recipe.defName + " @ " + benchDef.defName + " => " + products.Count + " products: " + sample);
                }
            }
        }

        /// <summary>
        /// For each watched product, reports its classification inputs, the benches that indexed
        /// it, and which maintenance recipes at which benches accept it.
        /// </summary>
        private static void DebugLogWatchedProducts()
        {
            if (!DebugLogging)
            {
                return;
            }

            var products = DefDatabase<ThingDef>.AllDefsListForReading
                .Where(def => IsMaintenanceThingDef(def) && WatchedProductFragments.Any(fragment => def.defName.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderBy(def => def.defName)
                .ToList();

            foreach (var product in products)
            {
                var indexedBenches = ProductsByBench
                    .Where(pair => pair.Value.Contains(product))
                    .OrderBy(pair => pair.Key.defName)
                    .Select(pair => pair.Key.defName + "{" + SourcesFor(product, pair.Key) + "}")
                    .ToList();

                var maintenance = string.Join("; ", DefDatabase<RecipeDef>.AllDefsListForReading
                    .Where(IsMaintenanceRecipe)
                    .Where(recipe => !recipe.recipeUsers.NullOrEmpty())
                    .Select(recipe =>
                    {
                        var users = recipe.recipeUsers
                            .Where(bench => AllowedProductsFor(bench, recipe).Contains(product))
                            .Select(bench => bench.defName)
                            .OrderBy(defName => defName)
                            .ToList();

                        // Recipes whose benches accept none of this product return null and are
                        // dropped below.
                        return users.Count == 0 ? null : recipe.defName + "=" + string.Join(",", users);
                    })
                    .Where(text => text != null));

                Log.Message(
                    "[MAR Watch] " + product.defName +
                    " label=" + product.LabelCap +
                    " kind=" + ProductKind(product) +
                    " isWeapon=" + product.IsWeapon +
                    " isApparel=" + product.IsApparel +
                    " apparelLayers=" + ApparelLayersText(product) +
                    " bodyGroups=" + BodyGroupsText(product) +
                    " categories=" + ThingCategoriesText(product) +
                    " tradeTags=" + TradeTagsText(product) +
                    " armorStats=" + ArmorStatsText(product) +
                    " recipeMakerUsers=" + RecipeMakerUsersText(product) +
                    " indexedBenches=" + string.Join(", ", indexedBenches) +
                    " maintenance=" + maintenance);
            }
        }

        /// <summary>
        /// Tests run in order: weapon, armor, utility, apparel, other. Armor that also looks like
        /// utility gear is reported as armor.
        /// </summary>
        private static string ProductKind(ThingDef product)
        {
            if (product.IsWeapon)
            {
                return "weapon";
            }

            if (IsArmorApparel(product))
            {
                return "armor";
            }

            if (IsUtilityApparel(product))
            {
                return "utility";
            }

            if (product.IsApparel)
            {
                return "apparel";
            }

            return "other";
        }

        private static string ApparelLayersText(ThingDef product)
        {
            return product.apparel?.layers == null
                ? "none"
                : string.Join(",", product.apparel.layers.Select(layer => layer.defName));
        }

        private static string BodyGroupsText(ThingDef product)
        {
            return product.apparel?.bodyPartGroups == null
                ? "none"
                : string.Join(",", product.apparel.bodyPartGroups.Select(group => group.defName));
        }

        private static string ThingCategoriesText(ThingDef product)
        {
            return product.thingCategories == null
                ? "none"
                : string.Join(",", product.thingCategories.Select(category => category.defName));
        }

        private static string TradeTagsText(ThingDef product)
        {
            return product.tradeTags == null
                ? "none"
                : string.Join(",", product.tradeTags);
        }

        private static string RecipeMakerUsersText(ThingDef product)
        {
            return product.recipeMaker?.recipeUsers == null
                ? "none"
                : string.Join(",", product.recipeMaker.recipeUsers.Select(bench => bench.defName));
        }

        /// <summary>
        /// Abstract armor ratings of the def, formatted with up to three decimals.
        /// </summary>
        private static string ArmorStatsText(ThingDef product)
        {
            return "sharp=" + product.GetStatValueAbstract(StatDefOf.ArmorRating_Sharp).ToString("0.###") +
                   ",blunt=" + product.GetStatValueAbstract(StatDefOf.ArmorRating_Blunt).ToString("0.###") +
                   ",heat=" + product.GetStatValueAbstract(StatDefOf.ArmorRating_Heat).ToString("0.###");
        }

        private static string SourcesFor(ThingDef product, ThingDef benchDef)
        {
            return ProductSourceLog.TryGetValue(ProductBenchKey(product, benchDef), out var sources)
                ? string.Join("+", sources)
                : "none";
        }

        /// <summary>
        /// Compares the maintenance defs the bill's filter allows with the indexed allowed list. It
        /// logs only on a mismatch, or always when the source is "PreOpen".
        /// </summary>
        public static void DebugLogBillFilter(Bill_Maintenance bill, string source)
        {
            if (!DebugLogging)
            {
                return;
            }

            if (bill?.ingredientFilter == null || !(bill.billStack?.billGiver is Thing bench))
            {
                return;
            }

            var allowedProducts = AllowedProductsFor(bench.def, bill.recipe);
            var recipeUserIsValid = MaintenanceRecipeCanUseBench(bill.recipe, bench.def);
            var filterProducts = bill.ingredientFilter.AllowedThingDefs
                .Where(IsMaintenanceThingDef)
                .OrderBy(def => def.defName)
                .ToList();

            // Unequal counts, or any filter def missing from the allowed list, counts as a
            // mismatch.
            var mismatch = filterProducts.Count != allowedProducts.Count ||
                           filterProducts.Any(def => !allowedProducts.Contains(def));

            if (!mismatch && source != "PreOpen")
            {
                return;
            }

            var sample = string.Join(", ", filterProducts.Take(20).Select(def => def.defName + "[" + ProductKind(def) + "]"));
            Log.Message(
                "[MAR BillFilter] " + source + " " + bill.recipe.defName + " @ " + bench.def.defName +
                " recipeUserValid=" + recipeUserIsValid +
                " recipeUsers=" + RecipeUsersText(bill.recipe) +
                " allowedIndex=" + allowedProducts.Count +
                " filter=" + filterProducts.Count +
                " mismatch=" + mismatch +
                " kinds=" + KindBreakdown(filterProducts) +
                " categories=" + CategoryBreakdown(filterProducts) +
                " sample=" + sample);
            DebugLogThingFilter("BillIngredient", bill.recipe, bench.def, bill.ingredientFilter, allowedProducts);
        }

        /// <summary>
        /// Splits the filter into maintenance and other defs and reports index products the filter
        /// lacks and filter products the index lacks.
        /// </summary>
        private static void DebugLogThingFilter(string source, RecipeDef recipe, ThingDef benchDef, ThingFilter filter, List<ThingDef> allowedProducts)
        {
            if (filter == null || recipe == null)
            {
                return;
            }

            var filterProducts = filter.AllowedThingDefs
                .Where(IsMaintenanceThingDef)
                .OrderBy(def => def.defName)
                .ToList();

            var nonMaintenanceAllowed = filter.AllowedThingDefs
                .Where(def => !IsMaintenanceThingDef(def))
                .OrderBy(def => def.defName)
                .ToList();

            var missingFromFilter = allowedProducts
                .Where(def => !filterProducts.Contains(def))
                .OrderBy(def => def.defName)
                .ToList();

            var extraInFilter = filterProducts
                .Where(def => !allowedProducts.Contains(def))
                .OrderBy(def => def.defName)
                .ToList();

            Log.Message(
                "[MAR FilterState] " + source + " " + recipe.defName +
                (benchDef != null ? " @ " + benchDef.defName : string.Empty) +
                " recipeUserValid=" + (benchDef == null ? "n/a" : MaintenanceRecipeCanUseBench(recipe, benchDef).ToString()) +
                " recipeUsers=" + RecipeUsersText(recipe) +
                " allowed=" + allowedProducts.Count +
                " filterMaintenance=" + filterProducts.Count +
                " totalAllowedDefs=" + filter.AllowedThingDefs.Count() +
                " nonMaintenanceAllowed=" + nonMaintenanceAllowed.Count +
                " missing=" + missingFromFilter.Count +
                " extra=" + extraInFilter.Count +
                " kinds=" + KindBreakdown(filterProducts) +
                " categories=" + CategoryBreakdown(filterProducts) +
                " missingSample=" + SampleDefs(missingFromFilter) +
                " extraSample=" + SampleDefs(extraInFilter) +
                " nonMaintenanceSample=" + SampleDefs(nonMaintenanceAllowed));
        }

        private static string KindBreakdown(List<ThingDef> products)
        {
            return string.Join("/", products
                .GroupBy(ProductKind)
                .OrderBy(group => group.Key)
                .Select(group => group.Key + ":" + group.Count()));
        }

        /// <summary>
        /// Defs with no category count under "NoCategory". Only the 12 most frequent categories are
        /// shown, with ties ordered by name.
        /// </summary>
        private static string CategoryBreakdown(List<ThingDef> products)
        {
            return string.Join(
                "/",
                products
                    .SelectMany(def => def.thingCategories.NullOrEmpty()
                        ? new[] { "NoCategory" }
                        : def.thingCategories.Select(category => category.defName))
                    .GroupBy(category => category)
                    .OrderByDescending(group => group.Count())
                    .ThenBy(group => group.Key)
                    .Take(12)
                    .Select(group => group.Key + ":" + group.Count()));
        }

        /// <summary>
        /// Shows at most the first 12 defs with their kind.
        /// </summary>
        private static string SampleDefs(List<ThingDef> defs)
        {
            return string.Join(", ", defs.Take(12).Select(def => def.defName + "[" + ProductKind(def) + "]"));
        }

        private static string RecipeUsersText(RecipeDef recipe)
        {
            return recipe?.recipeUsers == null
                ? "none"
                : string.Join(",", recipe.recipeUsers.Select(def => def.defName));
        }

        /// <summary>
        /// Callers must pass non-null defs; the key joins the two defNames with "|".
        /// </summary>
        private static string AllowedProductsKey(ThingDef benchDef, RecipeDef maintenanceRecipe)
        {
            return benchDef.defName + "|" + maintenanceRecipe.defName;
        }

        /// <summary>
        /// Shared key for CraftRecipeByProductBench and ProductSourceLog; both defs must be
        /// non-null.
        /// </summary>
        private static string ProductBenchKey(ThingDef product, ThingDef benchDef)
        {
            return product.defName + "|" + benchDef.defName;
        }
    }
}
