/*
 * Plain data holders for a debug check answer: DebugCheckAnswer carries one character's scope,
 * enforcement flags, threshold and live colors, together with a list of DebugCharacter records and
 * suggested colors.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PlayerPinColors.Commands
{
    internal sealed class DebugCharacter
    {
        /// <summary>
        /// Text fields start as empty strings rather than null, so a record that is only partly
        /// filled still has no null text.
        /// </summary>
        public string Name = string.Empty;
        public string PlatformId = string.Empty;
        public string PrimaryColor = string.Empty;
        public string SecondaryColor = string.Empty;
        public string FirstSeen = string.Empty;
        public string LastSeen = string.Empty;
        public string ColorSince = string.Empty;
        public bool Online;
        public bool KeepVanillaNameColor;
        public bool MustChooseNewColor;
    }

    internal sealed class DebugCheckAnswer
    {
        public string Scope = string.Empty;
        public bool AdminEnforced;
        public float Threshold;
        public bool Enforced;
        public bool Known;
        public int Total;
        public string Name = string.Empty;
        public string PlatformId = string.Empty;
        public string LivePrimary = string.Empty;
        public string LiveSecondary = string.Empty;
        public bool HasLive;
        public bool LiveKeepVanillaName;
        public List<DebugCharacter> Characters = new List<DebugCharacter>();
        /// <summary>
        /// Suggestions are kept as Unity Color values, while the character colors above are kept as
        /// strings.
        /// </summary>
        public List<Color> Suggestions = new List<Color>();
    }
}
