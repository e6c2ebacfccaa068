// A stand-in for the host game's interface, with no rendering: drawing a control writes one line of
// what a player would see, and a click queued by label toggles that checkbox when it is next drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public static class Widgets
    {
        public static Action<string> Output = Console.WriteLine;
        private static readonly List<string> queuedClicks = new List<string>();

        /// <summary>
        /// The mouse stand-in: the next checkbox drawn with this label is clicked.
        /// </summary>
        public static void QueueClick(string label)
        {
            queuedClicks.Add(label);
        }

        public static void Label(Rect rect, string label)
        {
            Output(label);
        }

        public static void CheckboxLabeled(Rect rect, string label, ref bool checkOn)
        {
            if (queuedClicks.Remove(label))
            {
                checkOn = !checkOn;
            }

            Output("[" + (checkOn ? "x" : " ") + "] " + label);
        }
    }

    public class Listing_Standard
    {
        private Rect rect;
        private float curY;

        public void Begin(Rect rect)
        {
            this.rect = rect;
            curY = 0f;
        }

        public void CheckboxLabeled(string label, ref bool checkOn)
        {
            Widgets.CheckboxLabeled(new Rect(rect.x, rect.y + curY, rect.width, 24f), label, ref checkOn);
            curY += 24f;
        }

        public void Gap(float gapHeight = 12f)
        {
            curY += gapHeight;
        }

        public Rect Label(string label)
        {
            var labelRect = new Rect(rect.x, rect.y + curY, rect.width, 24f);
            Widgets.Label(labelRect, label);
            curY += 24f;
            return labelRect;
        }

        public void End()
        {
        }
    }

    public abstract class Window
    {
        public virtual void PreOpen()
        {
        }

        public abstract void DoWindowContents(Rect inRect);
    }

    /// <summary>
    /// The mod settings window: its title, its contents, and the settings written on close.
    /// </summary>
    public class Dialog_ModSettings : Window
    {
        private readonly Mod mod;

        public Dialog_ModSettings(Mod mod)
        {
            this.mod = mod;
        }

        public override void DoWindowContents(Rect inRect)
        {
            Widgets.Label(inRect, mod.SettingsCategory());
            mod.DoSettingsWindowContents(new Rect(0f, 40f, inRect.width, inRect.height - 40f));
        }

        public void Close()
        {
            mod.WriteSettings();
        }
    }
}

namespace RimWorld
{
    using Verse;

    public class ThingFilterUI
    {
        public class UIState
        {
        }

        /// <summary>
        /// Lists every def the parent filter allows and nothing hides, with its allowed state.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DoThingFilterConfigWindow(Rect rect, UIState state, ThingFilter filter, ThingFilter parentFilter = null, int openMask = 1, IEnumerable<ThingDef> forceHiddenDefs = null, IEnumerable<object> forceHiddenFilters = null, bool forceHideHitPointsConfig = false, bool showMentalBreakChanceRange = false, List<ThingDef> suppressSmallVolumeTags = null, Map map = null)
        {
            // Only the parent filter and forceHiddenDefs shape this list. The other arguments are
            // ignored in this stub, unlike the game's filter tree, which also shows special
            // filters and a hit points slider unless it is hidden.
            var hidden = new HashSet<ThingDef>(forceHiddenDefs ?? Enumerable.Empty<ThingDef>());
            foreach (var def in (parentFilter?.AllowedThingDefs ?? DefDatabase<ThingDef>.AllDefsListForReading).Where(def => !hidden.Contains(def)).OrderBy(def => def.defName))
            {
                Widgets.Output("  [" + (filter.Allows(def) ? "x" : " ") + "] " + def.LabelCap);
            }
        }
    }

    public class Dialog_BillConfig : Window
    {
        private readonly Bill bill;
        private readonly ThingFilterUI.UIState thingFilterState = new ThingFilterUI.UIState();

        public Dialog_BillConfig(Bill bill, IntVec3 billGiverPos)
        {
            this.bill = bill;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void PreOpen()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoWindowContents(Rect inRect)
        {
            Widgets.Label(inRect, bill.recipe.LabelCap);
            DoIngredientConfigPane(0f, 40f, inRect.width, inRect.height - 40f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void DoIngredientConfigPane(float x, float y, float width, float height)
        {
            ThingFilterUI.DoThingFilterConfigWindow(new Rect(x, y, width, height), thingFilterState, bill.ingredientFilter, bill.recipe.fixedIngredientFilter, 4, null);
        }
    }
}
