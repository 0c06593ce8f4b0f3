/*
 * Drives an in-process or separate server with separate client processes through network jobs, and
 * checks the results in saved files, process output and the plugin API. The first job starts its
 * own server process on a port the system picks and reads that port back from the log. The other
 * jobs use an in-process HostRun server, which clients reach at ZNet.m_serverPort through Client.
 * Clients get console lines through Send. Each client's files live under a directory named after
 * its character. Every check polls and yields false on timeout, so the Assert carries the failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using PlayerPinColors.Core.Persistence;
using UnityEngine;
using Xunit;

namespace PlayerPinColors.Tests
{
    /// <summary>Jobs between a server and its clients: each client is a separate host example process.</summary>
    public class NetworkJobTests
    {
        /// <summary>
        /// Polls done every 50 ms until it is true, or returns false once more than the given
        /// seconds have passed. done is checked before the clock, so a condition already true
        /// returns at once. The last check can fall up to one sleep after the deadline.
        /// </summary>
        private static bool Wait(Func<bool> done, double seconds = 20)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed.TotalSeconds > seconds)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// Only fits jobs with an in-process HostRun server, since it connects to that server's
        /// port.
        /// </summary>
        private static HostProcess Client(string name, string platform) =>
            new HostProcess(Path.Combine(HostRun.Root, name), "--connect", "localhost:" + ZNet.m_serverPort, "--name", name, "--platform", platform);

        /// <summary>
        /// Opens the map and the colour panel, then sets the primary swatch to 00FF00 and, after a
        /// wait, the secondary swatch to 0000FF. The saved-record check expects exactly these two
        /// values.
        /// </summary>
        private static readonly string[] PickGreenAndBlue =
        {
            "/map", "/click Truncated.PlayerPinColors.MapButton", "/click Primary color Swatch", "/type Hex 00FF00",
            "/click Done", "/wait 45", "/click Secondary color Swatch", "/type Hex 0000FF", "/click Done"
        };

        [Fact]
        public void AColourChosenOnAClientIsSavedByTheServerAndShownOnEveryonesMap()
        {
            // Clears directories left by an earlier run, so a stale world file or log cannot
            // satisfy the waits.
            string root = Path.Combine(HostRun.Root, "processes");
            if (Directory.Exists(root))
                Directory.Delete(root, true);
            using HostProcess server = new HostProcess(Path.Combine(root, "server"),
                "--server", "--port", "0", "--world", "42", "--name", "Alice", "--platform", "Steam_1");
            // With --port 0 the real port is known only from this log line, and clients may not
            // connect before it appears.
            Assert.True(Wait(() => server.Has("Server listening on port ")));
            // Group 1 holds the digits. For example, "Server listening on port 2456" gives "2456".
            string port = Regex.Match(server.Output, @"listening on port (\d+)").Groups[1].Value;
            using HostProcess bob = new HostProcess(Path.Combine(root, "bob"), "--connect", "localhost:" + port, "--name", "Bob", "--platform", "Steam_2");
            Assert.True(Wait(() => bob.Has("Connected")));

            bob.Send(PickGreenAndBlue);
            WorldColorStore store = new WorldColorStore(Path.Combine(root, "server", "config", "PlayerPinColors", "worlds"));
            // World "42" matches the --world argument. The wait passes only once a Bob record
            // holds both colours, so a record with just the primary keeps it polling.
            Assert.True(Wait(() => store.LoadState("42").Characters.Any(c => c is { CharacterName: "Bob", PrimaryColor: "#00FF00", SecondaryColor: "#0000FF" })));

            // A player who joins later gets Bob's colours from the server's snapshot.
            using HostProcess carol = new HostProcess(Path.Combine(root, "carol"), "--connect", "localhost:" + port, "--name", "Carol", "--platform", "Steam_3");
            // The line /ui prints for Bob's pin. It must appear on a later joiner's map and on the
            // server's, so the colours travelled through the server.
            const string BobsPin = "PlayerPin Bob: image mapicon_player #00FF00/#0000FF [#00FF00FF";
            carol.Send("/map", "/wait 30", "/ui");
            server.Send("/map", "/wait 30", "/ui");
            // The combined output is the failure message, so a failing run shows what each map
            // printed.
            Assert.True(Wait(() => carol.Has(BobsPin) && server.Has(BobsPin)), carol.Output + server.Output);
        }

        [Fact]
        public void AClientJoiningOnTheGameColoursGetsItsSavedColoursBack()
        {
            List<long> changed = new List<long>();
            Action<long> handler = changed.Add;
            // ColorsChanged is static, so the handler is removed in finally rather than left
            // attached for later jobs.
            PlayerPinColorsApi.ColorsChanged += handler;
            try
            {
                using HostRun server = new HostRun(seed: () => HostRun.Seed(HostRun.Record("Bob", "Steam_2", "#00FF00", "2020-01-01T00:00:00Z")));
                // Named by platform id and lower-cased name, under the client's root rather than
                // the server's.
                string bobsFile = Path.Combine(HostRun.Root, "Bob", "config", "PlayerPinColors", "characters", "Steam_2_bob.cfg");
                using HostProcess bob = Client("Bob", "Steam_2");

                // Passes once the server's saved primary has reached Bob's client and been written
                // into his file in eight-digit form.
                Assert.True(server.Until(() => File.Exists(bobsFile) && File.ReadAllText(bobsFile).Contains("Player Primary Color = 00FF00FF"), 20));
                // Single fails unless exactly one peer is connected. Bob is the only client.
                long bobsId = ZNet.instance.GetPeers().Single().m_uid;
                Assert.True(PlayerPinColorsApi.TryGetColors(bobsId, out Color? primary, out _));
                Assert.Equal("00FF00", ColorUtility.ToHtmlStringRGB(primary.Value));
                Assert.Contains(bobsId, changed);
            }
            finally
            {
                PlayerPinColorsApi.ColorsChanged -= handler;
            }
        }

        [Fact]
        public void AnAdminClientForgetsACharacterOnEveryPlatform()
        {
            using HostRun server = new HostRun(seed: () =>
            {
                // Steam_2 is Bob's client platform, which makes him an admin. The seeded Bob uses
                // Steam_9, so after login the world holds two Bobs.
                File.WriteAllText(HostRun.Config("admins.txt"), "Steam_2\n");
                HostRun.Seed(HostRun.Record("Bob", "Steam_9", "#00FF00", "2020-01-01T00:00:00Z"),
                    HostRun.Record("Carl", "Steam_3", "#0000FF", "2021-01-01T00:00:00Z"));
            });
            using HostProcess bob = Client("Bob", "Steam_2");
            Assert.True(server.Until(() => HostRun.Saved().Count(c => c.CharacterName == "Bob") == 2, 20));

            // Two completion requests around a wait, then a bare ppc_forget that prints the usage,
            // then a forget typed in lower case.
            bob.Send("/complete ppc_forget", "/wait 15", "/complete ppc_forget", "ppc_forget", "ppc_forget bob");
            // Both Bob records go, though the name was lower case and no platform was given.
            Assert.True(server.Until(() => bob.Has("Removed the saved colors of 2 character(s) named bob."), 20), bob.Output);
            // Completions include the host's own character next to the seeded ones.
            Assert.Contains("Completions: Alice, Bob, Carl", bob.Output);
            Assert.Contains("Usage: ppc_forget <character name> [platform id]", bob.Output);
            Assert.Null(HostRun.SavedOf("Bob"));
            server.Do("ppc_admin");
            Assert.DoesNotContain("Row Bob", server.Ui());
        }

        [Fact]
        public void ANonAdminClientIsRefusedTheAdminCommands()
        {
            using HostRun server = new HostRun(seed: () => HostRun.Seed(HostRun.Record("Carl", "Steam_3", "#0000FF", "2021-01-01T00:00:00Z")));
            using HostProcess bob = Client("Bob", "Steam_2");
            // Waits for Bob's login to produce his record before he tries the commands.
            Assert.True(server.Until(() => HostRun.SavedOf("Bob") != null, 20));

            bob.Send("ppc_forget Carl", "ppc_admin", "ppc_colorcheck", "/wait 15", "/complete ppc_forget", "/ui");
            Assert.True(server.Until(() => bob.Has("Completions:"), 20));
            Assert.Contains("Only admins can forget saved pin colors.", bob.Output);
            Assert.Contains("Only admins can manage saved pin colors.", bob.Output);
            Assert.Contains("Only admins can use the Player Pin Colors debug commands.", bob.Output);
            // The appended newline lets an empty completion list at the very end of the output
            // still match.
            Assert.Contains("Completions: \n", bob.Output + "\n");
            Assert.DoesNotContain("ColorPicker", bob.Output);
            // The refused forget left Carl's record in place.
            Assert.NotNull(HostRun.SavedOf("Carl"));
        }

        [Fact]
        public void TheServerRelaysItsWarningsToAnAdminRunningACheck()
        {
            using HostRun server = new HostRun(seed: () => File.WriteAllText(HostRun.Config("admins.txt"), "Steam_2\n"));
            using HostProcess bob = Client("Bob", "Steam_2");
            Assert.True(server.Until(() => HostRun.SavedOf("Bob") != null, 20));
            bob.Send("ppc_colorcheck");
            // The check's prompt must be open before the failure, so the relayed warning lands in
            // its log.
            Assert.True(server.Until(() => bob.Has("test prompt opened"), 20));

            // The server can no longer save its world file, and says so.
            Directory.CreateDirectory(HostRun.Config("PlayerPinColors", "worlds", "42.json.tmp"));
            server.Do("ppc_colors", "/click Primary color Swatch", "/type Hex 00FF00", "/click Done");
            string log = Path.Combine(HostRun.Root, "Bob", "config", "PlayerPinColors", "debug", "ppc_colorcheck.log");
            // The log's current text is the failure message.
            Assert.True(server.Until(() => File.ReadAllText(log).Contains("Server Warning: Could not"), 20), File.ReadAllText(log));
        }
    }
}
