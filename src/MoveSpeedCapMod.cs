/*
 * Lets a pawn whose move speed stat exceeds 60 advance several path cells in one pather tick. The
 * mod constructor loads the settings into a static field and applies the Harmony patches. The
 * postfix reads that shared field on every pather tick, so edits made in the settings window take
 * effect at once. After the game's own PatherTick runs, the postfix repeatedly zeroes the
 * remaining cell cost and calls the follower's private cell-entry and move-percent methods through
 * reflection.
 */
using HarmonyLib;
using RimWorld;
using System.Reflection;
using UnityEngine;
using Verse;
using Verse.AI;

namespace MoveSpeedCapMod
{
    // ================= Settings =================
    public class MoveSpeedCapModSettings : ModSettings
    {
        public bool enableMod = true;
        public float maxCellsPerTick = 100f;

        /// <summary>
        /// Saves and loads both settings under their keys; when a key is missing on load, the value
        /// falls back to true or 100.
        /// </summary>
        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref enableMod, "enableMod", true);
            Scribe_Values.Look(ref maxCellsPerTick, "maxCellsPerTick", 100f);
        }
    }

    // ================= Mod =================
    public class MoveSpeedCapMod : Mod
    {
        public static MoveSpeedCapModSettings Settings;

        public MoveSpeedCapMod(ModContentPack content) : base(content)
        {
            // This must run before any pather tick, because the postfix reads this static field
            // without a null check.
            Settings = GetSettings<MoveSpeedCapModSettings>();

            var harmony = new Harmony("Galroro.MoveSpeedCapRemover");
            harmony.PatchAll();

            Log.Message("[MoveSpeedCapRemover] Loaded successfully.");
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            var settings = Settings;
            var list = new Listing_Standard();
            list.Begin(inRect);

            list.CheckboxLabeled("MoveSpeedCap_EnableMod".Translate(), ref settings.enableMod);

            if (settings.enableMod)
            {
                list.Gap(12f);
                list.Label("MoveSpeedCap_MaxCellsPerTick".Translate() + $": {settings.maxCellsPerTick:F0}");
                // The slider keeps the limit between 1 and 300, so the integer cast in the postfix
                // always yields at least 1 step.
                settings.maxCellsPerTick = list.Slider(settings.maxCellsPerTick, 1f, 300f);
                list.Gap(6f);
                list.Label("MoveSpeedCap_MaxCellsDesc".Translate());

                list.Gap(12f);
                if (list.ButtonText("MoveSpeedCap_ResetDefault".Translate()))
                {
                    settings.maxCellsPerTick = 100f;
                }
            }

            list.End();
            base.DoSettingsWindowContents(inRect);
        }

        public override string SettingsCategory()
        {
            return "MoveSpeedCap_Title".Translate();
        }
    }

    // ================= Harmony Patch =================
    [HarmonyPatch(typeof(Pawn_PathFollower), "PatherTick")]
    public static class Patch_PatherTick_MultiCell
    {
        private const float CellsPerSecondThreshold = 60f;
        private const float CellsPerSecondHighSpeed = 30000f;

        static void Postfix(Pawn_PathFollower __instance, Pawn ___pawn, ref bool ___moving, ref int ___lastMovedTick)
        {
            if (!MoveSpeedCapMod.Settings.enableMod)
                return;

            if (__instance.curPath == null || !___moving)
                return;

            float speed = ___pawn.GetStatValue(StatDefOf.MoveSpeed);

            // Speeds at or below 60 leave the game's normal movement untouched.
            if (speed <= CellsPerSecondThreshold)
                return;

            int maxSteps = (int)MoveSpeedCapMod.Settings.maxCellsPerTick;
            // One step per 60 speed: a speed of 150 gives 150/60 = 2.5, truncated to 2 steps,
            // which the setting then caps.
            int steps = (int)(speed / CellsPerSecondThreshold);
            if (steps < 1)
                steps = 1;
            if (steps > maxSteps)
                steps = maxSteps;

            for (int i = 0; i < steps; i++)
            {
                if (__instance.curPath == null || __instance.WillCollideNextCell)
                    break;

                // Zeroing the remaining cost lets the next call enter the following cell at once
                // instead of waiting further ticks.
                __instance.nextCellCostLeft = 0f;
                TryEnterNextPathCell(__instance);

                // Entering the last cell can end the path and clear curPath, so the loop stops
                // here.
                if (__instance.curPath == null)
                    break;

                TrySetMovePercent(__instance);

                // Records the current game tick as the pawn's last movement.
                ___lastMovedTick = Find.TickManager.TicksGame;
            }
        }

        private static void TrySetMovePercent(Pawn_PathFollower instance)
        {
            var type = instance.GetType();
            // The method is looked up by name on every call; if it is not found, the invoke is
            // skipped silently.
            var method = type.GetMethod("TrySetMovePercent", BindingFlags.NonPublic | BindingFlags.Instance);
            method?.Invoke(instance, null);
        }

        private static void TryEnterNextPathCell(Pawn_PathFollower instance)
        {
            var type = instance.GetType();
            var method = type.GetMethod("TryEnterNextPathCell", BindingFlags.NonPublic | BindingFlags.Instance);
            method?.Invoke(instance, null);
        }
    }
}
