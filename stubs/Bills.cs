// A stand-in for the host game's bills: bill stacks on benches, the bill types, the work giver that
// finds ingredients and starts bill jobs, the bill job driver's collection and work toils.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Verse;
using Verse.AI;

namespace RimWorld
{
    public interface IBillGiver
    {
        BillStack BillStack { get; }

        bool CurrentlyUsableForBills();
    }

    public class Precept_ThingStyle
    {
    }

    public abstract class Bill : IExposable, ILoadReferenceable
    {
        private static int nextID = 1;
        public int loadID = nextID++;
        public RecipeDef recipe;
        public BillStack billStack;
        public ThingFilter ingredientFilter;
        public float ingredientSearchRadius = 999f;
        public int repeatCount = -1;
        public bool deleted;
        private BillStoreModeDef storeMode;
        private SlotGroup storeGroup;

        protected Bill()
        {
        }

        protected Bill(RecipeDef recipe, Precept_ThingStyle precept = null)
        {
            this.recipe = recipe;
            ingredientFilter = new ThingFilter();
            ingredientFilter.CopyAllowancesFrom(recipe.defaultIngredientFilter ?? recipe.fixedIngredientFilter);
            storeMode = BillStoreModeDefOf.BestStockpile;
        }

        public string Label => recipe.label;

        public bool DeletedOrDereferenced => deleted || billStack == null;

        public virtual bool CompletableEver => true;

        protected virtual string StatusString => null;

        protected virtual float StatusLineMinHeight => 0f;

        public BillStoreModeDef GetStoreMode()
        {
            return storeMode;
        }

        public SlotGroup GetSlotGroup()
        {
            return storeGroup;
        }

        public void SetStoreMode(BillStoreModeDef mode, SlotGroup group = null)
        {
            storeMode = mode;
            storeGroup = group;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsFixedOrAllowedIngredient(Thing thing)
        {
            return thing != null && IsFixedOrAllowedIngredient(thing.def);
        }

        /// <summary>
        /// A fixed ingredient of the recipe, or a def that both the recipe's fixed filter and the
        /// bill's own filter allow.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsFixedOrAllowedIngredient(ThingDef def)
        {
            if (recipe.ingredients.Any(ingredient => ingredient.IsFixedIngredient && ingredient.filter.Allows(def)))
            {
                return true;
            }

            return recipe.fixedIngredientFilter.Allows(def) && ingredientFilter.Allows(def);
        }

        public void Notify_DoBillStarted(Pawn billDoer)
        {
        }

        public virtual void Notify_IterationCompleted(Pawn billDoer, List<Thing> ingredients)
        {
            if (repeatCount > 0)
            {
                repeatCount--;
            }
        }

        public virtual void DoStatusLineInterface(Rect rect)
        {
        }

        protected virtual void DoConfigInterface(Rect rect, Color baseColor)
        {
            Widgets.Label(rect, recipe.LabelCap + (string.IsNullOrWhiteSpace(StatusString) ? string.Empty : " " + StatusString.Trim()));
        }

        /// <summary>
        /// The bill's row in the bench's bill list, drawn through the bill's own members.
        /// </summary>
        public void DoInterface(float x, float y, float width)
        {
            var rect = new Rect(x, y, width, 53f + StatusLineMinHeight);
            DoConfigInterface(rect, Color.white);
            DoStatusLineInterface(new Rect(x, y + 53f, width, StatusLineMinHeight));
        }

        public string GetUniqueLoadID()
        {
            return "Bill_" + loadID;
        }

        public virtual Bill Clone()
        {
            var clone = (Bill)Activator.CreateInstance(GetType());
            clone.recipe = recipe;
            clone.ingredientFilter = new ThingFilter();
            clone.ingredientFilter.CopyAllowancesFrom(ingredientFilter);
            clone.ingredientSearchRadius = ingredientSearchRadius;
            clone.repeatCount = repeatCount;
            clone.storeMode = storeMode;
            clone.storeGroup = storeGroup;
            return clone;
        }

        public virtual void ExposeData()
        {
            Scribe_Values.Look(ref loadID, "loadID", 0);
            nextID = Math.Max(nextID, loadID + 1);
            Scribe_Defs.Look(ref recipe, "recipe");
            Scribe_Deep.Look(ref ingredientFilter, "ingredientFilter");
            Scribe_Values.Look(ref ingredientSearchRadius, "ingredientSearchRadius", 999f);
            Scribe_Values.Look(ref repeatCount, "repeatCount", -1);
            Scribe_Defs.Look(ref storeMode, "storeMode");
            Scribe_References.Look(ref storeGroup, "storeGroup");
        }
    }

    public class Bill_Production : Bill
    {
        public Bill_Production()
        {
        }

        public Bill_Production(RecipeDef recipe, Precept_ThingStyle precept = null)
            : base(recipe, precept)
        {
        }
    }

