using System.Collections.Generic;
using System.Globalization;
using PlayerPinColors.Debugging;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PlayerPinColors.UI;

/// <summary>
/// Drags a screen-space panel by its handle with the left mouse button, keeping the panel entirely on screen.
/// </summary>
[DisallowMultipleComponent]
internal sealed class ScreenClampedDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    /// <summary>The panel this drag moves.</summary>
    internal RectTransform Target;

    /// <summary>Its name in the debug log.</summary>
    internal string WindowName = "window";

    /// <summary>When each named window last logged a move, for the once-a-second throttle.</summary>
    private static readonly Dictionary<string, float> LastLogged = new();

    /// <summary>Reused for the corners of each measured rectangle.</summary>
    private static readonly Vector3[] Corners = new Vector3[4];

    private Vector2 _pointerStart;
    private Vector2 _windowStart;
    private bool _clampedWhileDragging;

    /// <summary>
    /// Rectangles kept on screen together with the target during a drag.
    /// <see cref="KeepOnScreen(RectTransform, IEnumerable{RectTransform})"/> measures the rectangles' combined bounds.
    /// </summary>
    internal readonly List<RectTransform> Extras = new();

    private void Awake()
    {
        if (Target == null)
            Target = (RectTransform)transform;
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        // Drags with any button but the left one are ignored here, in OnDrag and in OnEndDrag.
        if (eventData.button != PointerEventData.InputButton.Left)
            return;

        _pointerStart = eventData.position;
        _windowStart = ScreenPosition(Target);
        _clampedWhileDragging = false;
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left)
            return;

        // The position is recomputed from the drag's start rather than added to each frame. After
        // a clamp, the panel follows the pointer again once the pointer returns.
        SetScreenPosition(Target, _windowStart + (eventData.position - _pointerStart));
        if (KeepOnScreen(Target, Extras) != Vector2.zero)
            _clampedWhileDragging = true;
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        // Ending a drag only reports it; nothing is moved here.
        if (eventData.button != PointerEventData.InputButton.Left || !DebugCheckLog.Active)
            return;

        DebugCheckLog.Line($"Dragged the {WindowName}{(_clampedWhileDragging ? ", stopped at a screen edge" : string.Empty)}. {Describe(Target, Extras)}");
    }

    /// <summary>
    /// Adds (or reuses) a drag on <paramref name="handle"/> that moves <paramref name="target"/>.
    /// </summary>
    internal static ScreenClampedDrag Attach(GameObject handle, RectTransform target, string windowName)
    {
        // Reuses an existing component, so attaching twice does not stack two drags on one handle.
        // Target and name are overwritten.
        ScreenClampedDrag drag = handle.GetComponent<ScreenClampedDrag>();
        if (drag == null)
            drag = handle.AddComponent<ScreenClampedDrag>();
        drag.Target = target;
        drag.WindowName = windowName;
        return drag;
    }

    /// <summary>
    /// Nudges <paramref name="target"/> (and the rectangles listed in <paramref name="extras"/>, which is measured as one)
    /// back on screen by the smallest amount. Does nothing when there is no target, or it is hanging inactive. Returns
    /// how far it was moved, in screen pixels, for the debug log.
    /// </summary>
    internal static Vector2 KeepOnScreen(RectTransform target, IEnumerable<RectTransform> extras = null)
    {
        // An inactive target is left where it is and reports no move.
        if (target == null || !target.gameObject.activeInHierarchy)
            return Vector2.zero;

        if (!TryScreenBounds(target, extras, out Vector2 min, out Vector2 max))
            return Vector2.zero;

        // When the bounds are wider than the screen, the left edge stays on screen. When they are
        // taller, the top edge stays, since screen y grows upward.
        Vector2 shift = new(
            Shift(min.x, max.x, Screen.width, preferMin: true),
            Shift(min.y, max.y, Screen.height, preferMin: false));

        // Moves under 0.1 px (squared length below 0.01) are ignored, so sub-pixel rounding cannot
        // cause endless tiny moves or log lines.
        if (shift.sqrMagnitude < 0.01f)
            return Vector2.zero;

        // Only the target's position is set; the extras are measured, not moved.
        SetScreenPosition(target, ScreenPosition(target) + shift);
        return shift;
    }

    /// <summary>
    /// <see cref="KeepOnScreen(RectTransform, IEnumerable{RectTransform})"/> but reports a move in the debug log, at most
    /// once a second per named window.
    /// </summary>
    internal static Vector2 KeepOnScreenLogged(RectTransform target, IEnumerable<RectTransform> extras, string windowName)
    {
        Vector2 shift = KeepOnScreen(target, extras);
        if (shift == Vector2.zero || !DebugCheckLog.Active)
            return shift;

        // A throttle of roughly a second, so a window moved for two frames running does not repeat the line.
        if (LastLogged.TryGetValue(windowName, out float lastTime) && Time.unscaledTime - lastTime < 1f)
            return shift;
        LastLogged[windowName] = Time.unscaledTime;

        DebugCheckLog.Line(string.Format(CultureInfo.InvariantCulture,
            "Moved the {0} back on screen by ({1:0}, {2:0}) px. {3}", windowName, shift.x, shift.y, Describe(target, extras)));
        return shift;
    }

    /// <summary>
    /// Example on a 1920 px screen: min -20 and max 300 give +20. Min -50 and max 2000 give +50
    /// with preferMin, or -80 without.
    /// </summary>
    private static float Shift(float min, float max, float size, bool preferMin)
    {
        if (max - min > size)
            return preferMin ? -min : size - max;
        if (min < 0f)
            return -min;
        if (max > size)
            return size - max;
        return 0f;
    }

    /// <summary>
    /// One line describing where <paramref name="target"/> (and the rectangles listed in <paramref name="extras"/>)
    /// sits: the screen, the canvas it is under and its scale, its own size and where it ended up on screen.
    /// </summary>
    internal static string Describe(RectTransform target, IEnumerable<RectTransform> extras = null)
    {
        if (target == null)
            return "(not built)";

        CultureInfo culture = CultureInfo.InvariantCulture;
        Canvas canvas = target.GetComponentInParent<Canvas>();
        Canvas root = canvas != null ? canvas.rootCanvas : null;
        string canvasPart = root != null
            ? string.Format(culture, "canvas '{0}' ({1}, scale {2:0.###})", root.name, root.renderMode, root.scaleFactor)
            : "no canvas";

        Rect rect = target.rect;
        string part = string.Format(culture,
            "Screen {0}x{1}; {2}; size {3:0}x{4:0} units; pivot ({5:0.##}, {6:0.##}); own scale {7:0.###}; active {8}",
            Screen.width, Screen.height, canvasPart,
            rect.width, rect.height,
            target.pivot.x, target.pivot.y, target.localScale.x,
            target.gameObject.activeInHierarchy);

        if (TryScreenBounds(target, null, out Vector2 min, out Vector2 max))
        {
            // Screen pixels per layout unit, taken from the width: a 400-unit rect spanning 600 px
            // gives 1.5. A zero-width rect reports 0 rather than dividing by zero.
            float pixelsPerUnit = rect.width > 0f ? (max.x - min.x) / rect.width : 0f;
            part += string.Format(culture,
                "; on screen x {0:0}..{1:0}, y {2:0}..{3:0} px ({4:0.###} px per unit)", min.x, max.x, min.y, max.y, pixelsPerUnit);
        }

        // Null extras are treated as none.
        foreach (RectTransform extra in extras ?? System.Linq.Enumerable.Empty<RectTransform>())
        {
            if (extra == null || !extra.gameObject.activeInHierarchy)
                continue;
            if (TryScreenBounds(extra, null, out Vector2 extraMin, out Vector2 extraMax))
                part += string.Format(culture,
                    "; '{0}' x {1:0}..{2:0}, y {3:0}..{4:0} px", extra.name, extraMin.x, extraMax.x, extraMin.y, extraMax.y);
        }

        return part;
    }

    /// <summary>
    /// The screen-space bounding box of <paramref name="target"/> together with the active rectangles in
    /// <paramref name="extras"/>.
    /// </summary>
    private static bool TryScreenBounds(RectTransform target, IEnumerable<RectTransform> extras, out Vector2 min, out Vector2 max)
    {
        // Starting at opposite extremes lets the first corner set both min and max.
        min = new Vector2(float.MaxValue, float.MaxValue);
        max = new Vector2(float.MinValue, float.MinValue);

        bool any = AddBounds(target, ref min, ref max);
        if (extras != null)
        {
            foreach (RectTransform extra in extras)
                if (extra != null && extra.gameObject.activeInHierarchy)
                    any |= AddBounds(extra, ref min, ref max);
        }
        return any;
    }

    private static bool AddBounds(RectTransform rect, ref Vector2 min, ref Vector2 max)
    {
        Camera camera = CameraFor(rect);
        rect.GetWorldCorners(Corners);
        foreach (Vector3 corner in Corners)
        {
            Vector2 screen = RectTransformUtility.WorldToScreenPoint(camera, corner);
            min = Vector2.Min(min, screen);
            max = Vector2.Max(max, screen);
        }
        return true;
    }

    private static Vector2 ScreenPosition(RectTransform rect)
        => RectTransformUtility.WorldToScreenPoint(CameraFor(rect), rect.position);

    private static void SetScreenPosition(RectTransform rect, Vector2 screen)
    {
        // Without a RectTransform parent there is no plane to map the screen point onto, so the
        // position is left unchanged.
        if (rect.parent is not RectTransform parent)
            return;

        // The conversion fails when the screen ray misses the parent's plane; the position then
        // stays as it was.
        if (RectTransformUtility.ScreenPointToWorldPointInRectangle(parent, screen, CameraFor(rect), out Vector3 world))
            rect.position = world;
    }

    /// <summary>
    /// Null for a screen-space-overlay canvas; otherwise the camera the root canvas renders through.
    /// </summary>
    private static Camera CameraFor(RectTransform rect)
    {
        Canvas canvas = rect.GetComponentInParent<Canvas>();
        if (canvas == null)
            return null;

        Canvas root = canvas.rootCanvas;
        // RectTransformUtility expects a null camera for screen-space-overlay canvases.
        return root.renderMode == RenderMode.ScreenSpaceOverlay ? null : root.worldCamera;
    }
}
