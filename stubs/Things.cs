// A stand-in for the host game's things and maps: hit points, stacks, split-off, destroy, spawn and
// despawn on map cells, stockpiles and cost lists. No rendering, no pathfinding beyond "same map".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Verse.AI;
using RimWorld;

namespace Verse
{
    public enum DestroyMode
    {
        Vanish
    }

    public enum ThingPlaceMode
    {
        Direct,
        Near
    }

    public class Faction
    {
        public static readonly Faction OfPlayer = new Faction();
    }

    public class Thing : IExposable, ILoadReferenceable
    {
        public ThingDef def;
        public int thingIDNumber = -1;
        public int stackCount = 1;
        private ThingDef stuffInt;
        private int hitPointsInt;
        private IntVec3 positionInt = IntVec3.Invalid;
        private Map mapInt;
        private bool destroyed;
        internal bool forbidden;

        public ThingDef Stuff => stuffInt;

        public int HitPoints
        {
            get => hitPointsInt;
            set => hitPointsInt = value;
        }

        /// <summary>
        /// Truncates the def's abstract stat, so stuff has no effect on it. The game rounds the
        /// thing's own stat value, so a thing's stuff changes its maximum hit points.
        /// </summary>
        public int MaxHitPoints => (int)def.GetStatValueAbstract(StatDefOf.MaxHitPoints);

        public bool Destroyed => destroyed;

        public bool Spawned => mapInt != null;

        public Map Map => mapInt;

        public IntVec3 Position
        {
            get => positionInt;
            set => positionInt = value;
        }

        public virtual IntVec3 InteractionCell => Position;

        public Faction Faction { get; set; }

        public virtual string LabelShort => def.label;

        public string LabelCap => def.LabelCap;

        internal void SetStuff(ThingDef stuff)
        {
            stuffInt = stuff;
        }

        public virtual void SpawnSetup(Map map)
        {
            mapInt = map;
            map.listerThings.AllThings.Add(this);
            map.thingGrid.ThingsListAt(Position).Add(this);
        }

        public virtual void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            mapInt.listerThings.AllThings.Remove(this);
            mapInt.thingGrid.ThingsListAt(Position).Remove(this);
            mapInt = null;
        }

        public void DeSpawnOrDeselect(DestroyMode mode = DestroyMode.Vanish)
        {
            if (Spawned)
            {
                DeSpawn(mode);
            }
        }

