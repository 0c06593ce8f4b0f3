using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using PlayerPinColors.Core.Persistence;
using UnityEngine;

namespace PlayerPinColors.Persistence;

/// <summary>
/// The server's saved player colours for the loaded world, one record per exact character, written to the world's own
/// file on every change.
/// </summary>
internal static class SavedColors
{
    /// <summary>
    /// Keys are the escaped identity strings, compared exactly.
    /// </summary>
    private static readonly Dictionary<string, CharacterColorRecord> Characters = new(StringComparer.Ordinal);
    private static WorldColorStoreAdapter? _store;
    private static string? _worldId;

    /// <summary>
    /// Loads the current world when needed. Returns <c>false</c> on a client (which cannot discover the server's world
    /// identifier), when no world has completed loading, or when the world has no usable identifier.
    /// </summary>
    internal static bool EnsureWorldLoaded()
    {
        // Reads and writes go through here, so the first call after a world change loads that
        // world. A client always gets false and sees an empty table.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || !WorldContext.TryGetCurrentWorldId(out string worldId))
            return false;

        // A world is read from disk only once while it stays loaded, so later edits to its file
        // are not seen.
        if (_worldId == worldId)
            return true;

        _store ??= new WorldColorStoreAdapter();
        WorldColorData data = _store.Load(worldId);
        // Cleared first so a previous world's characters do not carry over. A key repeated in the
        // file keeps its last record.
        Characters.Clear();
        foreach (CharacterColorRecord character in data.Characters)
            Characters[character.Key] = character;
        _worldId = worldId;
        Plugin.Log.LogInfo($"Loaded saved player colors for world '{worldId}': {Characters.Count} character(s).");
        return true;
    }

    /// <summary>The saved colours for the exact character.</summary>
    internal static bool TryGet(CharacterIdentity character, out PlayerColorSet colors)
    {
        colors = default;
        if (!EnsureWorldLoaded() || !Characters.TryGetValue(character.Key, out CharacterColorRecord? record))
            return false;

        colors = ToColors(record);
        return true;
    }

    /// <summary>
    /// Records the exact character's current live choice in the loaded server world and saves it immediately. A login
    /// also refreshes the character's last-seen time even when the colour itself did not change.
    /// </summary>
    internal static void Set(CharacterIdentity character, PlayerColorSet colors, bool login)
    {
        if (!EnsureWorldLoaded())
            return;

        string primary = ColorUtil.ToHex(colors.Primary);
        string secondary = ColorUtil.ToHex(colors.Secondary);
        bool existed = Characters.TryGetValue(character.Key, out CharacterColorRecord? existing);
        // An unchanged, non-login choice writes nothing. A pending 'must choose' marker always
        // forces a write so that it gets cleared.
        if (existed && !login && existing!.CharacterName == character.Name
            && existing.PrimaryColor == primary && existing.SecondaryColor == secondary
            && existing.KeepVanillaNameColor == colors.KeepVanillaNameColor
            && !existing.MustChooseNewColor)
            return;

        // One timestamp for the whole record, so every field set by this call agrees.
        string timestamp = Now();

        // FirstSeen is kept once set. LastSeen moves only on a login or a new record. ColorSince
        // resets only when the primary changes, so a secondary-only change keeps it.
        Characters[character.Key] = new CharacterColorRecord
        {
            CharacterName = character.Name,
            PlatformId = character.PlatformId,
            PrimaryColor = primary,
            SecondaryColor = secondary,
            KeepVanillaNameColor = colors.KeepVanillaNameColor,
            FirstSeen = existed ? existing!.FirstSeen : timestamp,
            LastSeen = login || !existed ? timestamp : existing!.LastSeen,
            ColorSince = existed && existing!.PrimaryColor == primary ? existing.ColorSince : timestamp,
            // Saving any colour makes the stored one the in-use one.
            MustChooseNewColor = false
        };
        SaveCurrentWorld();
    }

    /// <summary>Updates the last-seen time for a known exact login inside the currently loaded world.</summary>
    internal static void MarkLogin(CharacterIdentity character)
    {
        if (!EnsureWorldLoaded() || !Characters.TryGetValue(character.Key, out CharacterColorRecord? record))
            return;

        // The record is changed in place. An unknown character is ignored and nothing is written.
        record.LastSeen = Now();
        SaveCurrentWorld();
    }

