/*
 * Draws a button on the large map that toggles a wooden panel, where the player previews and edits
 * the primary and secondary colours of their own pin, with a swatch per colour that opens the
 * Jotunn colour picker. Map mode changes arrive through OnMapModeChanged, which builds the widgets
 * lazily through EnsureBuilt and refreshes them. Tick has to run every frame: it scales and clamps
 * the picker, button and panel, and re-places the button only when the screen, the anchor area or
 * the config has changed. Server prompts (ShowPrimaryColorRejected, PromptNewColor,
 * ReplaceSuggestions) and the hand-run OpenDebugCheck all reuse the one picker and attach a window
 * of suggested colours beneath it. All state is held in static fields shared by these paths, and
 * CancelPicker and Destroy are what put it back to rest.
 */
using System;
using System.Collections.Generic;
using Jotunn.GUI;
using Jotunn.Managers;
using PlayerPinColors.Debugging;
using PlayerPinColors.Patches;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace PlayerPinColors.UI
{
    /// <summary>
    /// Every field is static, so the process has one button, one panel and at most one open picker.
    /// Calling Destroy and then EnsureBuilt is the way the widgets get rebuilt.
    /// </summary>
    internal static class ColorPanel
    {
        /// <summary>
        /// Side length of the square map button in canvas units, used for both its width and its
        /// height.
        /// </summary>
        private const float ButtonSize = 56f;
        private const float PanelWidth = 380f;
        private const float PanelHeight = 380f;
        /// <summary>
        /// Vertical distance between the button and the panel. PlacePanel turns it into world units
        /// through the button's TransformVector.
        /// </summary>
        private const float Gap = 8f;
        private const float TextButtonHeight = 46f;
        private const float BottomMargin = 22f;
        /// <summary>
        /// The colour rows in BuildPanel sit at y -86 and -140, which are FirstRowY and FirstRowY
        /// plus one RowSpacing.
        /// </summary>
        private const float FirstRowY = 86f;
        private const float RowSpacing = 54f;
        /// <summary>
        /// Height of the suggestion window without a note. A note adds SuggestionNoteExtraHeight,
        /// so the window grows from 134 to 152.
        /// </summary>
        private const float SuggestionWindowHeight = 134f;
        private const float SuggestionWindowGap = 8f;
        /// <summary>
        /// One inset serves two purposes: it sets how far the row of blocks sits below the window
        /// top, and it pads the notice text on each side.
        /// </summary>
        private const float SuggestionPadding = 14f;
        private const float SuggestionBlockSize = 30f;
        private const float SuggestionBlockGap = 10f;
        private const float SuggestionTextGap = 8f;
        private const float SuggestionNoteExtraHeight = 18f;
        /// <summary>
        /// The trailing space is removed by TrimEnd in SetSuggestionBlocks before the newline is
        /// added.
        /// </summary>
        private const string AdminEnforcedNote = "An Admin just enforced user pin colors to be unique. ";

        /// <summary>
        /// DefaultColor returns this when there is no source sprite, or when reading the primary
        /// out of the sprite throws.
        /// </summary>
        private static readonly Color FallbackPrimary = ColorUtil.GamePrimary;

        /// <summary>
        /// The minimap the widgets were built for. EnsureBuilt rebuilds whenever it is handed a
        /// different one.
        /// </summary>
        private static Minimap _map;
        /// <summary>
        /// The game's own player pin sprite. It is never destroyed here.
        /// </summary>
        private static Sprite _sourceIcon;
        /// <summary>
        /// A recoloured copy of the pin. If that copy could not be made, this field holds
        /// _sourceIcon itself and _liveTexture is null, so Destroy frees it only when it differs
        /// from the source and Refresh skips drawing.
        /// </summary>
        private static Sprite _liveSprite;
        private static Texture2D _liveTexture;
        private static RectTransform _button;
        private static RectTransform _panel;
        /// <summary>
        /// The bounded drag on the picker. Its Extras list holds the suggestion window, so dragging
        /// and clamping keep the window on screen along with the picker.
        /// </summary>
        private static ScreenClampedDrag _pickerDrag;
        private static Swatch _primarySwatch;
        private static Swatch _secondarySwatch;
        private static Toggle _keepNameToggle;
        private static Image _previewIcon;
        private static Text _previewName;
        /// <summary>
        /// Raised while Refresh writes the toggle's isOn. This stops the toggle's listener from
        /// saving that programmatic value back.
        /// </summary>
        private static bool _refreshing;
        private static bool _pickerOpen;
        private static bool _pickerIsPrimary;
        private static bool _pickerStandalone;
        private static bool _pickerDebug;
        /// <summary>
        /// Unsaved colours streamed from the picker's change callback. Refresh prefers them over
        /// the stored colours, so the preview follows the picker live. Both are cleared when the
        /// picker closes or is cancelled.
        /// </summary>
        private static Color? _pickingPrimary;
        private static Color? _pickingSecondary;
        private static Jotunn.GUI.ColorPicker _picker;
        private static RectTransform _suggestionRoot;
        private static RectTransform _suggestionBlocks;
        private static Text _suggestionNotice;
        /// <summary>
        /// A suggestion block stores its colour here just before calling Done. The picker's select
        /// callback then uses it in place of the colour the picker reports, and clears it.
        /// </summary>
        private static Color? _suggestionChoice;
        /// <summary>
        /// An empty string means no note is shown, and the window stays at its base height.
        /// </summary>
        private static string _suggestionNote = string.Empty;
        private static Sprite _refreshIcon;
        /// <summary>
        /// Text for LogLayout describing where the picker's drag grip was found.
        /// </summary>
        private static string _pickerDragSource = "not set up";
        /// <summary>
        /// Each listener added to a picker button during a debug check, paired with its button, so
        /// UnhookDebugButtons can remove exactly those listeners.
        /// </summary>
        private static readonly List<KeyValuePair<Button, UnityAction>> DebugButtonHooks = new List<KeyValuePair<Button, UnityAction>>();

        // Where the panel is drawn. It is worked out once when it is built, when the screen is resized,
        // and when the map button is moved, never per frame.
        private static bool _layoutDirty = true;
        /// <summary>
        /// The screen size at the last placement. Tick compares it with Screen to notice a resize.
        /// </summary>
        private static int _screenWidth;
        private static int _screenHeight;
        /// <summary>
        /// The world-space corners of the anchor area at the last placement. Tick re-places the
        /// button when they differ.
        /// </summary>
        private static Vector3 _areaMin;
        private static Vector3 _areaMax;
        /// <summary>
        /// The panel's anchoredPosition when this code last placed it. A squared distance above 1
        /// from this point is taken to mean the player has dragged the panel away.
        /// </summary>
        private static Vector2 _panelPlacedAt;
        /// <summary>
        /// The root canvas rectangle used for placement. While it is null, Tick does a full
        /// placement.
        /// </summary>
        private static RectTransform _canvasRect;
        /// <summary>
        /// A reused buffer for GetWorldCorners, so AnchorArea can run every frame from Tick without
        /// allocating.
        /// </summary>
        private static readonly Vector3[] MapCorners = new Vector3[4];

        /// <summary>
        /// Holds a swatch button's fill image and its label. The fill is the first sibling, so the
        /// label draws over it.
        /// </summary>
        private sealed class Swatch
        {
            public Image Fill;
            public Text Label;
        }

        /// <summary>
        /// Leaving the large map hides the panel and cancels a picker that belongs to the panel. A
        /// standalone picker stays open. Entering the large map only builds the widgets and
        /// refreshes them; the panel's visibility is not changed here.
        /// </summary>
        internal static void OnMapModeChanged(Minimap map)
        {
            if (map.m_mode != Minimap.MapMode.Large)
            {
                if (!_pickerStandalone)
                {
                    CancelPicker();
                }
                if (_panel != null)
                {
                    _panel.gameObject.SetActive(false);
                }
                return;
            }

            if (EnsureBuilt(map))
            {
                Refresh();
            }
        }

        /// <summary>
        /// True from OpenPicker until the picker's select callback or CancelPicker runs.
        /// </summary>
        internal static bool PickerOpen => _pickerOpen;

        /// <summary>
        /// This only marks the layout. The next Tick call, made while the button is active, does
        /// the placement.
        /// </summary>
        internal static void Reposition()
        {
            _layoutDirty = true;
        }

        /// <summary>
        /// Forces the large map, builds the widgets if needed and shows the panel. Returns false
        /// when there is no minimap or the build fails.
        /// </summary>
        internal static bool Open()
        {
            Minimap map = Minimap.instance;
            if (map == null)
            {
                return false;
            }

            map.SetMapMode(Minimap.MapMode.Large);
            if (!EnsureBuilt(map))
            {
                return false;
            }

            SetPanelVisible(true);
            return true;
        }

        /// <summary>
        /// The picker is scaled and clamped every frame while it is open, even when the map button
        /// is hidden. Everything after that needs the button to be active in the hierarchy, which
        /// means the large map is showing.
        /// </summary>
        internal static void Tick()
        {
            if (_pickerOpen && _picker != null)
            {
                RectTransform pickerRect = (RectTransform)_picker.transform;
                VanillaUiScale.Apply(pickerRect);
                ScreenClampedDrag.KeepOnScreenLogged(pickerRect,
                    _pickerDrag != null ? _pickerDrag.Extras : null, "color picker");
            }

            if (_button == null || !_button.gameObject.activeInHierarchy)
            {
                return;
            }

            // Scaling and clamping run every frame because they change nothing unless the values
            // differ. The costly re-placement below is gated.
            VanillaUiScale.Apply(_button);
            VanillaUiScale.Apply(_panel);
            ClampPanel();

            // The button is placed once. It is re-placed when the screen is resized, when the map button
            // option changes, and when somebody calls Reposition. The position itself is a couple of
            // vector adds, and the cost is in changing the UI hierarchy (a layout rebuild each time), so
            // it must not be redone every frame.
            bool resized = Screen.width != _screenWidth || Screen.height != _screenHeight;
            if (_layoutDirty || resized || _canvasRect == null)
            {
                PlaceButton(true);
                return;
            }

            // Checking the area costs little more than reading the corners. A change re-places the
            // button but leaves a panel the player has moved where it is.
            AnchorArea(_canvasRect, out Vector3 min, out Vector3 max);
            if (min != _areaMin || max != _areaMax)
            {
                // The anchor area changed, for example the big map was opened.
                PlaceButton(false);
            }
        }

        // Moves the button so one point of it sits on one point of the anchor area. forcePanel also
        // redraws the panel beside it, otherwise a panel the player has parked somewhere is left alone
        // when the screen is resized or the map is opened.
        private static void PlaceButton(bool forcePanel)
        {
            // Walk up to the screen's own root canvas. The big map is inside it and
            // AnchorArea uses that root for its rectangle, so the two must agree on
            // axis direction.
            Canvas root = _button.GetComponentInParent<Canvas>();
            if (root == null)
            {
                return;
            }
            _canvasRect = (RectTransform)root.rootCanvas.transform;

            // Worked example: with TopRight the pivot is (1, 1), so the button's top-right corner
            // lands on the area's max corner. With Center and an area from (0, 0) to (1920, 1080),
            // it lands at (960, 540). The configured offset is in canvas units and is converted
            // through TransformVector.
            Vector2 point = AnchorPointFraction(ModConfig.ButtonPoint.Value);
            _button.pivot = point;
            AnchorArea(_canvasRect, out _areaMin, out _areaMax);

            Vector3 anchor = new Vector3(
                Mathf.Lerp(_areaMin.x, _areaMax.x, point.x),
                Mathf.Lerp(_areaMin.y, _areaMax.y, point.y),
                _areaMin.z);
            _button.position = anchor + _canvasRect.TransformVector(ModConfig.ButtonOffset.Value);

            // With forcePanel false, a panel still within 1 unit of its last placed point keeps
            // following the button, while a dragged panel is left alone.
            bool panelMoved = (_panel.anchoredPosition - _panelPlacedAt).sqrMagnitude > 1f;
            if (forcePanel || !panelMoved)
            {
                PlacePanel(point);
            }

            // Records the state that Tick compares against, so the next frames skip placement
            // until something changes.
            _layoutDirty = false;
            _screenWidth = Screen.width;
            _screenHeight = Screen.height;
        }

        // Places the panel beside the button, below it when the button sits near the top.
        private static void PlacePanel(Vector2 point)
        {
            Vector3[] corners = new Vector3[4];
            _button.GetWorldCorners(corners);
            Vector3 gap = _button.TransformVector(new Vector2(0f, Gap));

            bool below = point.y > 0.75f;
            _panel.pivot = new Vector2(point.x, below ? 1f : 0f);
            float x = Mathf.Lerp(corners[0].x, corners[2].x, point.x);
            float y = below ? corners[0].y - gap.y : corners[2].y + gap.y;
            // Only the x and y are moved, so the panel keeps the z it got when it was created.
            _panel.position = new Vector3(x, y, _panel.position.z);
            // Recorded after the move, so ClampPanel and PlaceButton see the panel as untouched
            // until the player drags it.
            _panelPlacedAt = _panel.anchoredPosition;
            ClampPanel();
        }

        /// <summary>
        /// KeepOnScreenLogged runs whether or not the player has moved the panel. The untouched
        /// flag decides only whether _panelPlacedAt follows the clamped position, so a panel that
        /// was clamped but never dragged still counts as placed by this code.
        /// </summary>
        private static void ClampPanel()
        {
            if (_panel == null || !_panel.gameObject.activeInHierarchy)
            {
                return;
            }

            // Only move it when it is still where this mod put it, so the player's own placement survives.
            bool untouched = (_panel.anchoredPosition - _panelPlacedAt).sqrMagnitude <= 1f;
            Vector2 overlap = ScreenClampedDrag.KeepOnScreenLogged(_panel, null, "color panel");
            if (overlap != Vector2.zero && untouched)
            {
                _panelPlacedAt = _panel.anchoredPosition;
            }
        }

        // The point of the button that is placed on the anchor area, as a fraction of its size.
        private static Vector2 AnchorPointFraction(ModConfig.ButtonAnchorPoint point)
        {
            switch (point)
            {
                case ModConfig.ButtonAnchorPoint.TopLeft: return new Vector2(0f, 1f);
                case ModConfig.ButtonAnchorPoint.TopCenter: return new Vector2(0.5f, 1f);
                case ModConfig.ButtonAnchorPoint.TopRight: return new Vector2(1f, 1f);
                case ModConfig.ButtonAnchorPoint.MiddleLeft: return new Vector2(0f, 0.5f);
                case ModConfig.ButtonAnchorPoint.Center: return new Vector2(0.5f, 0.5f);
                case ModConfig.ButtonAnchorPoint.MiddleRight: return new Vector2(1f, 0.5f);
                case ModConfig.ButtonAnchorPoint.BottomCenter: return new Vector2(0.5f, 0f);
                case ModConfig.ButtonAnchorPoint.BottomRight: return new Vector2(1f, 0f);
                default: return new Vector2(0f, 0f);
            }
        }

        // The rectangle the button is anchored to, as a world space box: the large map image, the
        // centre 16:9 part of the screen, or the whole of the screen.
        // The corners come from the root canvas rectangle, so the canvas scaler is taken into account.
        private static void AnchorArea(RectTransform canvasRect, out Vector3 min, out Vector3 max)
        {
            Rect rect = canvasRect.rect;

            switch (ModConfig.ButtonArea.Value)
            {
                case ModConfig.ButtonAnchorArea.Map:
                    if (_map != null && _map.m_mapImageLarge != null)
                    {
                        RectTransform map = _map.m_mapImageLarge.rectTransform;
                        map.GetWorldCorners(MapCorners);
                        min = MapCorners[0];
                        max = MapCorners[2];
                        return;
                    }
                    break;

                case ModConfig.ButtonAnchorArea.Standard16x9Area:
                    float standardWidth = Mathf.Min(rect.width, rect.height * 16f / 9f);
                    min = canvasRect.TransformPoint(new Vector2(rect.center.x - standardWidth / 2f, rect.yMin));
                    max = canvasRect.TransformPoint(new Vector2(rect.center.x + standardWidth / 2f, rect.yMax));
                    return;
            }

            min = canvasRect.TransformPoint(new Vector2(rect.xMin, rect.yMin));
            max = canvasRect.TransformPoint(new Vector2(rect.xMax, rect.yMax));
        }

        /// <summary>
        /// Colours being picked take precedence over the stored ones, and a null colour means the
        /// default. The name preview shows the primary colour unless there is none or the
        /// keep-vanilla-name option is on, in which case it is white.
        /// </summary>
        internal static void Refresh()
        {
            if (_button == null)
            {
                return;
            }

            PlayerColorSet own = ColorUtil.Own;
            Color? primary = _pickingPrimary ?? own.Primary;
            Color? secondary = _pickingSecondary ?? own.Secondary;

            // Draw the colors onto the live copy of the player's own pin icon.
            if (_liveTexture != null)
            {
                try
                {
                    PinRecolor.RenderLive(_sourceIcon, _liveTexture, primary, secondary);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Could not draw the color preview: " + ex.Message);
                }
            }

            SetSwatch(_primarySwatch, primary, true);
            SetSwatch(_secondarySwatch, secondary, false);

            // Without the flag, setting isOn would fire the toggle's listener and save the value
            // straight back.
            _refreshing = true;
            _keepNameToggle.isOn = own.KeepVanillaNameColor;
            _refreshing = false;

            _previewName.text = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "Viking";
            _previewName.color = primary.HasValue && !own.KeepVanillaNameColor ? primary.Value : Color.white;
        }

        /// <summary>
        /// The picker is cancelled first so its input block and state are released before the
        /// widgets go away. The fields are nulled so EnsureBuilt sees that nothing is built.
        /// </summary>
        internal static void Destroy()
        {
            CancelPicker();

            if (_button != null)
            {
                UnityEngine.Object.Destroy(_button.gameObject);
            }
            if (_panel != null)
            {
                UnityEngine.Object.Destroy(_panel.gameObject);
            }
            if (_liveSprite != null && _liveSprite != _sourceIcon)
            {
                UnityEngine.Object.Destroy(_liveSprite);
            }
            if (_liveTexture != null)
            {
                UnityEngine.Object.Destroy(_liveTexture);
            }

            ClearSuggestions();
            if (_refreshIcon != null)
            {
                // GetRefreshIcon created both the texture and the sprite, so both are destroyed
                // here.
                UnityEngine.Object.Destroy(_refreshIcon.texture);
                UnityEngine.Object.Destroy(_refreshIcon);
                _refreshIcon = null;
            }

            _button = null;
            _panel = null;
            _liveSprite = null;
            _liveTexture = null;
            _map = null;
            _picker = null;
            _layoutDirty = true;
            _canvasRect = null;
        }

        /// <summary>
        /// The existing widgets are reused only when they were built for this same minimap.
        /// Otherwise everything is torn down and rebuilt. If the pin sprite is missing, nothing is
        /// shown. If the preview copy fails, the widgets are still built, using the plain source
        /// sprite.
        /// </summary>
        private static bool EnsureBuilt(Minimap map)
        {
            if (_button != null && _map == map)
            {
                return true;
            }

            if (GUIManager.CustomGUIFront == null || map.m_largeRoot == null)
            {
                return false;
            }

            Destroy();

            _sourceIcon = MinimapPatches.PlayerPinSprite(map);
            if (_sourceIcon == null)
            {
                Plugin.Log.LogWarning("Could not find the player pin sprite; the color button is not shown.");
                return false;
            }

            try
            {
                _liveSprite = PinRecolor.CreateLive(_sourceIcon, out _liveTexture);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not prepare the color preview: " + ex.Message);
                _liveSprite = _sourceIcon;
                _liveTexture = null;
            }

            _map = map;

            Transform root = map.m_largeRoot.transform;
            BuildButton(root);
            BuildPanel(root);
            // Runs after BuildPanel because PlaceButton reads and positions _panel.
            PlaceButton(true);

            return true;
        }

        /// <summary>
        /// The button is parented under the large map root, so it shows and hides with the large
        /// map. Clicking it toggles the panel.
        /// </summary>
        private static void BuildButton(Transform root)
        {
            GameObject buttonObject = GUIManager.Instance.CreateButton(
                string.Empty, root,
                Vector2.zero, Vector2.zero, Vector2.zero,
                ButtonSize, ButtonSize);
            buttonObject.name = "Truncated.PlayerPinColors.MapButton";
            _button = (RectTransform)buttonObject.transform;
            _button.GetComponent<Button>().onClick.AddListener(TogglePanel);

            Image icon = CreateImage("Icon", _button, _liveSprite);
            // Example: with padding 7 on the 56-unit button, the icon area is 42 by 42.
            Stretch(icon.rectTransform, 7f);
        }

        /// <summary>
        /// Builds a fixed 380 by 380 panel the player can drag. Its children are laid out by hand
        /// at offsets from the panel's top. The panel starts hidden.
        /// </summary>
        private static void BuildPanel(Transform root)
        {
            GameObject panelObject = GUIManager.Instance.CreateWoodpanel(root,
                Vector2.zero, Vector2.zero, Vector2.zero,
                PanelWidth, PanelHeight, false);
            panelObject.name = "Truncated.PlayerPinColors.Panel";
            _panel = (RectTransform)panelObject.transform;
            ScreenClampedDrag.Attach(panelObject, _panel, "color panel");

            Vector2 top = new Vector2(0.5f, 1f);
            Vector2 left = new Vector2(0f, 1f);
            GUIManager gui = GUIManager.Instance;

            AddText("Player Pin Colors", _panel, top, new Vector2(0f, -34f),
                gui.NorseBold, 32, gui.ValheimOrange, 340f, 44f, TextAnchor.MiddleCenter);

            _primarySwatch = AddColorRow(-86f, "Primary color", true);
            _secondarySwatch = AddColorRow(-140f, "Secondary color", false);

            GameObject toggleObject = gui.CreateToggle(_panel, 28f, 28f);
            RectTransform toggle = (RectTransform)toggleObject.transform;
            toggle.SetParent(_panel, false);
            toggle.localScale = Vector3.one;
            toggle.anchorMin = toggle.anchorMax = left;
            toggle.anchoredPosition = new Vector2(38f, -186f);
            // The toggle's own "Label" child is hidden; the text beside it is added separately.
            Transform inertToggleLabel = toggle.Find("Label");
            if (inertToggleLabel != null)
            {
                inertToggleLabel.gameObject.SetActive(false);
            }

            _keepNameToggle = toggleObject.GetComponent<Toggle>();
            // Only changes made by the player are saved; changes Refresh makes while _refreshing
            // is set are ignored.
            _keepNameToggle.onValueChanged.AddListener(on =>
            {
                if (!_refreshing)
                {
                    OwnColors.SetKeepVanillaName(on);
                }
            });

            AddText("Keep vanilla name color", _panel, left, new Vector2(214f, -186f),
                gui.AveriaSerifBold, 16, gui.ValheimBeige, 300f, 30f, TextAnchor.MiddleLeft);

            _previewIcon = CreateImage("Preview", _panel, _liveSprite);
            RectTransform previewRect = _previewIcon.rectTransform;
            previewRect.anchorMin = previewRect.anchorMax = top;
            previewRect.sizeDelta = new Vector2(64f, 64f);
            previewRect.anchoredPosition = new Vector2(0f, -244f);

            _previewName = AddText(string.Empty, _panel, top, new Vector2(0f, -288f),
                gui.AveriaSerifBold, 18, Color.white, 340f, 26f, TextAnchor.MiddleCenter);

            // The Close button sits at the bottom centre, 45 units up, and hides the panel through
            // SetPanelVisible, which also cancels an open picker.
            gui.CreateButton("Close", _panel, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 45f),
                120f, TextButtonHeight).GetComponent<Button>().onClick.AddListener(() => SetPanelVisible(false));

            panelObject.SetActive(false);
        }

        /// <summary>
        /// Lays out a row at the given y from the panel's top-left: the label at x 109, the swatch
        /// button at 240 and Reset at 325. Clicking the swatch opens the picker titled with the row
        /// label.
        /// </summary>
        private static Swatch AddColorRow(float y, string label, bool isPrimary)
        {
            GUIManager gui = GUIManager.Instance;
            Vector2 left = new Vector2(0f, 1f);

            AddText(label, _panel, left, new Vector2(109f, y), gui.AveriaSerifBold, 18, gui.ValheimBeige, 170f, 32f, TextAnchor.MiddleLeft);

            GameObject swatchObject = gui.CreateButton(string.Empty, _panel, left, left, new Vector2(240f, y),
                76f, TextButtonHeight);
            swatchObject.name = label + " Swatch";

            Swatch swatch = new Swatch
            {
                Label = swatchObject.GetComponentInChildren<Text>(),
                Fill = CreateImage("Color", swatchObject.transform, null)
            };
            Stretch(swatch.Fill.rectTransform, 6f);
            // Moving the fill to the first sibling puts it behind the button's own text, which
            // serves as the "Default" label.
            swatch.Fill.transform.SetAsFirstSibling();
            swatch.Label.fontSize = 14;
            swatchObject.GetComponent<Button>().onClick.AddListener(() => OpenPicker(label, isPrimary));

            gui.CreateButton("Reset", _panel, left, left, new Vector2(325f, y), 76f, TextButtonHeight)
                .GetComponent<Button>().onClick.AddListener(() =>
                {
                    // A picker open for either colour is cancelled before the reset. For the
                    // primary colour, ColorSync is told to expect the reset before OwnColors
                    // stores the game default.
                    CancelPicker();
                    if (isPrimary)
                    {
                        ColorSync.ExpectPrimaryReset();
                    }

                    OwnColors.Set(isPrimary, ColorUtil.GameDefault);
                });

            return swatch;
        }

        /// <summary>
        /// Uses activeSelf, the panel's own flag, rather than whether it is visible in the
        /// hierarchy.
        /// </summary>
        private static void TogglePanel()
        {
            SetPanelVisible(!_panel.gameObject.activeSelf);
        }

        /// <summary>
        /// Showing the panel moves it to the front among its siblings, clamps it to the screen and
        /// refreshes its contents.
        /// </summary>
        private static void SetPanelVisible(bool visible)
        {
            if (_panel == null)
            {
                return;
            }

            // Closing the panel closes an open picker too.
            if (!visible)
            {
                CancelPicker();
            }

            _panel.gameObject.SetActive(visible);
            if (visible)
            {
                _panel.SetAsLastSibling();
                ClampPanel();
                Refresh();
            }
        }

        // standalone is true when the picker was opened while the panel was closed, so closing the
        // map leaves it open. debug is true when the debug check opened it, so closing it only writes
        // a log line and nothing is saved.
        private static void OpenPicker(string title, bool isPrimary, bool standalone = false, bool debug = false)
        {
            if (_pickerOpen)
            {
                return;
            }

            ClearSuggestions();
            Color? stored = ColorUtil.FromConfig(OwnColors.Get(isPrimary));
            Color start = stored ?? DefaultColor(isPrimary);
            _pickerOpen = true;
            _pickerIsPrimary = isPrimary;
            _pickerStandalone = standalone;
            _pickerDebug = debug;
            GUIManager.BlockInput(true);

            GUIManager.Instance.CreateColorPicker(
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, start, title,
                changed =>
                {
                    // The change callback only drives the live preview. Nothing is stored until
                    // the picker closes.
                    if (isPrimary)
                    {
                        _pickingPrimary = Opaque(changed);
                    }
                    else
                    {
                        _pickingSecondary = Opaque(changed);
                    }
                    Refresh();
                },
                selected =>
                {
                    // A suggestion click calls Done, so the colour the picker reports here is
                    // replaced by the clicked suggestion.
                    bool chosenSuggestion = _suggestionChoice != null;
                    if (chosenSuggestion)
                    {
                        selected = _suggestionChoice.Value;
                    }
                    _suggestionChoice = null;
                    ClearSuggestions();
                    // The state is reset before branching, so the code below sees the picker as
                    // closed.
                    _pickerOpen = false;
                    _pickerStandalone = false;
                    _pickingPrimary = null;
                    _pickingSecondary = null;
                    GUIManager.BlockInput(false);

                    // A picker opened by the debug check never changes the stored colors: closing it only
                    // writes a debug line.
                    if (_pickerDebug)
                    {
                        _pickerDebug = false;
                        string chose = ColorUtil.ToHex(Opaque(selected));
                        DebugCheckLog.Closing(chosenSuggestion ? "Chose suggested color " + chose + " (not saved)."
                            : SameRgb(selected, start) ? "Closed with the starting color " + chose + " (Cancel, or Done without a change)."
                            : "Chose " + chose + " in the picker (not saved).");
                        Refresh();
                    }
                    else if (!SameRgb(selected, start) && isPrimary)
                    {
                        ColorSync.RequestPrimaryColor(Opaque(selected));
                        Refresh();
                    }
                    else if (!SameRgb(selected, start))
                    {
                        OwnColors.Set(isPrimary, Opaque(selected));
                    }
                    else
                    {
                        Refresh();
                    }
                },
                false);

            // This has to run after CreateColorPicker, because it looks up the picker that call
            // opened.
            ApplyHexOnLeave();
        }

        // The picker's own drag component is replaced with the shared bounded one over the same band,
        // and the suggestion window joins it once it is shown.
        private static void UsePickerDrag(Jotunn.GUI.ColorPicker picker)
        {
            RectTransform rect = (RectTransform)picker.transform;
            if (_pickerDrag != null && _pickerDrag.Target == rect)
            {
                return;
            }

            GameObject grip = picker.gameObject;
            string gripSource = "none found";
            foreach (DragWindowCntrl component in picker.GetComponentsInChildren<DragWindowCntrl>(true))
            {
                grip = component.gameObject;
                gripSource = component.gameObject == picker.gameObject ? "on the picker" : "on child '" + component.gameObject.name + "'";
                // DestroyImmediate removes the component at once instead of at the end of the
                // frame, so it is gone before Attach runs on the same object.
                UnityEngine.Object.DestroyImmediate(component);
            }
            _pickerDrag = ScreenClampedDrag.Attach(grip, rect, "color picker");
            _pickerDragSource = gripSource;
        }

        // Finds the open picker, scales it and takes over its drag, and rebinds the hex field so a
        // typed value is applied when an edit ends.
        private static void ApplyHexOnLeave()
        {
            _picker = FindColorPicker();
            if (_picker != null)
            {
                VanillaUiScale.Apply((RectTransform)_picker.transform);
                UsePickerDrag(_picker);
            }
            InputField hexa = _picker != null ? _picker.hexaComponent : null;
            if (hexa == null)
            {
                return;
            }

            hexa.onEndEdit.RemoveListener(_picker.SetHexa);
            hexa.onEndEdit.AddListener(_picker.SetHexa);
        }

        // The server refused the primary color. Open the picker with a row of free colors beneath it;
        // choosing one resends it.
        internal static void ShowPrimaryColorRejected(float threshold, IReadOnlyList<Color> suggestions)
        {
            if (Player.m_localPlayer == null)
            {
                return;
            }

            if (_pickerDebug)
            {
                ReplaceDebugPicker();
            }

            // An open secondary picker is closed so the primary one can take its place.
            if (_pickerOpen && !_pickerIsPrimary)
            {
                CancelPicker();
            }

            // When the panel is open the picker belongs to it; otherwise it stands alone.
            bool panelOpen = _panel != null && _panel.gameObject.activeInHierarchy;
            OpenPicker("Primary color", true, !panelOpen);
            ShowSuggestions(threshold, suggestions);
        }

        // The server asked for a primary color. adminEnforced adds a note that an admin required
        // unique colors.
        internal static void PromptNewColor(float threshold, IReadOnlyList<Color> suggestions, bool adminEnforced)
        {
            if (Player.m_localPlayer == null || GUIManager.Instance == null)
            {
                return;
            }

            if (_pickerDebug)
            {
                ReplaceDebugPicker();
            }

            if (_pickerOpen && !_pickerIsPrimary)
            {
                // An open secondary picker is closed so the primary one can take its place.
                CancelPicker();
            }

            if (!_pickerOpen)
            {
                bool panelOpen = _panel != null && _panel.gameObject.activeInHierarchy;
                OpenPicker("Primary color", true, !panelOpen);
            }
            if (_pickerOpen)
            {
                ShowSuggestions(threshold, suggestions, adminEnforced ? AdminEnforcedNote : string.Empty);
            }
        }

        // Opens the prompt by hand as a test, without saving anything. Returns false when nothing was
        // opened, so the button can report why.
        internal static bool OpenDebugCheck(float threshold, IReadOnlyList<Color> suggestions, bool adminEnforced)
        {
            if (Player.m_localPlayer == null || GUIManager.Instance == null || _pickerOpen)
            {
                return false;
            }

            bool panelOpen = _panel != null && _panel.gameObject.activeInHierarchy;
            OpenPicker("Primary color", true, !panelOpen, true);
            if (!_pickerOpen)
            {
                return false;
            }

            HookDebugButtons();
            ShowSuggestions(threshold, suggestions, adminEnforced ? AdminEnforcedNote : string.Empty);
            DebugCheckLog.Line(adminEnforced ? "Opened the prompt with the admin note." : "Opened the prompt.");
            LogLayout();
            return true;
        }

        // Logs a line for every click on one of the picker's own buttons during the test.
        private static void HookDebugButtons()
        {
            UnhookDebugButtons();
            if (_picker == null)
            {
                return;
            }

            foreach (Button button in _picker.GetComponentsInChildren<Button>(true))
            {
                Text text = button.GetComponentInChildren<Text>();
                string label = text != null && !string.IsNullOrEmpty(text.text) ? text.text : button.name;
                UnityAction hook = () => DebugCheckLog.Line("Clicked the picker's '" + label + "' button.");
                button.onClick.AddListener(hook);
                // Remembered so the hooks can be taken off again; the picker is reused, so a hook left on
                // would keep logging a later, real prompt.
                DebugButtonHooks.Add(new KeyValuePair<Button, UnityAction>(button, hook));
            }
        }

        internal static void UnhookDebugButtons()
        {
            // Buttons destroyed in the meantime compare equal to null and are skipped.
            foreach (KeyValuePair<Button, UnityAction> hook in DebugButtonHooks)
            {
                if (hook.Key != null)
                {
                    hook.Key.onClick.RemoveListener(hook.Value);
                }
            }
            DebugButtonHooks.Clear();
        }

        // A real prompt arrived while the test was still open, so the test is closed to make room.
        private static void ReplaceDebugPicker()
        {
            DebugCheckLog.Line("The server sent a real prompt, which replaces this test prompt.");
            CancelPicker();
        }

        // Adds a window beneath the picker with the suggested colors, a refresh button and a notice.
        private static void ShowSuggestions(float threshold, IReadOnlyList<Color> suggestions, string note = "")
        {
            ClearSuggestions();
            Jotunn.GUI.ColorPicker picker = _picker != null ? _picker : FindColorPicker();
            if (picker == null)
            {
                return;
            }

            RectTransform pickerRect = (RectTransform)picker.transform;
            GUIManager gui = GUIManager.Instance;
            _suggestionNote = note ?? string.Empty;
            float height = SuggestionWindowHeight + (_suggestionNote.Length > 0 ? SuggestionNoteExtraHeight : 0f);

            GameObject windowObject = gui.CreateWoodpanel(pickerRect,
                new Vector2(0f, 0f), new Vector2(1f, 0f), Vector2.zero, 0f, height, false);
            windowObject.name = "PlayerPinColorsSuggestions";
            _suggestionRoot = (RectTransform)windowObject.transform;
            _suggestionRoot.anchorMin = new Vector2(0f, 0f);
            _suggestionRoot.anchorMax = new Vector2(1f, 0f);
            _suggestionRoot.pivot = new Vector2(0.5f, 1f);
            _suggestionRoot.sizeDelta = new Vector2(0f, height);
            _suggestionRoot.anchoredPosition = new Vector2(0f, -SuggestionWindowGap);

            _suggestionBlocks = (RectTransform)new GameObject("Blocks", typeof(RectTransform)).transform;
            _suggestionBlocks.SetParent(_suggestionRoot, false);
            _suggestionBlocks.anchorMin = new Vector2(0f, 1f);
            _suggestionBlocks.anchorMax = new Vector2(1f, 1f);
            _suggestionBlocks.pivot = new Vector2(0.5f, 1f);
            _suggestionBlocks.sizeDelta = new Vector2(0f, SuggestionBlockSize);
            _suggestionBlocks.anchoredPosition = new Vector2(0f, -SuggestionPadding);

            GameObject noticeObject = gui.CreateText(string.Empty, _suggestionRoot,
                Vector2.zero, Vector2.one, Vector2.zero, gui.AveriaSerifBold, 14, gui.ValheimBeige,
                true, Color.black, 0f, 0f, false);
            _suggestionNotice = noticeObject.GetComponent<Text>();
            _suggestionNotice.alignment = TextAnchor.MiddleCenter;
            _suggestionNotice.horizontalOverflow = HorizontalWrapMode.Wrap;
            _suggestionNotice.verticalOverflow = VerticalWrapMode.Truncate;
            _suggestionNotice.raycastTarget = false;
            RectTransform noticeRect = (RectTransform)noticeObject.transform;
            noticeRect.anchorMin = Vector2.zero;
            noticeRect.anchorMax = Vector2.one;
            noticeRect.offsetMin = new Vector2(SuggestionPadding, SuggestionPadding);
            noticeRect.offsetMax = new Vector2(-SuggestionPadding, -(SuggestionPadding + SuggestionBlockSize + SuggestionTextGap));

            SetSuggestionBlocks(threshold, suggestions);

            // The window replaces any earlier extra in the drag's list, and the picker and window
            // are clamped on screen together right away.
            if (_pickerDrag != null)
            {
                _pickerDrag.Extras.Clear();
                _pickerDrag.Extras.Add(_suggestionRoot);
            }
            ScreenClampedDrag.KeepOnScreenLogged(pickerRect,
                _pickerDrag != null ? _pickerDrag.Extras : null, "color picker");
        }

        // Writes where the picker, the panel, the button and the map image are laid out to the debug log.
        private static void LogLayout()
        {
            DebugCheckLog.Line("UI: color picker (drag " + _pickerDragSource + "). "
                + (_picker != null ? ScreenClampedDrag.Describe((RectTransform)_picker.transform,
                    _pickerDrag != null ? _pickerDrag.Extras : null) : "(not open)"));
            DebugCheckLog.Line("UI: color panel. " + (_panel != null ? ScreenClampedDrag.Describe(_panel, null) : "(not built)"));
            DebugCheckLog.Line("UI: map button. " + (_button != null ? ScreenClampedDrag.Describe(_button, null) : "(not built)"));
            RectTransform map = _map != null && _map.m_mapImageLarge != null ? _map.m_mapImageLarge.rectTransform : null;
            DebugCheckLog.Line("UI: large map image. " + (map != null ? ScreenClampedDrag.Describe(map, null) : "(not found)"));
            DebugCheckLog.Line("UI: admin window. " + AdminPanel.DescribeLayout());
        }

        // A fresh set of suggestions replaces the shown one. The prompt keeps any admin note it was
        // shown with.
        internal static void ReplaceSuggestions(float threshold, IReadOnlyList<Color> suggestions)
        {
            if (_suggestionRoot == null || !_pickerOpen)
            {
                return;
            }

            if (_pickerDebug)
            {
                DebugCheckLog.Suggestions("New suggested colors", suggestions);
            }
            SetSuggestionBlocks(threshold, suggestions);
        }

        private static void SetSuggestionBlocks(float threshold, IReadOnlyList<Color> suggestions)
        {
            _suggestionNotice.text =
                (_suggestionNote.Length > 0 ? _suggestionNote.TrimEnd() + "\n" : string.Empty)
                + "Apologies, but your color is not distinct enough from other registered players.\n"
                + (suggestions.Count > 0
                    ? "Choose one of the suggestions above or configure a new one."
                    : "No free colors were found. Refresh the suggestions or configure a new one.");

            // Destroy takes effect at the end of the frame, so removing children while iterating
            // the transform does not disturb the loop.
            foreach (Transform child in _suggestionBlocks)
            {
                UnityEngine.Object.Destroy(child.gameObject);
            }

            const float size = SuggestionBlockSize;
            const float spacing = 40f;
            // At most five suggestions are shown, plus the refresh button. Worked example with
            // three: blockCount 4, width 4 × 30 + 3 × 10 = 150, left −75 + 15 = −60, giving
            // centres at −60, −20 and 20, with refresh at 60. The spacing of 40 is the block size
            // plus the gap.
            int count = Mathf.Min(suggestions.Count, 5);
            int blockCount = count + 1;
            float blockWidth = blockCount * size + (blockCount - 1) * SuggestionBlockGap;
            float left = -blockWidth / 2f + size / 2f;
            for (int i = 0; i < count; i++)
            {
                // Use fully opaque colors for the swatches. The player's alpha remains the one
                // they chose; threshold filtering deliberately uses RGB only, so reflecting
                // this player's alpha onto the suggested colors would misrepresent that check.
                AddSuggestionBlock(Opaque(suggestions[i]), new Vector2(left + i * spacing, 0f), size);
            }

            AddRefreshButton(new Vector2(left + count * spacing, 0f), size);
        }

        // Asks for a fresh set. Always enabled, so a player can keep going once every suggestion has
        // been picked and refused.
        private static void AddRefreshButton(Vector2 position, float size)
        {
            GUIManager gui = GUIManager.Instance;
            GameObject buttonObject = gui.CreateButton(string.Empty, _suggestionBlocks,
                new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), Vector2.zero, size, size);
            buttonObject.name = "Refresh suggestions";
            RectTransform buttonRect = (RectTransform)buttonObject.transform;
            buttonRect.pivot = new Vector2(0.5f, 0f);
            buttonRect.anchoredPosition = position;

            Image buttonIcon = CreateImage("Icon", buttonRect, GetRefreshIcon());
            buttonIcon.color = gui.ValheimBeige;
            Stretch(buttonIcon.rectTransform, 5f);
            HoverTooltip tooltip = buttonObject.AddComponent<HoverTooltip>();
            tooltip.Text = "Refresh Color Suggestions";
            tooltip.Root = _suggestionRoot;

            buttonObject.GetComponent<Button>().onClick.AddListener(() =>
            {
                if (_pickerDebug)
                {
                    DebugCheckLog.Line("Clicked the refresh button.");
                }
                ColorSync.RequestSuggestions();
            });
        }

        // Draws the refresh icon once: an open ring with an arrowhead at its gap.
        private static Sprite GetRefreshIcon()
        {
            if (_refreshIcon != null)
            {
                return _refreshIcon;
            }

            Vector2 center = new Vector2(32f, 32f);
            float headRadians = 30f * Mathf.Deg2Rad;
            Vector2 headAxis = new Vector2(Mathf.Cos(headRadians), Mathf.Sin(headRadians));
            Vector2 headPerpendicular = new Vector2(-headAxis.y, headAxis.x);
            Vector2 headCenter = center + headAxis * 22f;
            Vector2 headBack = headCenter + headAxis * 11f;
            Vector2 sharp = headCenter - headAxis * 11f;
            Vector2 wing = headCenter + headPerpendicular * 12f;

            // The pixels are white, with coverage as alpha, so the Image tint supplies the colour.
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            Color32[] pixels = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float coverage = 0f;
                    // Four by four samples per pixel give the diagonal edges a usable antialias.
                    for (int sy = 0; sy < 4; sy++)
                    {
                        for (int sx = 0; sx < 4; sx++)
                        {
                            Vector2 point = new Vector2(x + (sx + 0.5f) / 4f, y + (sy + 0.5f) / 4f);
                            Vector2 offset = point - center;
                            float distance = offset.magnitude;
                            float angle = Mathf.Atan2(offset.y, offset.x) * Mathf.Rad2Deg;
                            bool gap = angle > 30f && angle < 90f;
                            bool ring = distance >= 18f && distance <= 26f && !gap;
                            if (ring || InTriangle(point, headBack, sharp, wing))
                            {
                                coverage += 1f / 16f;
                            }
                        }
                    }
                    // The alpha moves in steps of 1/16. Example: 4 of 16 samples inside gives 0.25
                    // × 255 = 63.75, which rounds to 64.
                    pixels[y * 64 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(coverage * 255f));
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            _refreshIcon = Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
            return _refreshIcon;
        }

        /// <summary>
        /// The point counts as inside when the three cross products do not mix signs, so either
        /// winding works. A zero value counts as neither sign, so points on an edge are inside.
        /// </summary>
        private static bool InTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float ab = Cross(a, b, p);
            float bc = Cross(b, c, p);
            float ca = Cross(c, a, p);
            bool hasNegative = ab < 0f || bc < 0f || ca < 0f;
            bool hasPositive = ab > 0f || bc > 0f || ca > 0f;
            return !(hasNegative && hasPositive);
        }

        /// <summary>
        /// The z component of (v − u) × (w − u). It is positive when w lies to the left of the
        /// direction from u to v.
        /// </summary>
        private static float Cross(Vector2 u, Vector2 v, Vector2 w)
        {
            return (v.x - u.x) * (w.y - u.y) - (v.y - u.y) * (w.x - u.x);
        }

        /// <summary>
        /// Builds a bare GameObject with an Image, a Button and an Outline instead of a styled
        /// GUIManager button, so the block shows the exact colour. The Button's colour tint
        /// multiplies the image: white leaves it unchanged, and hover and press darken it to 85%
        /// and 65%.
        /// </summary>
        private static void AddSuggestionBlock(Color color, Vector2 position, float size)
        {
            GameObject blockObject = new GameObject(
                "Suggested color " + ColorUtility.ToHtmlStringRGB(color),
                typeof(RectTransform), typeof(Image), typeof(Button), typeof(Outline));
            RectTransform blockRect = (RectTransform)blockObject.transform;
            blockRect.SetParent(_suggestionBlocks, false);
            blockRect.anchorMin = blockRect.anchorMax = new Vector2(0.5f, 0f);
            blockRect.pivot = new Vector2(0.5f, 0f);
            blockRect.sizeDelta = new Vector2(size, size);
            blockRect.anchoredPosition = position;

            Image image = blockObject.GetComponent<Image>();
            image.color = color;

            Outline outline = blockObject.GetComponent<Outline>();
            outline.effectColor = Color.black;
            outline.effectDistance = new Vector2(2f, -2f);

            Button button = blockObject.GetComponent<Button>();
            button.targetGraphic = image;
            ColorBlock colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(0.85f, 0.85f, 0.85f, 1f);
            colors.pressedColor = new Color(0.65f, 0.65f, 0.65f, 1f);
            button.colors = colors;
            // Choosing a block closes the picker as Done with that color.
            button.onClick.AddListener(() =>
            {
                // Ignored when no picker is open or the picker has already finished, so a second
                // click cannot resolve the picker twice.
                if (!_pickerOpen || Jotunn.GUI.ColorPicker.done)
                {
                    return;
                }
                if (_pickerDebug)
                {
                    DebugCheckLog.Line("Clicked suggested color " + ColorUtil.ToHex(color) + ".");
                }
                _suggestionChoice = color;
                Jotunn.GUI.ColorPicker.Done();
            });
        }

        // Finds the picker that lives in a loaded scene; FindObjectsOfTypeAll also returns objects
        // that are not in any scene.
        private static Jotunn.GUI.ColorPicker FindColorPicker()
        {
            Jotunn.GUI.ColorPicker[] pickers = Resources.FindObjectsOfTypeAll<Jotunn.GUI.ColorPicker>();
            foreach (Jotunn.GUI.ColorPicker picker in pickers)
            {
                if (picker != null && picker.gameObject.scene.IsValid())
                {
                    return picker;
                }
            }

            return null;
        }

        /// <summary>
        /// Destroying the root also removes the blocks and the notice, which are its children. The
        /// references are nulled at once, because the objects remain until the end of the frame.
        /// </summary>
        private static void ClearSuggestions()
        {
            if (_suggestionRoot != null)
            {
                UnityEngine.Object.Destroy(_suggestionRoot.gameObject);
            }

            _suggestionRoot = null;
            _suggestionBlocks = null;
            _suggestionNotice = null;
            _suggestionNote = string.Empty;
        }

        // Closes an open picker the way Cancel closes it and resets the picker state.
        private static void CancelPicker()
        {
            if (_pickerOpen && !Jotunn.GUI.ColorPicker.done)
            {
                Jotunn.GUI.ColorPicker.Cancel();
            }

            if (_pickerOpen)
            {
                _pickerOpen = false;
                GUIManager.BlockInput(false);
            }

            if (_pickerDebug)
            {
                _pickerDebug = false;
                DebugCheckLog.Closing("The prompt was closed by the game (for example on logout).");
            }

            _pickerStandalone = false;

            _pickingPrimary = null;
            _pickingSecondary = null;
            ClearSuggestions();
        }

        // A colour that is not set shows the default fill with a "Default" label in a contrasting colour.
        private static void SetSwatch(Swatch swatch, Color? color, bool isPrimary)
        {
            Color fill = color ?? DefaultColor(isPrimary);
            swatch.Fill.color = fill;
            swatch.Label.text = color == null ? "Default" : string.Empty;

            if (color != null)
            {
                return;
            }

            Color contrast = ColorUtil.ContrastText(fill);
            // Only an exact black contrast colour counts as dark.
            bool dark = contrast == Color.black;
            swatch.Label.color = contrast;

            Outline outline = swatch.Label.GetComponent<Outline>();
            if (outline != null)
            {
                // The legibility shadow has to contrast as well, so a dark label (on a yellow fill)
                // gets a light shadow instead of another black one.
                outline.effectColor = dark ? new Color(1f, 1f, 1f, 0.5f) : new Color(0f, 0f, 0f, 0.5f);
            }
        }

        /// <summary>
        /// The secondary default comes from PinRecolor. The primary default is read from the pin
        /// sprite, and FallbackPrimary is used when that is not possible.
        /// </summary>
        private static Color DefaultColor(bool isPrimary)
        {
            if (!isPrimary)
            {
                return PinRecolor.DefaultSecondary;
            }

            // Read the primary out of the sprite itself, falling back to the game's color.
            if (_sourceIcon == null)
            {
                return FallbackPrimary;
            }

            try
            {
                return PinRecolor.DefaultPrimary(_sourceIcon);
            }
            catch (Exception)
            {
                return FallbackPrimary;
            }
        }

        /// <summary>
        /// Forces alpha to 1. Previews, requested colours and saved colours all pass through here.
        /// </summary>
        private static Color Opaque(Color c)
        {
            return new Color(c.r, c.g, c.b, 1f);
        }

        /// <summary>
        /// Converting to Color32 compares at 8-bit precision, so small float differences do not
        /// count as a change. For example, 0.2 and 0.201 both become 51. Alpha is not compared.
        /// </summary>
        private static bool SameRgb(Color a, Color b)
        {
            Color32 x = a;
            Color32 y = b;
            return x.r == y.r && x.g == y.g && x.b == y.b;
        }

        /// <summary>
        /// raycastTarget is off so the image does not catch clicks meant for the button beneath it.
        /// preserveAspect keeps the sprite's proportions inside the stretched area.
        /// </summary>
        private static Image CreateImage(string name, Transform parent, Sprite sprite)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);

            Image image = go.GetComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            image.raycastTarget = false;

            return image;
        }

        /// <summary>
        /// Fills the parent, inset by padding on every side.
        /// </summary>
        private static void Stretch(RectTransform rect, float padding)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(padding, padding);
            rect.offsetMax = new Vector2(-padding, -padding);
        }

        /// <summary>
        /// The anchor is used for both anchorMin and anchorMax, so position and size are measured
        /// from that single point. raycastTarget is off so labels never catch clicks.
        /// </summary>
        private static Text AddText(string text, Transform parent, Vector2 anchor, Vector2 position,
            Font font, int size, Color color, float width, float height, TextAnchor alignment)
        {
            GameObject go = GUIManager.Instance.CreateText(text, parent,
                anchor, anchor, position, font, size, color, true, Color.black, width, height, false);
            Text value = go.GetComponent<Text>();
            value.alignment = alignment;
            value.raycastTarget = false;
            return value;
        }
    }
}
