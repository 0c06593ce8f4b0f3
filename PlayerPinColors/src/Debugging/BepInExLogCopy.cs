/*
 * Writes a cleaned copy of BepInEx's disk log into a given folder, using a LogCleaner the caller
 * has already filled. Write flushes BepInEx's disk listeners, picks the newest LogOutput.log file
 * and then runs the copy either on the thread pool or inline. WriteCopy reads the whole log while
 * BepInEx may still hold it open, passes the text through the cleaner and stores the result under
 * a fixed name by way of a uniquely named temporary file. Failures are logged as warnings rather
 * than thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using PlayerPinColors.Core.Logging;

namespace PlayerPinColors.Debugging
{
    /// <summary>A clean copy of BepInEx's own log, made when one of our debug modes ends.</summary>
    internal static class BepInExLogCopy
    {
        internal const string CleanFileName = "LogOutput_clean.log";

        // A log larger than this is not copied.
        private const long MaxBytes = 64L * 1024 * 1024;

        /// <summary>
        /// The flush runs on the calling thread before any work is queued, so lines already logged
        /// are on disk when the copy reads the file; with background false the copy is finished
        /// before Write returns.
        /// </summary>
        internal static void Write(LogCleaner cleaner, string folder, bool background = true)
        {
            FlushBepInExLog();

            string source = FindLogFile();
            if (source == null)
            {
                Plugin.Log.LogWarning("Could not find BepInEx's LogOutput.log, so no clean copy was written.");
                return;
            }

            if (background)
            {
                ThreadPool.QueueUserWorkItem(_ => WriteCopy(cleaner, source, folder));
            }
            else
            {
                WriteCopy(cleaner, source, folder);
            }
        }

        private static void WriteCopy(LogCleaner cleaner, string source, string folder)
        {
            string destination = Path.Combine(folder, CleanFileName);
            // The Guid suffix keeps two overlapping copies, such as a queued one and an inline
            // one, from writing the same temporary file.
            string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";

            try
            {
                // The length is read at this moment; 64 MB is 67,108,864 bytes, and the warning
                // prints MaxBytes / 1024 / 1024 = 64.
                if (new FileInfo(source).Length > MaxBytes)
                {
                    Plugin.Log.LogWarning(
                        Path.GetFileName(source) + " is over " + (MaxBytes / 1024 / 1024) + " MB, so no clean copy was written.");
                    return;
                }

                string original;
                // FileShare.ReadWrite and Delete let this open succeed while BepInEx still has the
                // file open for writing.
                using (FileStream stream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    original = reader.ReadToEnd();
                }

                Directory.CreateDirectory(folder);
                // UTF8Encoding(false) writes no byte order mark.
                File.WriteAllText(temporary, cleaner.Clean(original), new UTF8Encoding(false));

                // The copy is written to a temporary file first and only then replaces the old one.
                if (File.Exists(destination))
                {
                    File.Delete(destination);
                }

                File.Move(temporary, destination);
                Plugin.Log.LogInfo("Clean copy of the BepInEx log written to " + destination);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not write the clean copy of the BepInEx log: " + ex.Message);
            }
            finally
            {
                // Removes the temporary file when a step after it was written failed; after a
                // successful Move it no longer exists and nothing is deleted.
                try
                {
                    if (File.Exists(temporary))
                    {
                        File.Delete(temporary);
                    }
                }
                catch (IOException)
                {
                    // Nothing useful to do; the next copy writes its own uniquely named file.
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        /// <summary>
        /// Flushes BepInEx's disk log so the copy includes the lines logged just before it.
        /// </summary>
        private static void FlushBepInExLog()
        {
            try
            {
                foreach (DiskLogListener listener in Logger.Listeners.OfType<DiskLogListener>())
                {
                    listener.LogWriter?.Flush();
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not flush the BepInEx log: " + ex.Message);
            }
        }

        private static string FindLogFile()
        {
            if (!Directory.Exists(Paths.BepInExRootPath))
            {
                return null;
            }

            // Any file whose name starts with LogOutput.log counts, except .tmp files; the most
            // recently written one is chosen, and null comes back when none match.
            return Directory.GetFiles(Paths.BepInExRootPath, "LogOutput.log*")
                .Where(path => !path.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
        }
    }
}
