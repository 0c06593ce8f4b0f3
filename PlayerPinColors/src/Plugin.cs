/*
 * Runs the mod as a BepInEx plugin that depends on Jotunn. Awake binds the config, starts a
 * watcher on it, hooks setting changes to color sync, panel placement and minimap refreshes,
 * applies every Harmony patch in the assembly and registers four console commands. Update then
 * ticks the watcher and the color, panel and debug components once per frame, in a fixed order.
 * OnDestroy reverses this: it unpatches, disposes the watcher, unregisters the same handlers and
 * tears down sync state, panels and pin recoloring.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using PlayerPinColors.Commands;
using PlayerPinColors.Debugging;
using PlayerPinColors.Patches;
using PlayerPinColors.UI;
using UnityEngine;

namespace PlayerPinColors
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    internal sealed class Plugin : BaseUnityPlugin
    {
        private const string PluginGuid = "Truncated.PlayerPinColors";
        private const string PluginName = "PlayerPinColors";
        private const string PluginVersion = "1.0.0";

        internal static ManualLogSource Log { get; private set; }

        private readonly Harmony _harmony = new Harmony(PluginGuid);
        /// <summary>
        /// Handlers are kept in fields so that Register and Unregister receive the same delegate
        /// instances.
        /// </summary>
        private readonly Action<Terminal> _openColorsHandler = OpenColorPanel;
        private readonly Action<Terminal, string[]> _forgetColorsHandler = ForgetColorsCommand.Execute;
        private readonly Func<List<string>> _forgetOptionsHandler = ForgetColorsCommand.GetNameOptions;
        private readonly Action<Terminal> _adminHandler = AdminCommand.Execute;
        private readonly Action<Terminal, bool> _debugCheckHandler = DebugCheckCommand.Execute;

        private ConfigWatcher _configWatcher;

        private void Awake()
        {
            // Assigned first so that everything later in Awake, and any patched code, can log.
            Log = Logger;

            ModConfig.Bind(Config);
            _configWatcher = new ConfigWatcher(Config);

            // Both the uniqueness switch and its scope go to the same admin handler, while the
            // minimum difference has a separate one.
            ModConfig.EnforceUniquePrimaryColors.SettingChanged += (_, __) =>
                ColorSync.OnAdminSettingChanged();
            ModConfig.MinimumPrimaryColorDifference.SettingChanged += (_, __) =>
                ColorSync.OnMinimumDifferenceChanged();
            ModConfig.UniqueColorCheckScope.SettingChanged += (_, __) =>
                ColorSync.OnAdminSettingChanged();
            ModConfig.ButtonArea.SettingChanged += (_, __) =>
                ColorPanel.Reposition();
            ModConfig.ButtonPoint.SettingChanged += (_, __) =>
                ColorPanel.Reposition();
            ModConfig.ButtonOffset.SettingChanged += (_, __) =>
                ColorPanel.Reposition();
            ModConfig.ColorizeMapIcon.SettingChanged += (_, __) =>
                MinimapPatches.Refresh();

            // Patches are applied only after the config is bound and its change events are wired.
            _harmony.PatchAll(typeof(Plugin).Assembly);

            MyColorsCommand.Register(_openColorsHandler);
            ForgetColorsCommand.Register(_forgetColorsHandler, _forgetOptionsHandler);
            AdminCommand.Register(_adminHandler);
            DebugCheckCommand.Register(_debugCheckHandler);

            Log.LogInfo(PluginName + " " + PluginVersion + " loaded");
        }

        private void Update()
        {
            // The null check covers frames after OnDestroy has disposed and cleared the watcher.
            _configWatcher?.Tick();
            OwnColors.Tick();
            ColorSync.Tick();
            ColorPanel.Tick();
            AdminPanel.Tick();
            DebugCheckLog.Tick();
            DebugCheckRelay.Tick();
        }

        private void OnDestroy()
        {
            // Unpatching comes first, so patched game code stops calling into state that is torn
            // down below.
            _harmony.UnpatchSelf();

            _configWatcher?.Dispose();
            _configWatcher = null;
            OwnColors.Unload();

            MyColorsCommand.Unregister(_openColorsHandler);
            ForgetColorsCommand.Unregister(_forgetColorsHandler, _forgetOptionsHandler);
            AdminCommand.Unregister(_adminHandler);
            DebugCheckCommand.Unregister(_debugCheckHandler);

            ColorSync.OnWorldClosed();
            ColorPanel.Destroy();
            AdminPanel.Destroy();
            DebugCheckLog.Finish("The mod was unloaded.", false);
            PinRecolor.Clear();
        }

        private static void OpenColorPanel(Terminal context)
        {
            // Open returns false when no panel can be shown. The notice is written only when a
            // terminal context exists, so calls without one stay silent.
            if (!ColorPanel.Open() && context != null)
            {
                context.AddString("Player Pin Colors is unavailable until you enter a world.");
            }
        }

        /// <summary>
        /// Pushes a change to the local player's colors to sync, minimap icons and the open panel.
        /// </summary>
        internal static void OnOwnColorsChanged()
        {
            ColorSync.OnOwnColorsChanged();
            MinimapPatches.Refresh();
            ColorPanel.Refresh();
        }
    }
}
