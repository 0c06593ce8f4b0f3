using BepInEx;
using BepInEx.Configuration;
using PlayerPinColors.Core;
using PlayerPinColors.Core.Logging;
using PlayerPinColors.Core.Persistence;
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace PlayerPinColors
{
    /// <summary>
    /// A full set of the player's colors; null is the game's color for that one.
    /// </summary>
    internal struct PlayerColorSet
    {
        /// <summary>
        /// Null means the game's color for that part; a value coming from FromConfig or FromHex is
        /// always opaque.
        /// </summary>
        public Color? Primary;
        public Color? Secondary;
        public bool KeepVanillaNameColor;

        /// <summary>
        /// KeepVanillaNameColor is true here, unlike default(PlayerColorSet), where it is false.
        /// </summary>
        public static PlayerColorSet GameColors => new PlayerColorSet { KeepVanillaNameColor = true };

        /// <summary>
        /// Only the two colors count; KeepVanillaNameColor does not make a set non-default.
        /// </summary>
        public bool IsDefault => !Primary.HasValue && !Secondary.HasValue;

        /// <summary>
        /// Two nulls are equal; a null and any color are not.
        /// </summary>
        public bool SameAs(PlayerColorSet other) =>
            Primary == other.Primary && Secondary == other.Secondary
            && KeepVanillaNameColor == other.KeepVanillaNameColor;
    }

    /// <summary>
    /// Converting between settings and colors.
    /// </summary>
    internal static class ColorUtil
    {
        /// <summary>
        /// The game's red pin color. Used where the mod colors something that has no game
        /// color of its own, like your own map arrow.
        /// </summary>
        internal static readonly Color GamePrimary = new Color(
            PerceptualColorDistance.GamePrimary.R,
            PerceptualColorDistance.GamePrimary.G,
            PerceptualColorDistance.GamePrimary.B);

        /// <summary>
        /// The value the player's settings have when that color is the game's: no tint. Its alpha
        /// (0) is what tells "keep the game's color" apart from a color that actually is white here.
        /// </summary>
        internal static readonly Color GameDefault = new Color(1, 1, 1, 0);

        /// <summary>
        /// A setting's value as color: null when its alpha is 00 (the game's color), the color
        /// otherwise, with alpha forced to 1.
        /// </summary>
        internal static Color? FromConfig(Color c)
        {
            // Written as !(a > 0) rather than a <= 0 so that a NaN alpha also means the game's
            // color.
            if (!(c.a > 0f))
            {
                return null;
            }

            // Any alpha above 0 counts as a chosen color, e.g. 0.2 becomes 1, so the tint is
            // always opaque.
            return new Color(c.r, c.g, c.b, 1f);
        }

        /// <summary>
        /// Snapped to what the settings file holds, so an unchanged color stays unchanged across a restart.
        /// </summary>
        internal static Color ToFilePrecision(Color c) => (Color32)c;

        /// <summary>
        /// The colors in the wire format: the game's color is an empty string; other colors are
        /// their #RRGGBB hex.
        /// </summary>
        internal static string ToHex(Color? c) => c.HasValue
            ? "#" + UnityEngine.ColorUtility.ToHtmlStringRGB(c.Value)
            : "";

        /// <summary>
        /// Parses a color: "#RRGGBB" or "RRGGBB", with no alpha. Null when it isn't a color.
        /// </summary>
        internal static Color? FromHex(string hex)
        {
            // Null, empty and anything over 16 characters are rejected before trimming. The empty
            // string is what ToHex writes for the game's color, so it reads back as null.
            if (string.IsNullOrEmpty(hex) || hex.Length > 16)
            {
                return null;
            }

            hex = hex.Trim();
            // The prefix is optional: "FF8800" and "#FF8800" give the same color.
            if (!hex.StartsWith("#"))
            {
                hex = "#" + hex;
            }
            // Exactly 7 characters, so only #RRGGBB passes; shorter forms such as #RGB and forms
            // with alpha such as #RRGGBBAA are rejected even though TryParseHtmlString accepts
            // them.
            if (hex.Length != 7 || !UnityEngine.ColorUtility.TryParseHtmlString(hex, out Color c))
            {
                return null;
            }

            c.a = 1f; // see FromConfig
            return c;
        }

        /// <summary>
        /// Black or white, whichever reads on top of a color (relative luminance, so that yellow
        /// still gets dark text). Used for text drawn on someone else's color.
        /// </summary>
        internal static Color ContrastText(Color fill)
        {
            // These are Rec. 709 weights applied to the channel values as they are. Pure yellow
            // (1,1,0) gives 0.93, so it gets black text; pure blue gives 0.07, so it gets white
            // text.
            float luminance = 0.2126f * fill.r + 0.7152f * fill.g + 0.0722f * fill.b;
            return luminance > 0.5f ? Color.black : Color.white;
        }

        /// <summary>
        /// What you chose for your own character, as full colors.
        /// </summary>
        internal static PlayerColorSet Own => OwnColors.Current;
    }

    /// <summary>
    /// Watches the color file while it's loaded and reloads it a moment after the last write,
    /// so that edits with a text editor (save, maybe several writes) are picked up.
    /// </summary>
    internal sealed class ConfigWatcher : IDisposable
    {
        /// <summary>
        /// Seconds of quiet after the last file event before a reload. Unscaled time is used so
        /// that pausing or slowing the game does not hold reloads back.
        /// </summary>
        private const float ReloadDelay = 0.5f;

        private readonly ConfigFile _config;
        private readonly FileSystemWatcher _watcher;
        /// <summary>
        /// Set on the watcher's thread-pool thread and read and cleared on the main thread;
        /// volatile so the main thread sees the write.
        /// </summary>
        private volatile bool _changed;
        /// <summary>
        /// Negative means no reload is pending.
        /// </summary>
        private float _reloadAt = -1f;

        internal ConfigWatcher(ConfigFile config)
        {
            _config = config;
            string path = config.ConfigFilePath;
            string directory = Path.GetDirectoryName(path)
                ?? throw new InvalidOperationException($"Config path '{path}' has no parent directory.");
            _watcher = new FileSystemWatcher(directory, Path.GetFileName(path))
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size,
                IncludeSubdirectories = false
            };
            _watcher.Changed += OnFileEvent;
            // Created and Renamed are watched too, so a save that replaces the file instead of
            // writing into it still triggers a reload.
            _watcher.Created += OnFileEvent;
            _watcher.Renamed += OnFileEvent;
            _watcher.EnableRaisingEvents = true;
        }

        private void OnFileEvent(object sender, FileSystemEventArgs e) => _changed = true;

        /// <summary>Called from the main thread: reloads once the file has been quiet for a moment.</summary>
        internal void Tick()
        {
            // Each new event pushes the deadline back, so writes 0.2 s apart reload once, 0.5 s
            // after the last of them.
            if (_changed)
            {
                _changed = false;
                _reloadAt = Time.unscaledTime + ReloadDelay;
            }
            if (_reloadAt < 0f || Time.unscaledTime < _reloadAt)
            {
                return;
            }
            // Cleared before reloading, so a failed reload is not retried every frame; only the
            // next file event schedules another attempt.
            _reloadAt = -1f;

            // A file can disappear right after the watcher fires (deleted, replaced); reloads
            // are only for a file that is there.
            if (!File.Exists(_config.ConfigFilePath))
            {
                return;
            }

            int changed = 0;
            // Restored in finally. With saving on, each value Reload sets would write the file,
            // fire this watcher again and schedule yet another reload.
            bool saveOnSet = _config.SaveOnConfigSet;
            _config.SaveOnConfigSet = false; // no write-back while applying the on-disk content
            // Other SettingChanged subscribers, such as OwnColors, see the reloaded values as
            // well; Count only tallies them for the log line.
            _config.SettingChanged += Count;
            try
            {
                _config.Reload();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Plugin.Log.LogError($"Could not reload {Path.GetFileName(_config.ConfigFilePath)}: {ex.Message}");
            }
            catch (FormatException ex)
            {
                Plugin.Log.LogError($"Could not reload {Path.GetFileName(_config.ConfigFilePath)}: {ex.Message}. Check the file for typos.");
            }
            finally
            {
                _config.SettingChanged -= Count;
                _config.SaveOnConfigSet = saveOnSet;
            }

            // Nothing is logged when the file was touched but no value changed.
            if (changed > 0)
            {
                Plugin.Log.LogInfo($"Reloaded {changed} setting(s) from {Path.GetFileName(_config.ConfigFilePath)}.");
            }

            void Count(object s, SettingChangedEventArgs e) => changed++;
        }

        public void Dispose()
        {
            _watcher.EnableRaisingEvents = false;
            _watcher.Dispose();
        }
    }

    /// <summary>
    /// Settings in the main config file. Entries stay null until Bind has run; the Administration
    /// ones carry IsAdminOnly.
    /// </summary>
    internal static class ModConfig
    {
        internal static ConfigEntry<ButtonAnchorArea>? ButtonArea;
        internal static ConfigEntry<ButtonAnchorPoint>? ButtonPoint;
        internal static ConfigEntry<Vector2>? ButtonOffset;
        internal static ConfigEntry<bool>? ColorizeMapIcon;

        internal static ConfigEntry<bool>? EnforceUniquePrimaryColors;
        internal static ConfigEntry<float>? MinimumPrimaryColorDifference;
        internal static ConfigEntry<UniqueColorScope>? UniqueColorCheckScope;

        /// <summary>What a new color is checked against when unique primary colors are enforced.</summary>
        internal enum UniqueColorScope
        {
            /// <summary>
            /// Every character in this world whose colors the server has saved, online or not. Your
            /// own other characters are still skipped, so a color stays reserved for whoever
            /// registered it first, even while they're offline.
            /// </summary>
            AllSavedCharacters,

            /// <summary>Only players who are online right now; of those, who registered a color first keeps it.</summary>
            OnlineCharactersOnly
        }

        /// <summary>The points of an area the map button can be anchored to.</summary>
        internal enum ButtonAnchorPoint
        {
            TopLeft,
            TopCenter,
            TopRight,
            MiddleLeft,
            Center,
            MiddleRight,
            BottomLeft,
            BottomCenter,
            BottomRight
        }

        /// <summary>
        /// The part of the screen the button is placed on: the map image, a centered full-height
        /// 16:9 area, or the whole screen.
        /// </summary>
        internal enum ButtonAnchorArea
        {
            /// <summary>
            /// The config file stores enum values by name, so renaming a member stops saved values
            /// from parsing.
            /// </summary>
            Map,
            Standard16x9Area,
            Screen
        }

        /// <summary>
        /// The number prefixes keep Interface ahead of Administration wherever sections are sorted
        /// by name.
        /// </summary>
        private const string InterfaceSection = "1 - Interface";
        private const string AdministrationSection = "2 - Administration";

        /// <summary>
        /// Binds every setting with saving off, then writes once. Save is in finally, so entries
        /// bound before an exception still reach the file.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            // One write instead of one per binding.
            bool saveOnSet = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            try
            {
                BindAll(config);
            }
            finally
            {
                config.Save();
                config.SaveOnConfigSet = saveOnSet;
            }
        }

        private static void BindAll(ConfigFile config)
        {
            // One counter across both sections, counting down in binding order, so the
            // configuration manager, which lists higher Order first, shows the settings in the
            // order written here.
            int order = 100;
            ButtonArea = BindInterface(config, "Map Button Anchor Area", ButtonAnchorArea.Map,
                "The area the map button is placed on. "
                    + nameof(ButtonAnchorArea.Map) + ": the map image. "
                    + nameof(ButtonAnchorArea.Standard16x9Area) + ": a centered, full-height 16:9 area, so the button sits in the same place on standard, wide and ultrawide screens (on 16:9 and narrower screens this is the whole screen). "
                    + nameof(ButtonAnchorArea.Screen) + ": the whole screen.",
                order--);
            ButtonPoint = BindInterface(config, "Map Button Anchor Point", ButtonAnchorPoint.BottomRight,
                "The point on Map Button Anchor Area that Map Button Offset"
                    + " is measured from: a corner, the middle of an edge, or the center. The button's matching corner sits there, so an offset of 0 keeps it inside the area.",
                order--);
            // From the default BottomRight anchor, (-100, 125) puts the button 100 units left of
            // and 125 units above the corner.
            ButtonOffset = BindInterface(config, "Map Button Offset", new Vector2(-100f, 125f),
                "Distance of the map button from the anchor point (x right, y up), in UI units. UI units scale with the game's UI, so the same value looks the same at any resolution.",
                order--);
            ColorizeMapIcon = BindInterface(config, "Colorize Your Map Icon", true,
                "When on (the default), your own arrow on the minimap and large map takes your primary color, or the game's red pin color when you use the game's color. When off, your arrow always keeps the game's yellow. Only changes what you see; your pin's colors for other players are unchanged.",
                order--);

            // Admin-only settings.
            EnforceUniquePrimaryColors = config.Bind(AdministrationSection, "Enforce Unique Primary Colors",
                false,
                new ConfigDescription(
                    "Server-side rule: modded players must choose primary colors at least the configured CIE76 ΔE apart. Requires PlayerPinColors on the server and on every client. Players who join without it are not checked. The game's default color is compared like any other color, and a player's own characters are never compared with each other. Only admins can change this in game; it is synced from the server. When it is on (at server start, or when turned on), every character's color is checked: whoever registered a color first keeps it, and the others are asked to choose a new one, at once if online or at their next login. Turning it off clears those requests.",
                    null, AdminOnly(order--)));
            // The range clamps values read from the file or typed in; for example, 60 becomes 50
            // and 2 becomes 5.
            MinimumPrimaryColorDifference = config.Bind(AdministrationSection, "Minimum Primary Color Difference (Delta E)",
                UniqueColorReview.DefaultDeltaE,
                new ConfigDescription(
                    "Minimum CIE76 ΔE between modded players' primary colors when server enforcement is enabled. From 5 (colors may be quite similar) to 50 (colors must be very different); the default is 25. Only admins can change this in game; it is synced from the server. While enforcement is on, raising it checks every color again: whoever registered a color first keeps it, and the others are asked to choose a new one (at once if online, otherwise at their next login). Lowering it doesn't ask anyone to choose again, because colors already far enough apart still are.",
                    new AcceptableValueRange<float>(UniqueColorReview.MinDeltaE, UniqueColorReview.MaxDeltaE), AdminOnly(order--)));
            UniqueColorCheckScope = config.Bind(AdministrationSection, "Check Unique Colors Against",
                UniqueColorScope.AllSavedCharacters,
                new ConfigDescription(
                    "Which characters a new primary color must differ from when Enforce Unique Primary Colors"
                        + " is on. "
                        + nameof(UniqueColorScope.AllSavedCharacters) + ": every character in this world whose colors the server has saved, online or not, except your own other characters, so a color stays reserved for whoever registered it first, even while they're offline. "
                        + nameof(UniqueColorScope.OnlineCharactersOnly) + ": only players who are online right now; of those, whoever registered a color first keeps it. "
                        + "The server saves colors in BepInEx\\config\\PlayerPinColors"
                        + "\\worlds\\<world id>.json; admins can free a character's color with the ppc_forget command. Only admins can change this in game; it is synced from the server. While enforcement is on, changing it checks every color again: whoever registered a color first keeps it, and the others are asked to choose a new one (at once if online, otherwise at their next login).",
                    null, AdminOnly(order--)));
        }

        /// <summary>
        /// Interface settings carry only a display order: no range and no admin flag.
        /// </summary>
        private static ConfigEntry<T> BindInterface<T>(
            ConfigFile config, string key, T defaultValue, string description, int order) =>
            config.Bind(InterfaceSection, key, defaultValue,
                new ConfigDescription(description, null,
                    new ConfigurationManagerAttributes { Order = order }));

        private static ConfigurationManagerAttributes AdminOnly(int order) =>
            new ConfigurationManagerAttributes { IsAdminOnly = true, Order = order };
    }

    /// <summary>
    /// What you chose for your colors. This is what goes to the server and what you see on your
    /// own map pin.
    ///
    /// Each character's colors live in their own file (below the folder), named for the
    /// character, so sharing a mod profile (which replaces the main config) doesn't change them.
    /// A character's file is created the first time their name is seen in-game.
    /// </summary>
    internal static class OwnColors
    {
        /// <summary>
        /// Every character's file uses this section name; renaming it leaves the values already in
        /// those files unread.
        /// </summary>
        private const string Section = "My Colors";

        /// <summary>Platform part of the key when a character's platform id is unknown.</summary>
        private const string FallbackPlatformId = "local";

        /// <summary>
        /// What the colors description says about what the server does with them; goes on every
        /// config entry below.
        /// </summary>
        private const string ConnectedNote =
            "Change your colors while connected to the server: the server saves them for you, and if you log in on the game's colors (for example after resetting them while offline, or reinstalling), it gives your saved colors back.";

        /// <summary>
        /// _file and the three entries are set together in LoadForLocalCharacter and cleared
        /// together in Unload. The ! uses below rely on _file being non-null only while the entries
        /// are too.
        /// </summary>
        private static ConfigFile? _file;
        private static ConfigWatcher? _watcher;

        /// <summary>The loaded character's file key (platform + name); null when no character is loaded.</summary>
        private static string? _key;

        private static ConfigEntry<Color>? _primary;
        private static ConfigEntry<Color>? _secondary;
        private static ConfigEntry<bool>? _keepVanillaName;

        internal static string Folder => Path.Combine(Paths.ConfigPath, "PlayerPinColors", "characters");

        /// <summary>The loaded character's colors file (null before a character is loaded).</summary>
        internal static string? FilePath => _file?.ConfigFilePath;

        /// <summary>
        /// With no character loaded, this is the game's colors, never the previous character's.
        /// </summary>
        internal static PlayerColorSet Current => _file == null
            ? PlayerColorSet.GameColors
            : new PlayerColorSet
            {
                Primary = ColorUtil.FromConfig(_primary!.Value),
                Secondary = ColorUtil.FromConfig(_secondary!.Value),
                KeepVanillaNameColor = _keepVanillaName!.Value
            };

        /// <summary>
        /// GameDefault has alpha 0, so FromConfig turns this fallback into null.
        /// </summary>
        internal static Color Get(bool primary) => _file == null
            ? ColorUtil.GameDefault
            : (primary ? _primary! : _secondary!).Value;

        /// <summary>
        /// Does nothing with no character loaded. Otherwise it saves at once, because a loaded file
        /// has SaveOnConfigSet on.
        /// </summary>
        internal static void Set(bool primary, Color value)
        {
            if (_file == null)
            {
                return;
            }
            (primary ? _primary! : _secondary!).Value = ColorUtil.ToFilePrecision(value);
        }

        internal static void SetKeepVanillaName(bool on)
        {
            if (_file != null)
            {
                _keepVanillaName!.Value = on;
            }
        }

        /// <summary>One write instead of one per color.</summary>
        internal static void SetAll(PlayerColorSet colors)
        {
            if (_file == null)
            {
                return;
            }

            // Each assignment still raises SettingChanged, so Plugin.OnOwnColorsChanged runs once
            // per value that changed, the first time with only the primary updated.
            bool saveOnSet = _file.SaveOnConfigSet;
            _file.SaveOnConfigSet = false;
            try
            {
                // Null is stored as GameDefault, whose alpha of 0 reads back as null through
                // FromConfig.
                _primary!.Value = ColorUtil.ToFilePrecision(colors.Primary ?? ColorUtil.GameDefault);
                _secondary!.Value = ColorUtil.ToFilePrecision(colors.Secondary ?? ColorUtil.GameDefault);
                _keepVanillaName!.Value = colors.KeepVanillaNameColor;
            }
            finally
            {
                _file.SaveOnConfigSet = saveOnSet;
                _file.Save();
            }
        }

        /// <summary>
        /// Loads the file of the character you're playing, looked up from the platform and name of
        /// your profile; creates it if the character hasn't been seen before.
        /// </summary>
        internal static void LoadForLocalCharacter()
        {
            // Unity's == also treats a destroyed object as null, which a ?. check would not.
            PlayerProfile? profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            string? characterName = profile != null ? profile.GetName() : null;
            if (!CharacterKey.IsValidPart(characterName))
            {
                Plugin.Log.LogWarning("Could not read your character's name, so your colors can't be loaded.");
                return;
            }

            // An unreadable platform id falls back to "local", so that character's file differs
            // from the one used when the id can be read.
            string platform = Persistence.CharacterIdentity.LocalPlatformId();
            if (!CharacterKey.IsValidPart(platform))
            {
                platform = FallbackPlatformId;
            }
            string key = CharacterKey.Create(platform, characterName);
            // Same character: the loaded file and its watcher are kept as they are.
            if (key == _key)
            {
                return;
            }
            // Unloaded first, so the previous character's watcher and handler are gone even if
            // this load fails.
            Unload();

            try
            {
                Directory.CreateDirectory(Folder);
                string filePath = Path.Combine(Folder, FileNameFor(key));
                bool existed = File.Exists(filePath);
                ConfigFile file = new ConfigFile(filePath, false,
                    new BepInPlugin("Truncated.PlayerPinColors", "PlayerPinColors", "1.0.0"))
                {
                    SaveOnConfigSet = false
                };
                // The trimmed name is used in the setting description.
                Bind(file, characterName!.Trim());
                file.Save(); // make sure the whole batch exists on disk
                // On only after binding, so the initial batch is written once and each later
                // single change saves at once.
                file.SaveOnConfigSet = true;
                // Assigned only once the file is bound and saved; until then Current and Get
                // report no character.
                _file = file;
                _key = key;
                // Subscribed after loading, so only later changes from Set, SetAll or a reload
                // reach Plugin.OnOwnColorsChanged.
                _file.SettingChanged += OnSettingChanged;
                _watcher = new ConfigWatcher(_file);
                Plugin.Log.LogInfo(existed
                    ? $"Loaded {LogCleaner.MarkName(characterName)}'s colors from {LogCleaner.MarkNameIn(Path.GetFileName(filePath), characterName)}."
                    : $"Created {LogCleaner.MarkNameIn(Path.GetFileName(filePath), characterName)} for {LogCleaner.MarkName(characterName)}'s colors.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Could not load your character's colors from {Folder}: {e.Message}");
                // Any failure leaves no character loaded: getters return the game's colors and
                // setters do nothing.
                Unload();
            }
        }

        private static void Bind(ConfigFile file, string characterName)
        {
            _primary = file.Bind(Section, "Player Primary Color", ColorUtil.GameDefault,
                characterName + "'s colors. Each character has its own file in this folder, so sharing a mod profile (which replaces the main config) doesn't change them. "
                + "Color of the figure in your map pin, your name under it, and your own map arrow. "
                + "Other players with this mod see it. An alpha of 00 (the default) keeps the game's color. "
                + "If you change it in this file while in a world and the server rejects it, it goes back to your last accepted color. "
                + ConnectedNote);
            _secondary = file.Bind(Section, "Player Secondary Color", ColorUtil.GameDefault,
                "Color of the sword and shield in your map pin. Other players with this mod see it. An alpha of 00 (the default) keeps the game's color. "
                + ConnectedNote);
            _keepVanillaName = file.Bind(Section, "Keep Vanilla Name Color", true,
                "When on (the default), your name under your map pin keeps the game's color instead of Player Primary Color"
                + ". Other players with this mod see it this way too. "
                + ConnectedNote);
        }

        internal static void Unload()
        {
            _watcher?.Dispose();
            _watcher = null;
            if (_file != null)
            {
                _file.SettingChanged -= OnSettingChanged;
            }
            _file = null;
            _key = null;
            _primary = null;
            _secondary = null;
            _keepVanillaName = null;
        }

        /// <summary>
        /// Does nothing with no character loaded.
        /// </summary>
        internal static void Tick() => _watcher?.Tick();

        private static void OnSettingChanged(object sender, SettingChangedEventArgs e) => Plugin.OnOwnColorsChanged();

        /// <summary>A character's colors file is named from the key (platform + name), with characters not allowed in file names replaced.</summary>
        internal static string FileNameFor(string key) =>
            new string(key.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()) + ".cfg";
    }
}
