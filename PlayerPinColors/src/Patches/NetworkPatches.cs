/*
 * Ties ColorSync to the game's lifecycle: it registers when ZNet wakes, hears that the world
 * closed before ZNet is destroyed, and is told when the local player spawns.
 */
using HarmonyLib;
using UnityEngine;

namespace PlayerPinColors.Patches
{
    [HarmonyPatch]
    internal static class NetworkPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static void ZNet_Awake_Postfix()
        {
            ColorSync.Register();
        }

        /// <summary>
        /// As a prefix this runs before ZNet's own OnDestroy body.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        private static void ZNet_OnDestroy_Prefix()
        {
            ColorSync.OnWorldClosed();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static void Player_OnSpawned_Postfix(Player __instance)
        {
            // Only the local player's spawn is passed on.
            if (__instance == Player.m_localPlayer)
            {
                ColorSync.OnLocalPlayerSpawned();
            }
        }
    }
}
