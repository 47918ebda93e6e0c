// Stand-in for the game, not the game: the members that the mod calls, and a host that loads the
// mod from Assemblies/ and runs `settings [toggle|slide=V|reset...]` or `walk SPEED CELLS [BLOCKED]`.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;
using Verse;
using Verse.AI;

namespace UnityEngine
{
    public struct Rect { }
}

namespace RimWorld
{
    public class StatDef { }

    public static class StatDefOf { public static StatDef MoveSpeed = new StatDef(); }

    public static class StatExtension
    {
        /// <summary>
        /// In this stub the stat is read straight from the pawn's dictionary, so a stat that was
        /// never set throws KeyNotFoundException, unlike RimWorld, which computes stat values
        /// through the stat's worker.
        /// </summary>
        public static float GetStatValue(this Pawn pawn, StatDef stat) => pawn.stats[stat];
    }
}

namespace Verse
{
    public class ModContentPack { }

    public class ModSettings { public virtual void ExposeData() { } }

    public abstract class Mod
    {
        private ModSettings modSettings;

        public Mod(ModContentPack content) { }

        private string SettingsFile => "Config/Mod_" + GetType().Name + ".xml";

        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                modSettings = new T();
                if (File.Exists(SettingsFile))
                    Scribe(false);
            }
            return (T)modSettings;
        }

        public void WriteSettings() => Scribe(true);

        private void Scribe(bool saving)
        {
            Scribe_Values.saving = saving;
            Scribe_Values.node = saving ? new XElement("SettingsBlock") : XElement.Load(SettingsFile);
            modSettings.ExposeData();
            if (saving)
            {
                Directory.CreateDirectory("Config");
                Scribe_Values.node.Save(SettingsFile);
            }
        }

        public virtual void DoSettingsWindowContents(UnityEngine.Rect inRect) { }

        public virtual string SettingsCategory() => "";
    }

    public static class Scribe_Values
    {
        internal static XElement node;
        internal static bool saving;

        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            var element = node.Element(label);
            if (!saving)
                value = element == null ? defaultValue : (T)Convert.ChangeType(element.Value, typeof(T));
            else if (forceSave || !Equals(value, defaultValue))
                node.Add(new XElement(label, value));
        }
    }

    /// <summary>
    /// This stub prints the message to the console instead of adding it to the game's log window.
    /// </summary>
    public static class Log { public static void Message(string text) => Console.WriteLine(text); }

    public static class Translator
    {
        public static Dictionary<string, string> keyed = new Dictionary<string, string>();

        public static string Translate(this string key) => keyed.TryGetValue(key, out var text) ? text : key;
    }

    // Draws a control a line; the host hands in this frame's input.
    public class Listing_Standard
    {
        public static string input;

        /// <summary>
        /// Begin and End have empty bodies here, so no layout area is opened or closed as in
        /// RimWorld's listing.
        /// </summary>
        public void Begin(UnityEngine.Rect rect) { }
        public void End() { }
        public void Gap(float gapHeight) => Console.WriteLine();
        public void Label(string label) => Console.WriteLine(label);

        public void CheckboxLabeled(string label, ref bool checkOn)
        {
            checkOn ^= input == "toggle";
            Console.WriteLine((checkOn ? "[x] " : "[ ] ") + label);
        }

        public float Slider(float value, float min, float max)
        {
            if (input?.StartsWith("slide=") == true)
                value = Math.Max(min, Math.Min(max, float.Parse(input.Substring(6))));
            Console.WriteLine($"slider {min}..{max}: {value}");
            return value;
        }

        public bool ButtonText(string label)
        {
            Console.WriteLine($"[{label}]");
            return input == "reset";
        }
    }

    public class TickManager { public int TicksGame; }

    public static class Find { public static TickManager TickManager = new TickManager(); }

    public class Pawn
    {
        public Dictionary<StatDef, float> stats = new Dictionary<StatDef, float>();
        public int Position;
    }

    public class PawnPath { public Queue<int> cells = new Queue<int>(); }
}

namespace Verse.AI
{
    // Walks a pawn along cells 0..N of a line; the blocked cell stands for another pawn in the way.
    public class Pawn_PathFollower
    {
        private Pawn pawn;
        private bool moving;
        private int lastMovedTick;
        private float movePercent;
        private int blockedCell;
        public PawnPath curPath;
        public float nextCellCostLeft;

        public Pawn_PathFollower(Pawn pawn) { this.pawn = pawn; }

        /// <summary>
        /// In this stub every cell costs 60 divided by the MoveSpeed stat, with no terrain or
        /// diagonal term, unlike RimWorld, where those change the cost of each step.
        /// </summary>
        private float CellCost => 60f / pawn.GetStatValue(StatDefOf.MoveSpeed);

        public bool WillCollideNextCell => curPath.cells.Peek() == blockedCell;

        public void StartPath(int lastCell, int blockedCell)
        {
            curPath = new PawnPath();
            for (int cell = 1; cell <= lastCell; cell++)
                curPath.cells.Enqueue(cell);
            this.blockedCell = blockedCell;
            moving = true;
            nextCellCostLeft = CellCost;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PatherTick()
        {
            if (!moving || curPath == null || WillCollideNextCell || (nextCellCostLeft -= 1f) > 0f)
                return;
            TryEnterNextPathCell();
            TrySetMovePercent();
        }

        private void TryEnterNextPathCell()
        {
            pawn.Position = curPath.cells.Dequeue();
            lastMovedTick = Find.TickManager.TicksGame;
            nextCellCostLeft = CellCost;
            if (curPath.cells.Count == 0)
            {
                curPath = null;
                moving = false;
            }
        }

        private void TrySetMovePercent() => movePercent = 1f - nextCellCostLeft / CellCost;
    }
}

public static class Host
{
    public static void Main(string[] args)
    {
        foreach (var file in Directory.GetFiles("Languages/English/Keyed", "*.xml"))
            foreach (var element in XElement.Load(file).Elements())
                Translator.keyed[element.Name.LocalName] = element.Value;

        var mods = new List<Mod>();
        foreach (var file in Directory.GetFiles("Assemblies", "*.dll"))
            foreach (var type in Assembly.LoadFrom(file).GetTypes())
                if (type.IsSubclassOf(typeof(Mod)))
                    mods.Add((Mod)Activator.CreateInstance(type, new ModContentPack()));

        if (args[0] == "settings")
        {
            foreach (var mod in mods)
            {
                Console.WriteLine(mod.SettingsCategory());
                // Each action is a frame with that input; the last frame has none.
                for (int frame = 1; frame <= args.Length; frame++)
                {
                    Listing_Standard.input = frame < args.Length ? args[frame] : null;
                    mod.DoSettingsWindowContents(new UnityEngine.Rect());
                }
                mod.WriteSettings();
            }
            return;
        }

        var pawn = new Pawn();
        pawn.stats[StatDefOf.MoveSpeed] = float.Parse(args[1]);
        var pather = new Pawn_PathFollower(pawn);
        pather.StartPath(int.Parse(args[2]), args.Length > 3 ? int.Parse(args[3]) : -1);
        bool waiting = false;
        while (!waiting && pather.curPath != null)
        {
            int tick = ++Find.TickManager.TicksGame;
            waiting = pather.WillCollideNextCell;
            pather.PatherTick();
            Console.WriteLine($"tick {tick}: cell {pawn.Position}");
        }
        Console.WriteLine(waiting ? $"blocked before cell {args[3]}" : $"arrived at cell {pawn.Position} after {Find.TickManager.TicksGame} ticks");
    }
}
