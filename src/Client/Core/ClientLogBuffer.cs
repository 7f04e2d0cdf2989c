using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace VelteDor.Client.Core
{
    /// <summary>
    /// Keeps the most recent client log lines in memory so bug and feedback reports can attach
    /// them. Lines are captured from <see cref="Application.logMessageReceived"/> from start-up.
    /// </summary>
    public static class ClientLogBuffer
    {
        const int MaxLines = 500;
        static readonly Queue<string> Lines = new Queue<string>();
        static readonly object Gate = new object();
        static bool _hooked;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Hook()
        {
            if (_hooked)
                return;

            _hooked = true;
            Application.logMessageReceived += OnLogMessage;
        }

        static void OnLogMessage(string condition, string stackTrace, LogType type)
        {
            // Errors and exceptions keep their stack trace, as that is what a report needs.
            string line = "[" + System.DateTime.UtcNow.ToString("HH:mm:ss.fff") + "] [" + type + "] " + condition;
            if ((type == LogType.Error || type == LogType.Exception) && !string.IsNullOrEmpty(stackTrace))
                line += "\n" + stackTrace.TrimEnd();

            lock (Gate)
            {
                Lines.Enqueue(line);
                while (Lines.Count > MaxLines)
                    Lines.Dequeue();
            }
        }

        /// <summary>The buffered lines, oldest first, one per line.</summary>
        public static string Capture()
        {
            Hook();
            var sb = new StringBuilder();
            lock (Gate)
            {
                foreach (string line in Lines)
                    sb.Append(line).Append('\n');
            }
            return sb.ToString();
        }
    }
}
