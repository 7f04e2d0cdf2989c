using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace VelteDor.Client.Core
{
    /// <summary>
    /// Desktop builds mirror the client log into client.log in the persistent data folder.
    /// Lines are buffered and written on <see cref="Flush"/>, when the buffer grows, and at quit.
    /// The browser build has no file system to write to and skips this.
    /// </summary>
    public static class DesktopFileLogger
    {
        const string FileName = "client.log";
        const int FlushThresholdChars = 16 * 1024;
        static readonly StringBuilder Pending = new StringBuilder();
        static readonly object Gate = new object();
        static string _path;
        static bool _hooked;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Hook()
        {
            if (_hooked || Application.platform == RuntimePlatform.WebGLPlayer)
                return;

            _hooked = true;
            _path = Path.Combine(Application.persistentDataPath, FileName);
            // A new run starts a new file, so the log never grows without bound.
            try { File.WriteAllText(_path, string.Empty); }
            catch (Exception) { _path = null; }
            Application.logMessageReceived += OnLogMessage;
            Application.quitting += Flush;
        }

        static void OnLogMessage(string condition, string stackTrace, LogType type)
        {
            bool flush;
            lock (Gate)
            {
                Pending.Append('[').Append(DateTime.UtcNow.ToString("HH:mm:ss.fff")).Append("] [")
                    .Append(type).Append("] ").Append(condition).Append('\n');
                if ((type == LogType.Error || type == LogType.Exception) && !string.IsNullOrEmpty(stackTrace))
                    Pending.Append(stackTrace.TrimEnd()).Append('\n');
                flush = Pending.Length >= FlushThresholdChars;
            }

            if (flush)
                Flush();
        }

        /// <summary>Appends the buffered lines to the log file.</summary>
        public static void Flush()
        {
            string text;
            lock (Gate)
            {
                if (Pending.Length == 0 || string.IsNullOrEmpty(_path))
                    return;
                text = Pending.ToString();
                Pending.Clear();
            }

            // A failed write is dropped rather than logged, since logging would feed this buffer again.
            try { File.AppendAllText(_path, text); }
            catch (Exception) { }
        }
    }
}
