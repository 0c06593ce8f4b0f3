/*
 * Loads and saves one JSON file of character color records per world under a fixed directory.
 * LoadState and Save both pass records through CleanCharacters, which drops rows with invalid
 * names or platform ids, normalizes colors and timestamps, keeps one row per key and sorts the
 * result. A missing, blank, unparseable or unreadable file loads as empty data and is reported
 * through the info or warning callback, while a failed save returns false. Static helpers
 * normalize hex colors and timestamps and check world ids, which GetPath uses to choose the file
 * name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace PlayerPinColors.Core.Persistence;

public sealed class WorldColorData
{
    [JsonProperty(Order = 1)]
    public int Version { get; set; } = 1;

    [JsonProperty(Order = 2)]
    public List<CharacterColorRecord> Characters { get; set; } = new();
}

public sealed class CharacterColorRecord
{
    [JsonProperty(Order = 1)] public string CharacterName { get; set; } = string.Empty;
    [JsonProperty(Order = 2)] public string PlatformId { get; set; } = string.Empty;
    [JsonProperty(Order = 3)] public string PrimaryColor { get; set; } = string.Empty;
    [JsonProperty(Order = 4)] public string SecondaryColor { get; set; } = string.Empty;
    [JsonProperty(Order = 5)] public bool KeepVanillaNameColor { get; set; } = true;
    [JsonProperty(Order = 6)] public string FirstSeen { get; set; } = string.Empty;
    [JsonProperty(Order = 7)] public string LastSeen { get; set; } = string.Empty;
    [JsonProperty(Order = 8)] public string ColorSince { get; set; } = string.Empty;
    [JsonProperty(Order = 9)] public bool MustChooseNewColor { get; set; }

    /// <summary>
    /// An empty ColorSince falls back to FirstSeen, so the claim's age is taken from when the
    /// character was first seen.
    /// </summary>
    [JsonIgnore]
    public string RegisteredAt => ColorSince.Length > 0 ? ColorSince : FirstSeen;

    /// <summary>Per-world key from platform and trimmed, lowercased character name; a renamed character gets a new row.</summary>
    [JsonIgnore]
    public string Key => CharacterKey.Create(PlatformId, CharacterName);
}

/// <summary>
/// Stable identity for a single world-bound primary color claim.
/// </summary>
public static class CharacterKey
{
    public const int MaxPartLength = 128;

    /// <summary>
    /// The platform id keeps its case but the name is lowercased, so " 42 " and " Bob " give
    /// "42_bob". A null part throws, which is why CleanCharacters validates parts before reading
    /// Key.
    /// </summary>
    public static string Create(string platformId, string characterName) =>
        platformId.Trim() + "_" + characterName.Trim().ToLowerInvariant();

    public static bool IsValidPart(string value)
    {
        // The length limit applies to the untrimmed value, so surrounding spaces count toward the
        // 128 characters.
        return value != null && value.Trim().Length > 0 && value.Length <= MaxPartLength;
    }
}

public sealed class WorldColorStore
{
    public const int CurrentVersion = 1;
    public const int MaxWorldIdLength = 128;
    private const string TimestampFormat = "yyyy-MM-ddTHH:mm:ssZ";
    private readonly string _worldsDirectory;
    private readonly Action<string> _info;
    private readonly Action<string> _warning;

    public WorldColorStore(string worldsDirectory, Action<string> info = null, Action<string> warning = null)
    {
        _worldsDirectory = worldsDirectory ?? throw new ArgumentNullException(nameof(worldsDirectory));
        // The missing callbacks become no-ops, so the load and save paths can call them without
        // null checks.
        _info = info ?? (_ => { });
        _warning = warning ?? (_ => { });
    }

    public WorldColorData LoadState(string worldId)
    {
        var path = GetPath(worldId);
        try
        {
            if (!File.Exists(path))
            {
                _info("No saved player colors exist yet for world '" + worldId + "'.");
                return new WorldColorData();
            }

            var json = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(json))
            {
                _warning("Saved player colors for world '" + worldId + "' are empty; starting with none.");
                return new WorldColorData();
            }

            var data = JsonConvert.DeserializeObject<WorldColorData>(json);
            if (data?.Characters == null)
            {
                _warning("Saved player colors for world '" + worldId + "' did not contain characters; starting empty.");
                return new WorldColorData();
            }

            // Whatever version number was read from the file is replaced, so callers always see
            // CurrentVersion.
            data.Characters = CleanCharacters(data.Characters);
            data.Version = CurrentVersion;
            return data;
        }
        catch (JsonException ex)
        {
            _warning("Could not parse saved player colors for world '" + worldId + "': " + ex.Message);
            return new WorldColorData();
        }
        catch (IOException ex)
        {
            _warning("Could not read saved player colors for world '" + worldId + "': " + ex.Message);
            return new WorldColorData();
        }
        catch (UnauthorizedAccessException ex)
        {
            _warning("Could not access saved player colors for world '" + worldId + "': " + ex.Message);
            return new WorldColorData();
        }
    }

    public bool Save(string worldId, IEnumerable<CharacterColorRecord> characters)
    {
        var path = GetPath(worldId);
        try
        {
            // The directory is created first so that a world's first save does not fail for lack
            // of a folder.
            Directory.CreateDirectory(_worldsDirectory);
            var data = new WorldColorData
            {
                Version = CurrentVersion,
                Characters = CleanCharacters(characters)
            };
            var json = JsonConvert.SerializeObject(data, Formatting.Indented);
            // The JSON is written to a side file first, so a failure while writing leaves the
            // existing save untouched.
            var temp = path + ".tmp";
            File.WriteAllText(temp, json);
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
            return true;
        }
        catch (IOException ex)
        {
            _warning("Could not save player colors for world '" + worldId + "': " + ex.Message);
            return false;
        }
        catch (UnauthorizedAccessException ex)
        {
            _warning("Could not access saved player colors for world '" + worldId + "': " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Accepts RRGGBB with an optional leading #; returns uppercase #RRGGBB, or empty when invalid.
    /// </summary>
    public static string NormalizeHex(string value)
    {
        if (value == null) return string.Empty;
        var hex = value.Trim();
        if (hex.StartsWith("#", StringComparison.Ordinal)) hex = hex.Substring(1);
        // "#abc123" becomes "#ABC123", while "abc" or "##abc123" (seven characters after one # is
        // removed) returns empty.
        if (hex.Length != 6 || !hex.All(Uri.IsHexDigit)) return string.Empty;
        return "#" + hex.ToUpperInvariant();
    }

    public static string FormatTimestamp(DateTime time)
    {
        // Utc and Unspecified values are formatted unchanged, so an Unspecified time is treated as
        // already being UTC.
        var utc = time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : time;
        return utc.ToString(TimestampFormat, CultureInfo.InvariantCulture);
    }

    public static bool TryParseTimestamp(string value, out DateTime utc)
    {
        utc = default(DateTime);
        if (value == null || value.Trim().Length == 0) return false;
        // A string without a zone is read as UTC, and one with an offset is shifted to UTC, so
        // "+02:00" moves it back two hours.
        if (!DateTime.TryParse(value.Trim(), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out utc))
        {
            return false;
        }

        utc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
        return true;
    }

    /// <summary>Normalizes a UTC ISO timestamp; returns empty when missing or invalid.</summary>
    public static string NormalizeTimestamp(string value)
    {
        return TryParseTimestamp(value, out var utc) ? FormatTimestamp(utc) : string.Empty;
    }

    public static bool IsValidWorldId(string worldId)
    {
        if (worldId == null) return false;
        var trimmed = worldId.Trim();
        // The trimmed check only rejects blank ids; the length limit and the character loop both
        // use the untrimmed id, so any space makes the id invalid.
        if (trimmed.Length == 0 || worldId.Length > MaxWorldIdLength) return false;

        foreach (var ch in worldId)
        {
            if (!char.IsLetterOrDigit(ch) && ch != '_' && ch != '-' && ch != '.') return false;
        }

        return true;
    }

    private static List<CharacterColorRecord> CleanCharacters(IEnumerable<CharacterColorRecord> characters)
    {
        var map = new Dictionary<string, CharacterColorRecord>(StringComparer.Ordinal);
        foreach (var c in characters ?? Enumerable.Empty<CharacterColorRecord>())
        {
            // Null rows and rows with a blank or overlong name or platform id are dropped before
            // Key is read.
            if (c == null || !CharacterKey.IsValidPart(c.CharacterName) || !CharacterKey.IsValidPart(c.PlatformId)) continue;

            // Rows whose keys match, such as "Bob" and "bob " on one platform, collapse into one
            // row, and the later row wins.
            map[c.Key] = new CharacterColorRecord
            {
                CharacterName = c.CharacterName.Trim(),
                PlatformId = c.PlatformId.Trim(),
                PrimaryColor = NormalizeHex(c.PrimaryColor),
                SecondaryColor = NormalizeHex(c.SecondaryColor),
                KeepVanillaNameColor = c.KeepVanillaNameColor,
                FirstSeen = NormalizeTimestamp(c.FirstSeen),
                LastSeen = NormalizeTimestamp(c.LastSeen),
                ColorSince = NormalizeTimestamp(c.ColorSince),
                MustChooseNewColor = c.MustChooseNewColor
            };
        }

        // Rows are sorted by name regardless of case, then by platform id, so the saved file has a
        // stable order.
        return map.Values
            .OrderBy(record => record.CharacterName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(record => record.PlatformId, StringComparer.Ordinal)
            .ToList();
    }

    private string GetPath(string worldId)
    {
        // Every invalid id, including null, maps to the same "unknown-world.json" file, so those
        // worlds share their data.
        var safe = IsValidWorldId(worldId) ? worldId : "unknown-world";
        return Path.Combine(_worldsDirectory, safe + ".json");
    }
}
