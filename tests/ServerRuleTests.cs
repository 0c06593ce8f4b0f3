/*
 * Checks the server's colour rules on a listen host whose world file and config are written before
 * start. It covers refusal of a primary too close to another character's, fallback to saved
 * colours, the scope of the check, the review that flags later claimants, and the timestamps in
 * each record. Enforce and WriteOwnColors prepare the main config and the host's character file
 * inside the seed. Pick drives the colour panel, while OwnPrimary and HostRun.SavedOf read back
 * the live and saved primaries. Across these jobs, the record seeded with the earlier timestamp
 * keeps a contested colour.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PlayerPinColors.Core.Persistence;
using PlayerPinColors.UI;
using UnityEngine;
using Xunit;

namespace PlayerPinColors.Tests
{
    /// <summary>
    /// The server's rules for proposals, the review of all colours and the saved records, on a listen
    /// host whose world file is seeded with offline characters. #3366CC and #4477CC are 13 ΔE apart.
    /// </summary>
    public class ServerRuleTests
    {
        private const string Old = "2020-01-01T00:00:00Z";
        private const string Later = "2021-01-01T00:00:00Z";

        /// <summary>
        /// Replaces the whole main config, so every other setting takes its default.
        /// </summary>
        private static void Enforce() => File.WriteAllText(HostRun.MainConfig, "[2 - Administration]\nEnforce Unique Primary Colors = true\n");

        /// <summary>
        /// Writes the host's character file, with the secondary FFFFFF00 unless one is given.
        /// </summary>
        private static void WriteOwnColors(string primary, string secondary = "FFFFFF00") => File.WriteAllText(
            Path.Combine(Directory.CreateDirectory(HostRun.Config("PlayerPinColors", "characters")).FullName, "Steam_1_alice.cfg"),
            $"[My Colors]\nPlayer Primary Color = {primary}\nPlayer Secondary Color = {secondary}\n");

        /// <summary>
        /// The live own primary as #RRGGBB, empty while none is set.
        /// </summary>
        private static string OwnPrimary => ColorUtil.ToHex(ColorUtil.Own.Primary);

        /// <summary>
        /// Opens the panel by command and confirms a hex on the primary swatch.
        /// </summary>
        private static void Pick(HostRun host, string hex) =>
            host.Do("ppc_colors", "/click Primary color Swatch", "/type Hex " + hex, "/click Done");

        [Fact]
        public void ACloseColourIsRefusedWithSuggestionsKeepingTheLiveOneAndASuggestionIsTaken()
        {
            using HostRun host = new HostRun(seed: () =>
            {
                Enforce();
                HostRun.Seed(HostRun.Record("Carl", "Steam_3", "#3366CC", Old));
                // FF00FF is far from Carl's colour, so the login proposal is accepted.
                WriteOwnColors("FF00FFFF");
            });
            Assert.True(host.Until(() => HostRun.SavedOf("Alice")?.PrimaryColor == "#FF00FF"));

            // 3366CD lies next to Carl's earlier 3366CC and is refused.
            Pick(host, "3366CD");
            Assert.True(host.Until(() => host.Ui().Contains("Blocks/Suggested color ")));
            string ui = host.Ui();
            Assert.InRange(Regex.Matches(ui, "Blocks/Suggested color [0-9A-F]{6}: ").Count, 1, 5);
            Assert.True(ColorPanel.PickerOpen);
            // A refusal keeps both the live and the saved primary at FF00FF.
            Assert.Equal(("#FF00FF", "#FF00FF"), (OwnPrimary, HostRun.SavedOf("Alice").PrimaryColor));
            host.Do("/hover Refresh suggestions");
            Assert.Contains("Tooltip/Text: text \"Refresh Color Suggestions\"", host.Ui());

            // Takes the first suggestion from the same UI dump.
            string suggestion = Regex.Match(ui, "Suggested color ([0-9A-F]{6})").Groups[1].Value;
            host.Do("/click Suggested color " + suggestion);
            Assert.True(host.Until(() => HostRun.SavedOf("Alice").PrimaryColor == "#" + suggestion));
        }

        [Fact]
        public void ARefusedFirstProposalFallsBackToTheSavedColoursWhenTheyAreFree()
        {
            using HostRun host = new HostRun(seed: () =>
            {
                Enforce();
                // Alice's saved #00FF00 is free, while her file's 3366CD clashes with Carl's
                // earlier claim.
                HostRun.Seed(HostRun.Record("Carl", "Steam_3", "#3366CC", Old), HostRun.Record("Alice", "Steam_1", "#00FF00", Later));
                WriteOwnColors("3366CDFF");
            });

            // The refused file colour falls back to the saved one without opening the picker.
            Assert.True(host.Until(() => OwnPrimary == "#00FF00"));
            Assert.Equal("#00FF00", HostRun.SavedOf("Alice").PrimaryColor);
            Assert.False(ColorPanel.PickerOpen);
        }

        [Fact]
        public void OfflineCharactersHoldTheirColoursOnlyInTheAllSavedCharactersScope()
        {
            using HostRun host = new HostRun(seed: () =>
            {
                Enforce();
                HostRun.Seed(HostRun.Record("Carl", "Steam_3", "#3366CC", Old));
            });
            Pick(host, "3366CD");
            Assert.True(host.Until(() => host.Ui().Contains("Blocks/Suggested color ")));
            // Alice had no saved primary, and the refusal leaves it empty.
            Assert.Equal(string.Empty, HostRun.SavedOf("Alice").PrimaryColor);

            host.Do("/click Cancel");
            // Carl is offline, so under this scope the same colour passes.
            HostRun.SetConfig(HostRun.MainConfig, "Check Unique Colors Against", "OnlineCharactersOnly");
            // Waits for the reload so the next pick is judged under the new scope.
            Assert.True(host.Until(() => host.Output.Contains("Reloaded 1 setting(s) from Truncated.PlayerPinColors.cfg.")));
            Pick(host, "3366CD");
            Assert.True(host.Until(() => HostRun.SavedOf("Alice").PrimaryColor == "#3366CD"));
        }

        [Fact]
        public void TheReviewFlagsLaterClaimsButNotOwnCharactersAndPromptsThoseOnline()
        {
            using HostRun host = new HostRun(seed: () =>
            {
                // Carl claims #3366CC first, and Dave and Alice later claim #4477CC, 13 ΔE away.
                // Finn sits 28 ΔE from Carl. Erik and Erika hold nearly equal colours on the same
                // platform.
                HostRun.Seed(HostRun.Record("Carl", "Steam_3", "#3366CC", Old), HostRun.Record("Dave", "Steam_4", "#4477CC", Later),
                    HostRun.Record("Alice", "Steam_1", "#4477CC", Later), HostRun.Record("Finn", "Steam_6", "#9358B9", Later),
                    HostRun.Record("Erik", "Steam_5", "#AA0000", Old), HostRun.Record("Erika", "Steam_5", "#AA0001", Later));
                WriteOwnColors("4477CCFF");
            });
            // Names of flagged records in saved order, joined with commas.
            static string Flagged() => string.Join(",", HostRun.Saved().Where(c => c.MustChooseNewColor).Select(c => c.CharacterName));
            host.Frames(10);
            // Without enforcement nothing is flagged, even after frames have passed.
            Assert.Equal(string.Empty, Flagged());

            HostRun.SetConfig(HostRun.MainConfig, "Enforce Unique Primary Colors", "true");
            // Alice and Dave are flagged as later claimants. Erika is not, because Erik shares her
            // platform, and Finn passes the default threshold.
            Assert.True(host.Until(() => Flagged() == "Alice,Dave"), Flagged());
            Assert.True(host.Until(() => host.Ui().Contains("An Admin just enforced user pin colors to be unique.")));

            // Lowering the threshold asks nobody again; raising it past Finn's 28 ΔE from Carl does.
            HostRun.SetConfig(HostRun.MainConfig, "Minimum Primary Color Difference (Delta E)", "10");
            // A second reload line shows the threshold edit was applied.
            Assert.True(host.Until(() => Regex.Matches(host.Output, "Reloaded 1 setting").Count == 2));
            // Until yields false, so the flags stayed unchanged for 2 seconds, though at 10 the 13
            // ΔE gap no longer clashes.
            Assert.False(host.Until(() => Flagged() != "Alice,Dave", 2));
            HostRun.SetConfig(HostRun.MainConfig, "Minimum Primary Color Difference (Delta E)", "30");
            // At 30, Finn's 28 ΔE from Carl clashes too.
            Assert.True(host.Until(() => Flagged() == "Alice,Dave,Finn"), Flagged());

            // Against online players only, Alice has nobody to clash with.
            HostRun.SetConfig(HostRun.MainConfig, "Check Unique Colors Against", "OnlineCharactersOnly");
            // Only the host is online, so no flag remains.
            Assert.True(host.Until(() => Flagged() == string.Empty), Flagged());
        }

        [Fact]
        public void ACharacterFlaggedWhileOfflineIsPromptedWithTheAdminNoteAtItsNextLogin()
        {
            using HostRun host = new HostRun(new[] { "--server", "--name", "Dave", "--platform", "Steam_4" }, () =>
            {
                Enforce();
                CharacterColorRecord dave = HostRun.Record("Dave", "Steam_4", "#4477CC", Later);
                dave.MustChooseNewColor = true;
                HostRun.Seed(HostRun.Record("Carl", "Steam_3", "#3366CC", Old), dave);
            });

            Assert.True(host.Until(() => host.Ui().Contains("An Admin just enforced user pin colors to be unique.")));
            // The own primary stays empty while the prompt is pending.
            Assert.Equal(string.Empty, OwnPrimary);
            Assert.True(HostRun.SavedOf("Dave").MustChooseNewColor);

            HostRun.SetConfig(HostRun.MainConfig, "Enforce Unique Primary Colors", "false");
            // Turning enforcement off clears the saved flag.
            Assert.True(host.Until(() => !HostRun.SavedOf("Dave").MustChooseNewColor));
        }

        [Fact]
        public void TheServerKeepsFirstSeenAndMovesLastSeenOnLoginAndColorSinceOnANewPrimary()
        {
            using HostRun host = new HostRun(seed: () =>
            {
                CharacterColorRecord alice = HostRun.Record("Alice", "Steam_1", "#111111", Old);
                alice.SecondaryColor = "#222222";
                HostRun.Seed(alice);
                // The file's secondary 333333 differs from the saved 222222, so the login must
                // update the record.
                WriteOwnColors("111111FF", "333333FF");
            });
            Assert.True(host.Until(() => HostRun.SavedOf("Alice").SecondaryColor == "#333333"));
            CharacterColorRecord login = HostRun.SavedOf("Alice");
            // The primary is unchanged at login, so FirstSeen and ColorSince stay at Old while
            // LastSeen moves.
            Assert.Equal((Old, Old), (login.FirstSeen, login.ColorSince));
            Assert.NotEqual(Old, login.LastSeen);

            Pick(host, "444444");
            Assert.True(host.Until(() => HostRun.SavedOf("Alice").PrimaryColor == "#444444"));
            CharacterColorRecord changed = HostRun.SavedOf("Alice");
            Assert.Equal((Old, login.LastSeen), (changed.FirstSeen, changed.LastSeen));
            // A new primary moves ColorSince but leaves FirstSeen and the login's LastSeen.
            Assert.NotEqual(Old, changed.ColorSince);
        }
    }
}
