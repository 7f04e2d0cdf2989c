// Stand-in for the Unity engine: UnityEngine.Debug writes one line per message to the console and raises
// Application.logMessageReceived (main thread) / logMessageReceivedThreaded (any thread).
using System;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        /// <summary>
        /// Fixed to true, unlike Unity, where it is true only in the editor and in development
        /// builds.
        /// </summary>
        public static bool isDebugBuild => true;
        public static void Log(object message) => Write(LogType.Log, message, null);
        /// <summary>
        /// The context object is dropped, unlike Unity, which links the message to it in the editor
        /// console.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message, null);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args), null);
        public static void LogWarning(object message) => Write(LogType.Warning, message, null);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, null);
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args), null);
        public static void LogError(object message) => Write(LogType.Error, message, null);
        public static void LogError(object message, Object context) => Write(LogType.Error, message, null);
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args), null);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception == null ? "null" : exception.GetType().Name + ": " + exception.Message, exception);
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed", null); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message, null); }
        /// <summary>
        /// Draw calls do nothing in this stub, unlike Unity, which shows the lines in the Scene
        /// view.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f, bool depthTest = true) { }

        [ThreadStatic] private static bool t_InHandler;

        private static void Write(LogType type, object message, Exception exception)
        {
            string text = message?.ToString() ?? "Null";
            if (exception != null) Console.Error.WriteLine(exception.ToString().Replace("\r", "").Replace("\n", " | "));
            else if (type == LogType.Log || type == LogType.Warning) Console.WriteLine(text);
            else Console.Error.WriteLine(text);
            if (t_InHandler) return;
            t_InHandler = true;
            try
            {
                string stack = exception?.StackTrace ?? (type == LogType.Log || type == LogType.Warning ? "" : Environment.StackTrace);
                Application.RaiseLog(text, stack ?? "", type);
            }
            catch (Exception e) { Console.Error.WriteLine("[Debug] log handler failed: " + e.Message); }
            finally { t_InHandler = false; }
        }
    }
}
