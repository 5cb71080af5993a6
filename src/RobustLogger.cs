/*
 * Turns each logged event into one JSON line and appends it to a size-capped file from a
 * background thread. Log can be called from any thread. It builds the line, adds the current tick,
 * speed and pawn count, and pushes the line onto a queue guarded by one lock. The writer thread
 * started by Initialize drains that queue in batches, checks rotation before each append and
 * writes outside the lock. Initialize must run before Log so that the path and the writer exist.
 */
namespace LogicBreakRecorder
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Threading;
    using System.IO;
    using Verse;

    public static class RobustLogger
    {
        /// <summary>
        /// Shared by callers of Log and the writer thread, and only touched inside _lock, which is
        /// also the Monitor used to wake the writer.
        /// </summary>
        private static readonly Queue<string> _logQueue = new Queue<string>();
        private static readonly object _lock = new object();
        private static volatile bool _running = true;
        private static string _logPath;
        private static Thread _writerThread;

        // 10 MB max per log file
        private static readonly long MaxFileSize = 10 * 1024 * 1024;
        private static readonly int MaxBackups = 3;

        /// <summary>
        /// Rotation runs once here, so a file already over the limit from an earlier session is
        /// archived before new lines land in it.
        /// </summary>
        public static void Initialize(string logFilePath)
        {
            _logPath = logFilePath;

            // Ensure directory exists
            var dir = Path.GetDirectoryName(_logPath);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

            // Initial Rotation
            RotateIfNeeded();

            // A background thread does not keep the process alive on exit, and below-normal
            // priority keeps disk writes from competing with the game.
            _writerThread = new Thread(ProcessQueue)
            {
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal,
                Name = $"RobustLogger-{Path.GetFileNameWithoutExtension(logFilePath)}"
            };
            _writerThread.Start();
        }

        /// <summary>
        /// Produces one line such as
        /// {"t":"...","s":"red_error","m":"text","tick":1200,"state":"Playing","speed":"Normal","pawns":14,"meta":{...}}
        /// followed by a newline.
        /// </summary>
        public static void Log(string type, string message, Dictionary<string, string> customMetadata = null)
        {
            var sb = new StringBuilder();
            sb.Append("{");
            sb.AppendFormat("\"t\":\"{0}\",", DateTime.UtcNow.ToString("o"));
            sb.AppendFormat("\"s\":\"{0}\",", EscapeJson(type));
            sb.AppendFormat("\"m\":\"{0}\"", EscapeJson(message));

            // Metadata
            int tick = -1;
            string state = "MainMenu";
            string speed = "None";
            int pawns = 0;
            // Game state is read inside a try, so any failure keeps the defaults, with tick -1 and
            // state MainMenu.
            try
            {
                if (Current.ProgramState == ProgramState.Playing)
                {
                    state = "Playing";
                    tick = Find.TickManager != null ? Find.TickManager.TicksGame : -1;
                    speed = Find.TickManager != null ? Find.TickManager.CurTimeSpeed.ToString() : "Unknown";

                    if (Find.CurrentMap?.mapPawns != null)
                    {
                        pawns = Find.CurrentMap.mapPawns.AllPawnsCount;
                    }
                }
            }
            catch { /* suppress exceptions */ }

            sb.AppendFormat(",\"tick\":{0}", tick);
            sb.AppendFormat(",\"state\":\"{0}\"", state);
            sb.AppendFormat(",\"speed\":\"{0}\"", speed);
            sb.AppendFormat(",\"pawns\":{0}", pawns);

            // Custom metadata
            if (customMetadata != null && customMetadata.Count > 0)
            {
                // The meta object is left out when the dictionary is null or empty; count decides
                // whether a comma goes before each pair.
                sb.Append(",\"meta\":{");
                int count = 0;
                foreach (var kvp in customMetadata)
                {
                    if (count > 0) sb.Append(",");
                    sb.AppendFormat("\"{0}\":\"{1}\"",
                        EscapeJson(kvp.Key),
                        EscapeJson(kvp.Value));
                    count++;
                }
                sb.Append("}");
            }

            sb.Append("}\n");

            // Pulse wakes a waiting writer; without it, the line would still be picked up after
            // the writer's one-second wait.
            lock (_lock)
            {
                _logQueue.Enqueue(sb.ToString());
                Monitor.Pulse(_lock);
            }
        }

        /// <summary>
        /// Backslashes are doubled first so that the ones added by later replacements are not
        /// doubled again; for example a"b becomes a\"b. Null and empty both give "".
        /// </summary>
        private static string EscapeJson(string val)
        {
            if (string.IsNullOrEmpty(val)) return "";
            return val.Replace("\\", "\\\\")
                      .Replace("\"", "\\\"")
                      .Replace("\n", "\\n")
                      .Replace("\r", "\\r")
                      .Replace("\t", "\\t");
        }

        /// <summary>
        /// With MaxBackups 3 the loop runs i = 2 then 1: .2 moves to .3 (replacing any old .3), .1
        /// moves to .2, then the live file becomes .1. Errors only log a warning.
        /// </summary>
        private static void RotateIfNeeded()
        {
            try
            {
                if (!File.Exists(_logPath)) return;

                var info = new FileInfo(_logPath);
                if (info.Length < MaxFileSize) return;

                // Rotate: .1 -> .2 -> .3 (delete .3)
                for (int i = MaxBackups - 1; i >= 1; i--)
                {
                    var oldPath = $"{_logPath}.{i}";
                    var newPath = $"{_logPath}.{i + 1}";
                    if (File.Exists(oldPath))
                    {
                        if (File.Exists(newPath)) File.Delete(newPath);
                        File.Move(oldPath, newPath);
                    }
                }

                // Current -> .1
                var archivePath = _logPath + ".1";
                if (File.Exists(archivePath)) File.Delete(archivePath);
                File.Move(_logPath, archivePath);
            }
            catch (Exception ex)
            {
                Verse.Log.Warning($"RobustLogger rotation error: {ex.Message}");
            }
        }

        /// <summary>
        /// Takes every queued line into a local buffer under the lock, then writes after releasing
        /// it, so callers of Log never wait on file IO. A failed batch is cleared, not retried.
        /// </summary>
        private static void ProcessQueue()
        {
            var buffer = new List<string>();

            while (_running)
            {
                lock (_lock)
                {
                    while (_logQueue.Count == 0 && _running)
                    {
                        Monitor.Wait(_lock, 1000);
                    }

                    if (!_running && _logQueue.Count == 0) return;

                    while (_logQueue.Count > 0)
                    {
                        buffer.Add(_logQueue.Dequeue());
                    }
                }

                if (buffer.Count > 0)
                {
                    try
                    {
                        // Size is checked before each batch, so the file can pass MaxFileSize by
                        // up to one batch before the next rotation.
                        RotateIfNeeded();
                        string joined = string.Join("", buffer.ToArray());
                        File.AppendAllText(_logPath, joined);
                    }
                    catch
                    {
                        // Suppress IO errors during shutdown
                    }
                    buffer.Clear();
                }
            }
        }
    }
}
