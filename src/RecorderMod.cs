/*
 * Hooks the game's error paths and turns each red error or Unity exception into a JSON record
 * through RobustLogger. Initialize runs once, from the mod constructor or from the static
 * constructor as a fallback. It opens the log, maps assembly names and namespaces to running mods,
 * patches both Log.Error overloads with a prefix and subscribes to Unity's log callback. Both
 * hooks pass through a shared per-message rate limiter. GetGameStateMeta then adds game details,
 * names a likely culprit mod from the stack and lists the Harmony patches on up to five resolved
 * frames. WriteToLog is a separate entry point that attaches only a stack and obeys an optional
 * menu setting.
 */
namespace LogicBreakRecorder
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using HarmonyLib;
    using Verse;

    public class RecorderMod : Mod
    {
        public RecorderMod(ModContentPack content) : base(content)
        {
            // RootDir is the mod's folder; the log file goes into a Logs subfolder under it.
            RecorderCore.Initialize(content.RootDir.ToString());
        }
    }

    [StaticConstructorOnStartup]
    public static class RecorderCore
    {
        private static string _logPath;
        private static bool _initialized = false;

        // Dynamic compatibility audit indexes
        private static readonly Dictionary<string, string> _assemblyToModMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Both maps are case-insensitive and filled by BuildModDatabase; when two mods yield the
        /// same key, the mod iterated last overwrites the earlier entry.
        /// </summary>
        private static readonly Dictionary<string, string> _namespaceToModMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Error rate limiting
        private static readonly Dictionary<string, List<float>> _errorTimestamps = new Dictionary<string, List<float>>();
        /// <summary>
        /// Per 100-character message prefix, _errorTimestamps keeps the times seen in the last
        /// minute, and _rateLimitedErrors keeps the prefixes currently muted so that the mute
        /// notice is logged once per mute; both are guarded by locking _errorTimestamps.
        /// </summary>
        private static readonly HashSet<string> _rateLimitedErrors = new HashSet<string>();

        /// <summary>
        /// Does anything only if Initialize has not run yet; it looks up this mod by package id and
        /// does nothing when that mod is not active.
        /// </summary>
        static RecorderCore()
        {
            if (!_initialized)
            {
                // Fallback initialization (in case injected before Initialize is called)
                var foundMod = ModLister.GetActiveModWithIdentifier("sentinel.logic.recorder", false);
                if (foundMod != null) Initialize(foundMod.RootDir.ToString());
            }
        }

        public static void Initialize(string rootDir)
        {
            // _initialized is set before the work, so a failure inside the try is reported once
            // and later calls do not retry.
            if (_initialized) return;
            _initialized = true;

            try
            {
                _logPath = System.IO.Path.Combine(rootDir, "Logs", "logic_break.jsonl");
                // The logger has to exist before the maps and hooks, because both hooks write
                // through it and read the maps as soon as they are installed.
                RobustLogger.Initialize(_logPath);

                // Build dynamic mod database before anything else
                BuildModDatabase();

                if (Prefs.DevMode)
                {
                    RobustLogger.Log("foundation", "Logic Crash & Compatibility Sentry Active");
                }

                var harmony = new Harmony("sentinel.logic.recorder");

                // 1. Patch Verse.Log.Error(string)
                var target1 = AccessTools.Method(typeof(Log), "Error", new[] { typeof(string) });
                // The prefix returns void, so Harmony still runs the original Log.Error after it;
                // both overloads share this one prefix.
                if (target1 != null) harmony.Patch(target1, prefix: new HarmonyMethod(typeof(RecorderCore), nameof(Prefix_LogAudit)));

                // 2. Patch Verse.Log.Error(string, bool)
                var target2 = AccessTools.Method(typeof(Log), "Error", new[] { typeof(string), typeof(bool) });
                if (target2 != null) harmony.Patch(target2, prefix: new HarmonyMethod(typeof(RecorderCore), nameof(Prefix_LogAudit)));

                // 3. Subscribe to Unity's global log callback
                UnityEngine.Application.logMessageReceived += UnityLogCallback;

                Log.Message("[Logic Break] Crash & Mod Incompatibility Monitor — ONLINE.");
            }
            catch (System.Exception ex)
            {
                // If a Log.Error patch was applied before the failure, this message also passes
                // through Prefix_LogAudit.
                Log.Error($"[Logic Break] Recorder failure: {ex.Message}");
            }
        }

        /// <summary>
        /// Iterate all active mods and build a dynamic lookup map from assembly names and namespaces to mod names.
        /// </summary>
        private static void BuildModDatabase()
        {
            try
            {
                // Clearing makes a rebuild replace the earlier entries rather than merge into
                // them.
                _assemblyToModMap.Clear();
                _namespaceToModMap.Clear();

                foreach (var mod in LoadedModManager.RunningModsListForReading)
                {
                    if (mod == null) continue;

                    // Assemblies
                    if (mod.assemblies == null || mod.assemblies.loadedAssemblies == null)
                    {
                        continue;
                    }

                    // Each assembly name maps to its mod, and so does the namespace of every type
                    // in it; a mod with several assemblies gets an entry for each.
                    foreach (var asm in mod.assemblies.loadedAssemblies)
                    {
                        if (asm == null) continue;

                        try
                        {
                            // Map assembly name
                            string asmName = asm.GetName().Name;
                            if (!string.IsNullOrEmpty(asmName))
                            {
                                _assemblyToModMap[asmName] = mod.Name;
                            }

                            // Map namespaces
                            foreach (Type type in asm.GetTypes())
                            {
                                if (type != null && type.Namespace != null)
                                {
                                    _namespaceToModMap[type.Namespace] = mod.Name;
                                }
                            }
                        }
                        catch (ReflectionTypeLoadException rtle)
                        {
                            // Gracefully handle incomplete type loads
                            if (rtle.Types != null)
                            {
                                // When some types fail to load, GetTypes throws, but the exception
                                // still carries the loaded types (with null for the rest), so
                                // their namespaces are still mapped; the assembly name was already
                                // stored before the throw.
                                foreach (var type in rtle.Types)
                                {
                                    if (type != null && type.Namespace != null)
                                    {
                                        _namespaceToModMap[type.Namespace] = mod.Name;
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // Ignore inaccessible assemblies or reflection errors
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning($"[Logic Break] Failed to fully build dynamic mod database: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns true if the error message should be rate-limited (suppressed).
        /// Allows max 20 errors with the same 100-char prefix per 60 seconds.
        /// </summary>
        private static bool ShouldRateLimit(string message)
        {
            if (string.IsNullOrEmpty(message)) return false;

            // Messages are grouped by their first 100 characters, so errors that differ only after
            // that point count as one.
            string prefix = message.Length > 100 ? message.Substring(0, 100) : message;
            float now = UnityEngine.Time.realtimeSinceStartup;

            lock (_errorTimestamps)
            {
                if (!_errorTimestamps.TryGetValue(prefix, out var timestamps))
                {
                    timestamps = new List<float>();
                    _errorTimestamps[prefix] = timestamps;
                }

                // The current call is added before purging and counting, so it counts towards the
                // limit, and a muted prefix keeps refilling its window while the spam goes on.
                timestamps.Add(now);

                // Purge entries older than 60 seconds
                timestamps.RemoveAll(t => (now - t) > 60f);

                // Example: the 21st occurrence inside 60 seconds makes Count 21 and returns true;
                // only the first such call logs the mute notice, and every later call returns true
                // while the window holds more than 20.
                if (timestamps.Count > 20)
                {
                    if (!_rateLimitedErrors.Contains(prefix))
                    {
                        _rateLimitedErrors.Add(prefix);
                        RobustLogger.Log("logic_error_rate_limited", $"Error spam detected! Muting errors starting with: \"{prefix}\"", new Dictionary<string, string>
                        {
                            { "raw_message", message }
                        });
                    }
                    return true;
                }

                // Unmuting uses a lower threshold than muting, so a prefix near 20 does not flip
                // on every call. It is released only when an occurrence arrives with at most 5 in
                // the window, counting itself, and that occurrence is logged.
                if (timestamps.Count <= 5 && _rateLimitedErrors.Contains(prefix))
                {
                    _rateLimitedErrors.Remove(prefix);
                    RobustLogger.Log("logic_error_unmuted", $"Error rate stabilized. Unmuting error starting with: \"{prefix}\"");
                }

                return false;
            }
        }

        /// <summary>
        /// Static callback registered via Application.logMessageReceived.
        /// Hooked on all assemblies to catch errors, exceptions logged outside of Verse.Log.Error.
        /// </summary>
        private static void UnityLogCallback(string condition, string stackTrace, UnityEngine.LogType type)
        {
            // Warnings and plain logs are ignored; asserts are recorded as engine_red_error
            // together with errors.
            if (type == UnityEngine.LogType.Error ||
                type == UnityEngine.LogType.Exception ||
                type == UnityEngine.LogType.Assert)
            {
                if (ShouldRateLimit(condition)) return;

                string dumpType = type == UnityEngine.LogType.Exception ? "unhandled_exception" : "engine_red_error";
                var metadata = GetGameStateMeta(stackTrace);

                // A culprit found in the stack overrides either type, so mod_incompatibility
                // records can come from exceptions and engine errors alike.
                if (metadata.ContainsKey("culprit_mod"))
                {
                    dumpType = "mod_incompatibility";
                }

                RobustLogger.Log(dumpType, condition, metadata);
            }
        }

        /// <summary>
        /// Prefix for Verse.Log.Error to catch red errors before they are displayed to the player.
        /// </summary>
        public static void Prefix_LogAudit(string text)
        {
            if (text == null) return;
            if (ShouldRateLimit(text)) return;

            string dumpType = "red_error";
            // Text mentioning a missing native library gets its own type, unless a culprit mod is
            // found below, which takes precedence.
            if (text.Contains("DllNotFoundException") || text.Contains("libdl.so"))
            {
                dumpType = "linux_linkage_error";
            }

            // Log.Error receives no stack, so the current thread's stack is captured here; it is
            // taken inside this prefix and so includes the frames that called Log.Error.
            var metadata = GetGameStateMeta(System.Environment.StackTrace);
            if (metadata.ContainsKey("culprit_mod"))
            {
                dumpType = "mod_incompatibility";
            }

            RobustLogger.Log(dumpType, text, metadata);
        }

        /// <summary>
        /// Parse the stack trace to identify the responsible loaded mod dynamically.
        /// </summary>
        private static string IdentifyCulpritMod(string stackTrace, out string culpritFrame, out string culpritAssembly)
        {
            culpritFrame = null;
            culpritAssembly = null;

            if (string.IsNullOrEmpty(stackTrace)) return null;

            // Splitting on both CR and LF with empty entries dropped gives one entry per frame for
            // CRLF traces too.
            var lines = stackTrace.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            // Frames are scanned from the top, so the first matching frame wins. Within a frame a
            // namespace match beats an assembly match, and among several matching keys the first
            // in dictionary enumeration order is taken.
            foreach (var line in lines)
            {
                if (IsVanillaOrSystemFrame(line)) continue;

                // Match namespaces first (highest specificity)
                foreach (var kvp in _namespaceToModMap)
                {
                    // Example: with namespace MyMod.Patches mapped, the frame "at
                    // MyMod.Patches.Foo.Bar ()" contains "MyMod.Patches." and returns that mod;
                    // the trailing dot keeps a MyModExtras frame from matching MyMod.
                    if (line.Contains(kvp.Key + "."))
                    {
                        culpritFrame = line.Trim();
                        // On this path culpritAssembly receives the matched namespace, not an
                        // assembly name.
                        culpritAssembly = kvp.Key;
                        return kvp.Value;
                    }
                }

                // Match assemblies directly (fallback)
                foreach (var kvp in _assemblyToModMap)
                {
                    // Assembly names are matched as plain substrings, with no trailing dot.
                    if (line.Contains(kvp.Key))
                    {
                        culpritFrame = line.Trim();
                        culpritAssembly = kvp.Key;
                        return kvp.Value;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Check if the stack trace line reflects vanilla/system/unmanaged code.
        /// </summary>
        private static bool IsVanillaOrSystemFrame(string line)
        {
            if (string.IsNullOrEmpty(line)) return true;
            // Only the method part counts: the line is cut at the first parenthesis after any
            // leading "(wrapper ...)" tag, so a game or system type in a parameter list does not
            // make a mod frame vanilla. The checks below are plain substring checks on that part;
            // the recorder's own frames, such as Prefix_LogAudit atop every captured Log.Error
            // stack, are skipped as well.
            int start = line.Contains("(wrapper ") ? line.IndexOf(')') + 1 : 0;
            int paren = line.IndexOf('(', start);
            if (paren >= 0) line = line.Substring(0, paren);
            if (line.Contains("System.") || line.Contains("mscorlib") || line.Contains("UnityEngine.") ||
                line.Contains("Unity.") || line.Contains("Mono.") || line.Contains("Microsoft.CSharp"))
            {
                return true;
            }
            if (line.Contains("Verse.") || line.Contains("RimWorld.") || line.Contains("Assembly-CSharp") ||
                line.Contains("LogicBreakRecorder."))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Parses a single stack trace frame line back to a MethodBase using AccessTools.
        /// Handles both standard Mono/Unity and Harmony wrapper dynamic-method formats.
        /// </summary>
        private static MethodBase ParseMethodFromFrame(string line)
        {
            // Any failure, including an exception from a lookup, returns null, and the caller then
            // just moves to the next frame.
            try
            {
                // Example: "at Foo.Bar.Baz (System.String)" loses "at " and everything from the
                // first parenthesis, giving Foo.Bar.Baz, so the type is Foo.Bar and the method is
                // Baz.
                // A patched method prints as "at (wrapper dynamic-method)
                // MonoMod.Utils.DynamicMethodDefinition.Foo.Bar.Baz_Patch1(string)" in an exception
                // trace and as "at MonoMod.Utils.DynamicMethodDefinition.Foo.Bar.Baz_Patch1
                // (System.String )" in Environment.StackTrace; both also give Foo.Bar.Baz.
                string s = line.Trim();
                if (s.StartsWith("at ")) s = s.Substring(3);

                // Handle Harmony dynamic wrappers
                if (s.Contains("(wrapper dynamic-method)"))
                {
                    int idx = s.IndexOf("(wrapper dynamic-method)");
                    s = s.Substring(idx + "(wrapper dynamic-method)".Length).Trim();
                }

                int parenIdx = s.IndexOf('(');
                if (parenIdx >= 0) s = s.Substring(0, parenIdx);
                s = s.Trim();
                s = s.Replace("MonoMod.Utils.DynamicMethodDefinition.", "");

                // Replace colons with dots to normalize nested classes and methods
                s = s.Replace(':', '.');

                // If the method name contains _Patch (Harmony prefix/transpiler/postfix wrapper),
                // strip it out to resolve the original method or record the original host
                int patchIdx = s.IndexOf("_Patch");
                // Everything from the first _Patch is cut, so a name such as Foo.Bar.Baz_Patch1
                // resolves to Foo.Bar.Baz.
                if (patchIdx >= 0)
                {
                    s = s.Substring(0, patchIdx);
                }

                // With fewer than two parts, no type name can be separated from the method name.
                var parts = s.Split('.');
                if (parts.Length < 2) return null;

                string methodName = parts[parts.Length - 1];
                string typeName = string.Join(".", parts.Take(parts.Length - 1).ToArray());

                var parsedType = AccessTools.TypeByName(typeName);
                if (parsedType == null) return null;

                // The lookup is by name only, so the frame's parameter types play no part; when no
                // method of that name is found, a constructor of the type is tried instead.
                MethodBase method = AccessTools.Method(parsedType, methodName);
                if (method == null)
                {
                    // Fallback to constructor
                    method = AccessTools.Constructor(parsedType, null, false);
                }

                return method;
            }
            catch { return null; }
        }

        /// <summary>
        /// Get a summary of Harmony prefixes, postfixes, transpilers and finalizers applied to a method.
        /// </summary>
        private static string GetHarmonyPatchesSummary(MethodBase method)
        {
            if (method == null) return null;
            try
            {
                // GetPatchInfo gives null for a method Harmony never patched, and an info with
                // every category empty also yields null, so the caller records only methods that
                // carry patches.
                var patchInfo = Harmony.GetPatchInfo(method);
                if (patchInfo == null) return null;

                var sb = new StringBuilder();
                AppendPatches(sb, "Prefixes", patchInfo.Prefixes);
                AppendPatches(sb, "Postfixes", patchInfo.Postfixes);
                AppendPatches(sb, "Transpilers", patchInfo.Transpilers);
                AppendPatches(sb, "Finalizers", patchInfo.Finalizers);

                return sb.Length > 0 ? sb.ToString() : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Appends one category as, for example, Prefixes: [owner.id (Some.Type), other.id], with "
        /// | " before it when earlier categories exist; a null or empty list adds nothing.
        /// </summary>
        private static void AppendPatches(StringBuilder sb, string category, System.Collections.ObjectModel.ReadOnlyCollection<HarmonyLib.Patch> patchList)
        {
            if (patchList == null || patchList.Count == 0) return;
            if (sb.Length > 0) sb.Append(" | ");

            sb.Append(category).Append(": [");
            for (int i = 0; i < patchList.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                var p = patchList[i];
                sb.Append(p.owner);

                // Attempt to access PatchMethod property or field
                MethodInfo pm = null;
                // The patch method is found by reflection, first as a public PatchMethod property
                // and then as a public patchMethod field, so whichever one the loaded Harmony
                // exposes is used; if neither exists, only the owner is written.
                var prop = typeof(HarmonyLib.Patch).GetProperty("PatchMethod", BindingFlags.Public | BindingFlags.Instance);
                if (prop != null)
                {
                    pm = (MethodInfo)prop.GetValue(p, null);
                }
                else
                {
                    var field = typeof(HarmonyLib.Patch).GetField("patchMethod", BindingFlags.Public | BindingFlags.Instance);
                    if (field != null)
                    {
                        pm = (MethodInfo)field.GetValue(p);
                    }
                }

                if (pm != null && pm.DeclaringType != null)
                {
                    sb.Append(" (").Append(pm.DeclaringType.FullName).Append(")");
                }
            }
            sb.Append("]");
        }

        private static Dictionary<string, string> GetGameStateMeta(string stackTrace = null)
        {
            var meta = new Dictionary<string, string>();
            try
            {
                // Game details are gathered in one try, so a failure partway keeps the keys
                // already set and skips the rest.
                meta["loaded_mods_count"] = LoadedModManager.RunningModsListForReading.Count.ToString();
                // Integer division rounds down, so 157,286,400 bytes gives 150 MB; passing false
                // reads the figure without forcing a collection.
                meta["gc_memory"] = (System.GC.GetTotalMemory(false) / 1024 / 1024).ToString() + " MB";

                if (Current.ProgramState == ProgramState.Playing)
                {
                    if (Find.Storyteller != null)
                    {
                        meta["storyteller"] = Find.Storyteller.def.defName;
                        // difficultyDef is preferred, and the difficulty object's ToString is used
                        // only when no def is set.
                        if (Find.Storyteller.difficultyDef != null)
                        {
                            meta["difficulty"] = Find.Storyteller.difficultyDef.defName;
                        }
                        else if (Find.Storyteller.difficulty != null)
                        {
                            meta["difficulty"] = Find.Storyteller.difficulty.ToString();
                        }
                    }
                }
            }
            catch { }

            // Compatibility Audit & Stack Parsing
            if (!string.IsNullOrEmpty(stackTrace))
            {
                // The full stack is stored even when no culprit is found.
                meta["stack"] = stackTrace;

                string culpritFrame;
                string culpritAssembly;
                string culpritMod = IdentifyCulpritMod(stackTrace, out culpritFrame, out culpritAssembly);
                if (!string.IsNullOrEmpty(culpritMod))
                {
                    meta["culprit_mod"] = culpritMod;
                    meta["culprit_frame"] = culpritFrame;
                    if (!string.IsNullOrEmpty(culpritAssembly))
                    {
                        meta["culprit_assembly"] = culpritAssembly;
                    }
                }

                // Harmony patch audit on top 1-5 user frames
                try
                {
                    // Checks up to five frames that resolve to a method, including vanilla ones,
                    // since no frame filter is applied here. Frames that fail to parse don't count
                    // towards the five. Each patched method adds "Type.Method -> summary", and the
                    // entries are joined with " | ".
                    var appliedPatches = new List<string>();
                    var lines = stackTrace.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                    int parsedCount = 0;
                    foreach (var line in lines)
                    {
                        if (parsedCount >= 5) break; // Limit to 5 frames to prevent performance degradation
                        var method = ParseMethodFromFrame(line);
                        if (method != null)
                        {
                            parsedCount++;
                            var patchSummary = GetHarmonyPatchesSummary(method);
                            if (!string.IsNullOrEmpty(patchSummary))
                            {
                                appliedPatches.Add($"{method.DeclaringType.FullName}.{method.Name} -> {patchSummary}");
                            }
                        }
                    }

                    if (appliedPatches.Count > 0)
                    {
                        meta["harmony_patches"] = string.Join(" | ", appliedPatches.ToArray());
                    }
                }
                catch { }
            }

            return meta;
        }

        /// <summary>
        /// Unlike the hooks, this path skips the rate limiter and the game-state details and
        /// attaches only the given stack; it writes nothing when the menu setting is found and
        /// false.
        /// </summary>
        public static void WriteToLog(string type, string message, string stack = null)
        {
            // Check setting from UtilityFrameworkMenu if present
            if (!GetMenuSetting("breakRecorderLogic", true)) return;

            var metadata = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(stack)) metadata["stack"] = stack;

            RobustLogger.Log(type, message, metadata);
        }

        /// <summary>
        /// Retrieves menu setting dynamically via Reflection to avoid hard compile time DLL coupling.
        /// </summary>
        private static bool GetMenuSetting(string fieldName, bool defaultValue)
        {
            try
            {
                // A missing type, a null settings object or a missing field returns defaultValue.
                // settings is read as a static field, and a target field that is not a bool
                // throws, is caught and also gives defaultValue.
                var menuModType = AccessTools.TypeByName("UtilityFrameworkMenu.MenuMod");
                if (menuModType != null)
                {
                    var settingsField = AccessTools.Field(menuModType, "settings");
                    if (settingsField != null)
                    {
                        var settings = settingsField.GetValue(null);
                        if (settings != null)
                        {
                            var targetField = AccessTools.Field(settings.GetType(), fieldName);
                            if (targetField != null)
                            {
                                return (bool)targetField.GetValue(settings);
                            }
                        }
                    }
                }
            }
            catch { }
            return defaultValue;
        }
    }
}
