// A stand-in for the host game's pawns and jobs (Verse.AI): a colonist whose job tracker runs a
// job driver's toils in order each tick, with end conditions and fail checks. No pathfinding:
// going to a target on the same map arrives at once.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;

namespace Verse
{
    public class Pawn : ThingWithComps
    {
        public Verse.AI.Pawn_JobTracker jobs;
        public Pawn_SkillTracker skills;
        public Pawn_CarryTracker carryTracker;
        public string name;

        public Pawn()
        {
            jobs = new Verse.AI.Pawn_JobTracker(this);
            skills = new Pawn_SkillTracker();
            carryTracker = new Pawn_CarryTracker(this);
        }

        public override string LabelShort => name ?? def.label;

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref name, "name", null);
            Scribe_Deep.Look(ref jobs, "jobs", this);
        }

        /// <summary>
        /// Steps straight onto the cell: there is no pathfinding.
        /// </summary>
        public void MoveTo(IntVec3 cell)
        {
            var map = Map;
            DeSpawn();
            Position = cell;
            SpawnSetup(map);
        }

        public void Tick()
        {
            jobs.JobTrackerTick();
        }
    }

    public class Pawn_CarryTracker
    {
        private readonly Pawn pawn;

        public Pawn_CarryTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public Thing CarriedThing { get; private set; }

        public bool TryStartCarry(Thing item)
        {
            if (CarriedThing != null)
            {
                return false;
            }

            item.DeSpawnOrDeselect();
            CarriedThing = item;
            return true;
        }

        public bool TryDropCarriedThing(IntVec3 cell, ThingPlaceMode mode)
        {
            var thing = CarriedThing;
            CarriedThing = null;
            return thing != null && GenPlace.TryPlaceThing(thing, cell, pawn.Map, mode);
        }
    }

    public class SkillRecord
    {
        public SkillDef def;
        public float xpSinceLastLevel;

        public void Learn(float xp, bool direct = false)
        {
            xpSinceLastLevel += xp;
        }
    }

    public class Pawn_SkillTracker
    {
        public readonly List<SkillRecord> skills = new List<SkillRecord>();

        public SkillRecord GetSkill(SkillDef def)
        {
            var record = skills.FirstOrDefault(skill => skill.def == def);
            if (record == null)
            {
                record = new SkillRecord { def = def };
                skills.Add(record);
            }

            return record;
        }
    }

    public struct LocalTargetInfo
    {
        private readonly Thing thingInt;
        private readonly IntVec3 cellInt;

        public LocalTargetInfo(Thing thing)
        {
            thingInt = thing;
            cellInt = IntVec3.Invalid;
        }

        public LocalTargetInfo(IntVec3 cell)
        {
            thingInt = null;
            cellInt = cell;
        }

        public Thing Thing => thingInt;

        public IntVec3 Cell => thingInt != null ? thingInt.Position : cellInt;

        public static implicit operator LocalTargetInfo(Thing thing)
        {
            return new LocalTargetInfo(thing);
        }

        public static implicit operator LocalTargetInfo(IntVec3 cell)
        {
            return new LocalTargetInfo(cell);
        }
    }

    public struct ThingCount
    {
        public ThingCount(Thing thing, int count)
        {
            Thing = thing;
            Count = count;
        }

        public Thing Thing { get; }

        public int Count { get; }
    }

    public class ThingCountClass : IExposable
    {
        public Thing thing;

        private ThingCountClass()
        {
        }

        public ThingCountClass(Thing thing, int count)
        {
            this.thing = thing;
            Count = count;
        }

        public int Count { get; set; }

        public void ExposeData()
        {
            Scribe_References.Look(ref thing, "thing");
            var count = Count;
            Scribe_Values.Look(ref count, "count", 0);
            Count = count;
        }
    }
}

namespace Verse.AI
{
    public enum JobCondition
    {
        None,
        Ongoing,
        Succeeded,
        Incompletable,
        InterruptForced
    }

    public enum TargetIndex
    {
        None,
        A,
        B,
        C
    }

    public enum PathEndMode
    {
        None,
        OnCell,
        Touch,
        ClosestTouch,
        InteractionCell
    }

    public enum HaulMode
    {
        Undefined,
        ToCellStorage
    }

    public enum Danger
    {
        None,
        Some,
        Deadly
    }

    public class Job : IExposable
    {
        public JobDef def;
        public LocalTargetInfo targetA;
        public LocalTargetInfo targetB;
        public LocalTargetInfo targetC;
        public List<LocalTargetInfo> targetQueueA;
        public List<LocalTargetInfo> targetQueueB;
        public List<int> countQueue;
        public int count = -1;
        public HaulMode haulMode;
        public Bill bill;
        public List<ThingCountClass> placedThings;

