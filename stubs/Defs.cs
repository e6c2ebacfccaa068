// A stand-in for the host game's defs: the def types the mod reads, their database and [DefOf] binding.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;

namespace Verse
{
    public class Def
    {
        public string defName;
        public string label;
        public string description;

        public string LabelCap => string.IsNullOrEmpty(label) ? defName : char.ToUpperInvariant(label[0]) + label.Substring(1);

        /// <summary>
        /// Runs once every def is loaded and its def references are filled.
        /// </summary>
        public virtual void ResolveReferences()
        {
        }

        public override string ToString()
        {
            return defName;
        }
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defs = new List<T>();
        private static readonly Dictionary<string, T> byName = new Dictionary<string, T>();

        public static List<T> AllDefsListForReading => defs;

        public static void Add(T def)
        {
            defs.Add(def);
            byName[def.defName] = def;
        }

        public static T GetNamedSilentFail(string defName)
        {
            return defName != null && byName.TryGetValue(defName, out var def) ? def : null;
        }

        public static T GetNamed(string defName)
        {
            var def = GetNamedSilentFail(defName);
            if (def == null)
            {
                Log.Error("Could not find " + typeof(T).Name + " named " + defName);
            }

            return def;
        }
    }

    public enum ThingCategory
    {
        None,
        Pawn,
        Item,
        Building
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(Thing);
        public ThingCategory category;
        public bool useHitPoints = true;
        public List<StatModifier> statBases;
        public List<ThingCategoryDef> thingCategories;
        public List<ThingDefCountClass> costList;
        public int costStuffCount;
        public List<RecipeDef> recipes;
        public RecipeMakerProperties recipeMaker;
        public ApparelProperties apparel;
        public List<VerbProperties> verbs;
        public List<WeaponClassDef> weaponClasses;
        public List<string> tradeTags;
        public List<CompProperties> comps;

        public bool IsApparel => apparel != null;

        /// <summary>
        /// An item with attack verbs (melee weapons carry a short-range one) that is not worn.
        /// </summary>
        public bool IsWeapon => category == ThingCategory.Item && !IsApparel && !verbs.NullOrEmpty();

        public List<VerbProperties> Verbs => verbs;

        public bool IsWithinCategory(ThingCategoryDef category)
        {
            return thingCategories != null && thingCategories.Any(own => own.IsSelfOrDescendantOf(category));
        }

        public float GetStatValueAbstract(StatDef stat)
        {
            var modifier = statBases?.FirstOrDefault(x => x.stat == stat);
            // This stub returns the def's base value or the stat's default with no stuff or other
            // adjustments, unlike the game, which works the value out through the stat's worker.
            return modifier?.value ?? stat.defaultBaseValue;
        }
    }

    public class ThingCategoryDef : Def
    {
        public ThingCategoryDef parent;

        public bool IsSelfOrDescendantOf(ThingCategoryDef other)
        {
            for (var current = this; current != null; current = current.parent)
            {
                if (current == other)
                {
                    return true;
                }
            }

            return false;
        }
    }

    public class StatDef : Def
    {
        public float defaultBaseValue;
    }

    public class StatModifier
    {
        public StatDef stat;
        public float value;
    }

    public class ThingDefCountClass
    {
        public ThingDef thingDef;
        public int count;

        public ThingDefCountClass()
        {
        }

        public ThingDefCountClass(ThingDef thingDef, int count)
        {
            this.thingDef = thingDef;
            this.count = count;
        }
    }

    public class RecipeMakerProperties
    {
        public List<ThingDef> recipeUsers;
    }

    public class ApparelProperties
    {
        public List<ApparelLayerDef> layers;
        public List<BodyPartGroupDef> bodyPartGroups;
    }

    public class ApparelLayerDef : Def
    {
    }

    public class BodyPartGroupDef : Def
    {
    }

    public class WeaponClassDef : Def
    {
    }

    public class VerbProperties
    {
        public ThingDef defaultProjectile;
        public float range;
    }

    public class CompProperties
    {
        public Type compClass;
    }

    public class JobDef : Def
    {
        public Type driverClass;
        public string reportString;
    }

    public class SkillDef : Def
    {
    }

    public class RecipeDef : Def
    {
        public Type workerClass = typeof(RecipeWorker);
        public string jobString;
        public float workAmount;
        public SkillDef workSkill;
        public float workSkillLearnFactor = 1f;
        public List<ThingDef> recipeUsers;
        public List<ThingDefCountClass> products;
        public List<IngredientCount> ingredients = new List<IngredientCount>();
        public ThingFilter fixedIngredientFilter = new ThingFilter();
        public ThingFilter defaultIngredientFilter;
        private RecipeWorker workerInt;

        public RecipeWorker Worker
        {
            get
            {
                if (workerInt == null)
                {
                    workerInt = (RecipeWorker)Activator.CreateInstance(workerClass);
                    workerInt.recipe = this;
                }

                return workerInt;
            }
        }

