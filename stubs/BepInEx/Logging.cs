// Stand-in for BepInEx's logging: log sources hand each line to every listener; the disk listener
// writes LogOutput.log under the BepInEx root and the console listener prints.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public sealed class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new ListenerCollection();

        /// <summary>Listeners can be added and removed on one thread while another logs.</summary>
        private sealed class ListenerCollection : ICollection<ILogListener>
        {
            private readonly List<ILogListener> m_items = new List<ILogListener>();

            public int Count
            {
                get
                {
                    lock (m_items)
                        return m_items.Count;
                }
            }

            public bool IsReadOnly => false;

            public void Add(ILogListener item)
            {
                lock (m_items)
                    m_items.Add(item);
            }

            public bool Remove(ILogListener item)
            {
                lock (m_items)
                    return m_items.Remove(item);
            }

            public void Clear()
            {
                lock (m_items)
                    m_items.Clear();
            }

            public bool Contains(ILogListener item)
            {
                lock (m_items)
                    return m_items.Contains(item);
            }

            public void CopyTo(ILogListener[] array, int arrayIndex)
            {
                lock (m_items)
                    m_items.CopyTo(array, arrayIndex);
            }

            public IEnumerator<ILogListener> GetEnumerator()
            {
                lock (m_items)
                    return m_items.ToList().GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            LogEventArgs args = new LogEventArgs(data, level, this);
            foreach (ILogListener listener in Logger.Listeners)
                listener.LogEvent(this, args);
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }

    /// <summary>Writes every line to &lt;BepInEx root&gt;/&lt;localPath&gt;.</summary>
    public class DiskLogListener : ILogListener
    {
        public DiskLogListener(string localPath)
        {
            // Every event is written whatever its level, with no level filter, unlike BepInEx's
            // disk listener, which skips levels below the one it is configured to show.
            FileStream stream = new FileStream(Path.Combine(Paths.BepInExRootPath, localPath), FileMode.Create,
                FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            LogWriter = TextWriter.Synchronized(new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true });
        }

        public TextWriter LogWriter { get; private set; }

        public void LogEvent(object sender, LogEventArgs eventArgs) => LogWriter?.WriteLine(eventArgs.ToString());

        public void Dispose()
        {
            LogWriter?.Dispose();
            LogWriter = null;
        }
    }

    public class ConsoleLogListener : ILogListener
    {
        /// <summary>
        /// Each event goes to standard output without colour or a level filter, unlike BepInEx's
        /// console listener, which writes through its own console manager and colours lines by
        /// level.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs) => System.Console.WriteLine(eventArgs.ToString());

        public void Dispose()
        {
        }
    }
}
