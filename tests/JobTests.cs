/*
 * Checks the LogicBreakRecorder from end to end: tests raise game and engine log messages through
 * the stubs, then read back the JSON-lines file that the recorder appends from a writer thread.
 * Records are matched by their "m" message and checked by their "s" category and "meta" fields.
 * StartAsTheHostDoes registers the packs, starts RecorderMod, runs the other mod's static
 * constructor so that its Harmony prefix makes DoSingleTick throw, and then sets a game in play.
 * RecordsOf polls the file until the wanted records appear, and Records waits for the file size to
 * settle before each read. All tests share one file and the static game state, so each one asserts
 * only on its own messages.
 */
namespace RecorderTests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using LogicBreakRecorder;
    using Newtonsoft.Json.Linq;
    using NUnit.Framework;
    using UnityEngine;
    using UtilityFrameworkMenu;
    using Verse;

    /// <summary>
    /// The recorder starts once per process, so one fixture joins it as the host does: a pack for
    /// a temporary mod folder, the other mod's static constructor, then a game in play.
    /// </summary>
    [TestFixture]
    public class JobTests
    {
        private static string _logPath;

        [OneTimeSetUp]
        public void StartAsTheHostDoes()
        {
            // Each run gets a fresh folder, so records left by an earlier run can never match.
            var root = Path.Combine(Path.GetTempPath(), "recorder-" + Guid.NewGuid().ToString("N"));
            _logPath = Path.Combine(root, "Logs", "logic_break.jsonl");
            var recorder = new ModContentPack { RootDir = root, PackageId = "sentinel.logic.recorder", Name = "Logic Break Recorder" };
            recorder.assemblies.loadedAssemblies.Add(typeof(RecorderMod).Assembly);
            var other = new ModContentPack { RootDir = root, PackageId = "test.othermod", Name = "Other Mod" };
            // Its package id matches the Harmony id that TickPatch uses, test.othermod.
            other.assemblies.loadedAssemblies.Add(typeof(OtherMod.TickPatch).Assembly);
            // Only the recorder pack is an active mod, but both packs are running, which is why
            // the recorded loaded mod count is 2.
            ModLister.ActiveMods.Add(recorder);
            LoadedModManager.RunningModsListForReading.AddRange(new[] { recorder, other });
            Prefs.DevMode = true;

            new RecorderMod(recorder);
            // From here on the other mod's prefix runs on every DoSingleTick and throws, so no
            // test can tick the game without catching the exception.
            RuntimeHelpers.RunClassConstructor(typeof(OtherMod.TickPatch).TypeHandle);

            Current.ProgramState = ProgramState.Playing;
            Find.Storyteller = new Storyteller { def = new StorytellerDef { defName = "Cassandra" }, difficultyDef = new DifficultyDef { defName = "Rough" } };
            Find.TickManager = new TickManager { TicksGame = 1200 };
            Find.CurrentMap = new Map { mapPawns = { AllPawnsCount = 14 } };
        }

        /// <summary>
        /// Reads the log once the writer thread has been idle for a moment: under mono a reader
        /// that holds the file while the writer opens it makes that append fail.
        /// </summary>
        private static List<JObject> Records()
        {
            long length;
            // When two size readings 100 ms apart agree, the writer has paused; any change in size
            // starts another round.
            do
            {
                length = new FileInfo(_logPath).Length;
                Thread.Sleep(100);
            }
            while (new FileInfo(_logPath).Length != length);
            return File.ReadAllLines(_logPath).Select(JObject.Parse).ToList();
        }

        /// <summary>Waits for the writer thread to append the records with this message.</summary>
        private static List<JObject> RecordsOf(string message)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (true)
            {
                // Records reads the file size, which throws if the file does not exist yet, hence
                // the existence check.
                var found = File.Exists(_logPath) ? Records().Where(r => (string)r["m"] == message).ToList() : new List<JObject>();
                if (found.Count > 0 || DateTime.UtcNow > deadline) return found;
                Thread.Sleep(50);
            }
        }

        [Test, Order(1)] // before rotation archives the foundation record
        public void StartOpensTheLogAndNotesTheFoundationInDevMode()
        {
            var foundation = RecordsOf("Logic Crash & Compatibility Sentry Active").Single();
            Assert.That((string)foundation["s"], Is.EqualTo("foundation"));
        }

        [Test]
        public void LogErrorOverloadsRecordRedAndLinkageErrors()
        {
            Log.Error("plain failure");
            // The bool overload goes through the same path; a message that starts with
            // DllNotFoundException gets its own category.
            Log.Error("DllNotFoundException: libdl.so", true);

            var red = RecordsOf("plain failure").Single();
            Assert.That((string)red["s"], Is.EqualTo("red_error"));
            StringAssert.Contains("JobTests.LogErrorOverloadsRecordRedAndLinkageErrors", (string)red["meta"]["stack"]);
            Assert.That((string)RecordsOf("DllNotFoundException: libdl.so").Single()["s"], Is.EqualTo("linux_linkage_error"));
        }

        [Test]
        public void UnityCallbackRecordsErrorsAssertsAndExceptionsButNotWarnings()
        {
            UnityEngine.Debug.LogWarning("engine warning");
            UnityEngine.Debug.LogError("engine error");
            UnityEngine.Debug.LogAssertion("engine assert");
            UnityEngine.Debug.LogException(new InvalidCastException("cast"));

            Assert.That((string)RecordsOf("engine error").Single()["s"], Is.EqualTo("engine_red_error"));
            Assert.That((string)RecordsOf("engine assert").Single()["s"], Is.EqualTo("engine_red_error"));
            Assert.That((string)RecordsOf("InvalidCastException: cast").Single()["s"], Is.EqualTo("unhandled_exception"));
            // This is checked only after the later messages have arrived; if the writer keeps its
            // order, a warning record would already be in the file by then.
            Assert.That(Records().Where(r => (string)r["m"] == "engine warning"), Is.Empty);
        }

        [Test]
        public void RateLimiterMutesAfterTwentyAndUnmutesOnceTheMinutePasses()
        {
            // Each message is "spam ", 100 x's and its index, so all 25 share their first 100
            // characters, "spam " plus 95 x's, which is the prefix that the limiter's notices
            // quote.
            for (int i = 0; i < 25; i++) Log.Error("spam " + new string('x', 100) + i);
            var prefix = "spam " + new string('x', 95);
            // Moving the stub clock on by 61 seconds puts the next error past the one-minute
            // window.
            Time.realtimeSinceStartup += 61f;
            Log.Error("spam " + new string('x', 100) + "late");

            Assert.That(RecordsOf($"Error rate stabilized. Unmuting error starting with: \"{prefix}\"").Single()["s"].ToString(), Is.EqualTo("logic_error_unmuted"));
            var muted = RecordsOf($"Error spam detected! Muting errors starting with: \"{prefix}\"").Single();
            Assert.That((string)muted["s"], Is.EqualTo("logic_error_rate_limited"));
            // 21 are recorded: the first 20 of the burst and the late one, while the other five
            // are muted.
            Assert.That(Records().Count(r => ((string)r["m"]).StartsWith(prefix) && (string)r["s"] == "red_error"), Is.EqualTo(21));
        }

        [Test]
        public void ExceptionInAPatchedGameMethodNamesTheCulpritModAndItsPatch()
        {
            try { Find.TickManager.DoSingleTick(); }
            catch (Exception ex) { UnityEngine.Debug.LogException(ex); }

            var meta = RecordsOf("InvalidOperationException: Other mod broke the tick").Single()["meta"];
            // The parent of meta is its property, and that property's parent is the record, whose
            // category is read.
            Assert.That((string)meta.Parent.Parent["s"], Is.EqualTo("mod_incompatibility"));
            Assert.That((string)meta["culprit_mod"], Is.EqualTo("Other Mod"));
            // The patch is listed as the patched method, the patch kind, and the owner id with its
            // patch class.
            Assert.That((string)meta["harmony_patches"], Is.EqualTo("Verse.TickManager.DoSingleTick -> Prefixes: [test.othermod (OtherMod.TickPatch)]"));
        }

        [Test]
        public void RecordsCarryGameStateAndFallBackToTheDifficultyObject()
        {
            UnityEngine.Debug.LogError("state with def");
            var difficultyDef = Find.Storyteller.difficultyDef;
            // With no difficulty def, the recorder is expected to fall back to the difficulty
            // object and record its string value.
            Find.Storyteller.difficultyDef = null;
            Find.Storyteller.difficulty = "custom difficulty";
            try
            {
                UnityEngine.Debug.LogError("state without def");
                var withDef = RecordsOf("state with def").Single();
                Assert.That(new[] { (string)withDef["state"], (string)withDef["speed"], (string)withDef["tick"], (string)withDef["pawns"] }, Is.EqualTo(new[] { "Playing", "Normal", "1200", "14" }));
                Assert.That(new[] { (string)withDef["meta"]["storyteller"], (string)withDef["meta"]["difficulty"], (string)withDef["meta"]["loaded_mods_count"] }, Is.EqualTo(new[] { "Cassandra", "Rough", "2" }));
                Assert.That((string)RecordsOf("state without def").Single()["meta"]["difficulty"], Is.EqualTo("custom difficulty"));
            }
            finally
            {
                // This is restored in finally so that later tests still see Rough even when an
                // assertion fails.
                Find.Storyteller.difficultyDef = difficultyDef;
            }
        }

        [Test]
        public void WriteToLogObeysTheMenuSetting()
        {
            // The three-argument call must record the given stack as meta.stack.
            RecorderCore.WriteToLog("custom", "written", "given stack");
            // With the setting off, the call must write nothing; the setting is switched back on
            // before the next call.
            MenuMod.settings.breakRecorderLogic = false;
            RecorderCore.WriteToLog("custom", "switched off");
            MenuMod.settings.breakRecorderLogic = true;
            RecorderCore.WriteToLog("custom", "after");

            var written = RecordsOf("written").Single();
            Assert.That(new[] { (string)written["s"], (string)written["meta"]["stack"] }, Is.EqualTo(new[] { "custom", "given stack" }));
            RecordsOf("after").Single();
            Assert.That(Records().Where(r => (string)r["m"] == "switched off"), Is.Empty);
        }

        [Test]
        public void AFileOverTenMegabytesRotatesThroughThreeBackups()
        {
            RecorderCore.WriteToLog("custom", "before rotation");
            RecordsOf("before rotation").Single();
            File.WriteAllText(_logPath + ".2", "second");
            File.WriteAllText(_logPath + ".1", "first");
            // 10 MiB of spaces plus a newline takes the file past 10,485,760 bytes, so the next
            // write must rotate it.
            File.AppendAllText(_logPath, new string(' ', 10 * 1024 * 1024) + "\n");

            RecorderCore.WriteToLog("custom", "after rotation");

            Assert.That(RecordsOf("after rotation").Count, Is.EqualTo(1));
            Assert.That(Records().Select(r => (string)r["m"]), Is.EqualTo(new[] { "after rotation" }));
            Assert.That(new FileInfo(_logPath + ".1").Length, Is.GreaterThan(10 * 1024 * 1024));
            // Rotation shifts each backup up by one: the full log becomes .1, the old .1 ("first")
            // becomes .2 and the old .2 ("second") becomes .3, leaving a new file that holds only
            // the new record.
            Assert.That(new[] { File.ReadAllText(_logPath + ".2"), File.ReadAllText(_logPath + ".3") }, Is.EqualTo(new[] { "first", "second" }));
        }
    }
}
