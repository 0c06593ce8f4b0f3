/*
 * Runs the host example for tests in two ways. HostRun starts it inside this process and sends its
 * console output to a buffer. The test then advances it frame by frame and types commands into it.
 * HostProcess starts the built host DLL under dotnet and talks to it through standard input,
 * collecting every line it prints to standard output or standard error. Both work under the shared
 * Root folder. The static helpers on HostRun edit config files and read or seed world "42" through
 * the same WorldColorStore folder the running plug-in uses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using PlayerPinColors.Core.Persistence;
using Xunit;

// The in-process host holds the game's singletons, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PlayerPinColors.Tests
{
    /// <summary>The host example run in this process, as a listen server unless told otherwise.</summary>
    internal sealed class HostRun : IDisposable
    {
        /// <summary>
        /// One folder for the whole test run: the plug-in keeps its worlds folder once it has one,
        /// as it would in a game, so each run empties it instead of taking another.
        /// </summary>
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "ppc-tests-" + Environment.ProcessId);

        /// <summary>
        /// Read when the class is first used, which happens before any constructor redirects the
        /// console, so Dispose restores the real console and not another run's buffer.
        /// </summary>
        private static readonly TextWriter Original = System.Console.Out;
        private readonly StringWriter _text = new StringWriter();
        /// <summary>
        /// A synchronized wrapper around _text. Host code may write to it from other threads, and
        /// Output locks this same object while it reads the text.
        /// </summary>
        private readonly TextWriter _output;

        /// <summary>Starts Alice (Steam_1) on world 42, after seeding folders with <paramref name="seed"/>.</summary>
        internal HostRun(string[] args = null, Action seed = null, bool keep = false)
        {
            // Pass keep = true to start a second run on the files a previous run left behind, such
            // as saved worlds or edited config.
            if (!keep && Directory.Exists(Root))
                Directory.Delete(Root, true);
            Directory.CreateDirectory(Path.Combine(Root, "config"));
            seed?.Invoke();
            _output = TextWriter.Synchronized(_text);
            System.Console.SetOut(_output);
            // These options always come first. Passing args replaces only the default role, name
            // and platform, so a caller that passes args must give those itself. Port 0 leaves the
            // choice of port to the host.
            List<string> all = new List<string> { "--root", Root, "--port", "0", "--world", "42", "--admins", Config("admins.txt") };
            all.AddRange(args ?? new[] { "--server", "--name", "Alice", "--platform", "Steam_1" });
            Host.Host.Start(all.ToArray());
            Frames(2);
        }

        internal static string Config(params string[] parts) =>
            Path.Combine(new[] { Root, "config" }.Concat(parts).ToArray());

        internal static string MainConfig => Config("Truncated.PlayerPinColors.cfg");

        internal string Output
        {
            get
            {
                lock (_output)
                    return _text.ToString();
            }
        }

        /// <summary>Runs each line as the player types it, with the frames it asks to wait.</summary>
        internal void Do(params string[] lines)
        {
            foreach (string line in lines)
            {
                Host.Host.Handle(line);
                Frames(1);
                // Keeps running frames while the host reports pending work. There is no time limit
                // here, unlike Until, so a command whose work never finishes keeps this loop
                // running.
                while (Host.Host.Waiting > 0)
                    Frames(1);
            }
        }

        /// <summary>Everything /ui shows now.</summary>
        internal string Ui()
        {
            // Only text written after this point is returned. For example, if the buffer holds 300
            // characters before /ui, the result is everything from index 300 on.
            int start = Output.Length;
            Do("/ui");
            return Output.Substring(start);
        }

        internal void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Host.Host.Frame();
                // Each frame also waits at least 5 ms of real time, so Frames(10) takes at least
                // 50 ms.
                Thread.Sleep(5);
            }
        }

        /// <summary>Runs frames until the condition holds; false when it still doesn't after the time given.</summary>
        internal bool Until(Func<bool> done, double seconds = 10)
        {
            Stopwatch clock = Stopwatch.StartNew();
            // The condition is checked before any frame runs, so one that already holds returns
            // true at once. The time limit is checked only between frames.
            while (!done())
            {
                if (clock.Elapsed.TotalSeconds > seconds)
                    return false;
                Frames(1);
                Thread.Sleep(15);
            }
            return true;
        }

        public void Dispose()
        {
            Host.Host.Stop();
            System.Console.SetOut(Original);
        }

        internal static void SetConfig(string path, string key, string value)
        {
            string text = File.Exists(path) ? File.ReadAllText(path) : string.Empty;
            // Multiline mode makes ^ and $ match each line, and the key is escaped so a dot in it
            // matches only a dot. Every existing "key = ..." line is replaced. Otherwise the
            // setting is appended, so an empty or missing file becomes "\nkey = value\n".
            Regex line = new Regex("^" + Regex.Escape(key) + " = .*$", RegexOptions.Multiline);
            File.WriteAllText(path, line.IsMatch(text) ? line.Replace(text, key + " = " + value) : text + "\n" + key + " = " + value + "\n");
        }

        /// <summary>
        /// A new store over config/PlayerPinColors/worlds on each access, so every read sees what
        /// is on disk now.
        /// </summary>
        internal static WorldColorStore Store => new WorldColorStore(Config("PlayerPinColors", "worlds"));

        /// <summary>
        /// Reads world "42", the world the constructor passes with --world.
        /// </summary>
        internal static List<CharacterColorRecord> Saved() => Store.LoadState("42").Characters;

        internal static CharacterColorRecord SavedOf(string name) => Saved().FirstOrDefault(c => c.CharacterName == name);

        /// <summary>
        /// Sets FirstSeen, LastSeen and ColorSince to the same time, as for a character first seen
        /// with this colour at that moment.
        /// </summary>
        internal static CharacterColorRecord Record(string name, string platform, string primary, string since) =>
            new CharacterColorRecord
            {
                CharacterName = name, PlatformId = platform, PrimaryColor = primary,
                FirstSeen = since, LastSeen = since, ColorSince = since
            };

        internal static void Seed(params CharacterColorRecord[] records) => Store.Save("42", records);
    }

    /// <summary>The host example as a separate game instance, driven through its standard input.</summary>
    internal sealed class HostProcess : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();

        /// <summary>
        /// Unlike HostRun, only --root is added here, so args must hold every other option the host
        /// needs.
        /// </summary>
        internal HostProcess(string root, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "PlayerPinColors.Host.dll"));
            start.ArgumentList.Add("--root");
            start.ArgumentList.Add(root);
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            _process = Process.Start(start);
            _process.OutputDataReceived += (_, e) => Add(e.Data);
            // Standard error goes into the same list as standard output. The two streams arrive on
            // separate callbacks, so their relative order is not guaranteed.
            _process.ErrorDataReceived += (_, e) => Add(e.Data);
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        internal string Output
        {
            get
            {
                lock (_lines)
                    return string.Join("\n", _lines);
            }
        }

        internal bool Has(string text) => Output.Contains(text);

        internal void Send(params string[] lines)
        {
            foreach (string line in lines)
                _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
        }

        private void Add(string line)
        {
            // A null line arrives when a stream closes and is not stored.
            if (line != null)
            {
                lock (_lines)
                    _lines.Add(line);
            }
        }

        public void Dispose()
        {
            try
            {
                // Asks the host to quit and closes its input. If it is still running after 5
                // seconds, it is killed together with any child processes.
                Send("/quit");
                _process.StandardInput.Close();
                if (!_process.WaitForExit(5000))
                    _process.Kill(true);
            }
            catch (Exception)
            {
                // Already gone.
            }
            _process.Dispose();
        }
    }
}
