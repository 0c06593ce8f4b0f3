/*
 * On the server, collects this mod's warnings, errors and exceptions and sends them to peers that
 * asked to watch a debug check. Watch adds a peer with an expiry and, when no listener is active,
 * hooks a BepInEx listener and Unity's log event. Those handlers only add text to Queue under
 * QueueLock; Tick, on the main thread, drops departed or expired watchers and sends each queued
 * message to every remaining one. When the last watcher goes, Stop unhooks both and empties the
 * queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using PlayerPinColors.Commands;

namespace PlayerPinColors.Debugging
{
    /// <summary>
    /// Forwards this mod's warnings, errors and exceptions on the server to the peers that are
    /// watching a debug check.
    /// </summary>
    internal static class DebugCheckRelay
    {
        // The longest a peer stays subscribed.
        private const float MaxWatchSeconds = 1800f;

        // How often the watch list is revalidated when nothing is waiting to be sent.
        private const float WatcherCheckInterval = 1f;

        /// <summary>
        /// Maps peer id to the unscaledTime at which its watch runs out.
        /// </summary>
        private static readonly Dictionary<long, float> Watchers = new Dictionary<long, float>();
        private static readonly object QueueLock = new object();
        private static readonly List<string> Queue = new List<string>();
        /// <summary>
        /// A batch taken out of Queue, so the lock is not held while messages are sent.
        /// </summary>
        private static readonly List<string> Sending = new List<string>();
        private static ServerListener _listener;
        private static bool _sending;
        private static float _nextWatcherCheck;

        internal static void Watch(long peerId)
        {
            // Watching again renews the expiry to 1800 seconds from now; the hooks are added only
            // when no listener is active.
            Watchers[peerId] = UnityEngine.Time.unscaledTime + MaxWatchSeconds;

            if (_listener != null)
            {
                return;
            }

            _listener = new ServerListener();
            Logger.Listeners.Add(_listener);
            UnityEngine.Application.logMessageReceived += OnUnityLog;
        }

        internal static bool IsWatching(long peerId)
        {
            return Watchers.ContainsKey(peerId);
        }

        internal static void Unwatch(long peerId)
        {
            // An id that is not watched changes nothing; once the list is empty, the hooks come
            // off.
            Watchers.Remove(peerId);
            if (Watchers.Count == 0)
            {
                Stop();
            }
        }

        /// <summary>Sends anything recorded since the last tick. Runs on the game's main thread.</summary>
        internal static void Tick()
        {
            if (_listener == null)
            {
                return;
            }

            bool hasQueued;
            lock (QueueLock)
            {
                hasQueued = Queue.Count > 0;
            }

            // With nothing waiting, the watch list is only revalidated about once a second.
            if (!hasQueued && UnityEngine.Time.unscaledTime < _nextWatcherCheck)
            {
                // With an empty queue and the last check at 10.0 s, frames before 11.0 s return
                // here; a queued message skips the wait.
                return;
            }
            _nextWatcherCheck = UnityEngine.Time.unscaledTime + WatcherCheckInterval;

            // Drop watchers that have left or whose time is up.
            foreach (long peerId in Watchers.Keys.ToList())
            {
                // A peer is dropped when ZNet is gone, the peer is no longer connected, or its
                // expiry has passed.
                if (ZNet.instance == null || ZNet.instance.GetPeer(peerId) == null ||
                    UnityEngine.Time.unscaledTime > Watchers[peerId])
                {
                    Watchers.Remove(peerId);
                }
            }

            if (Watchers.Count == 0)
            {
                Stop();
                return;
            }

            // hasQueued was read earlier; messages added since then wait for a later tick.
            if (!hasQueued)
            {
                return;
            }

            lock (QueueLock)
            {
                Sending.AddRange(Queue);
                Queue.Clear();
            }

            // Enqueue checks _sending, so it stays set for the whole send loop.
            _sending = true;
            try
            {
                // Without ZRoutedRpc the batch is lost, since the finally block clears Sending.
                if (ZRoutedRpc.instance == null)
                {
                    return;
                }

                foreach (string message in Sending)
                {
                    foreach (long peerId in Watchers.Keys)
                    {
                        DebugCheckCommand.SendServerLog(peerId, message);
                    }
                }
            }
            finally
            {
                _sending = false;
                Sending.Clear();
            }
        }

        /// <summary>
        /// Forgets every watcher at once and unhooks, whatever their expiries.
        /// </summary>
        internal static void Clear()
        {
            Watchers.Clear();
            Stop();
        }

        private static void Stop()
        {
            if (_listener != null)
            {
                Logger.Listeners.Remove(_listener);
            }
            UnityEngine.Application.logMessageReceived -= OnUnityLog;
            _listener = null;

            lock (QueueLock)
            {
                Queue.Clear();
            }
        }

        private static void Enqueue(string message)
        {
            // Anything logged while sending is not relayed again.
            if (_sending)
            {
                return;
            }

            lock (QueueLock)
            {
                // The queue holds at most 200 messages; anything beyond that before the next Tick
                // is dropped.
                if (Queue.Count < 200)
                {
                    Queue.Add(message);
                }
            }
        }

        private static void OnUnityLog(string condition, string stackTrace, UnityEngine.LogType type)
        {
            if (type != UnityEngine.LogType.Exception)
            {
                return;
            }

            // Only exceptions whose stack trace names this mod are queued.
            if (stackTrace == null || stackTrace.IndexOf("PlayerPinColors", StringComparison.Ordinal) < 0)
            {
                return;
            }

            Enqueue("Exception: " + condition + Environment.NewLine + stackTrace.TrimEnd());
        }

        private sealed class ServerListener : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs eventArgs)
            {
                // Same filter as the debug log's listener: this mod's own source at Warning, Error
                // or Fatal.
                if (!ReferenceEquals(eventArgs.Source, Plugin.Log))
                {
                    return;
                }

                if ((eventArgs.Level & (LogLevel.Warning | LogLevel.Error | LogLevel.Fatal)) == 0)
                {
                    return;
                }

                Enqueue(eventArgs.Level + ": " + eventArgs.Data);
            }

            public void Dispose()
            {
            }
        }
    }
}
