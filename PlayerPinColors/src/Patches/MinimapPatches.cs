using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PlayerPinColors.Patches
{
    /// <summary>
    /// Colours the map pins the game already draws for connected players. Minimap.UpdatePins
    /// keeps a list of those pins and, at the same index, the player info it built them from,
    /// so each pin is matched to its owner by index.
    /// </summary>
    [HarmonyPatch(typeof(Minimap))]
    internal static class MinimapPatches
    {
        /// <summary>
        /// Accessors for private Minimap fields, looked up by name. If the game renames a field,
        /// the lookup will not resolve.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> PlayerPins =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_playerPins");

        private static readonly AccessTools.FieldRef<Minimap, List<ZNet.PlayerInfo>> TemporaryPlayerInfo =
            AccessTools.FieldRefAccess<Minimap, List<ZNet.PlayerInfo>>("m_tempPlayerInfo");

        private static readonly AccessTools.FieldRef<Minimap, bool> PinUpdateRequired =
            AccessTools.FieldRefAccess<Minimap, bool>("m_pinUpdateRequired");

        /// <summary>
        /// The colour of each marker layer before any recolouring. Turning colourising off restores
        /// these. Destroyed images compare equal to null and are skipped.
        /// </summary>
        private static readonly Dictionary<Image, Color> VanillaMarkerColors = new Dictionary<Image, Color>();
        private static Image _publicPositionIcon;
        private static Sprite _publicPositionSprite;

        /// <summary>Re-applies every pin colour from scratch, e.g. after settings or server colours change.</summary>
        internal static void Refresh()
        {
            ApplyOwnMarkerColor();
            ApplyPublicPositionIcon();

            // Makes the map rebuild its pins on its next update.
            if (Minimap.instance != null)
            {
                // Other players' pins are recoloured only in UpdatePins_Postfix, so they wait for
                // the map's next pin update.
                PinUpdateRequired(Minimap.instance) = true;
            }
        }

        /// <summary>The vanilla player pin sprite, or null if the map has none.</summary>
        internal static Sprite PlayerPinSprite(Minimap map)
        {
            foreach (Minimap.SpriteData icon in map.m_icons)
            {
                if (icon.m_name == Minimap.PinType.Player)
                {
                    return icon.m_icon;
                }
            }

            return null;
        }

        [HarmonyPostfix]
        [HarmonyPatch("Start")]
        private static void Start_Postfix(Minimap __instance)
        {
            // Drop anything left over from a previous map.
            PinRecolor.Clear();
            VanillaMarkerColors.Clear();
            // These must be captured before ApplyOwnMarkerColor runs. In the other order, our own
            // colour would be stored as the vanilla one.
            CaptureMarker(__instance.m_smallMarker);
            CaptureMarker(__instance.m_largeMarker);

            ApplyOwnMarkerColor();

            _publicPositionIcon = __instance.m_publicPosition != null
                ? __instance.m_publicPosition.graphic as Image : null;
            // The original sprite is kept so that every recolour starts from it, not from a sprite
            // that was already recoloured.
            _publicPositionSprite = _publicPositionIcon != null ? _publicPositionIcon.sprite : null;
            ApplyPublicPositionIcon();
        }

        [HarmonyPostfix]
        [HarmonyPatch("SetMapMode")]
        private static void SetMapMode_Postfix(Minimap __instance)
        {
            UI.ColorPanel.OnMapModeChanged(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch("UpdatePins")]
        private static void UpdatePins_Postfix(Minimap __instance)
        {
            // Once the cache of recoloured sprites holds too many, start it over.
            if (PinRecolor.IsOverCapacity)
            {
                PinRecolor.Clear();
                // Clearing the cache can drop the sprite the host icon is showing, so it is
                // rebuilt straight away.
                ApplyPublicPositionIcon();
            }

            List<Minimap.PinData> pins = PlayerPins(__instance);
            List<ZNet.PlayerInfo> owners = TemporaryPlayerInfo(__instance);

            // Index N of one list pairs with index N of the other.
            int count = Mathf.Min(pins.Count, owners.Count);
            for (int i = 0; i < count; i++)
            {
                Minimap.PinData pin = pins[i];
                if (pin.m_iconElement == null)
                {
                    continue;
                }

                // This starts as the vanilla sprite, so a player with no shared colours gets the
                // plain pin back even if it was recoloured earlier.
                Sprite sprite = pin.m_icon;
                PlayerColorSet colors;
                if (ColorSync.TryGet(owners[i].m_characterID, out colors))
                {
                    // GetCached can return null; the pin then keeps its vanilla sprite.
                    sprite = PinRecolor.GetCached(pin.m_icon, colors.Primary, colors.Secondary) ?? pin.m_icon;
                    TMP_Text nameText = pin.m_NamePinData?.PinNameText;
                    // The name colour is only set here, never reset. With no primary, or with the
                    // vanilla name kept, the text keeps whatever colour it already has.
                    if (nameText != null && colors.Primary.HasValue && !colors.KeepVanillaNameColor)
                    {
                        nameText.color = colors.Primary.Value;
                    }
                }

                // The sprite is assigned only when it differs, so unchanged pins are not reset on
                // every update.
                if (pin.m_iconElement.sprite != sprite)
                {
                    pin.m_iconElement.sprite = sprite;
                }
            }
        }

        private static void CaptureMarker(RectTransform marker)
        {
            if (marker == null)
            {
                return;
            }

            foreach (Image layer in marker.GetComponentsInChildren<Image>(true))
            {
                VanillaMarkerColors[layer] = layer.color;
            }
        }

        private static void ApplyOwnMarkerColor()
        {
            bool colorize = ModConfig.ColorizeMapIcon.Value;
            // With no colour of our own chosen, the game's primary colour is used.
            Color own = ColorUtil.Own.Primary ?? ColorUtil.GamePrimary;
            foreach (KeyValuePair<Image, Color> entry in VanillaMarkerColors)
            {
                if (entry.Key != null)
                {
                    entry.Key.color = colorize ? own : entry.Value;
                }
            }
        }

        /// <summary>Colours the host's own world icon, which doesn't go through UpdatePins and so is otherwise missed.</summary>
        private static void ApplyPublicPositionIcon()
        {
            if (_publicPositionIcon == null || _publicPositionSprite == null)
            {
                return;
            }

            PlayerColorSet own = ColorUtil.Own;
            Sprite recolored = PinRecolor.GetCached(_publicPositionSprite, own.Primary, own.Secondary)
                               ?? _publicPositionSprite;
            if (_publicPositionIcon.sprite != recolored)
            {
                _publicPositionIcon.sprite = recolored;
            }
        }
    }
}