        public RecipeDef RecipeDef => bill?.recipe;

        public LocalTargetInfo GetTarget(TargetIndex index)
        {
            return index == TargetIndex.A ? targetA : index == TargetIndex.B ? targetB : targetC;
        }

        public void SetTarget(TargetIndex index, LocalTargetInfo target)
        {
            switch (index)
            {
                case TargetIndex.A:
                    targetA = target;
                    break;
                case TargetIndex.B:
                    targetB = target;
                    break;
                default:
                    targetC = target;
                    break;
            }
        }

        public List<LocalTargetInfo> GetTargetQueue(TargetIndex index)
        {
            if (index == TargetIndex.A)
            {
                return targetQueueA ??= new List<LocalTargetInfo>();
            }

            return targetQueueB ??= new List<LocalTargetInfo>();
        }

        /// <summary>
        /// The target queues are left out: the ingredient toils empty them before the work toil,
        /// the only toil that lasts past a tick.
        /// </summary>
        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_TargetInfo.Look(ref targetA, "targetA");
            Scribe_TargetInfo.Look(ref targetB, "targetB");
            Scribe_TargetInfo.Look(ref targetC, "targetC");
            Scribe_Collections.Look(ref countQueue, "countQueue", LookMode.Value);
            Scribe_Values.Look(ref count, "count", -1);
            Scribe_Values.Look(ref haulMode, "haulMode", HaulMode.Undefined);
            Scribe_References.Look(ref bill, "bill");
            Scribe_Collections.Look(ref placedThings, "placedThings", LookMode.Deep);
        }
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA)
        {
            return new Job { def = def, targetA = targetA };
        }
    }

    public class Toil
    {
        public Pawn actor;
        public Action initAction;
        public Action tickAction;
        /// <summary>
        /// Instant toils end right after their init action; others end when they call ReadyForNextToil.
        /// </summary>
        public bool instant = true;
        public string debugName;
        public readonly List<Func<JobCondition>> endConditions = new List<Func<JobCondition>>();
    }

    public static class ToilMaker
    {
        public static Toil MakeToil(string debugName = null)
        {
            return new Toil { debugName = debugName };
        }
    }

    public abstract class JobDriver : IExposable
    {
        public Pawn pawn;
        public Job job;
        internal List<Toil> toils = new List<Toil>();
        internal int curToilIndex = -1;
        internal bool ended;
        private readonly List<Func<JobCondition>> globalEndConditions = new List<Func<JobCondition>>();

        public Pawn GetActor()
        {
            return pawn;
        }

        public void AddEndCondition(Func<JobCondition> condition)
        {
            globalEndConditions.Add(condition);
        }

        protected abstract IEnumerable<Toil> MakeNewToils();

        internal void SetupToils()
        {
            toils = MakeNewToils().ToList();
            foreach (var toil in toils)
            {
                toil.actor = pawn;
            }
        }

        public void JumpToToil(Toil toil)
        {
            curToilIndex = toils.IndexOf(toil) - 1;
            ReadyForNextToil();
        }

        public void ReadyForNextToil()
        {
            while (!ended)
            {
                curToilIndex++;
                if (curToilIndex >= toils.Count)
                {
                    pawn.jobs.EndCurrentJob(JobCondition.Succeeded);
                    return;
                }

                var toil = toils[curToilIndex];
                if (CheckEndConditions(toil))
                {
                    return;
                }

                var index = curToilIndex;
                toil.initAction?.Invoke();
                if (ended || curToilIndex != index || !toil.instant)
                {
                    return;
                }
            }
        }

        internal void DriverTick()
        {
            if (curToilIndex < 0)
            {
                ReadyForNextToil();
                return;
            }

            var toil = toils[curToilIndex];
            if (!CheckEndConditions(toil))
            {
                toil.tickAction?.Invoke();
            }
        }

        private bool CheckEndConditions(Toil toil)
        {
            foreach (var condition in globalEndConditions.Concat(toil.endConditions))
            {
                var result = condition();
                if (result != JobCondition.Ongoing)
                {
                    pawn.jobs.EndCurrentJob(result);
                    return true;
                }
            }

            return false;
        }

        public virtual void ExposeData()
        {
            Scribe_Values.Look(ref curToilIndex, "curToilIndex", -1);
        }
    }

    public static class ToilFailConditions
    {
        public static T FailOn<T>(this T f, Func<bool> condition) where T : class
        {
            Func<JobCondition> end = () => condition() ? JobCondition.Incompletable : JobCondition.Ongoing;
            if (f is JobDriver driver)
            {
                driver.AddEndCondition(end);
            }
            else
            {
                (f as Toil).endConditions.Add(end);
            }

            return f;
        }

        public static T FailOnBurningImmobile<T>(this T f, TargetIndex index) where T : class
        {
            return f;
        }

        public static Toil FailOnDespawnedNullOrForbiddenPlacedThings(this Toil toil, TargetIndex ind)
        {
            return toil.FailOn(() => toil.actor.jobs.curJob.placedThings?.Any(placed => placed.thing == null || !placed.thing.Spawned || placed.thing.IsForbidden(toil.actor)) == true);
        }

        public static Toil FailOnCannotTouch(this Toil toil, TargetIndex ind, PathEndMode peMode)
        {
            return toil.FailOn(() => toil.actor.jobs.curJob.GetTarget(ind).Thing?.Map != toil.actor.Map);
        }
    }

    public static class Toils_Goto
    {
        /// <summary>
        /// Arrives at once: there is no pathfinding, so the pawn steps onto the target's cell.
        /// </summary>
        public static Toil GotoThing(TargetIndex ind, PathEndMode peMode)
        {
            var toil = ToilMaker.MakeToil("GotoThing");
            toil.initAction = () =>
            {
                var thing = toil.actor.jobs.curJob.GetTarget(ind).Thing;
                toil.actor.MoveTo(peMode == PathEndMode.InteractionCell ? thing.InteractionCell : thing.Position);
            };
            return toil;
        }
    }

    public static class Toils_Jump
    {
        public static Toil JumpIf(Toil jumpTarget, Func<bool> condition)
        {
            var toil = ToilMaker.MakeToil("JumpIf");
            toil.initAction = () =>
            {
                if (condition())
                {
                    toil.actor.jobs.curDriver.JumpToToil(jumpTarget);
                }
            };
            return toil;
        }
    }

    public class Pawn_JobTracker : IExposable
    {
        private readonly Pawn pawn;
        public Job curJob;
        public JobDriver curDriver;
        public JobCondition lastJobEndCondition;

        public Pawn_JobTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public void StartJob(Job newJob, JobCondition lastJobEndCondition = JobCondition.None)
        {
            if (curJob != null)
            {
                EndCurrentJob(lastJobEndCondition, false);
            }

            curJob = newJob;
            curDriver = (JobDriver)Activator.CreateInstance(newJob.def.driverClass);
            curDriver.pawn = pawn;
            curDriver.job = newJob;
            curDriver.SetupToils();
            curDriver.ReadyForNextToil();
        }

        public void EndCurrentJob(JobCondition condition, bool startNewJob = true, bool canReturnToPool = true)
        {
            if (curDriver != null)
            {
                curDriver.ended = true;
            }

            lastJobEndCondition = condition;
            curJob = null;
            curDriver = null;
        }

        public void JobTrackerTick()
        {
            curDriver?.DriverTick();
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref lastJobEndCondition, "lastJobEndCondition", JobCondition.None);
            Scribe_Deep.Look(ref curJob, "curJob");
            Scribe_Deep.Look(ref curDriver, "curDriver");
            if (Scribe.mode == LoadSaveMode.LoadingVars && curDriver != null)
            {
                curDriver.pawn = pawn;
                curDriver.job = curJob;
                curDriver.SetupToils();
            }
        }
    }

    public static class ReservationUtility
    {
        public static bool CanReserveAndReach(this Pawn p, LocalTargetInfo target, PathEndMode peMode, Danger maxDanger)
        {
            return target.Thing?.Map == p.Map;
        }
    }

    public static class HaulAIUtility
    {
        /// <summary>
        /// Carries the thing the pawn holds to the cell and puts it down there.
        /// </summary>
        public static Job HaulToCellStorageJob(Pawn p, Thing t, IntVec3 storeCell, bool fitInStoreCell)
        {
            return new Job { def = DefDatabase<JobDef>.GetNamed("HaulToCell"), targetA = t, targetB = storeCell, count = t.stackCount, haulMode = HaulMode.ToCellStorage };
        }
    }

    public class JobDriver_HaulToCell : JobDriver
    {
        protected override IEnumerable<Toil> MakeNewToils()
        {
            var toil = ToilMaker.MakeToil("HaulToCell");
            toil.initAction = () =>
            {
                pawn.MoveTo(job.targetB.Cell);
                pawn.carryTracker.TryDropCarriedThing(job.targetB.Cell, ThingPlaceMode.Direct);
            };
            yield return toil;
        }
    }
}
