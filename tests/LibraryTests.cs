/*
 * Tests the game-free library: world-file saving, loading and normalizing, id and colour checks,
 * colour distance, colour conflict resolution, log masking, and the plug-in's pin recolouring on a
 * tiny texture. Each store test gets its own random folder under HostRun.Root, so no test sees
 * another's files. Every expected value is traced from the inputs in the test.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PlayerPinColors.Core;
using PlayerPinColors.Core.Logging;
using PlayerPinColors.Core.Persistence;
using UnityEngine;
using Xunit;

namespace PlayerPinColors.Tests
{
    /// <summary>Job 16, the game-free library, and the plug-in's pin drawing rule.</summary>
    public class LibraryTests
    {
        private static string NewFolder()
        {
            // These folders are not removed here. They go when the next HostRun without keep
            // deletes Root.
            string folder = Path.Combine(HostRun.Root, "store-" + Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void TheWorldStoreSavesAndLoadsOneCleanRecordPerCharacter()
        {
            WorldColorStore store = new WorldColorStore(NewFolder());
            // The input holds two spellings of the same character, a blank name and a null entry.
            // Save still reports success, so bad entries are dropped and do not fail the whole
            // save.
            Assert.True(store.Save("42", new[]
            {
                new CharacterColorRecord { CharacterName = "Bob", PlatformId = "Steam_2", PrimaryColor = "#00ff00", FirstSeen = "2020-01-01T02:00:00+02:00" },
                new CharacterColorRecord { CharacterName = " bob ", PlatformId = "Steam_2", PrimaryColor = "0000FF" },
                new CharacterColorRecord { CharacterName = "  ", PlatformId = "Steam_3" },
                null
            }));

            CharacterColorRecord only = Assert.Single(store.LoadState("42").Characters);
            // Records sharing a key collapse to the last one seen, trimmed and normalized.
            Assert.Equal(("bob", "#0000FF", "Steam_2_bob"), (only.CharacterName, only.PrimaryColor, only.Key));
            // The kept " bob " record had no FirstSeen, and the earlier "Bob" timestamp is not
            // merged into it.
            Assert.Equal(string.Empty, only.FirstSeen);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("{ not json")]
        [InlineData("{\"Characters\": null}")]
        public void AMissingEmptyOrBrokenWorldFileGivesAnEmptyTable(string content)
        {
            string folder = NewFolder();
            if (content != null)
                File.WriteAllText(Path.Combine(folder, "42.json"), content);
            List<string> warnings = new List<string>();

            Assert.Empty(new WorldColorStore(folder, null, warnings.Add).LoadState("42").Characters);
            // A missing file is a normal empty world and warns nothing. Each empty, malformed or
            // null-table file gives exactly one warning.
            Assert.Equal(content == null ? 0 : 1, warnings.Count);
        }

        [Fact]
        public void InvalidIdsAndColoursAreKeptOutOfPathsAndRecords()
        {
            // A world id that climbs out of the folder is refused before it can become a file
            // path.
            Assert.False(WorldColorStore.IsValidWorldId("../42"));
            Assert.False(CharacterKey.IsValidPart(new string('a', CharacterKey.MaxPartLength + 1)));
            Assert.Equal("#FF00AA", WorldColorStore.NormalizeHex(" #ff00aa "));
            Assert.Equal(string.Empty, WorldColorStore.NormalizeHex("#GG0000"));
            // Timestamps are stored in UTC: 02:00 at +02:00 becomes 00:00Z.
            Assert.Equal("2020-01-01T00:00:00Z", WorldColorStore.NormalizeTimestamp("2020-01-01T02:00:00+02:00"));
        }

        [Fact]
        public void DeltaEIsCie76AndTooCloseIsStrictWithNullAsTheGameRed()
        {
            // Black to white is a distance of 100, the full lightness range, and red to green is
            // about 170.6.
            Assert.Equal(100f, PerceptualColorDistance.DeltaE(new RgbColor(0f, 0f, 0f), new RgbColor(1f, 1f, 1f)), 1);
            float redToGreen = PerceptualColorDistance.DeltaE(new RgbColor(1f, 0f, 0f), new RgbColor(0f, 1f, 0f));
            Assert.Equal(170.6f, redToGreen, 1);
            // Null is compared as the game's red: green against null behaves exactly like green
            // against red. A distance equal to the threshold is not too close, but a threshold 0.1
            // higher makes it too close.
            Assert.False(PerceptualColorDistance.TooClose(new RgbColor(0f, 1f, 0f), null, redToGreen));
            Assert.True(PerceptualColorDistance.TooClose(new RgbColor(0f, 1f, 0f), null, redToGreen + 0.1f));
            // Clamp keeps the threshold in 5..50, and NaN falls back to 25.
            Assert.Equal((5f, 50f, 25f), (UniqueColorReview.Clamp(3f), UniqueColorReview.Clamp(60f), UniqueColorReview.Clamp(float.NaN)));
        }

        [Fact]
        public void EarlierClaimsWinAndOneAccountNeverClashesWithItself()
        {
            static bool Same(string a, string b) => a == b;
            // Trace: for #FF0000, Carl (2020, Steam_3) is earliest and keeps the colour. Carla
            // shares Steam_3, so she is not a clash. Dave is later and Eve's date does not parse,
            // so both conflict. For #00FF00, Ann and Ben have no account and Ben is later, so "b"
            // conflicts.
            ColorClaim[] claims =
            {
                new ColorClaim("late", "Dave", "#FF0000", "2021-01-01T00:00:00Z", "Steam_4"),
                new ColorClaim("undated", "Eve", "#FF0000", "not a date", "Steam_5"),
                new ColorClaim("early", "Carl", "#FF0000", "2020-01-01T00:00:00Z", "Steam_3"),
                new ColorClaim("own", "Carla", "#FF0000", "2022-01-01T00:00:00Z", "Steam_3"),
                new ColorClaim("a", "Ann", "#00FF00", "2020-01-01T00:00:00Z"),
                new ColorClaim("b", "Ben", "#00FF00", "2021-01-01T00:00:00Z")
            };

            // Claims without an account are always checked against each other.
            Assert.Equal(new[] { "b", "late", "undated" }, UniqueColorResolver.FindConflicts(claims, Same).OrderBy(k => k));
        }

        [Fact]
        public void TheLogCleanerMasksRegisteredAndMarkedNamesInAnyCase()
        {
            LogCleaner cleaner = new LogCleaner();
            cleaner.Register("Character", "Bob");
            // " bob " trims to the same name in another case and maps to the same Character1. The
            // null registration is ignored.
            cleaner.Register("Character", " bob ");
            cleaner.Register("PlatformID", "Steam_2_Bob");
            cleaner.Register("Character", null);

            string text = "Bob joined as Steam_2_Bob, file steam_2_bob.cfg; "
                          + LogCleaner.MarkName("Zed") + " and " + LogCleaner.MarkNameIn("zed.cfg", "Zed") + "; Bobby";

            // Matching ignores case ("steam_2_bob.cfg" becomes "PlatformID1.cfg") and is not
            // limited to whole words ("Bobby" becomes "Character1by"). The marked name Zed is the
            // next character, Character2, both alone and inside a file name.
            Assert.Equal("Character1 joined as PlatformID1, file PlatformID1.cfg; Character2 and Character2.cfg; Character1by",
                cleaner.Clean(text));
            // The clean log sits in the same folder, with "_clean" before the extension.
            Assert.Equal(Path.Combine("logs", "ppc_colorcheck_clean.log"), LogCleaner.CleanPath(Path.Combine("logs", "ppc_colorcheck.log")));
        }

        [Fact]
        public void APinTakesThePrimaryOnItsFigureAndTheSecondaryOnItsKitKeepingShadingAndOutline()
        {
            Color32 red = new Color32(255, 0, 0, 255), shadedRed = new Color32(128, 0, 0, 255);
            Color32 kit = new Color32(170, 170, 170, 128), outline = new Color32(20, 20, 20, 255), clear = new Color32(0, 0, 0, 0);
            // A 3x2 sprite cut from the right part of a 4x2 texture.
            Texture2D texture = new Texture2D(4, 2, TextureFormat.RGBA32, false);
            // Rows run bottom first. The sprite's rect starts at x 1, so it sees the bottom row as
            // red, red, shaded red and the top row as kit, outline, clear.
            texture.SetPixels32(new[] { outline, red, red, shadedRed, outline, kit, outline, clear });
            Sprite source = Sprite.Create(texture, new Rect(1f, 0f, 3f, 2f), new Vector2(0.5f, 0.5f));

            Assert.Equal(new Color(1f, 0f, 0f), PinRecolor.DefaultPrimary(source));
            Sprite pin = PinRecolor.GetCached(source, new Color(0f, 1f, 0f), new Color(0f, 0f, 1f));
            // The same source with the same colours returns the cached sprite and does not draw
            // again.
            Assert.Same(pin, PinRecolor.GetCached(source, new Color(0f, 1f, 0f), new Color(0f, 0f, 1f)));
            Assert.Null(PinRecolor.GetCached(source, null, null));

            Color32[] drawn = pin.texture.GetPixels32();
            // Red becomes green and shaded red (128) becomes 0x80 green. The grey kit becomes blue
            // but keeps its alpha of 0x80. The outline and the clear pixel are unchanged.
            Assert.Equal(new[] { "00FF00FF", "00FF00FF", "008000FF", "0000FF80", "141414FF", "00000000" },
                drawn.Select(p => ColorUtility.ToHtmlStringRGBA(p)));
            PinRecolor.Clear();
            // Clear only queues the cached sprites for destruction. Once DestroyPending has run,
            // the destroyed sprite compares equal to null.
            PlayerLoop.DestroyPending();
            Assert.True(pin == null);
        }
    }
}
