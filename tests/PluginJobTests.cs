/*
 * Runs the jobs for one listen host started in process by HostRun: loading and unloading,
 * hand-edited files, the colour panel, the admin window, the debug check, window placement and the
 * public API. Each job drives the host with console lines and /click, /type, /drag or /key
 * commands through Do. It then reads either the UI tree printed by Ui or the files under the
 * host's config directory. Waits go through host.Until, which takes a timeout in seconds and
 * yields false instead of throwing. ScreenRect turns one printed UI line into four numbers for the
 * layout checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Jotunn.Managers;
using PlayerPinColors.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PlayerPinColors.Tests
{
    /// <summary>The jobs a player or admin runs on one game instance, a listen host started by the host example.</summary>
    public class PluginJobTests
    {
        private const string MapButton = "Truncated.PlayerPinColors.MapButton";

        /// <summary>The screen rectangle /ui printed for the first object whose path ends so.</summary>
        internal static float[] ScreenRect(string ui, string pathEnd)
        {
            // Matches the escaped path end, then any text, then " at (x1,y1)-(x2,y2)" with whole,
            // possibly negative numbers. The first matching line wins.
            Match match = Regex.Match(ui, Regex.Escape(pathEnd) + @": .* at \((-?\d+),(-?\d+)\)-\((-?\d+),(-?\d+)\)");
            Assert.True(match.Success, pathEnd + " is not shown");
            // Returns the groups in order. For example, "... at (210,904)-(266,960)" gives [210,
            // 904, 266, 960]. The invariant culture keeps parsing independent of the machine's
            // locale.
            return Enumerable.Range(1, 4).Select(i => float.Parse(match.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray();
        }

        [Fact]
        public void LoadingWritesTheSettingsAndCommandsAndUnloadingUndoesThem()
        {
            // Fetched before the host starts so the same method can be checked for patches after
            // disposal.
            System.Reflection.MethodBase start = AccessTools.Method(typeof(Minimap), "Start");
            using (HostRun host = new HostRun())
            {
                string config = File.ReadAllText(HostRun.MainConfig);
                // Exactly these two section headers, in this order.
                Assert.Equal(new[] { "[1 - Interface]", "[2 - Administration]" }, Regex.Matches(config, @"^\[.*\]", RegexOptions.Multiline).Select(m => m.Value));
                // Counts lines that start with a capital letter and contain " = ", so adding or
                // dropping a setting changes the count.
                Assert.Equal(7, Regex.Matches(config, "^[A-Z][^=\n]* = ", RegexOptions.Multiline).Count);
                // Passes when all five plugin commands are registered, whatever other commands
                // exist.
                Assert.Subset(CommandManager.Instance.CustomCommands.Select(c => c.Name).ToHashSet(),
                    new HashSet<string> { "ppc_colors", "ppc_forget", "ppc_admin", "ppc_colorcheck", "ppc_enforcedcheck" });
                Assert.Contains("Truncated.PlayerPinColors", Harmony.GetPatchInfo(start).Owners);
            }

            // After unloading, GetPatchInfo may return null when no patches remain on the method,
            // hence the empty fallback.
            Assert.DoesNotContain("Truncated.PlayerPinColors", (IEnumerable<string>)Harmony.GetPatchInfo(start)?.Owners ?? new string[0]);
            // Unloading also clears the value stored in the AppDomain under this key.
            Assert.Null(AppDomain.CurrentDomain.GetData("Truncated.PlayerPinColors.MyColorsCommandHandler"));
            // The record saved while loaded stays after unloading.
            Assert.Equal("Steam_1", HostRun.SavedOf("Alice").PlatformId);
        }

        [Fact]
        public void ACharacterFileEditedByHandIsPickedUpAndSentToTheServer()
        {
            using HostRun host = new HostRun();
            string file = HostRun.Config("PlayerPinColors", "characters", "Steam_1_alice.cfg");
            Assert.Contains("Player Primary Color = FFFFFF00", File.ReadAllText(file));

            // Edited on disk while the host runs, with no command telling the plugin to reload.
            HostRun.SetConfig(file, "Player Primary Color", "3366CCFF");

            // The saved record holds #RRGGBB without the alpha byte.
            Assert.True(host.Until(() => HostRun.SavedOf("Alice").PrimaryColor == "#3366CC", 3));
        }

        [Fact]
        public void EditedSettingsMoveTheButtonAndTheOwnMarkerFollowsColorizeYourMapIcon()
        {
            using HostRun host = new HostRun(seed: () => File.WriteAllText(
                Path.Combine(Directory.CreateDirectory(HostRun.Config("PlayerPinColors", "characters")).FullName, "Steam_1_alice.cfg"),
                "[My Colors]\nPlayer Primary Color = 3366CCFF\n"));
            host.Do("ppc_colors");
            string ui = host.Ui();
            Assert.Contains("large/map/player_marker: image none #3366CCFF", ui);
            Assert.Equal("3366CC", ColorUtility.ToHtmlStringRGB(Minimap.instance.m_smallMarker.GetComponent<Image>().color));
            // The own colour shows on the large marker, the small marker, and in the name of the
            // public-position sprite.
            Assert.Contains("#3366CC", ((Image)Minimap.instance.m_publicPosition.graphic).sprite.name);

            HostRun.SetConfig(HostRun.MainConfig, "Map Button Anchor Point", "TopLeft");
            HostRun.SetConfig(HostRun.MainConfig, "Map Button Offset", "{\"x\":10,\"y\":-20}");
            // The rectangle reads (left,bottom)-(right,top) with y growing upward. Left is
            // 200+10=210 and top is 980-20=960, and the 56-unit square button gives 266 and 904.
            HostRun.SetConfig(HostRun.MainConfig, "Colorize Your Map Icon", "false");

            // The map image spans (200,100)-(1720,980); the button's top-left sits 10 right of and 20 below its top-left.
            Assert.True(host.Until(() => ScreenRect(host.Ui(), MapButton).SequenceEqual(new[] { 210f, 904f, 266f, 960f }), 3));
            // With colorizing off, the marker no longer carries #3366CC.
            Assert.Contains("large/map/player_marker: image none #FFEB04FF", host.Ui());
        }

        [Fact]
        public void TheMapButtonOpensAPanelThatPicksPreviewsAndResetsTheColours()
        {
            using HostRun host = new HostRun();
            host.Do("/map", "/click " + MapButton);
            string ui = host.Ui();
            // Bottom-right of the map image, offset (-100, 125).
            Assert.Equal(new[] { 1564f, 225f, 1620f, 281f }, ScreenRect(ui, MapButton));
            Assert.Contains("large/map/player_marker: image none #FF0000FF", ui);
            // Nothing is saved yet, so the swatch reads Default.
            Assert.Contains("Primary color Swatch/Text: text \"Default\"", ui);

            host.Do("/click Primary color Swatch", "/type Hex 00FF00");
            // The preview follows the picker before Done, while the save waits for Done.
            Assert.Contains("Panel/Preview: image  [#00FF00FF", host.Ui());
            host.Do("/click Done");
            Assert.True(host.Until(() => HostRun.SavedOf("Alice").PrimaryColor == "#00FF00", 5));
            // The panel's Toggle clears KeepVanillaNameColor, as the saved record shows.
            host.Do("/click Secondary color Swatch", "/type Hex 0000FF", "/click Done", "/click Truncated.PlayerPinColors.Panel/Toggle");
            Assert.True(host.Until(() => HostRun.SavedOf("Alice") is { PrimaryColor: "#00FF00", SecondaryColor: "#0000FF", KeepVanillaNameColor: false }, 5));
            ui = host.Ui();
            // The preview lists the primary first and the secondary last, and the name text takes
            // the primary.
            Assert.Contains("Panel/Preview: image  [#00FF00FF #19140FFF #0000FFFF]", ui);
            Assert.Contains("Panel/Text: text \"Alice\" #00FF00FF", ui);

            host.Do("/click Reset");
            // Reset saves an empty primary, which the swatch shows as Default again.
            Assert.True(host.Until(() => HostRun.SavedOf("Alice").PrimaryColor == string.Empty, 5));
            Assert.Contains("Primary color Swatch/Text: text \"Default\"", host.Ui());
            host.Do("/click Close");
            Assert.DoesNotContain("Truncated.PlayerPinColors.Panel", host.Ui());
        }

        [Fact]
        public void PpcColorsOpensThePanelInAWorldAndSaysWhyNotOutsideOne()
        {
            using (HostRun host = new HostRun())
            {
                host.Do("ppc_colors");
                Assert.Equal(Minimap.MapMode.Large, Minimap.instance.m_mode);
                Assert.Contains("Truncated.PlayerPinColors.Panel: image", host.Ui());
            }

            // A dedicated host has no local world, so the command only prints why.
            using (HostRun dedicated = new HostRun(new[] { "--dedicated" }))
            {
                dedicated.Do("ppc_colors");
                Assert.Contains("Player Pin Colors is unavailable until you enter a world.", dedicated.Output);
            }
        }

        [Fact]
        public void TheAdminWindowListsSelectsAndDeletesAfterASecondClick()
        {
            using HostRun host = new HostRun(seed: () => HostRun.Seed(
                HostRun.Record("Bob", "Steam_2", "#00FF00", "2020-01-01T00:00:00Z"),
                HostRun.Record("Carl", "Steam_3", "#0000FF", "2021-01-01T00:00:00Z")));
            host.Do("ppc_admin");
            string ui = host.Ui();
            // Two seeded records plus the host's own character make three.
            Assert.Contains("3 saved character(s) in this world.", ui);
            // The host's row reads Online, while seeded rows show their platform id.
            Assert.Contains("Row Alice/Text: text \"Online\"", ui);
            Assert.Contains("Row Bob/Color: image none #00FF00FF", ui);
            Assert.Contains("Row Bob/Text: text \"Steam_2\"", ui);

            // The first click only arms the delete and names the count.
            host.Do("/click Row Bob/Toggle", "/click Truncated.PlayerPinColors.AdminPanel/Button");
            Assert.Contains("text \"Click again to delete 1\"", host.Ui());
            // The second click deletes from both the window and the saved world.
            host.Do("/click Truncated.PlayerPinColors.AdminPanel/Button");
            ui = host.Ui();
            Assert.DoesNotContain("Row Bob", ui);
            Assert.Contains("Removed the saved colors of 1 character(s).", ui);
            Assert.Null(HostRun.SavedOf("Bob"));

            // The header toggle selects both remaining rows.
            host.Do("/click Header/Toggle");
            Assert.Contains("text \"Delete selected (2)\"", host.Ui());
            // Escape must close the window and release Jotunn's input block.
            host.Do("/click Refresh", "/key Escape", "/wait 2");
            Assert.DoesNotContain("AdminPanel", host.Ui());
            Assert.False(GUIManager.InputBlocked);
            host.Do("ppc_admin", "/click Truncated.PlayerPinColors.AdminPanel/Close");
            Assert.DoesNotContain("AdminPanel", host.Ui());
        }

        [Fact]
        public void TheColourCheckWritesADebugLogAndCopiesWithNamesMasked()
        {
            using HostRun host = new HostRun(seed: () => HostRun.Seed(
                HostRun.Record("Bob", "Steam_2", "#00FF00", "2020-01-01T00:00:00Z"),
                HostRun.Record("Carl", "Steam_3", "#0000FF", "2021-01-01T00:00:00Z")));
            // A fresh Chat as the terminal is refused, because the check runs only from the
            // console.
            CommandManager.Instance.CustomCommands.First(c => c.Name == "ppc_colorcheck")
                .Run(new string[0], new GameObject("Chat").AddComponent<Chat>());
            Assert.Contains("ppc_colorcheck only works in the console (F5).", host.Output);

            host.Do("ppc_colorcheck");
            Assert.True(ColorPanel.PickerOpen);
            string debug = HostRun.Config("PlayerPinColors", "debug");
            string log = File.ReadAllText(Path.Combine(debug, "ppc_colorcheck.log"));
            // Names in the raw log sit between the Unicode first-strong-isolate and
            // pop-directional-isolate marks, with the platform id unmasked.
            Assert.Contains("\u2068Bob\u2069 (Steam_2)", log);
            Assert.Contains("\u2068Carl\u2069 (Steam_3)", log);
            // The colour is only logged, so the saved primary checked at the end stays empty.
            host.Do("/type Hex 123456", "/click Done");

            // The copied game log is waited for last, and then the check's own clean log is read.
            Assert.True(host.Until(() => File.Exists(Path.Combine(debug, "LogOutput_clean.log"))));
            string clean = File.ReadAllText(Path.Combine(debug, "ppc_colorcheck_clean.log"));
            Assert.Contains("Chose #123456 in the picker (not saved).", clean);
            // Masked names and ids become numbered placeholders.
            Assert.Contains("Character2 (PlatformID2)", clean);
            string copy = File.ReadAllText(Path.Combine(debug, "LogOutput_clean.log"));
            // Neither the clean log nor the copy may hold a character name or the platform prefix,
            // in any letter case.
            foreach (string secret in new[] { "Alice", "Bob", "Carl", "Steam_" })
            {
                Assert.DoesNotContain(secret, clean, StringComparison.OrdinalIgnoreCase);
                Assert.DoesNotContain(secret, copy, StringComparison.OrdinalIgnoreCase);
            }
            // The game's own log keeps the real names, isolate marks included.
            Assert.Contains("Created Steam_1_\u2068alice\u2069.cfg for \u2068Alice\u2069's colors.", File.ReadAllText(Path.Combine(HostRun.Root, "LogOutput.log")));
            Assert.Equal(string.Empty, HostRun.SavedOf("Alice").PrimaryColor);
        }

        [Fact]
        public void DraggedWindowsStayOnScreenAndCustomWindowsTakeTheGameScale()
        {
            using HostRun host = new HostRun(new[] { "--server", "--name", "Alice", "--platform", "Steam_1", "--screen", "2560x1440" });
            host.Do("ppc_admin", "/drag Truncated.PlayerPinColors.AdminPanel -5000 3000");
            string ui = host.Ui();
            Assert.Contains("scale 1.33", ui.Split('\n').First(l => l.Contains("AdminPanel: ")));
            float[] admin = ScreenRect(ui, "Truncated.PlayerPinColors.AdminPanel");
            // Dragged far left and up, the admin window is held with its left edge at 0 and its
            // top at the screen height 1440.
            Assert.Equal((0f, 1440f), (admin[0], admin[3]));

            host.Do("/click Truncated.PlayerPinColors.AdminPanel/Close", "ppc_colors", "/drag Truncated.PlayerPinColors.Panel 5000 -5000",
                "/click Primary color Swatch", "/drag ColorPicker 5000 -5000");
            ui = host.Ui();
            float[] panel = ScreenRect(ui, "Truncated.PlayerPinColors.Panel");
            // Dragged far right and down, the panel stops with its right edge at the screen width
            // 2560 and its bottom at 0.
            Assert.Equal((2560f, 0f), (panel[2], panel[1]));
            Assert.Equal(2560f, ScreenRect(ui, "ColorPicker")[2]);
            // The picker also stops at the right edge and stays above the screen bottom.
            Assert.True(ScreenRect(ui, "ColorPicker")[1] >= 0f);
        }

        [Fact]
        public void TheApiReportsTheLocalPlayersColoursAndRaisesColorsChanged()
        {
            List<long> changed = new List<long>();
            Action<long> handler = changed.Add;
            // The static event handler is removed in finally so it cannot outlive the job.
            PlayerPinColorsApi.ColorsChanged += handler;
            try
            {
                using HostRun host = new HostRun();
                host.Do("ppc_colors", "/click Primary color Swatch", "/type Hex 00FF00", "/click Done");
                // Waits for the API's local primary to be set after Done.
                Assert.True(host.Until(() => PlayerPinColorsApi.LocalPrimaryColor.HasValue));

                Assert.True(PlayerPinColorsApi.TryGetPrimaryColor(Player.m_localPlayer, out Color primary));
                Assert.Equal("00FF00", ColorUtility.ToHtmlStringRGB(primary));
                // No secondary was picked, so none is reported.
                Assert.False(PlayerPinColorsApi.TryGetSecondaryColor(Player.m_localPlayer, out _));
                Assert.True(PlayerPinColorsApi.TryGetColors(ZNet.GetUID(), out Color? own, out Color? secondary));
                // Lookup by the local UID gives the same primary and a null secondary.
                Assert.Equal((primary, (Color?)null), (own.Value, secondary));
                Assert.Contains(ZNet.GetUID(), changed);
            }
            finally
            {
                PlayerPinColorsApi.ColorsChanged -= handler;
            }
        }
    }
}
