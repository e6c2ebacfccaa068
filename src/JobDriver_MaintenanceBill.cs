/*
 * Runs a maintenance bill in which a pawn gathers ingredients, works at the bench, and then either
 * repairs one worn item to full hit points or breaks it into materials. The first toil records the
 * item to maintain and the queued materials with their counts. The last toil reads those records
 * after the recipe work to decide what to consume or produce. A repair first checks that every
 * required material can be found among the placed ingredients, the carried thing, nearby cells and
 * the recorded sources, and only then destroys any of them. The finished item or the materials go
 * to the bill's storage mode or are dropped near the pawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;

namespace MendAndRecycleUpdate
{
	/// <summary>
	/// Derives from JobDriver_DoBill to reuse its ingredient collection toils and its
	/// ticksSpentDoingRecipeWork counter.
	/// </summary>
	public sealed class JobDriver_MaintenanceBill : JobDriver_DoBill
	{
		/// <summary>
		/// Only the target is saved, as a reference so it points to the same thing after loading;
		/// the material records and the diagnostic strings are not saved.
		/// </summary>
		public override void ExposeData()
		{
			base.ExposeData();
			Scribe_References.Look<Thing>(ref this.maintenanceTarget, "maintenanceTarget", false);
		}

		protected override IEnumerable<Toil> MakeNewToils()
		{
			// Ends the job as incompletable once the bill giver in A is a building that is no
			// longer spawned; givers that are not buildings pass this check.
			base.AddEndCondition(delegate
			{
				Thing thing = this.GetActor().jobs.curJob.GetTarget(TargetIndex.A).Thing;
				JobCondition result;
				if (thing is Building && !thing.Spawned)
				{
					result = JobCondition.Incompletable;
				}
				else
				{
					result = JobCondition.Ongoing;
				}
				return result;
			});
			this.FailOnBurningImmobile(TargetIndex.A);
			// These checks run only when A is an IBillGiver; the job fails once the bill is
			// deleted or the giver reports it cannot be used for bills.
			this.FailOn(delegate
			{
				IBillGiver billGiver = base.job.GetTarget(TargetIndex.A).Thing as IBillGiver;
				if (billGiver != null)
				{
					if (base.job.bill.DeletedOrDereferenced)
					{
						return true;
					}
					if (!billGiver.CurrentlyUsableForBills())
					{
						return true;
					}
				}
				return false;
			});
			// Built ahead of time so the jump toil below can point at it.
			Toil gotoBillGiver = Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.InteractionCell);
			Toil toil = ToilMaker.MakeToil("MakeNewToils");
			// Runs once, before the collection toils, so queue B and countQueue still hold the
			// ingredients the job was given when the target and material records are taken from
			// them.
			toil.initAction = delegate
			{
				this.maintenanceTarget = JobDriver_MaintenanceBill.FindMaintenanceTargetInJob(base.job);
				this.maintenanceMaterials = JobDriver_MaintenanceBill.FindMaintenanceMaterialsInJob(base.job, this.maintenanceTarget);
				base.job.bill.Notify_DoBillStarted(this.pawn);
			};
			yield return toil;
			// With nothing queued in B, the pawn skips collection and walks straight to the bench.
			yield return Toils_Jump.JumpIf(gotoBillGiver, () => base.job.GetTargetQueue(TargetIndex.B).NullOrEmpty<LocalTargetInfo>());
			// B holds the ingredients, A is the bench and C is the cell where ingredients are
			// placed.
			foreach (Toil collectToil in JobDriver_DoBill.CollectIngredientsToils(TargetIndex.B, TargetIndex.A, TargetIndex.C, false, true, false))
			{
				yield return collectToil;
			}
			yield return gotoBillGiver;
			// Fails if a placed ingredient despawns, becomes null or forbidden, or if the bench's
			// interaction cell can no longer be reached.
			yield return Toils_Recipe.DoRecipeWork().FailOnDespawnedNullOrForbiddenPlacedThings(TargetIndex.A).FailOnCannotTouch(TargetIndex.A, PathEndMode.InteractionCell);
			yield return this.FinishMaintenanceAndStartStoringProduct();
		}

		private Toil FinishMaintenanceAndStartStoringProduct()
		{
			Toil toil = ToilMaker.MakeToil("FinishMaintenanceAndStartStoringProduct");
			toil.initAction = delegate
			{
				Pawn actor = toil.actor;
				Job curJob = actor.jobs.curJob;
				JobDriver_DoBill jobDriver_DoBill = (JobDriver_DoBill)actor.jobs.curDriver;
				// XP is ticks worked × 0.1 × the recipe's learn factor; for example, 500 ticks at
				// a factor of 1 gives 50 XP. It is skipped when the recipe has no work skill or
				// the pawn has no skills.
				if (curJob.RecipeDef.workSkill != null && actor.skills != null)
				{
					float xp = jobDriver_DoBill.ticksSpentDoingRecipeWork * 0.1f * curJob.RecipeDef.workSkillLearnFactor;
					actor.skills.GetSkill(curJob.RecipeDef.workSkill).Learn(xp, false);
				}
				// This takes the placed things out of the job, so it must run only once per
				// completion.
				List<Thing> ingredients = JobDriver_MaintenanceBill.CalculatePlacedIngredients(curJob);
				// Prefers a placed ingredient that counts as a maintenance item and falls back to
				// the target recorded at the start.
				Thing thing = ingredients.FirstOrDefault(MaintenanceUtility.IsMaintenanceItem) ?? this.maintenanceTarget;
				if (thing == null)
				{
					MaintenanceUtility.DebugLogMaintenanceFinish(curJob, actor, null, ingredients, null, "missing-target", this.TrackedMaterialsText());
					actor.jobs.EndCurrentJob(JobCondition.Incompletable, true);
				}
				else
				{
					// Puts the target at the front when it was not among the placed things, so
					// bill notifications and the restore step also see it.
					if (!ingredients.Contains(thing))
					{
						ingredients.Insert(0, thing);
					}
					List<Thing> products;
					if (MaintenanceUtility.IsRepairRecipe(curJob.RecipeDef))
					{
						// If consumption fails, ingredients left unspawned are put back near the
						// pawn before the job ends as incompletable.
						if (!this.ConsumeRepairMaterials(actor, curJob, ingredients, thing))
						{
							MaintenanceUtility.WarnRepairConsumptionFailed(curJob, actor, thing, this.TrackedMaterialsText());
							JobDriver_MaintenanceBill.RestoreUnfinishedRepairThings(actor, ingredients, thing);
							actor.jobs.EndCurrentJob(JobCondition.Incompletable, true);
							return;
						}
						else
						{
							// The repaired item is taken off the map and returned as the single
							// product, to be hauled or dropped by StoreProductsOrDrop.
							if (thing.Spawned)
							{
								thing.DeSpawnOrDeselect(DestroyMode.Vanish);
							}
							thing.HitPoints = thing.MaxHitPoints;
							products = new List<Thing>();
							products.Add(thing);
						}
					}
					else
					{
						// Recycling looks up the craft recipe for the item at this bench's def,
						// turns its requirements into product stacks, and destroys the item.
						RecipeDef craftRecipe = MaintenanceUtility.FindCraftRecipe(thing.def, curJob.GetTarget(TargetIndex.A).Thing?.def, null);
						Dictionary<ThingDef, int> materials = MaintenanceUtility.CalculateRequirements(thing, craftRecipe, false);
						products = MaintenanceUtility.MakeProducts(materials);
						if (!thing.Destroyed)
						{
							thing.Destroy(DestroyMode.Vanish);
						}
					}
					MaintenanceUtility.DebugLogMaintenanceFinish(curJob, actor, thing, ingredients, products, "success", this.TrackedMaterialsText());
					curJob.bill.Notify_IterationCompleted(actor, ingredients);
					RecordsUtility.Notify_BillDone(actor, products);
					// This call ends the current job or replaces it with a haul job.
					JobDriver_MaintenanceBill.StoreProductsOrDrop(actor, curJob.bill, products);
				}
			};
			return toil;
		}

		/// <summary>
		/// Returns the first thing in queue B that passes IsMaintenanceItem, or null when the queue
		/// is empty or nothing matches.
		/// </summary>
		private static Thing FindMaintenanceTargetInJob(Job job)
		{
			List<LocalTargetInfo> targetQueue = job.GetTargetQueue(TargetIndex.B);
			if (!targetQueue.NullOrEmpty<LocalTargetInfo>())
			{
				for (int i = 0; i < targetQueue.Count; i++)
				{
					Thing thing = targetQueue[i].Thing;
					if (MaintenanceUtility.IsMaintenanceItem(thing))
					{
						return thing;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Pairs queue B with countQueue by index, up to the shorter length, and skips null things,
		/// the target and counts of zero or less. Queue [item, steel, cloth] with counts [1, 20,
		/// 10] and the item as target gives steel×20 and cloth×10.
		/// </summary>
		private static List<JobDriver_MaintenanceBill.MaintenanceIngredientRecord> FindMaintenanceMaterialsInJob(Job job, Thing target)
		{
			List<LocalTargetInfo> targetQueue = job.GetTargetQueue(TargetIndex.B);
			List<JobDriver_MaintenanceBill.MaintenanceIngredientRecord> result;
			if (targetQueue.NullOrEmpty<LocalTargetInfo>() || job.countQueue.NullOrEmpty<int>())
			{
				result = new List<JobDriver_MaintenanceBill.MaintenanceIngredientRecord>();
			}
			else
			{
				List<JobDriver_MaintenanceBill.MaintenanceIngredientRecord> materials = new List<JobDriver_MaintenanceBill.MaintenanceIngredientRecord>();
				int pairCount = Math.Min(targetQueue.Count, job.countQueue.Count);
				for (int i = 0; i < pairCount; i++)
				{
					Thing thing = targetQueue[i].Thing;
					int count = job.countQueue[i];
					if (thing != null && thing != target && count > 0)
					{
						materials.Add(new JobDriver_MaintenanceBill.MaintenanceIngredientRecord(thing, count));
					}
				}
				result = materials;
			}
			return result;
		}

		/// <summary>
		/// Works in two phases: it first collects candidate things for each required def, keeping
		/// the first source label per thing, and checks that their stacks cover every requirement
		/// without touching anything. Only then does it destroy stacks until all requirements are
		/// met. The last* fields are reset here and feed the diagnostic text.
		/// </summary>
		private bool ConsumeRepairMaterials(Pawn actor, Job curJob, List<Thing> ingredients, Thing target)
		{
			Dictionary<ThingDef, int> required = this.RequiredMaterialCounts(curJob, target);
			this.lastRepairRequiredMaterials = JobDriver_MaintenanceBill.MaterialsText(required);
			this.lastRepairConsumptionRemainder = "none";
			this.lastRepairConsumptionLog.Clear();
			// No requirements counts as a failed repair, not a free one.
			bool result;
			if (required.Count == 0)
			{
				this.lastRepairConsumptionRemainder = "no-requirements";
				result = false;
			}
			else
			{
				Dictionary<Thing, string> candidates = new Dictionary<Thing, string>();
				for (int i = 0; i < ingredients.Count; i++)
				{
					Thing thing = ingredients[i];
					JobDriver_MaintenanceBill.AddMaterialCandidate(candidates, thing, required, target, "ingredients");
				}
				JobDriver_MaintenanceBill.AddMaterialCandidate(candidates, actor.carryTracker?.CarriedThing, required, target, "carry");
				Map map = actor.Map;
				if (map != null)
				{
					IntVec3 cell = curJob.GetTarget(TargetIndex.C).Cell;
					// Searches within radius 8 of the ingredient cell, the pawn, and the bench's
					// interaction cell and position.
					JobDriver_MaintenanceBill.AddMaterialCandidatesNearCell(candidates, cell, map, required, target, "ingredientCell", 8f);
					JobDriver_MaintenanceBill.AddMaterialCandidatesNearCell(candidates, actor.Position, map, required, target, "actor", 8f);
					Thing bench = curJob.GetTarget(TargetIndex.A).Thing;
					if (bench != null)
					{
						JobDriver_MaintenanceBill.AddMaterialCandidatesNearCell(candidates, bench.InteractionCell, map, required, target, "benchInteraction", 8f);
						JobDriver_MaintenanceBill.AddMaterialCandidatesNearCell(candidates, bench.Position, map, required, target, "bench", 8f);
					}
				}
				if (!this.maintenanceMaterials.NullOrEmpty<JobDriver_MaintenanceBill.MaintenanceIngredientRecord>())
				{
					for (int j = 0; j < this.maintenanceMaterials.Count; j++)
					{
						JobDriver_MaintenanceBill.MaintenanceIngredientRecord maintenanceIngredientRecord = this.maintenanceMaterials[j];
						JobDriver_MaintenanceBill.AddMaterialCandidate(candidates, maintenanceIngredientRecord.thing, required, target, "trackedSource");
					}
				}
				// A dry run on a copy, so nothing is destroyed when the materials fall short.
				Dictionary<ThingDef, int> remaining = JobDriver_MaintenanceBill.RemainingAfterCandidates(required, candidates.Keys);
				if (!JobDriver_MaintenanceBill.AllMaterialsConsumed(remaining))
				{
					this.lastRepairConsumptionRemainder = JobDriver_MaintenanceBill.RemainingMaterialsText(remaining);
					result = false;
				}
				else
				{
					// Consumption lowers the counts in the requirements dictionary itself, which
					// from here on holds what is still missing.
					HashSet<Thing> consumed = new HashSet<Thing>();
					foreach (KeyValuePair<Thing, string> candidate in candidates)
					{
						this.TryConsumeMaterialThing(candidate.Key, required, consumed, target, candidate.Value);
						if (JobDriver_MaintenanceBill.AllMaterialsConsumed(required))
						{
							break;
						}
					}
					this.lastRepairConsumptionRemainder = JobDriver_MaintenanceBill.RemainingMaterialsText(required);
					result = JobDriver_MaintenanceBill.AllMaterialsConsumed(required);
				}
			}
			return result;
		}

		/// <summary>
		/// Places every ingredient that is neither destroyed nor spawned, the target included, near
		/// the pawn; does nothing when the pawn has no map or the list is empty.
		/// </summary>
		private static void RestoreUnfinishedRepairThings(Pawn actor, List<Thing> ingredients, Thing target)
		{
			if (actor?.Map != null && !ingredients.NullOrEmpty<Thing>())
			{
				for (int i = 0; i < ingredients.Count; i++)
				{
					Thing thing = ingredients[i];
					if (thing != null && !thing.Destroyed && !thing.Spawned)
					{
						GenPlace.TryPlaceThing(thing, actor.Position, actor.Map, ThingPlaceMode.Near);
					}
				}
			}
		}

		/// <summary>
		/// Sums the recorded counts by def; for example, steel×20 and steel×10 give steel×30. It
		/// falls back to the recipe requirements for the target when no materials were recorded.
		/// </summary>
		private Dictionary<ThingDef, int> RequiredMaterialCounts(Job curJob, Thing target)
		{
			Dictionary<ThingDef, int> counts = new Dictionary<ThingDef, int>();
			Dictionary<ThingDef, int> result;
			if (!this.maintenanceMaterials.NullOrEmpty<JobDriver_MaintenanceBill.MaintenanceIngredientRecord>())
			{
				for (int i = 0; i < this.maintenanceMaterials.Count; i++)
				{
					JobDriver_MaintenanceBill.MaintenanceIngredientRecord maintenanceIngredientRecord = this.maintenanceMaterials[i];
					if (maintenanceIngredientRecord.thingDef != null && maintenanceIngredientRecord.count > 0)
					{
						if (!counts.ContainsKey(maintenanceIngredientRecord.thingDef))
						{
							counts[maintenanceIngredientRecord.thingDef] = 0;
						}
						counts[maintenanceIngredientRecord.thingDef] += maintenanceIngredientRecord.count;
					}
				}
				result = counts;
			}
			else
			{
				RecipeDef recipe = MaintenanceUtility.FindCraftRecipe(target.def, curJob.GetTarget(TargetIndex.A).Thing?.def, null);
				result = MaintenanceUtility.CalculateRequirements(target, recipe, true);
			}
			return result;
		}

		/// <summary>
		/// Takes min(remaining, stack): the whole stack is destroyed when that covers it, otherwise
		/// that amount is split off and destroyed. With 30 still needed, a stack of 20 is destroyed
		/// (10 left), then a stack of 25 loses 10 and keeps 15.
		/// </summary>
		private void TryConsumeMaterialThing(Thing thing, Dictionary<ThingDef, int> remaining, HashSet<Thing> consumed, Thing target, string source)
		{
			if (thing != null && thing != target && !thing.Destroyed && !consumed.Contains(thing))
			{
				int needed;
				if (remaining.TryGetValue(thing.def, out needed) && needed > 0)
				{
					int consume = Math.Min(needed, thing.stackCount);
					int stackCount = thing.stackCount;
					consumed.Add(thing);
					if (consume >= thing.stackCount)
					{
						thing.Destroy(DestroyMode.Vanish);
					}
					else
					{
						Thing split = thing.SplitOff(consume);
						split.Destroy(DestroyMode.Vanish);
					}
					remaining[thing.def] = needed - consume;
					this.lastRepairConsumptionLog.Add(source + ":" + thing.def.defName + "#" + thing.thingIDNumber.ToString() + " consume=" + consume.ToString() + " before=" + stackCount.ToString() + " after=" + (thing.Destroyed ? "destroyed" : thing.stackCount.ToString()) + " remaining=" + remaining[thing.def].ToString());
				}
			}
		}

		/// <summary>
		/// Also true for an empty dictionary.
		/// </summary>
		private static bool AllMaterialsConsumed(Dictionary<ThingDef, int> remaining)
		{
			return remaining.All((KeyValuePair<ThingDef, int> pair) => pair.Value <= 0);
		}

		/// <summary>
		/// Builds a diagnostic string for the debug and warning logs, with each recorded source's
		/// start and current stack counts.
		/// </summary>
		private string TrackedMaterialsText()
		{
			string result;
			if (this.maintenanceMaterials.NullOrEmpty<JobDriver_MaintenanceBill.MaintenanceIngredientRecord>())
			{
				result = "tracked=none required=" + (this.lastRepairRequiredMaterials ?? "n/a") + " remainingAfterConsume=" + (this.lastRepairConsumptionRemainder ?? "n/a") + " consumed=" + this.ConsumptionText();
			}
			else
			{
				result = string.Join(", ", (from x in this.maintenanceMaterials
				select x.thing?.def?.defName + "#" + x.thing?.thingIDNumber.ToString() + "x" + x.count.ToString() + " start=" + x.startStackCount.ToString() + " now=" + ((x.thing == null || x.thing.Destroyed) ? "destroyed" : x.thing.stackCount.ToString()))) + " required=" + (this.lastRepairRequiredMaterials ?? "n/a") + " remainingAfterConsume=" + (this.lastRepairConsumptionRemainder ?? "n/a") + " consumed=" + this.ConsumptionText();
			}
			return result;
		}

		/// <summary>
		/// Lists only positive amounts and gives "none" once every requirement is met.
		/// </summary>
		private static string RemainingMaterialsText(Dictionary<ThingDef, int> remaining)
		{
			List<string> parts = (from pair in remaining
			where pair.Value > 0
			select pair.Key.defName + "x" + pair.Value.ToString()).ToList<string>();
			string result;
			if (parts.Count == 0)
			{
				result = "none";
			}
			else
			{
				result = string.Join(",", parts);
			}
			return result;
		}

		/// <summary>
		/// Gives "none" for a null or empty map; entries with zero or less are left out.
		/// </summary>
		private static string MaterialsText(Dictionary<ThingDef, int> materials)
		{
			string result;
			if (materials.NullOrEmpty<ThingDef, int>())
			{
				result = "none";
			}
			else
			{
				result = string.Join(",", from pair in materials
				where pair.Value > 0
				select pair.Key.defName + "x" + pair.Value.ToString());
			}
			return result;
		}

		private string ConsumptionText()
		{
			string result;
			if (this.lastRepairConsumptionLog.Count == 0)
			{
				result = "none";
			}
			else
			{
				result = string.Join(";", this.lastRepairConsumptionLog);
			}
			return result;
		}

		/// <summary>
		/// For each placed entry with a positive count, takes exactly that count, splitting it off
		/// when the stack is larger. Placing 20 of a stack of 50 splits 20 off and leaves 30.
		/// Counts are zeroed and placedThings cleared so nothing is taken twice.
		/// </summary>
		private static List<Thing> CalculatePlacedIngredients(Job job)
		{
			List<Thing> ingredients = new List<Thing>();
			if (job.placedThings != null)
			{
				for (int i = 0; i < job.placedThings.Count; i++)
				{
					ThingCountClass thingCountClass = job.placedThings[i];
					if (thingCountClass.Count > 0 && thingCountClass.thing != null)
					{
						Thing thing;
						if (thingCountClass.Count < thingCountClass.thing.stackCount)
						{
							thing = thingCountClass.thing.SplitOff(thingCountClass.Count);
						}
						else
						{
							thing = thingCountClass.thing;
						}
						thingCountClass.Count = 0;
						ingredients.Add(thing);
					}
				}
			}
			job.placedThings = null;
			return ingredients;
		}

		/// <summary>
		/// Visits every cell within the radius, the center included; an invalid center or a missing
		/// map adds nothing.
		/// </summary>
		private static void AddMaterialCandidatesNearCell(Dictionary<Thing, string> candidates, IntVec3 center, Map map, Dictionary<ThingDef, int> remaining, Thing target, string source, float radius)
		{
			if (center.IsValid && map != null)
			{
				foreach (IntVec3 cell in GenRadial.RadialCellsAround(center, radius, true))
				{
					JobDriver_MaintenanceBill.AddMaterialCandidatesAtCell(candidates, cell, map, remaining, target, source);
				}
			}
		}

		/// <summary>
		/// Each candidate is labelled with its source and the cell where it was found.
		/// </summary>
		private static void AddMaterialCandidatesAtCell(Dictionary<Thing, string> candidates, IntVec3 cell, Map map, Dictionary<ThingDef, int> remaining, Thing target, string source)
		{
			if (cell.IsValid && map != null && cell.InBounds(map))
			{
				List<Thing> things = cell.GetThingList(map).ToList<Thing>();
				for (int i = 0; i < things.Count; i++)
				{
					JobDriver_MaintenanceBill.AddMaterialCandidate(candidates, things[i], remaining, target, source + "@" + cell.ToString());
				}
			}
		}

		/// <summary>
		/// Adds only things whose def still needs a positive amount; a thing already present keeps
		/// its first label.
		/// </summary>
		private static void AddMaterialCandidate(Dictionary<Thing, string> candidates, Thing thing, Dictionary<ThingDef, int> remaining, Thing target, string source)
		{
			if (thing != null && thing != target && !thing.Destroyed && !candidates.ContainsKey(thing))
			{
				int needed;
				if (remaining.TryGetValue(thing.def, out needed) && needed > 0)
				{
					candidates[thing] = source;
				}
			}
		}

		/// <summary>
		/// Works on a copy of the requirements, lowering each def by a candidate's stack and never
		/// below zero. Required steel×30 with stacks of 20 and 25 goes 30 → 10 → 0.
		/// </summary>
		private static Dictionary<ThingDef, int> RemainingAfterCandidates(Dictionary<ThingDef, int> required, IEnumerable<Thing> candidates)
		{
			Dictionary<ThingDef, int> remaining = new Dictionary<ThingDef, int>(required);
			foreach (Thing thing in candidates)
			{
				int needed = 0;
				if (thing != null && !thing.Destroyed && remaining.TryGetValue(thing.def, out needed) && needed > 0)
				{
					remaining[thing.def] = needed - Math.Min(needed, thing.stackCount);
				}
			}
			return remaining;
		}

		/// <summary>
		/// With no products the job just succeeds. DropOnFloor drops everything near the pawn.
		/// Otherwise every product but the first is dropped, and the first is hauled to a storage
		/// cell found for the bill's mode. When no cell is found, or the pawn cannot start carrying
		/// it, it is dropped too. Other store modes leave the cell invalid and so drop it.
		/// </summary>
		private static void StoreProductsOrDrop(Pawn actor, Bill bill, List<Thing> products)
		{
			if (products.NullOrEmpty<Thing>())
			{
				actor.jobs.EndCurrentJob(JobCondition.Succeeded, true);
			}
			else
			{
				if (bill.GetStoreMode() == BillStoreModeDefOf.DropOnFloor)
				{
					for (int i = 0; i < products.Count; i++)
					{
						GenPlace.TryPlaceThing(products[i], actor.Position, actor.Map, ThingPlaceMode.Near);
					}
					actor.jobs.EndCurrentJob(JobCondition.Succeeded, true);
				}
				else
				{
					for (int j = 1; j < products.Count; j++)
					{
						GenPlace.TryPlaceThing(products[j], actor.Position, actor.Map, ThingPlaceMode.Near);
					}
					Thing thing = products[0];
					IntVec3 storeCell = IntVec3.Invalid;
					if (bill.GetStoreMode() == BillStoreModeDefOf.BestStockpile)
					{
						StoreUtility.TryFindBestBetterStoreCellFor(thing, actor, actor.Map, StoragePriority.Unstored, actor.Faction, out storeCell, true);
					}
					else
					{
						if (bill.GetStoreMode() == BillStoreModeDefOf.SpecificStockpile)
						{
							StoreUtility.TryFindBestBetterStoreCellForIn(thing, actor, actor.Map, StoragePriority.Unstored, actor.Faction, bill.GetSlotGroup(), out storeCell, true);
						}
					}
					if (storeCell.IsValid && actor.carryTracker.TryStartCarry(thing))
					{
						// Starting the haul job ends this one with Succeeded.
						actor.jobs.StartJob(HaulAIUtility.HaulToCellStorageJob(actor, thing, storeCell, false), JobCondition.Succeeded);
					}
					else
					{
						GenPlace.TryPlaceThing(thing, actor.Position, actor.Map, ThingPlaceMode.Near);
						actor.jobs.EndCurrentJob(JobCondition.Succeeded, true);
					}
				}
			}
		}

		/// <summary>
		/// Recorded by the first toil from queue B and used as the fallback when no placed
		/// ingredient is a maintenance item.
		/// </summary>
		private Thing maintenanceTarget;

		/// <summary>
		/// When null or empty, RequiredMaterialCounts falls back to the recipe requirements.
		/// </summary>
		private List<JobDriver_MaintenanceBill.MaintenanceIngredientRecord> maintenanceMaterials;

		private string lastRepairRequiredMaterials;

		private string lastRepairConsumptionRemainder;

		/// <summary>
		/// Holds one entry per consumed stack for the last repair attempt and is cleared at the
		/// start of each attempt.
		/// </summary>
		private readonly List<string> lastRepairConsumptionLog = new List<string>();

		/// <summary>
		/// Holds the thing, its def, the queued count and the stack size as they were when the
		/// first toil ran; startStackCount is used only in the diagnostic text.
		/// </summary>
		private sealed class MaintenanceIngredientRecord
		{
			public MaintenanceIngredientRecord(Thing thing, int count)
			{
				this.thing = thing;
				this.thingDef = thing?.def;
				this.count = count;
				this.startStackCount = ((thing != null) ? thing.stackCount : 0);
			}

			public readonly Thing thing;

			public readonly ThingDef thingDef;

			public readonly int count;

			public readonly int startStackCount;
		}
	}
}
