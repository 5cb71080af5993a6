/*
 * Stand-in for the game's Verse namespace: only the members the mods and the example host call,
 * with plain state that the host sets. Log writes to the console.
 */
namespace Verse
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Runtime.CompilerServices;

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartupAttribute : Attribute { }

    public abstract class Mod
    {
        protected Mod(ModContentPack content) { }
    }

    public class ModAssemblyHandler
    {
        public List<Assembly> loadedAssemblies = new List<Assembly>();
    }

    public class ModContentPack
    {
        public string RootDir;
        public string PackageId;
        public string Name;
        public ModAssemblyHandler assemblies = new ModAssemblyHandler();
    }

    public static class ModLister
    {
        public static readonly List<ModContentPack> ActiveMods = new List<ModContentPack>();

        public static ModContentPack GetActiveModWithIdentifier(string packageId, bool ignorePostfix) =>
            ActiveMods.Find(m => string.Equals(m.PackageId, packageId, StringComparison.OrdinalIgnoreCase));
    }

    public static class LoadedModManager
    {
        public static readonly List<ModContentPack> RunningModsListForReading = new List<ModContentPack>();
    }

    public static class Log
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Message(string text) => Console.WriteLine(text);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Warning(string text) => Console.WriteLine("Warning: " + text);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Error(string text) => Console.WriteLine("Error: " + text);

        /// <summary>
        /// The flag is ignored here, whereas the game lets such an error through once its log has
        /// reached the limit that stops logging.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Error(string text, bool ignoreStopLoggingLimit) => Console.WriteLine("Error: " + text);
    }

    public static class Prefs
    {
        public static bool DevMode;
    }

    public enum ProgramState { Entry, Playing }

    public static class Current
    {
        public static ProgramState ProgramState;
    }

    public class Def
    {
        public string defName;
    }

    public class StorytellerDef : Def { }

    public class DifficultyDef : Def { }

    public class Storyteller
    {
        public StorytellerDef def;
        public DifficultyDef difficultyDef;
        public object difficulty;
    }

    public enum TimeSpeed { Paused, Normal }

    public class TickManager
    {
        public int TicksGame;
        public TimeSpeed CurTimeSpeed = TimeSpeed.Normal;

        /// <summary>
        /// The stub only counts the tick, unlike the game, which runs a whole simulation step here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoSingleTick() => TicksGame++;
    }

    public class MapPawns
    {
        public int AllPawnsCount;
    }

    public class Map
    {
        public MapPawns mapPawns = new MapPawns();
    }

    public static class Find
    {
        public static Storyteller Storyteller;
        public static TickManager TickManager;
        public static Map CurrentMap;
    }
}