    public class BillStack : IExposable
    {
        public IBillGiver billGiver;
        private List<Bill> bills = new List<Bill>();

        public BillStack(IBillGiver giver)
        {
            billGiver = giver;
        }

        public List<Bill> Bills => bills;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddBill(Bill bill)
        {
            bill.billStack = this;
            bills.Add(bill);
        }

        /// <summary>
        /// Each bill's row, top to bottom.
        /// </summary>
        public void DoListing(float width)
        {
            for (var i = 0; i < bills.Count; i++)
            {
                bills[i].DoInterface(0f, i * 80f, width);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExposeData()
        {
            Scribe_Collections.Look(ref bills, "bills", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                bills ??= new List<Bill>();
                foreach (var bill in bills)
                {
                    bill.billStack = this;
                }
            }
        }
    }

    public static class BillUtility
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Bill MakeNewBill(this RecipeDef recipe, Precept_ThingStyle precept = null)
        {
            return new Bill_Production(recipe, precept);
        }
    }

    public static class JobFailReason
    {
        public static string Reason { get; private set; }

        /// <summary>
        /// The job label argument is ignored in this stub, unlike the game, which keeps it beside
        /// the reason.
        /// </summary>
        public static void Is(string reason, string jobLabel = null)
        {
            Reason = reason;
        }

        public static void Clear()
        {
            Reason = null;
        }
    }

    public static class RecordsUtility
    {
        /// <summary>
        /// Empty in this stub; the game counts the finished products in the worker's crafting
        /// records.
        /// </summary>
        public static void Notify_BillDone(Pawn billDoer, List<Thing> products)
        {
        }
    }

    public static class WorkGiverUtility
    {
        /// <summary>
        /// A haul job for the first item lying on the bench's cell, when a stockpile takes it.
        /// </summary>
        public static Job HaulStuffOffBillGiverJob(Pawn pawn, IBillGiver giver, Thing thingToIgnore)
        {
            var bench = (Thing)giver;
            foreach (var thing in bench.Position.GetThingList(bench.Map).Where(t => t.def.category == ThingCategory.Item && t != thingToIgnore))
            {
                if (StoreUtility.TryFindBestBetterStoreCellFor(thing, pawn, pawn.Map, StoragePriority.Unstored, pawn.Faction, out var cell))
                {
                    return HaulAIUtility.HaulToCellStorageJob(pawn, thing, cell, false);
                }
            }

            return null;
        }
    }

    public class WorkGiver_DoBill
    {
        /// <summary>
        /// The first bill on the bench whose ingredients are found on the map gives the job.
        /// </summary>
        public Job JobOnThing(Pawn pawn, Thing thing)
        {
            var giver = (IBillGiver)thing;
            JobFailReason.Clear();
            // This stub skips only bills that can never be completed or have no repeats left; the
            // game's work giver also checks that the bench is usable and reachable, that the bill
            // should be done now and that the pawn may start it, and none of that is checked here.
            foreach (var bill in giver.BillStack.Bills.Where(bill => bill.CompletableEver && bill.repeatCount != 0))
            {
                var chosen = new List<ThingCount>();
                if (!TryFindBestBillIngredients(bill, pawn, thing, chosen))
                {
                    continue;
                }

                var job = TryStartNewDoBillJob(pawn, bill, giver, chosen, out var haulOffJob, true);
                if (job != null)
                {
                    return job;
                }
            }

            return null;
        }

        private static bool TryFindBestBillIngredients(Bill bill, Pawn pawn, Thing billGiver, List<ThingCount> chosen)
        {
            return TryFindIngredients(bill.recipe.ingredients, pawn, billGiver, chosen, bill.ingredientSearchRadius, t => IsUsableIngredient(t, bill));
        }

        /// <summary>
        /// Takes the nearest usable things each ingredient's filter allows until its count is met.
        /// </summary>
        private static bool TryFindIngredients(List<IngredientCount> ingredients, Pawn pawn, Thing destination, List<ThingCount> chosen, float searchRadius, Func<Thing, bool> usable)
        {
            var available = AvailableThings(pawn, destination, searchRadius);
            foreach (var ingredient in ingredients)
            {
                var needed = ingredient.GetBaseCount();
                foreach (var thing in available.Where(t => ingredient.filter.Allows(t) && usable(t)))
                {
                    if (needed <= 0f)
                    {
                        break;
                    }

                    var count = (int)Math.Min(needed, thing.stackCount);
                    chosen.Add(new ThingCount(thing, count));
                    needed -= count;
                }

                if (needed > 0f)
                {
                    return false;
                }
            }

            return true;
        }

