/*
 * Example host: a plain stand-in for the game that does the game's part for mods and no more.
 * Usage: Host.exe [--dev] [--ticks N] MODFOLDER...  (folders in load order)
 */
namespace ExampleHost
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Xml.Linq;
    using UnityEngine;
    using Verse;

    public static class Host
    {
        public static void Main(string[] args)
        {
            // Developer mode is on only when --dev appears anywhere among the arguments.
            Prefs.DevMode = args.Contains("--dev");
            int tickIndex = Array.IndexOf(args, "--ticks");
            // The argument right after --ticks is the tick count, which is 60 if the flag is
            // absent; a value that is not an integer makes int.Parse throw before any mod loads.
            int ticks = tickIndex >= 0 ? int.Parse(args[tickIndex + 1]) : 60;
            // The mod folders are all the other arguments that don't start with --, minus the tick
            // count, so "--dev --ticks 5 A B" gives 5 ticks and the folders A and B, in that
            // order.
            var folders = args.Where((a, i) => !a.StartsWith("--") && (tickIndex < 0 || i != tickIndex + 1));

            foreach (var folder in folders)
            {
                // Each folder needs About/About.xml; a missing packageId or name element casts to
                // null.
                var about = XDocument.Load(Path.Combine(folder, "About", "About.xml")).Root;
                var pack = new ModContentPack
                {
                    RootDir = Path.GetFullPath(folder),
                    PackageId = (string)about.Element("packageId"),
                    Name = (string)about.Element("name"),
                };
                var assemblyDir = Path.Combine(folder, "Assemblies");
                if (Directory.Exists(assemblyDir))
                {
                    foreach (var dll in Directory.GetFiles(assemblyDir, "*.dll"))
                        pack.assemblies.loadedAssemblies.Add(Assembly.LoadFrom(dll));
                }
                // The pack goes into both lists, so ModLister's lookup by package id and the
                // running-mod list both see it.
                ModLister.ActiveMods.Add(pack);
                LoadedModManager.RunningModsListForReading.Add(pack);
            }

            var types = (from pack in LoadedModManager.RunningModsListForReading
                         from assembly in pack.assemblies.loadedAssemblies
                         from type in assembly.GetTypes()
                         select (pack, type)).ToList();
            // Every concrete Mod subclass is built with its own pack before any startup static
            // constructor runs; each call sits in Guard, so one failing mod doesn't stop the rest.
            foreach (var (pack, type) in types.Where(p => p.type.IsSubclassOf(typeof(Mod)) && !p.type.IsAbstract))
                Guard(() => Activator.CreateInstance(type, pack));
            // Only classes that carry the attribute themselves count, because inherited attributes
            // are not searched.
            foreach (var (_, type) in types.Where(p => p.type.IsDefined(typeof(StaticConstructorOnStartupAttribute), false)))
                Guard(() => RuntimeHelpers.RunClassConstructor(type.TypeHandle));

            Current.ProgramState = ProgramState.Playing;
            Find.Storyteller = new Storyteller
            {
                def = new StorytellerDef { defName = "Cassandra" },
                difficultyDef = new DifficultyDef { defName = "Rough" },
            };
            Find.TickManager = new TickManager();
            Find.CurrentMap = new Map { mapPawns = { AllPawnsCount = 3 } };
            // Each tick moves the stub clock on by 1/60 s, so the default 60 ticks add one second.
            for (int i = 0; i < ticks; i++)
            {
                Guard(Find.TickManager.DoSingleTick);
                Time.realtimeSinceStartup += 1f / 60f;
            }

            // The log is written by a background thread; give it time to drain before exit.
            System.Threading.Thread.Sleep(1500);
        }

        /// <summary>
        /// As the engine does, an exception escaping a mod goes to Debug.LogException.
        /// </summary>
        private static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // Reflection wraps a constructor's exception in TargetInvocationException and a
                // static constructor's exception in TypeInitializationException, so the inner
                // exception is logged to show the mod's own error.
                Debug.LogException(ex is TargetInvocationException || ex is TypeInitializationException ? ex.InnerException : ex);
            }
        }
    }
}
