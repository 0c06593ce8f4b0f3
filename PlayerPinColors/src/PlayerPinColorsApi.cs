using UnityEngine;

namespace PlayerPinColors
{
    /// <summary>
    /// Other mods can read the local player's own colors and those of other players on the current server.
    /// </summary>
    public static class PlayerPinColorsApi
    {
        /// <summary>
        /// ZDO string data key for the player's primary colour.
        /// </summary>
        public const string PrimaryColorKey = "Truncated.PlayerPinColors.PrimaryColor";

        /// <summary>
        /// ZDO string data key for the player's secondary colour.
        /// </summary>
        public const string SecondaryColorKey = "Truncated.PlayerPinColors.SecondaryColor";

        /// <summary>
        /// ZDO string data key for the player's 'keep vanilla name colour' option.
        /// </summary>
        public const string KeepVanillaNameColorKey = "Truncated.PlayerPinColors.KeepVanillaNameColor";

        /// <summary>
        /// Raised when colors have changed. The long is the player's ZDO uid.
        /// </summary>
        public static event System.Action<long> ColorsChanged;

        /// <summary>
        /// The local player's own primary colour, or null when it is the game's color.
        /// </summary>
        public static Color? LocalPrimaryColor => ColorUtil.Own.Primary;

        /// <summary>
        /// The local player's own secondary colour, or null when it is the game's color.
        /// </summary>
        public static Color? LocalSecondaryColor => ColorUtil.Own.Secondary;

        /// <summary>
        /// Primary tint for a player; <c>false</c> if it is not known.
        /// </summary>
        /// <param name="player">Player instance.</param>
        /// <param name="color">Primary tint on success.</param>
        public static bool TryGetPrimaryColor(Player player, out Color color) =>
            Unwrap(Get(player).Primary, out color);

        /// <summary>
        /// Secondary tint for a player; <c>false</c> if it is not known.
        /// </summary>
        /// <param name="player">Player instance.</param>
        /// <param name="color">Secondary tint on success.</param>
        public static bool TryGetSecondaryColor(Player player, out Color color) =>
            Unwrap(Get(player).Secondary, out color);

        /// <summary>
        /// Reads the cached colours for a peer.
        /// </summary>
        /// <param name="peerId">ZDO <c>m_uid</c> of the player.</param>
        /// <param name="primary">Primary tint when cached.</param>
        /// <param name="secondary">Secondary tint when cached.</param>
        /// <returns><c>true</c> if the colour cache has an entry for this peer id.</returns>
        public static bool TryGetColors(long peerId, out Color? primary, out Color? secondary)
        {
            // With no entry, set is default, so both outputs are null. The return value is what
            // tells "not cached" apart from "cached with the game's colors".
            bool found = ColorSync.TryGet(peerId, out PlayerColorSet set);
            primary = set.Primary;
            secondary = set.Secondary;
            return found;
        }

        internal static void RaiseColorsChanged(long peerId)
        {
            // Copied to a local so that a handler unsubscribing elsewhere cannot null the event
            // between the check and the loop.
            System.Action<long> invocation = ColorsChanged;
            if (invocation == null)
            {
                return;
            }

            // Each subscriber is called on its own, so a throwing handler is logged and the rest
            // still run.
            foreach (System.Action<long> subscriber in invocation.GetInvocationList())
            {
                try
                {
                    subscriber(peerId);
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning($"A {nameof(ColorsChanged)} handler threw: {e}");
                }
            }
        }

        private static PlayerColorSet Get(Player player)
        {
            // Unity's == also counts a destroyed Player as null.
            if (player == null)
            {
                return default;
            }
            // The local player's colors come from its own settings file, not from ColorSync.
            if (player == Player.m_localPlayer)
            {
                return ColorUtil.Own;
            }
            ZNetView nview = ColorSync.GetNView(player);
            // GetZDO is read only after IsValid.
            if (nview != null && nview.IsValid() && ColorSync.TryGet(nview.GetZDO().m_uid, out PlayerColorSet set))
            {
                return set;
            }
            // An unknown player gets the default set, so both Try methods return false.
            return default;
        }

        private static bool Unwrap(Color? value, out Color color)
        {
            // On failure the output is white, and the return value is false.
            color = value ?? Color.white;
            return value.HasValue;
        }
    }
}
