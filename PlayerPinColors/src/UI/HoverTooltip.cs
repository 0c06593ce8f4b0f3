using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PlayerPinColors.UI;

/// <summary>
/// A plain text bubble that appears above the element its host sits on while the pointer hovers it. Built from Valheim's
/// own font and colours. It is deliberately inert: no <c>Button</c> and no <c>Selectable</c> on it, so
/// there is nothing for it to set the game's gamepad selection to or to fight over pointer focus with anything else.
/// </summary>
[DisallowMultipleComponent]
internal sealed class HoverTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    private const int FontSize = 15;
    private const float Padding = 8f;
    private const float Gap = 6f;

    private static readonly Color BackgroundColor = new(0.12f, 0.10f, 0.08f, 0.95f);

    /// <summary>The text shown. Read when the bubble is first built.</summary>
    internal string Text = string.Empty;

    /// <summary>
    /// The rect the bubble is placed under and whose scale sets the gap above the hovered element.
    /// May be <c>null</c>, in which case the hovered element's parent is used.
    /// </summary>
    internal RectTransform Root;

    private RectTransform _box;

    public void OnPointerEnter(PointerEventData eventData) => Show();

    public void OnPointerExit(PointerEventData eventData) => Hide();

    /// <summary>
    /// Hides on deactivation too, since a disabled host gets no pointer exit and the bubble would
    /// otherwise stay up.
    /// </summary>
    private void OnDisable() => Hide();

    /// <summary>
    /// The bubble lives under the scale rect, not under this object, so it is destroyed here or it
    /// would outlive its host.
    /// </summary>
    private void OnDestroy()
    {
        if (_box != null)
            Destroy(_box.gameObject);
    }

    private void Show()
    {
        if (string.IsNullOrEmpty(Text) || GUIManager.Instance == null)
            return;

        // The bubble is parented here, so it can draw over the hovered element's siblings.
        RectTransform scale = Root != null ? Root : (RectTransform)transform.parent;
        // Built once and reused, so Text is read only on the first show. Later changes to Text do
        // not reach an existing bubble.
        if (_box == null)
            _box = Build(scale);

        _box.gameObject.SetActive(true);
        // The last sibling draws on top of the other children of the same parent.
        _box.SetAsLastSibling();

        // Anchor the bubble to the middle of the hovered element's top edge, in the parent's coordinates.
        Vector3[] corners = new Vector3[4];
        ((RectTransform)transform).GetWorldCorners(corners);
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so averaging 1 and
        // 2 gives the top edge's midpoint.
        Vector3 above = (corners[1] + corners[2]) / 2f;
        // TransformVector turns the gap into world units at the scale rect's scale: at scale 2, 6
        // units become 12.
        _box.position = above + scale.TransformVector(new Vector3(0f, Gap, 0f));
    }

    private void Hide()
    {
        if (_box != null)
            _box.gameObject.SetActive(false);
    }

    private RectTransform Build(RectTransform root)
    {
        GUIManager gui = GUIManager.Instance;

        GameObject boxGo = new("Tooltip", typeof(RectTransform), typeof(Image));
        RectTransform box = (RectTransform)boxGo.transform;
        box.SetParent(root, false);

        // The pivot is the bottom-middle of the bubble, so setting its position places that edge's middle at that point.
        box.anchorMin = new Vector2(0.5f, 0.5f);
        box.anchorMax = new Vector2(0.5f, 0.5f);
        box.pivot = new Vector2(0.5f, 0f);

        Image background = boxGo.GetComponent<Image>();
        background.color = BackgroundColor;
        // Neither background nor label takes raycasts, so a bubble under the pointer cannot block
        // it or cause a pointer exit.
        background.raycastTarget = false;

        GameObject textGo = gui.CreateText(Text, box,
            Vector2.zero, Vector2.one,
            Vector2.zero,
            gui.AveriaSerif, FontSize, gui.ValheimBeige,
            true, Color.black,
            0f, 0f, false);

        Text label = textGo.GetComponent<Text>();
        label.alignment = TextAnchor.MiddleCenter;
        // Overflow keeps the text on one line, so preferredWidth is the full unwrapped width used
        // for sizing.
        label.horizontalOverflow = HorizontalWrapMode.Overflow;
        label.raycastTarget = false;

        RectTransform labelRect = (RectTransform)textGo.transform;
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        labelRect.offsetMin = new Vector2(Padding, Padding);
        labelRect.offsetMax = new Vector2(-Padding, -Padding);

        // The rounded text size plus padding on both sides: a 73.4 by 17.2 label gives a 90 by 34
        // box.
        box.sizeDelta = new Vector2(Mathf.Ceil(label.preferredWidth) + Padding * 2f,
                                    Mathf.Ceil(label.preferredHeight) + Padding * 2f);
        return box;
    }
}
