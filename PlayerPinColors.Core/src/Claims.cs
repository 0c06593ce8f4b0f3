using System;
using System.Collections.Generic;
using System.Linq;
using PlayerPinColors.Core.Persistence;

namespace PlayerPinColors.Core;

public readonly struct RgbColor
{
    public RgbColor(float r, float g, float b)
    {
        R = r;
        G = g;
        B = b;
    }

    public float R { get; }
    public float G { get; }
    public float B { get; }
}

public sealed class ColorClaim
{
    /// <summary>
    /// Null strings become empty. The colour is stored normalized, so an invalid hex becomes empty
    /// and reaches tooClose that way.
    /// </summary>
    public ColorClaim(string key, string name, string primaryColor, string registeredAt, string account = "")
    {
        Key = key ?? string.Empty;
        Name = name ?? string.Empty;
        PrimaryColor = WorldColorStore.NormalizeHex(primaryColor);
        RegisteredAt = registeredAt ?? string.Empty;
        Account = account ?? string.Empty;
    }

    public string Key { get; }
    public string Name { get; }
    public string PrimaryColor { get; }
    public string RegisteredAt { get; }
    public string Account { get; }
}

/// <summary>
/// Conflict detection from persisted world claims; earlier claims win.
/// </summary>
public static class UniqueColorResolver
{
    /// <summary>Returns keys of claims whose color is too close to an earlier claim from another account.</summary>
    public static HashSet<string> FindConflicts(IEnumerable<ColorClaim> claims, Func<string, string, bool> tooClose)
    {
        if (claims == null) throw new ArgumentNullException(nameof(claims));
        if (tooClose == null) throw new ArgumentNullException(nameof(tooClose));

        var forcedKeys = new HashSet<string>(StringComparer.Ordinal);
        var acceptedClaims = new List<ColorClaim>();

        // Claims are taken earliest timestamp first, and unparseable timestamps sort last. Name
        // and then key break ties, so the result does not depend on input order.
        foreach (var claim in claims.Where(claim => claim != null)
                     .OrderBy(claim => WorldColorStore.TryParseTimestamp(claim.RegisteredAt, out var result)
                         ? result : DateTime.MaxValue)
                     .ThenBy(claim => claim.Name, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(claim => claim.Key, StringComparer.Ordinal))
        {
            // Only accepted claims are compared, so a flagged claim never flags a later one.
            if (acceptedClaims.Any(other =>
                    !SameAccount(other, claim) && tooClose(other.PrimaryColor, claim.PrimaryColor)))
            {
                forcedKeys.Add(claim.Key);
                continue;
            }

            acceptedClaims.Add(claim);
        }

        return forcedKeys;
    }

    /// <summary>
    /// An empty account never matches, so claims without an account are always checked against each
    /// other.
    /// </summary>
    private static bool SameAccount(ColorClaim a, ColorClaim b) =>
        a.Account.Length > 0 && string.Equals(a.Account, b.Account, StringComparison.Ordinal);
}

/// <summary>
/// Bounds for the Delta-E threshold and the rule for when a review is due.
/// </summary>
public static class UniqueColorReview
{
    /// <summary>Lowest accepted Delta-E threshold.</summary>
    public const float MinDeltaE = 5f;
    /// <summary>Highest accepted Delta-E threshold.</summary>
    public const float MaxDeltaE = 50f;
    /// <summary>CIELAB Delta-E 1976 default; used when the value is not a finite number.</summary>
    public const float DefaultDeltaE = 25f;

    /// <summary>True when review is unanswered or DeltaE was raised since the last answer.</summary>
    public static bool NeedsReview(float? reviewedAt, float newThreshold) =>
        !reviewedAt.HasValue || newThreshold > reviewedAt.Value;

    /// <summary>
    /// Example: 3 becomes 5, 60 becomes 50, and NaN or infinity becomes 25.
    /// </summary>
    public static float Clamp(float configured)
    {
        if (float.IsNaN(configured) || float.IsInfinity(configured)) return DefaultDeltaE;
        if (configured < MinDeltaE) return MinDeltaE;
        return configured > MaxDeltaE ? MaxDeltaE : configured;
    }
}
