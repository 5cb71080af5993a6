/*
 * Stand-in for the engine's UnityEngine namespace: the log callback that Debug raises with a
 * stack trace, and a clock that the host advances by one tick's time.
 */
namespace UnityEngine
{
    using System;

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        internal static void Raise(string condition, string stackTrace, LogType type)
        {
            Console.WriteLine($"{type}: {condition}");
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }
    }

    public static class Debug
    {
        public static void LogError(object message) =>
            Application.Raise(message?.ToString(), new System.Diagnostics.StackTrace(1).ToString(), LogType.Error);

        public static void LogAssertion(object message) =>
            Application.Raise(message?.ToString(), new System.Diagnostics.StackTrace(1).ToString(), LogType.Assert);

        public static void LogWarning(object message) =>
            Application.Raise(message?.ToString(), new System.Diagnostics.StackTrace(1).ToString(), LogType.Warning);

        public static void LogException(Exception exception) =>
            Application.Raise($"{exception.GetType().Name}: {exception.Message}", exception.StackTrace, LogType.Exception);
    }

    public static class Time
    {
        /// <summary>
        /// This property is settable here, unlike in Unity, where realtimeSinceStartup is read-only
        /// and advances by itself.
        /// </summary>
        public static float realtimeSinceStartup { get; set; }
    }
}