        /// <summary>
        /// Destroying a thing twice only sets the flag again in this stub. The game logs an error
        /// for an already destroyed thing and returns.
        /// </summary>
        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            DeSpawnOrDeselect(mode);
            destroyed = true;
        }

        /// <summary>
        /// Takes count off this stack as a new thing; the whole stack when count covers it.
        /// </summary>
        public Thing SplitOff(int count)
        {
            // A count above the stack returns the whole stack silently, and a count of zero makes
            // a piece of zero. The game logs an error on the first and throws on a count of zero
            // or less.
            if (count >= stackCount)
            {
                DeSpawnOrDeselect();
                return this;
            }

            var piece = ThingMaker.MakeThing(def, Stuff);
            piece.stackCount = count;
            piece.HitPoints = HitPoints;
            stackCount -= count;
            return piece;
        }

        public T TryGetComp<T>() where T : ThingComp
        {
            return (this as ThingWithComps)?.comps.OfType<T>().FirstOrDefault();
        }

        public string GetUniqueLoadID()
        {
            return "Thing_" + def.defName + thingIDNumber;
        }

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref thingIDNumber, "id", -1);
            Scribe_Defs.Look(ref stuffInt, "stuff");
            Scribe_Values.Look(ref hitPointsInt, "health", 0);
            Scribe_Values.Look(ref stackCount, "stackCount", 1);
            Scribe_Values.Look(ref positionInt, "pos", IntVec3.Invalid);
            Scribe_Values.Look(ref forbidden, "forbidden", false);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                ThingMaker.NoteLoadedID(thingIDNumber);
            }
        }
    }

    public class ThingComp : IExposable
    {
        public ThingWithComps parent;

        public virtual void ExposeData()
        {
        }
    }

    public class ThingWithComps : Thing
    {
        public readonly List<ThingComp> comps = new List<ThingComp>();

        internal void InitializeComps()
        {
            comps.Clear();
            foreach (var props in def.comps ?? new List<CompProperties>())
            {
                var comp = (ThingComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comps.Add(comp);
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                InitializeComps();
            }

            foreach (var comp in comps)
            {
                comp.ExposeData();
            }
        }
    }

    public static class ThingMaker
    {
        private static int nextID = 1;

        public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
        {
            var thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.SetStuff(stuff);
            thing.thingIDNumber = nextID++;
            thing.HitPoints = thing.MaxHitPoints;
            (thing as ThingWithComps)?.InitializeComps();
            return thing;
        }

        internal static void NoteLoadedID(int id)
        {
            nextID = Math.Max(nextID, id + 1);
        }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing thing, IntVec3 cell, Map map)
        {
            thing.Position = cell;
            thing.SpawnSetup(map);
            return thing;
        }
    }

    public static class ForbidUtility
    {
        /// <summary>
        /// The pawn is ignored, so the thing's own flag is the whole answer. In the game, the
        /// answer also depends on the pawn, such as its faction.
        /// </summary>
        public static bool IsForbidden(this Thing t, Pawn pawn)
        {
            return t.forbidden;
        }

        public static void SetForbidden(this Thing t, bool value)
        {
            t.forbidden = value;
        }
    }

    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x;
        public int y;
        public int z;

        public IntVec3(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static IntVec3 Invalid => new IntVec3(-1000, -1000, -1000);

        public bool IsValid => y >= 0;

        public int DistanceToSquared(IntVec3 other)
        {
            return (x - other.x) * (x - other.x) + (z - other.z) * (z - other.z);
        }

        public static IntVec3 operator +(IntVec3 a, IntVec3 b)
        {
            return new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static bool operator ==(IntVec3 a, IntVec3 b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(IntVec3 a, IntVec3 b)
        {
            return !a.Equals(b);
        }

        public bool Equals(IntVec3 other)
        {
            return x == other.x && y == other.y && z == other.z;
        }

        public override bool Equals(object obj)
        {
            return obj is IntVec3 other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(x, y, z);
        }

        public override string ToString()
        {
            return "(" + x + ", " + y + ", " + z + ")";
        }

        public static IntVec3 FromString(string text)
        {
            var parts = text.Trim('(', ')').Split(',');
            return new IntVec3(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]));
        }
    }

    public static class GridsUtility
    {
        public static bool InBounds(this IntVec3 cell, Map map)
        {
            return cell.x >= 0 && cell.z >= 0 && cell.x < map.Size.x && cell.z < map.Size.z;
        }

        public static List<Thing> GetThingList(this IntVec3 cell, Map map)
        {
            return map.thingGrid.ThingsListAt(cell);
        }
    }

    public static class GenRadial
    {
        /// <summary>
        /// Every cell within the radius, nearest first.
        /// </summary>
        public static IEnumerable<IntVec3> RadialCellsAround(IntVec3 center, float radius, bool useCenter)
        {
            var reach = (int)Math.Ceiling(radius);
            var cells = new List<IntVec3>();
            for (var dx = -reach; dx <= reach; dx++)
            {
                for (var dz = -reach; dz <= reach; dz++)
                {
                    var cell = new IntVec3(center.x + dx, center.y, center.z + dz);
                    if (cell.DistanceToSquared(center) <= radius * radius && (useCenter || cell != center))
                    {
                        cells.Add(cell);
                    }
                }
            }

            return cells.OrderBy(cell => cell.DistanceToSquared(center));
        }
    }

    public static class GenPlace
    {
        /// <summary>
        /// Direct puts the thing on the cell; Near on the nearest cell in bounds that holds no
        /// other item.
        /// </summary>
        public static bool TryPlaceThing(Thing thing, IntVec3 center, Map map, ThingPlaceMode mode)
        {
            // Near only looks for an empty cell within radius 10 and never adds to an existing
            // stack. The game's Near placement also merges the thing into a matching stack nearby.
            var cell = mode == ThingPlaceMode.Direct
                ? center
                : GenRadial.RadialCellsAround(center, 10f, true).FirstOrDefault(c => c.InBounds(map) && !c.GetThingList(map).Any(t => t.def.category == ThingCategory.Item));
            if (!cell.InBounds(map))
            {
                return false;
            }

            GenSpawn.Spawn(thing, cell, map);
            return true;
        }
    }

    public class ListerThings
    {
        public readonly List<Thing> AllThings = new List<Thing>();
    }

    public class ThingGrid
    {
        private readonly Dictionary<IntVec3, List<Thing>> cells = new Dictionary<IntVec3, List<Thing>>();

        public List<Thing> ThingsListAt(IntVec3 cell)
        {
            if (!cells.TryGetValue(cell, out var list))
            {
                list = new List<Thing>();
                cells[cell] = list;
            }

            return list;
        }
    }

    public class Map : IExposable
    {
        private IntVec3 size;
        public ListerThings listerThings = new ListerThings();
        public ThingGrid thingGrid = new ThingGrid();
        public List<SlotGroup> slotGroups = new List<SlotGroup>();
        private List<Thing> loadedThings;

        public Map()
        {
        }

        public Map(int sizeX, int sizeZ)
        {
            size = new IntVec3(sizeX, 1, sizeZ);
        }

        public IntVec3 Size => size;

        public IEnumerable<Pawn> Pawns => listerThings.AllThings.OfType<Pawn>();

        public void ExposeData()
        {
            Scribe_Values.Look(ref size, "size", default);
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                loadedThings = listerThings.AllThings.ToList();
            }

            Scribe_Collections.Look(ref loadedThings, "things", LookMode.Deep);
            Scribe_Collections.Look(ref slotGroups, "slotGroups", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                foreach (var thing in loadedThings)
                {
                    GenSpawn.Spawn(thing, thing.Position, this);
                }
            }

            if (Scribe.mode != LoadSaveMode.LoadingVars && Scribe.mode != LoadSaveMode.ResolvingCrossRefs)
            {
                loadedThings = null;
            }
        }
    }

    public class Game : IExposable
    {
        public List<Map> maps = new List<Map>();
        public int ticksGame;

        /// <summary>
        /// Ticks every pawn on every map once.
        /// </summary>
        public void DoSingleTick()
        {
            ticksGame++;
            foreach (var pawn in maps.SelectMany(map => map.Pawns).ToList())
            {
                pawn.Tick();
            }
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref ticksGame, "ticksGame", 0);
            Scribe_Collections.Look(ref maps, "maps", LookMode.Deep);
        }
    }

    public static class GameDataSaveLoader
    {
        public static void SaveGame(string path)
        {
            var game = Current.Game;
            Scribe.InitWriting(path, "savegame");
            Scribe_Deep.Look(ref game, "game");
            Scribe.FinalizeWriting();
        }

        public static void LoadGame(string path)
        {
            Game game = null;
            Scribe.InitLoading(path);
            Scribe_Deep.Look(ref game, "game");
            Current.Game = game;
            Scribe.FinalizeLoading();
            Current.ProgramState = ProgramState.Playing;
        }
    }
}

