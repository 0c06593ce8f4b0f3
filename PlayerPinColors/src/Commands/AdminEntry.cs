/*
 * Holds one saved character's fields for admin listings; Key is rebuilt from PlatformId and Name
 * on every read, so it follows any later change to either field.
 */
using PlayerPinColors.Core.Persistence;

namespace PlayerPinColors.Commands
{
    /// <summary>A saved character as listed for admins.</summary>
    internal sealed class AdminEntry
    {
        public string Key => CharacterKey.Create(PlatformId, Name);

        public bool Online;
        public string Name = string.Empty;
        public string PlatformId = string.Empty;
        public string PrimaryColor = string.Empty;
        public string SecondaryColor = string.Empty;
        public string FirstSeen = string.Empty;
        public string LastSeen = string.Empty;
    }
}
