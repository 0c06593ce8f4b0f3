using System;
using PlayerPinColors.Core.Persistence;

namespace PlayerPinColors.Persistence;

/// <summary>
/// The server account and character name that together identify whose colour is saved. A visible name on its own is
/// not enough, since the same name can be used on different accounts.
/// </summary>
internal readonly struct CharacterIdentity
{
    /// <summary>
    /// Both parts are trimmed before the key is built, so "Bob " and "Bob" on one account give the
    /// same key.
    /// </summary>
    private CharacterIdentity(string platformId, string name)
    {
        PlatformId = platformId.Trim();
        Name = name.Trim();
        Key = CharacterKey.Create(PlatformId, Name);
    }

    /// <summary>The server's account identity (<c>PlayFab:...</c> or <c>Steam:...</c>).</summary>
    public string PlatformId { get; }

    /// <summary>The character name chosen for the world.</summary>
    public string Name { get; }

    /// <summary>
    /// An escaped string so a delimiter inside either value cannot make two identities alias each other.
    /// </summary>
    public string Key { get; }

    public override string ToString() => '\'' + Name + "' (" + PlatformId + ")";

    /// <summary>
    /// Builds an identity for a connected remote character. Returns <c>false</c> when either Valheim-supplied part is
    /// unavailable or invalid, in which case <paramref name="identity"/> is <c>default</c>.
    /// </summary>
    public static bool TryFromPeer(ZNetPeer? peer, out CharacterIdentity identity)
    {
        identity = default;
        // Without a socket there is no host name to read.
        if (peer == null || peer.m_socket == null)
            return false;

        // The socket's host name is taken as the account identity.
        return TryCreate(peer.m_socket.GetHostName(), peer.m_playerName, out identity);
    }

    /// <summary>
    /// Builds an identity for the listen/host player from the account the local client is logged in as and the loaded
    /// profile's current character name. Returns <c>false</c> for a dedicated server's non-player context or an absent
    /// profile.
    /// </summary>
    public static bool TryFromLocalHost(out CharacterIdentity identity)
    {
        identity = default;
        PlayerProfile? profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        return TryCreate(LocalPlatformId(), profile?.GetName(), out identity);
    }

    /// <summary>
    /// The account ID the platform reports for the running client, or <c>null</c> when it cannot be read.
    /// </summary>
    internal static string? LocalPlatformId()
    {
        try
        {
            // Any failure while reading the local user ends in null, so the host simply has no
            // identity.
            return UserInfo.GetLocalUser().UserId.m_userID;
        }
        catch (Exception exception)
        {
            // Deliberately recoverable: without an account ID the host simply has no identity.
            Plugin.Log.LogWarning($"Could not read the host's platform account ID: {exception.Message}");
            return null;
        }
    }

    private static bool TryCreate(string? platformId, string? name, out CharacterIdentity identity)
    {
        identity = default;
        // Validation comes before construction, so the constructor only trims values that passed
        // IsValidPart.
        if (!CharacterKey.IsValidPart(platformId) || !CharacterKey.IsValidPart(name))
            return false;

        identity = new CharacterIdentity(platformId!, name!);
        return true;
    }
}