        public override void ResolveReferences()
        {
            fixedIngredientFilter.ResolveReferences();
            defaultIngredientFilter?.ResolveReferences();
            foreach (var ingredient in ingredients)
            {
                ingredient.filter.ResolveReferences();
            }
        }
    }

    /// <summary>
    /// A set of allowed thing defs. Allowing or disallowing a category does so for every def
    /// within it.
    /// </summary>
    public class ThingFilter : IExposable
    {
        private List<string> categories;
        private List<ThingDef> thingDefs;
        private HashSet<ThingDef> allowedDefs = new HashSet<ThingDef>();

        public IEnumerable<ThingDef> AllowedThingDefs => allowedDefs;

        public int AllowedDefCount => allowedDefs.Count;

        public void ResolveReferences()
        {
            if (categories != null)
            {
                foreach (var category in categories)
                {
                    SetAllow(DefDatabase<ThingCategoryDef>.GetNamed(category), true);
                }
            }

            if (thingDefs != null)
            {
                foreach (var def in thingDefs)
                {
                    SetAllow(def, true);
                }
            }
        }

        public bool Allows(ThingDef def)
        {
            return def != null && allowedDefs.Contains(def);
        }

        public bool Allows(Thing thing)
        {
            // Only the def is checked in this stub; the game's filter also tests the thing's hit
            // point percentage and quality against its allowed ranges.
            return thing != null && Allows(thing.def);
        }

        public void SetAllow(ThingDef def, bool allow)
        {
            if (allow)
            {
                allowedDefs.Add(def);
            }
            else
            {
                allowedDefs.Remove(def);
            }
        }

        public void SetAllow(ThingCategoryDef category, bool allow)
        {
            foreach (var def in DefDatabase<ThingDef>.AllDefsListForReading.Where(def => def.IsWithinCategory(category)))
            {
                SetAllow(def, allow);
            }
        }

        public void CopyAllowancesFrom(ThingFilter other)
        {
            // Only the allowed defs are copied here; the game also copies the filter's hit point
            // and quality ranges.
            allowedDefs = new HashSet<ThingDef>(other.allowedDefs);
        }

        public void ExposeData()
        {
            var list = Scribe.mode == LoadSaveMode.Saving ? allowedDefs.ToList() : null;
            Scribe_Collections.Look(ref list, "allowedDefs", LookMode.Def);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                allowedDefs = new HashSet<ThingDef>(list ?? new List<ThingDef>());
            }
        }
    }

    public class IngredientCount
    {
        public ThingFilter filter = new ThingFilter();
        private float count = 1f;

        public bool IsFixedIngredient => filter.AllowedDefCount == 1;

        public ThingDef FixedIngredient => IsFixedIngredient ? filter.AllowedThingDefs.First() : null;

        public string Summary => count + "x " + string.Join("/", filter.AllowedThingDefs.Select(def => def.label));

        public float GetBaseCount()
        {
            return count;
        }

        public void SetBaseCount(float count)
        {
            this.count = count;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StaticConstructorOnStartup : Attribute
    {
    }

    public static class DefOfHelper
    {
        internal static bool bindingNow;

        /// <summary>
        /// Warns when a [DefOf] class is touched before the host binds the defs.
        /// </summary>
        public static void EnsureInitializedInCtor(Type defOf)
        {
            if (!bindingNow)
            {
                Log.Warning("Tried to use an uninitialized DefOf of type " + defOf.Name);
            }
        }

        internal static void BindDefsFor(Type defOf)
        {
            bindingNow = true;
            foreach (var field in defOf.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            {
                var database = typeof(DefDatabase<>).MakeGenericType(field.FieldType);
                field.SetValue(null, database.GetMethod("GetNamed").Invoke(null, new object[] { field.Name }));
            }

            bindingNow = false;
        }
    }
}

namespace RimWorld
{
    using Verse;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefOf : Attribute
    {
    }

    [DefOf]
    public static class ThingCategoryDefOf
    {
        public static ThingCategoryDef Root;
    }

    [DefOf]
    public static class StatDefOf
    {
        public static StatDef MaxHitPoints;
        public static StatDef ArmorRating_Sharp;
        public static StatDef ArmorRating_Blunt;
        public static StatDef ArmorRating_Heat;
    }

    public class BillStoreModeDef : Def
    {
    }

    [DefOf]
    public static class BillStoreModeDefOf
    {
        public static BillStoreModeDef DropOnFloor;
        public static BillStoreModeDef BestStockpile;
        public static BillStoreModeDef SpecificStockpile;
    }

    public class RecipeWorker
    {
        public RecipeDef recipe;

        public virtual bool AvailableOnNow(Thing thing, BodyPartRecord part = null)
        {
            return true;
        }
    }

    public class BodyPartRecord
    {
    }
}