    /// <summary>
    /// Removes everything about each exact identity: colour, timestamps, and 'must choose' marker. A following login is
    /// a brand-new character. Returns the number of characters removed.
    /// </summary>
    internal static int ForgetExact(IEnumerable<KeyValuePair<string, string>> nameAndPlatformIds)
    {
        // Only a server holds the table.
        if (!EnsureWorldLoaded())
            return 0;

        int removed = 0;

        foreach (KeyValuePair<string, string> pair in nameAndPlatformIds)
            if (Characters.Remove(CharacterKey.Create(pair.Value, pair.Key)))
                removed++;

        // The file is written only when something was removed.
        if (removed > 0)
            SaveCurrentWorld();

        return removed;
    }

    private static string Now() => WorldColorStore.FormatTimestamp(DateTime.UtcNow);

    /// <summary>A copy of every saved colour, ordered by character name and then platform.</summary>
    internal static List<CharacterColorRecord> Snapshot()
    {
        if (!EnsureWorldLoaded())
            return [];

        // Copies, so callers cannot change the live records. Names sort ignoring case, and the
        // platform breaks ties.
        return [.. Characters.Values.OrderBy(record => record.CharacterName, StringComparer.OrdinalIgnoreCase)
                                    .ThenBy(record => record.PlatformId, StringComparer.Ordinal)
                                    .Select(record => new CharacterColorRecord
                                    {
                                        CharacterName = record.CharacterName, PlatformId = record.PlatformId,
                                        PrimaryColor = record.PrimaryColor, SecondaryColor = record.SecondaryColor,
                                        KeepVanillaNameColor = record.KeepVanillaNameColor,
                                        FirstSeen = record.FirstSeen, LastSeen = record.LastSeen, ColorSince = record.ColorSince,
                                        MustChooseNewColor = record.MustChooseNewColor
                                    })];
    }

    /// <summary>
    /// Every saved primary colour that is in use, except those on the account <paramref name="ownAccount"/> (so the
    /// candidate can keep its own). <paramref name="ownAccount"/> is <c>null</c> when the candidate's account could not
    /// be read, in which case nothing counts as its own.
    /// </summary>
    internal static IEnumerable<Color?> SavedPrimaries(string? ownAccount)
    {
        // This is an iterator, so the world check runs on first enumeration, not at the call.
        // Changing the table mid-enumeration throws.
        if (!EnsureWorldLoaded())
            yield break;

        foreach (CharacterColorRecord record in Characters.Values)
        {
            // A 'must choose' entry still holds the old colour, but nobody has it, so its colour is free.
            if (record.MustChooseNewColor)
                continue;

            // The stored account is trimmed before comparing; ownAccount is compared as given.
            if (ownAccount != null && string.Equals(record.PlatformId?.Trim(), ownAccount, StringComparison.Ordinal))
                continue;

            // FromHex returns null for an unreadable colour; it is passed on as it is.
            yield return ColorUtil.FromHex(record.PrimaryColor);
        }
    }

    /// <summary>The saved record for <paramref name="key"/>, or <c>null</c> when there is none.</summary>
    internal static CharacterColorRecord? Find(string? key)
    {
        if (!EnsureWorldLoaded() || key == null)
            return null;

        return Characters.TryGetValue(key, out CharacterColorRecord? record) ? record : null;
    }

    /// <summary>Every saved record, for the list that drives the sync.</summary>
    internal static IEnumerable<CharacterColorRecord> All()
    {
        if (!EnsureWorldLoaded())
            return [];

        // A copied list, so the table can change while the list is walked. The records themselves
        // are shared, not copied.
        return [.. Characters.Values];
    }

    /// <summary>Whether the character's saved colour is a displaced one that they have not yet replaced.</summary>
    internal static bool MustChooseNewColor(string? key)
    {
        CharacterColorRecord? record = Find(key);
        return record != null && record.MustChooseNewColor;
    }

