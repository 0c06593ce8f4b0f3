using UnityEngine;

namespace PlayerPinColors.UI;

/// <summary>
/// Resizes a UI rectangle to match the size the game's own panels are drawn at, so the colour window looks the same on
/// every monitor regardless of its resolution.
/// </summary>
/// <remarks>
/// The scale is the ratio of the game menu's root canvas scale factor to that of the canvas the rectangle sits under.
/// </remarks>
internal static class VanillaUiScale
{
    /// <summary>
    /// The scale that makes a rectangle under <paramref name="guiParent"/> paint at the size the game's own panels use.
    /// </summary>
    internal static float For(Transform guiParent)
    {
        // Until the game menu exists, its scale falls back to 1.
        Canvas vanilla = Menu.instance != null ? Menu.instance.GetComponentInParent<Canvas>() : null;
        Canvas ours = guiParent != null ? guiParent.GetComponentInParent<Canvas>() : null;
        float vanillaScale = vanilla != null ? vanilla.rootCanvas.scaleFactor : 1f;
        float ourScale = ours != null ? ours.rootCanvas.scaleFactor : 1f;

        // Example: a game canvas at 1.5 and ours at 0.75 give 2. A factor at or below 0.01 gives 1
        // instead of a near-infinite scale.
        return ourScale > 0.01f && vanillaScale > 0.01f
            ? vanillaScale / ourScale
            : 1f;
    }

    /// <summary>
    /// Sets <paramref name="rect"/>'s scale, and only that: no anchoring is touched.
    /// </summary>
    internal static void Apply(RectTransform rect, float scale)
    {
        // Only x is compared, and an unchanged scale is not reassigned.
        if (rect != null && !Mathf.Approximately(rect.localScale.x, scale))
            rect.localScale = new Vector3(scale, scale, 1f);
    }

    internal static void Apply(RectTransform rect)
    {
        if (rect != null)
            Apply(rect, For(rect.parent));
    }
}