namespace RimWorld
{
    using Verse;

    /// <summary>
    /// The south offset below is fixed for every building in this stub. The game takes the
    /// interaction cell from the def's offset, turned by the building's rotation.
    /// </summary>
    public class Building : ThingWithComps
    {
        /// <summary>
        /// Benches are worked from the cell south of them.
        /// </summary>
        public override IntVec3 InteractionCell => Position + new IntVec3(0, 0, -1);
    }

    public class Building_WorkTable : Building, IBillGiver
    {
        public BillStack billStack;

        public Building_WorkTable()
        {
            billStack = new BillStack(this);
        }

        public BillStack BillStack => billStack;

        /// <summary>
        /// Only being spawned makes a bench usable here. The game also checks things such as power,
        /// fuel and breakdown.
        /// </summary>
        public bool CurrentlyUsableForBills()
        {
            return Spawned;
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Deep.Look(ref billStack, "billStack", this);
        }
    }

    public class Apparel : ThingWithComps
    {
        private bool wornByCorpseInt;

        public bool WornByCorpse => wornByCorpseInt;

        /// <summary>
        /// The wearer died: the apparel counts as tainted from now on.
        /// </summary>
        public void Notify_PawnKilled()
        {
            wornByCorpseInt = true;
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref wornByCorpseInt, "wornByCorpse", false);
        }
    }

    public class CompBiocodable : ThingComp
    {
        private bool biocoded;

        public static bool IsBiocoded(Thing thing)
        {
            return thing.TryGetComp<CompBiocodable>()?.biocoded == true;
        }

        /// <summary>
        /// The pawn is ignored and only the flag is set. The game also records which pawn the item
        /// is coded to.
        /// </summary>
        public void CodeFor(Pawn pawn)
        {
            biocoded = true;
        }

        public override void ExposeData()
        {
            Scribe_Values.Look(ref biocoded, "biocoded", false);
        }
    }

    public class CompIngredients : ThingComp
    {
        public List<ThingDef> ingredients = new List<ThingDef>();
    }

    public static class CostListCalculator
    {
        /// <summary>
        /// The def's cost list plus, for a thing made of stuff, its stuff count of that stuff.
        /// </summary>
        public static List<ThingDefCountClass> CostListAdjusted(ThingDef def, ThingDef stuff, bool errorOnNullStuff = true)
        {
            var result = (def.costList ?? new List<ThingDefCountClass>()).Select(cost => new ThingDefCountClass(cost.thingDef, cost.count)).ToList();
            if (stuff != null && def.costStuffCount > 0)
            {
                var existing = result.FirstOrDefault(cost => cost.thingDef == stuff);
                if (existing != null)
                {
                    existing.count += def.costStuffCount;
                }
                else
                {
                    result.Add(new ThingDefCountClass(stuff, def.costStuffCount));
                }
            }

            return result;
        }
    }

    public enum StoragePriority
    {
        Unstored,
        Low,
        Normal,
        Preferred,
        Important,
        Critical
    }

    /// <summary>
    /// A stockpile: cells on a map that take the things its filter allows.
    /// </summary>
    public class SlotGroup : IExposable, ILoadReferenceable
    {
        private static int nextID = 1;
        public int loadID = nextID++;
        public string label;
        public List<IntVec3> cells = new List<IntVec3>();
        public ThingFilter filter = new ThingFilter();
        public StoragePriority priority = StoragePriority.Normal;

        public string GetUniqueLoadID()
        {
            return "SlotGroup_" + loadID;
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref loadID, "loadID", 0);
            Scribe_Values.Look(ref label, "label", null);
            Scribe_Collections.Look(ref cells, "cells", LookMode.Value);
            Scribe_Deep.Look(ref filter, "filter");
            Scribe_Values.Look(ref priority, "priority", StoragePriority.Normal);
            nextID = Math.Max(nextID, loadID + 1);
        }
    }

    public static class StoreUtility
    {
        public static bool TryFindBestBetterStoreCellFor(Thing t, Pawn carrier, Map map, StoragePriority currentPriority, Faction faction, out IntVec3 foundCell, bool needAccurateResult = true)
        {
            foreach (var group in map.slotGroups.Where(group => group.priority > currentPriority).OrderByDescending(group => group.priority))
            {
                if (TryFindBestBetterStoreCellForIn(t, carrier, map, currentPriority, faction, group, out foundCell, needAccurateResult))
                {
                    return true;
                }
            }

            foundCell = IntVec3.Invalid;
            return false;
        }

        /// <summary>
        /// The nearest cell of the group, to the carrier, that allows the thing and holds no item.
        /// </summary>
        public static bool TryFindBestBetterStoreCellForIn(Thing t, Pawn carrier, Map map, StoragePriority currentPriority, Faction faction, SlotGroup slotGroup, out IntVec3 foundCell, bool needAccurateResult = true)
        {
            foundCell = IntVec3.Invalid;
            if (slotGroup == null || slotGroup.priority <= currentPriority || !slotGroup.filter.Allows(t))
            {
                return false;
            }

            // Only a free cell nearest the carrier counts here. The game also checks that the cell
            // can be reached and is not reserved, and lets the thing join a partial stack.
            var free = slotGroup.cells
                .Where(cell => !cell.GetThingList(map).Any(thing => thing.def.category == ThingCategory.Item))
                .OrderBy(cell => cell.DistanceToSquared(carrier.Position))
                .ToList();
            if (free.Count == 0)
            {
                return false;
            }

            foundCell = free[0];
            return true;
        }
    }
}