    /// <summary>
    /// Replaces the on-disk 'must choose' markers with the set a sync just worked out, and writes them only if any differ
    /// from what was there: this runs on every peer sync, almost always with nothing changed.
    /// </summary>
    internal static void SetMustChooseFlags(ICollection<string> mustChoose)
    {
        if (!EnsureWorldLoaded())
            return;

        bool changed = false;
        // Only record fields change here, not the dictionary itself, so changing them mid-loop is
        // allowed.
        foreach (KeyValuePair<string, CharacterColorRecord> entry in Characters)
        {
            // Any record whose key is not in the set has its marker cleared.
            bool wanted = mustChoose.Contains(entry.Key);
            if (entry.Value.MustChooseNewColor != wanted)
            {
                entry.Value.MustChooseNewColor = wanted;
                changed = true;
            }
        }

        if (changed)
            SaveCurrentWorld();
    }

    /// <summary>The saved names, for the full table's name column.</summary>
    internal static IEnumerable<string> SavedNames()
    {
        if (!EnsureWorldLoaded())
            yield break;

        foreach (CharacterColorRecord record in Characters.Values)
            yield return record.CharacterName;
    }

    /// <summary>
    /// Drops every saved character with this name (and platform, when one is supplied) and returns how many went. A name
    /// without its platform part forgets that character on every platform it has been seen on.
    /// </summary>
    internal static int Forget(string characterName, string? platformId)
    {
        // Only a server holds the table.
        if (!EnsureWorldLoaded())
            return 0;

        // The given name is trimmed and matched ignoring case. A supplied platform must match
        // exactly after trimming. Keys are collected first because removing during enumeration
        // would throw.
        List<string> victims = Characters
            .Where(entry => string.Equals(entry.Value.CharacterName, characterName.Trim(), StringComparison.OrdinalIgnoreCase)
                            && (string.IsNullOrEmpty(platformId) || entry.Value.PlatformId == platformId.Trim()))
            .Select(entry => entry.Key)
            .ToList();

        foreach (string victim in victims)
            Characters.Remove(victim);

        if (victims.Count > 0)
            SaveCurrentWorld();

        return victims.Count;
    }

    /// <summary>Saves the loaded world to its own file (a no-op before any world has loaded).</summary>
    internal static void SaveCurrentWorld()
    {
        // Also a no-op after Clear, which resets the world ID.
        if (_worldId == null || _store == null)
            return;

        _store.Save(_worldId, Characters.Values);
    }

    /// <summary>Forget the loaded world's table, for when it closes.</summary>
    internal static void Clear()
    {
        Characters.Clear();
        // The store is kept and only the world ID is reset, so the next call reloads from disk,
        // even for the same world.
        _worldId = null;
    }

    private static PlayerColorSet ToColors(CharacterColorRecord record) => new()
    {
        Primary = ColorUtil.FromHex(record.PrimaryColor), Secondary = ColorUtil.FromHex(record.SecondaryColor),
        KeepVanillaNameColor = record.KeepVanillaNameColor
    };
}

/// <summary>
/// Connects the library's world colour store to the BepInEx config folder and the plugin's log.
/// </summary>
internal sealed class WorldColorStoreAdapter
{
    private readonly WorldColorStore _store;

    public WorldColorStoreAdapter()
    {
        // One folder under the BepInEx config path holds a file per world.
        string directory = Path.Combine(Paths.ConfigPath, "PlayerPinColors", "worlds");
        _store = new WorldColorStore(
            directory,
            message => Plugin.Log.LogInfo(message),
            message => Plugin.Log.LogWarning(message));
    }

    public WorldColorData Load(string worldId) => _store.LoadState(worldId);

    public bool Save(string worldId, IEnumerable<CharacterColorRecord> characters)
        => _store.Save(worldId, characters);
}

/// <summary>The loaded world's numeric identifier, not its display name.</summary>
internal static class WorldContext
{
    /// <summary>
    /// The current world's UID as an invariant decimal string. <c>false</c> when no world is loaded, the world has no
    /// nonzero UID, or the result is not a valid world identifier for the store.
    /// </summary>
    public static bool TryGetCurrentWorldId(out string worldId)
    {
        worldId = string.Empty;
        ZNet? network = ZNet.instance;
        if (network == null || network.GetWorld() == null)
            return false;

        long uid = network.GetWorldUID();
        // A zero UID counts as no world.
        if (uid == 0L)
            return false;

        // Invariant culture keeps locale formatting out of the digits, so the same UID always
        // yields the same ID string.
        string id = uid.ToString(CultureInfo.InvariantCulture);
        if (!WorldColorStore.IsValidWorldId(id))
            return false;

        worldId = id;
        return true;
    }
}
