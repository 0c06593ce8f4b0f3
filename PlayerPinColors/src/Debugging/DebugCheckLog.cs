/*
 * Records one debug color check to a log file under the config folder, with a second copy in which
 * character, player and world details are passed through a LogCleaner. Start writes a header with
 * the server settings, your colors and the saved characters, then hooks a BepInEx listener and
 * Unity's log event so this mod's warnings, errors and exceptions are appended as events. Line
 * appends to both files; Closing only marks the log, and the next Tick writes the result and calls
 * Finish, which unhooks everything, clears the static state and writes a cleaned BepInEx log copy.
 * With static state, one check is recorded at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using PlayerPinColors.Commands;
using PlayerPinColors.Core.Logging;
using PlayerPinColors.Core.Persistence;
using PlayerPinColors.Persistence;
using Color = UnityEngine.Color;

namespace PlayerPinColors.Debugging
{
    /// <summary>Records one of the color checks to a file, so there is something to send me.</summary>
    internal static class DebugCheckLog
    {
        private static string _path;
        private static string _command;
        /// <summary>
        /// _closing and _closingResult hold a close request until the next Tick handles it.
        /// </summary>
        private static bool _closing;
        private static string _closingResult;
        /// <summary>
        /// _writing blocks re-entry: a warning logged while Line is writing reaches
        /// WarningListener, whose call back into Line then returns at once.
        /// </summary>
        private static bool _writing;
        private static WarningListener _listener;

        // The copy for sharing; null unless one is open.
        private static string _cleanPath;
        private static LogCleaner _cleaner;
        /// <summary>
        /// The thread that called Start; AppendClean re-reads ZNet's player list only when running
        /// on this thread.
        /// </summary>
        private static int _mainThreadId;

        /// <summary>
        /// Depends on _path alone, so a check stays active when its clean copy has failed.
        /// </summary>
        internal static bool Active => _path != null;

        internal static string FilePath => _path ?? string.Empty;

        internal static string CleanFilePath => _cleanPath ?? string.Empty;

        internal static string Directory =>
            Path.Combine(Path.Combine(Paths.ConfigPath, "PlayerPinColors"), "debug");

        /// <summary>
        /// Returns false with _path reset when the folder or main file cannot be written, and the
        /// listeners are hooked only after success. The file is named after the command, so running
        /// the same command again overwrites the earlier log.
        /// </summary>
        internal static bool Start(string command, DebugCheckAnswer answer)
        {
            try
            {
                System.IO.Directory.CreateDirectory(Directory);
                string path = Path.Combine(Directory, command + ".log");
                string header = Header(command, answer);
                File.WriteAllText(path, header, new UTF8Encoding(false));
                _path = path;
                _command = command;
                _closing = false;
                // A failure inside StartCleanCopy is caught there and leaves _cleanPath null, so
                // the main log still starts.
                StartCleanCopy(path, answer, header);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not write the debug log for " + command + ": " + ex.Message);
                _path = null;
                return false;
            }

            _listener = new WarningListener();
            Logger.Listeners.Add(_listener);
            UnityEngine.Application.logMessageReceived += OnUnityLog;
            return true;
        }

        /// <summary>
        /// Starts a second copy of the log with player names and ids masked. Connected players
        /// are looked up again for each line written on the main thread.
        /// </summary>
        private static void StartCleanCopy(string path, DebugCheckAnswer answer, string header)
        {
            _mainThreadId = Thread.CurrentThread.ManagedThreadId;
            _cleaner = new LogCleaner();
            _cleaner.Register("Character", answer.Name);
            _cleaner.Register("PlatformID", answer.PlatformId);
            // Characters are registered in the same name-then-platform-id order the header uses,
            // so the cleaner always sees them in a fixed order.
            foreach (DebugCharacter character in answer.Characters
                .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(c => c.PlatformId, StringComparer.Ordinal))
            {
                _cleaner.Register("Character", character.Name);
                _cleaner.Register("PlatformID", character.PlatformId);
            }
            RegisterSession(_cleaner);

            string cleanPath = LogCleaner.CleanPath(path);
            try
            {
                File.WriteAllText(cleanPath, _cleaner.Clean(header), new UTF8Encoding(false));
                _cleanPath = cleanPath;
            }
            catch (Exception ex)
            {
                _cleanPath = null;
                Plugin.Log.LogWarning("Could not write the clean copy of the debug log: " + ex.Message);
            }
        }

        /// <summary>
        /// Shared by the debug check and WriteServerLogCopy: registers this computer, the world id
        /// when WorldContext has one, the world name and seed when ZNet has a world, then the
        /// connected players.
        /// </summary>
        private static void RegisterSession(LogCleaner cleaner)
        {
            cleaner.RegisterThisComputer();

            string worldId;
            if (WorldContext.TryGetCurrentWorldId(out worldId))
            {
                cleaner.Register("WorldID", worldId);
            }

            World world = ZNet.instance != null ? ZNet.instance.GetWorld() : null;
            if (world != null)
            {
                cleaner.Register("WorldName", world.m_name);
                cleaner.Register("WorldSeed", world.m_seedName);
            }

            RegisterConnectedPlayers(cleaner);
        }

        /// <summary>
        /// Masks the players connected now, and on a server the characters behind each peer.
        /// </summary>
        private static void RegisterConnectedPlayers(LogCleaner cleaner)
        {
            if (ZNet.instance == null)
            {
                return;
            }

            foreach (ZNet.PlayerInfo player in ZNet.instance.GetPlayerList())
            {
                cleaner.Register("Character", player.m_name);
            }

            // A client stops after the player list; only a server walks its peers, registering
            // name and platform id for each peer CharacterIdentity can resolve and skipping the
            // rest.
            if (!ZNet.instance.IsServer())
            {
                return;
            }

            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                CharacterIdentity identity;
                if (CharacterIdentity.TryFromPeer(peer, out identity))
                {
                    cleaner.Register("Character", identity.Name);
                    cleaner.Register("PlatformID", identity.PlatformId);
                }
            }
        }

        /// <summary>
        /// Writes a masked copy of the BepInEx log, with every character that has saved colors masked.
        /// </summary>
        internal static void WriteServerLogCopy()
        {
            // Registers every saved color record instead of the check's listed characters, and
            // reads or writes none of the check's static fields.
            LogCleaner cleaner = new LogCleaner();
            foreach (CharacterColorRecord record in SavedColors.All())
            {
                cleaner.Register("Character", record.CharacterName);
                cleaner.Register("PlatformID", record.PlatformId);
            }
            RegisterSession(cleaner);

            // Runs in the background; BepInExLogCopy still flushes BepInEx on this thread before
            // queuing.
            BepInExLogCopy.Write(cleaner, Directory, background: true);
        }

        private static void AppendClean(string line)
        {
            if (_cleanPath == null || _cleaner == null)
            {
                return;
            }

            try
            {
                // Players who joined since Start are registered before each line written on the
                // main thread; lines from other threads use only the names known so far.
                if (Thread.CurrentThread.ManagedThreadId == _mainThreadId)
                {
                    RegisterConnectedPlayers(_cleaner);
                }
                File.AppendAllText(_cleanPath, _cleaner.Clean(line), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                // After one failed append the clean copy is dropped for the rest of the check,
                // while the main log carries on.
                _cleanPath = null;
                Plugin.Log.LogWarning("Could not write to the clean copy of the debug log: " + ex.Message);
            }
        }

        /// <summary>
        /// The header goes to the main file unchanged and through the cleaner to the copy; names
        /// here are passed through LogCleaner.MarkName and MarkNameIn first.
        /// </summary>
        private static string Header(string command, DebugCheckAnswer a)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(command + " debug log, PlayerPinColors 1.0.0");
            sb.AppendLine("Started: " + Now());
            sb.AppendLine(a.AdminEnforced
                ? "Prompt shown as if an admin had just turned on unique colors (with the admin note)."
                : "Prompt shown as if your primary color were too close to another player's.");
            sb.AppendLine("Test only: nothing chosen here is saved, sent to the server or written to your config.");
            sb.AppendLine();

            sb.AppendLine("Server settings");
            sb.AppendLine("  Enforce Unique Primary Colors: " + a.Enforced);
            sb.AppendLine("  Minimum Primary Color Difference (Delta E): " + a.Threshold.ToString("0.0", CultureInfo.InvariantCulture));
            sb.AppendLine("  Check Unique Colors Against: " + a.Scope);
            sb.AppendLine();

            PlayerColorSet mine = ColorUtil.Own;
            sb.AppendLine("Your character");
            sb.AppendLine(a.Known
                ? "  " + LogCleaner.MarkName(a.Name) + " (" + a.PlatformId + ")"
                : "  The server could not identify your character.");
            sb.AppendLine("  Your colors file (" + LogCleaner.MarkNameIn(Path.GetFileName(OwnColors.FilePath ?? "not loaded"), a.Name) + "): primary " + Hex(ColorUtil.ToHex(mine.Primary))
                + ", secondary " + Hex(ColorUtil.ToHex(mine.Secondary))
                + ", keep vanilla name color " + mine.KeepVanillaNameColor);
            sb.AppendLine(a.HasLive
                ? "  Accepted by the server this session: primary " + Hex(a.LivePrimary) + ", secondary " + Hex(a.LiveSecondary)
                  + ", keep vanilla name color " + a.LiveKeepVanillaName
                : "  Accepted by the server this session: none yet");
            sb.AppendLine();

            // With 50 saved and 20 listed, the heading reads "Saved characters (50, first 20
            // listed)"; when all are listed only the total is shown.
            sb.AppendLine("Saved characters (" + a.Total + (a.Total > a.Characters.Count ? ", first " + a.Characters.Count + " listed" : string.Empty) + ")");
            if (a.Characters.Count == 0)
            {
                sb.AppendLine("  (none)");
            }

            foreach (DebugCharacter c in a.Characters
                .OrderBy(ch => ch.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(ch => ch.PlatformId, StringComparer.Ordinal))
            {
                sb.AppendLine("  " + LogCleaner.MarkName(c.Name) + " (" + c.PlatformId + ")"
                              + (c.Online ? " [online]" : string.Empty)
                              + (c.MustChooseNewColor ? " [must choose a new color]" : string.Empty));
                sb.AppendLine("    primary " + Hex(c.PrimaryColor) + ", secondary " + Hex(c.SecondaryColor)
                              + ", keep vanilla name color " + c.KeepVanillaNameColor);
                sb.AppendLine("    color since " + Date(c.ColorSince) + ", first seen " + Date(c.FirstSeen) + ", last seen " + Date(c.LastSeen));
            }
            sb.AppendLine();
            sb.AppendLine("Events");
            // The header ends with the Events heading and its first entry, so lines appended by
            // Line follow straight on.
            sb.AppendLine("[" + Now() + "] Suggested colors: " + Colors(a.Suggestions));
            return sb.ToString();
        }

        internal static void Line(string message)
        {
            // Does nothing when no check is open, or when reached again from inside itself.
            if (_path == null || _writing)
            {
                return;
            }

            _writing = true;
            try
            {
                // Each line is stamped with local time and ends with the platform newline; the
                // same text goes to the main file and then to the clean copy.
                string line = "[" + Now() + "] " + message + Environment.NewLine;
                File.AppendAllText(_path, line, new UTF8Encoding(false));
                AppendClean(line);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not write to the debug log: " + ex.Message);
            }
            finally
            {
                _writing = false;
            }
        }

        internal static void Suggestions(string reason, IEnumerable<Color> colors)
        {
            Line(reason + ": " + Colors(colors));
        }

        /// <summary>Called while the prompt is still open; the next tick records this and ends the log.</summary>
        internal static void Closing(string result)
        {
            // Only the first request is kept; any later one before the next Tick is ignored.
            if (_path == null || _closing)
            {
                return;
            }

            _closing = true;
            _closingResult = result;
        }

        internal static void Tick()
        {
            if (!_closing)
            {
                return;
            }

            // The recorded result is written first, then Finish adds the closing line and ends the
            // log.
            Line(_closingResult);
            Finish("Prompt closed. Nothing was saved.");
        }

        /// <param name="background">Write the clean copy of the BepInEx log on the thread pool.</param>
        internal static void Finish(string message, bool background = true)
        {
            // Returns when no check is open, so a second call does nothing. Path, clean path and
            // cleaner are cleared before the BepInEx copy is written, with the cleaner kept in a
            // local, so nothing logged from then on reaches the check's files.
            if (_path == null)
            {
                return;
            }

            // The debug buttons and the command are told the check has ended before the final line
            // is written.
            PlayerPinColors.UI.ColorPanel.UnhookDebugButtons();
            DebugCheckCommand.NotifyEnded();

            Line(message);
            // The message names the clean copy only when it lasted the whole check.
            Plugin.Log.LogInfo(_cleanPath != null
                ? _command + ": debug log written to " + _path + ", with a copy for sharing at " + _cleanPath
                : _command + ": debug log written to " + _path);

            if (_listener != null)
            {
                Logger.Listeners.Remove(_listener);
            }
            UnityEngine.Application.logMessageReceived -= OnUnityLog;
            _listener = null;

            LogCleaner cleaner = _cleaner;
            _path = null;
            _cleanPath = null;
            _cleaner = null;

            if (cleaner != null)
            {
                // The cleaner built at Start, holding every player registered during the check, is
                // reused for the BepInEx log copy.
                BepInExLogCopy.Write(cleaner, Directory, background);
            }

            _command = null;
            _closing = false;
            _closingResult = null;
        }

        private static void OnUnityLog(string condition, string stackTrace, UnityEngine.LogType type)
        {
            // Only Unity exceptions whose stack trace contains this mod's name are recorded; other
            // log types and exceptions from elsewhere are ignored.
            if (type != UnityEngine.LogType.Exception)
            {
                return;
            }

            if (stackTrace == null || stackTrace.IndexOf("PlayerPinColors", StringComparison.Ordinal) < 0)
            {
                return;
            }

            Line("Exception: " + condition + Environment.NewLine + stackTrace.TrimEnd());
        }

        private static string Colors(IEnumerable<Color> colors)
        {
            string text = string.Join(", ", colors.Select(c => ColorUtil.ToHex(c)).ToArray());
            // An empty sequence gives "(none found)" rather than an empty string.
            return text.Length > 0 ? text : "(none found)";
        }

        private static string Hex(string hex)
        {
            return !string.IsNullOrEmpty(hex) ? hex : "game's color";
        }

        private static string Date(string value)
        {
            return !string.IsNullOrEmpty(value) ? value : "unknown";
        }

        private static string Now()
        {
            // Invariant culture keeps the timestamp format the same whatever the machine's locale,
            // with milliseconds to order close events.
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        /// <summary>Records warnings and errors this mod logged during the check.</summary>
        private sealed class WarningListener : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs eventArgs)
            {
                // Passes only entries from this mod's own log source at Warning, Error or Fatal;
                // the level is a flag set, so a combined level holding any of them passes too.
                if (!ReferenceEquals(eventArgs.Source, Plugin.Log))
                {
                    return;
                }

                if ((eventArgs.Level & (LogLevel.Warning | LogLevel.Error | LogLevel.Fatal)) == 0)
                {
                    return;
                }

                Line(eventArgs.Level + ": " + eventArgs.Data);
            }

            public void Dispose()
            {
            }
        }
    }
}