        private static IEnumerable<Thing> AvailableThings(Pawn pawn, Thing billGiver, float searchRadius)
        {
            return pawn.Map.listerThings.AllThings
                .Where(t => t.def.category == ThingCategory.Item && !t.IsForbidden(pawn) && t.Position.DistanceToSquared(billGiver.Position) <= searchRadius * searchRadius)
                .OrderBy(t => t.Position.DistanceToSquared(billGiver.Position))
                .ToList();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsUsableIngredient(Thing t, Bill bill)
        {
            return bill.IsFixedOrAllowedIngredient(t) && bill.recipe.ingredients.Any(ingredient => ingredient.filter.Allows(t));
        }

        public static bool TryFindBestFixedIngredients(List<IngredientCount> ingredients, Pawn pawn, Thing ingredientDestination, List<ThingCount> chosen, float searchRadius = 999f)
        {
            chosen.Clear();
            return TryFindIngredients(ingredients, pawn, ingredientDestination, chosen, searchRadius, t => true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Job TryStartNewDoBillJob(Pawn pawn, Bill bill, IBillGiver giver, List<ThingCount> chosenIngThings, out Job haulOffJob, bool dontCreateJobIfHaulOffRequired = true)
        {
            haulOffJob = WorkGiverUtility.HaulStuffOffBillGiverJob(pawn, giver, null);
            if (haulOffJob != null && dontCreateJobIfHaulOffRequired)
            {
                return haulOffJob;
            }

            var job = JobMaker.MakeJob(DefDatabase<JobDef>.GetNamedSilentFail("DoBill"), (Thing)giver);
            job.targetQueueB = chosenIngThings.Select(x => (LocalTargetInfo)x.Thing).ToList();
            job.countQueue = chosenIngThings.Select(x => x.Count).ToList();
            job.haulMode = HaulMode.ToCellStorage;
            job.bill = bill;
            return job;
        }
    }

    public class JobDriver_DoBill : JobDriver
    {
        public float workLeft;
        public int ticksSpentDoingRecipeWork;

        /// <summary>
        /// Carries each queued ingredient, with its count, onto the bench's cell and records it in
        /// placedThings.
        /// </summary>
        public static IEnumerable<Toil> CollectIngredientsToils(TargetIndex ingredientInd, TargetIndex billGiverInd, TargetIndex ingredientPlaceCellInd, bool subtractNumTakenFromJobCount = false, bool failIfStackCountLessThanJobCount = true, bool placeInBillGiver = false)
        {
            // The game gathers ingredients through a chain of toils in which the pawn walks to
            // each thing, picks it up and carries it to the bench; this stub does it all in one
            // toil that splits the queued counts off and places them straight on the bench's cell
            // without the pawn moving.
            var toil = ToilMaker.MakeToil("CollectIngredients");
            toil.initAction = () =>
            {
                var job = toil.actor.jobs.curJob;
                var bench = job.GetTarget(billGiverInd).Thing;
                var queue = job.GetTargetQueue(ingredientInd);
                job.placedThings ??= new List<ThingCountClass>();
                job.SetTarget(ingredientPlaceCellInd, bench.Position);
                for (var i = 0; i < queue.Count; i++)
                {
                    var thing = queue[i].Thing;
                    var count = i < job.countQueue.Count ? job.countQueue[i] : thing.stackCount;
                    var taken = thing.SplitOff(Math.Min(count, thing.stackCount));
                    GenPlace.TryPlaceThing(taken, bench.Position, toil.actor.Map, ThingPlaceMode.Direct);
                    job.placedThings.Add(new ThingCountClass(taken, taken.stackCount));
                }

                queue.Clear();
            };
            yield return toil;
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            // Yields no toils in this stub, unlike the game's bill driver, which builds the toils
            // that go to the bench, collect the ingredients, work the recipe and finish it.
            yield break;
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref workLeft, "workLeft", 0f);
            Scribe_Values.Look(ref ticksSpentDoingRecipeWork, "ticksSpentDoingRecipeWork", 0);
        }
    }

    public static class Toils_Recipe
    {
        /// <summary>
        /// One unit of work each tick until the recipe's work amount is done.
        /// </summary>
        public static Toil DoRecipeWork()
        {
            var toil = ToilMaker.MakeToil("DoRecipeWork");
            toil.instant = false;
            toil.initAction = () =>
            {
                var driver = (JobDriver_DoBill)toil.actor.jobs.curDriver;
                if (driver.workLeft <= 0f)
                {
                    driver.workLeft = toil.actor.jobs.curJob.RecipeDef.workAmount;
                }
            };
            toil.tickAction = () =>
            {
                var driver = (JobDriver_DoBill)toil.actor.jobs.curDriver;
                // Work falls by exactly one unit a tick here and no skill is trained; the game
                // scales the drop by the worker's work speed and the bench's speed factor and
                // trains the recipe's work skill.
                driver.workLeft -= 1f;
                driver.ticksSpentDoingRecipeWork++;
                if (driver.workLeft <= 0f)
                {
                    driver.ReadyForNextToil();
                }
            };
            return toil;
        }
    }
}
