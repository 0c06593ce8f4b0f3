/*
 * Shows a panel for the local server admin that lists saved per-character pin color records in a
 * scrolling table and lets the admin delete the checked ones. The panel is built on first use
 * under GUIManager.CustomGUIFront. Show fills it with a listing: it rebuilds one row per entry and
 * keeps earlier checkbox choices for characters that are still listed. Deleting takes two clicks
 * within ConfirmSeconds before AdminCommand.RequestDelete is called, and Refresh calls
 * AdminCommand.RequestList. Tick must run every frame: it applies UI scale, keeps the panel on
 * screen, closes on Escape, releases the input lock one frame late and disarms an expired delete
 * confirmation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Managers;
using PlayerPinColors.Commands;
using PlayerPinColors.Core.Persistence;
using UnityEngine;
using UnityEngine.UI;

namespace PlayerPinColors.UI
{
    /// <summary>
    ///     Console window for the local server admin: delete saved color records. Everything lives under
    ///     <see cref="GUIManager.CustomGUIFront" />.
    /// </summary>
    internal static class AdminPanel
    {
        /// <remarks>
        ///     checkbox | <c>Character</c> | <c>Platform ID</c> | two color swatches | first seen | last login | status.
        /// </remarks>
        private readonly struct Column
        {
            /// <summary>
            /// Horizontal span of one table column, in row-local pixels measured from the row's
            /// left edge.
            /// </summary>
            public Column(float x, float width)
            {
                X = x;
                Width = width;
            }

            public float X { get; }
            public float Width { get; }
            /// <summary>
            /// Midpoint used to place text and checkboxes; for NameColumn, 40 + 160 / 2 = 120.
            /// </summary>
            public float Center => X + Width / 2f;
        }

        /// <summary>
        /// Ties a listed entry to its checkbox so that select-all and the count of selected rows
        /// can walk the table in row order.
        /// </summary>
        private sealed class Row
        {
            public AdminEntry Entry;
            public Toggle Toggle;
        }

        // Row-local x ranges (rows are 796 px wide).
        private static readonly Column CheckColumn = new Column(0f, 36f);
        /// <summary>
        /// Each column starts 4 px after the previous one ends (36→40, 200→204, …), and
        /// OnlineColumn ends at 720 + 76 = 796, exactly RowWidth.
        /// </summary>
        private static readonly Column NameColumn = new Column(40f, 160f);
        private static readonly Column PlatformColumn = new Column(204f, 170f);
        private static readonly Column ColorColumn = new Column(378f, 70f); // both swatches
        private static readonly Column FirstSeenColumn = new Column(452f, 130f);
        private static readonly Column LastSeenColumn = new Column(586f, 130f);
        private static readonly Column OnlineColumn = new Column(720f, 76f);

        // Layout bands (panel-local y, up from the bottom edge at y == 0):
        //   572 top ............ title
        //   122-124 ............ column headers / table band
        //    96 center .......... status
        //    22-68 .............. buttons (Refresh | Delete selected | Close)
        //    22 ................ bottom margin
        private const float PanelWidth = 860f;
        /// <summary>
        /// The table's viewport is 572 − 122 − 124 = 326 px tall, so about 9.6 rows of 34 px fit.
        /// With ten or more rows the content is 340 px or taller, and the auto-hiding scrollbar
        /// appears.
        /// </summary>
        private const float PanelHeight = 572f;
        /// <summary>
        /// The viewport is 860 − 24 − 12 − 4 − 24 = 796 px wide, which matches RowWidth, so rows
        /// fill it exactly and the scrollbar sits in the right padding.
        /// </summary>
        private const float SidePadding = 24f;     // panel-local x of the 796 px table box
        /// <summary>
        /// Measured down from the top edge: the 30 px header spans 89–119 px, ending 3 px above the
        /// table's top at 122.
        /// </summary>
        private const float HeaderCenterY = 104f;  // panel-local y center of the header strip
        private const float HeaderHeight = 30f;    // header strip (and heading text)
        private const float TableTop = 122f;       // panel-local y of the table's top edge
        private const float TableBottom = 124f;    // panel-local y of the table's bottom edge
        /// <summary>
        /// Measured up from the bottom edge: the 40 px status box spans 76–116, between the
        /// buttons' top at 68 and the table's bottom at 124.
        /// </summary>
        private const float StatusCenterY = 96f;   // panel-local y of the status line
        private const float ButtonHeight = 46f;
        private const float BottomMargin = 22f;    // panel edge to the bottom of the buttons
        private const float RowHeight = 34f;
        private const float CheckboxSize = 24f;
        private const float ScrollbarWidth = 12f;
        private const float ScrollbarGap = 4f;     // box edge to scrollbar edge
        private const float ScrollSensitivity = 35f;
        /// <summary>
        /// Measured in unscaled seconds, so the confirm window runs at the same speed whether or
        /// not the game time scale is changed.
        /// </summary>
        private const float ConfirmSeconds = 4f;
        // Rows occupy the scroll box's full width; the bar sits past its right edge and hides
        // while every row fits.
        private const float RowWidth = 796f;
        private static readonly Color TableBackground = new Color(0f, 0f, 0f, 0.35f);
        private static readonly Color StripeColor = new Color(1f, 1f, 1f, 0.05f);
        private static readonly Color ScrollTrackColor = new Color(0f, 0f, 0f, 0.5f);
        private static readonly Color UnknownTextColor = new Color(0.6f, 0.6f, 0.6f, 1f);
        private static readonly Color OnlineTextColor = new Color(0.55f, 0.9f, 0.45f, 1f);
        private static readonly Color ConfirmTextColor = new Color(1f, 0.45f, 0.35f, 1f);

        private static RectTransform _panel;
        private static RectTransform _content;
        private static ScrollRect _scroll;
        private static Text _summary;
        private static Text _status;
        private static Toggle _selectAll;
        private static Button _deleteButton;
        private static Text _deleteLabel;
        private static Color _deleteLabelColor;

        private static readonly List<Row> Rows = new List<Row>();
        /// <summary>
        /// Entry keys of checked characters, compared ordinally. Kept apart from the row objects so
        /// that choices survive BuildRows replacing every row.
        /// </summary>
        private static readonly HashSet<string> Selected = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>Frame after which the input lock is released (-1: nothing pending).</summary>
        private static int _unblockAfterFrame = -1;
        /// <summary>
        /// NegativeInfinity means the delete button is disarmed. While it is armed, this holds the
        /// unscaled time at which the arming lapses; any value above zero counts as armed.
        /// </summary>
        private static float _confirmUntil = float.NegativeInfinity;
        /// <summary>
        /// Set while code changes toggle states itself, so that the toggles' listeners ignore those
        /// changes instead of treating them as user clicks.
        /// </summary>
        private static bool _settingToggles;
        /// <summary>
        /// True while this panel holds a GUIManager.BlockInput(true). It pairs each lock with
        /// exactly one release, no matter how often Show, Close or Tick run.
        /// </summary>
        private static bool _blockingInput;
        /// <summary>
        /// Checks activeSelf, so this reads as open even when a parent is inactive.
        /// </summary>
        internal static bool IsOpen =>
            _panel != null && _panel.gameObject.activeSelf;
        internal static string DescribeLayout() =>
            _panel == null ? "(not built)" : IsOpen ? ScreenClampedDrag.Describe(_panel, null) : "(closed)";

        /// <summary>Shows the panel with a fresh listing.</summary>
        internal static void Show(IReadOnlyList<AdminEntry> entries, int total, int removed)
        {
            // When CustomGUIFront does not exist yet, the listing is dropped without any message.
            if (!EnsureBuilt())
            {
                return;
            }

            // Keys in the new listing. Comparing them with the current rows shows which selected
            // characters were removed.
            var remaining = new HashSet<string>(entries.Select(e => e.Key), StringComparer.Ordinal);

            // A selected character that was online keeps showing its current colors
            // until they log out; say so, because the row still reads Online.
            bool deletedOnlineSelection = removed > 0 && Rows.Any(r =>
                Selected.Contains(r.Entry.Key) && r.Entry.Online && !remaining.Contains(r.Entry.Key));

            // Runs after the check above, because that check needs the old selection, and before
            // BuildRows, which replaces the old Rows. Keys no longer listed are dropped, so a
            // refresh keeps the choices for characters still shown.
            Selected.IntersectWith(remaining);

            BuildRows(entries);

            // The listing may be shorter than total. For example, with 50 entries of 120, the
            // summary reads "Showing 50 of 120".
            _summary.text = total == entries.Count
                ? $"{total} saved character(s) in this world. Select characters to delete their saved colors."
                : $"Showing {entries.Count} of {total} saved characters. Delete some to see the rest.";

            if (removed > 0)
            {
                _status.text = $"Removed the saved colors of {removed} character(s)."
                               + (deletedOnlineSelection ? " Online characters' current colors still count until they log out." : string.Empty);
            }
            else
            {
                // Show always overwrites the status line, which clears the "Deleting..." or
                // "Refreshing..." text set by the buttons.
                _status.text = entries.Count == 0 ? "No characters have saved colors yet." : string.Empty;
            }

            // The selection may have changed, so any armed delete is dropped and the label and
            // count are recomputed.
            ResetConfirm();
            UpdateSelectionControls();

            // Only activate (and reset position/scroll) when not already open.
            if (!IsOpen)
            {
                // Placement and scroll are reset only on first opening. A refresh while the panel
                // is open keeps where the admin dragged and scrolled to.
                _panel.gameObject.SetActive(true);
                _panel.anchoredPosition = Vector2.zero;
                _scroll.verticalNormalizedPosition = 1f;
            }

            // Puts the panel last among its siblings so it draws above other windows under
            // CustomGUIFront.
            _panel.SetAsLastSibling();

            // Cancels any release still pending from an Escape, so a panel reopened straight away
            // keeps its input lock.
            _unblockAfterFrame = -1;
            if (!_blockingInput)
            {
                GUIManager.BlockInput(true);
                _blockingInput = true;
            }
        }

        internal static void Close()
        {
            if (_panel != null)
            {
                _panel.gameObject.SetActive(false);
            }

            _unblockAfterFrame = -1;
            ReleaseInput();
            ResetConfirm();
        }

        /// <summary>Releases the input lock. Safe to call unconditionally.</summary>
        private static void ReleaseInput()
        {
            if (!_blockingInput)
            {
                return;
            }

            GUIManager.BlockInput(false);
            _blockingInput = false;
        }

        internal static void Destroy()
        {
            Close();
            if (_panel != null)
            {
                UnityEngine.Object.Destroy(_panel.gameObject);
            }

            _panel = null;
            _content = null;
            _scroll = null;
            Rows.Clear();
            Selected.Clear();
        }

        /// <summary>
        /// Must be called once per frame. The pending input release is checked before the IsOpen
        /// early return, so it still fires after Escape has hidden the panel.
        /// </summary>
        internal static void Tick()
        {
            // After closing with Escape, the input lock is released a frame later.
            if (_unblockAfterFrame >= 0 && Time.frameCount > _unblockAfterFrame)
            {
                _unblockAfterFrame = -1;
                ReleaseInput();
            }

            // Nothing else applies while the panel is hidden.
            if (!IsOpen)
            {
                return;
            }

            VanillaUiScale.Apply(_panel);
            // Keep the dragged window on screen while open.
            ScreenClampedDrag.KeepOnScreenLogged(_panel, null, "admin window");

            // Escape hides the panel but does not release input now. Storing the current frame
            // number makes the check at the top of Tick release it on a later frame, after this
            // frame's input handling.
            if (ZInput.GetKeyDown(KeyCode.Escape, true))
            {
                _panel.gameObject.SetActive(false);
                ResetConfirm();
                _unblockAfterFrame = Time.frameCount;
                return;
            }

            // The two-click confirm also disarms on its own, so the button never
            // stays armed long enough to surprise anyone.
            if (_confirmUntil > 0f && Time.unscaledTime > _confirmUntil)
            {
                // For example, armed at 100 s, the button disarms on the first Tick after 104 s,
                // and its label goes back to the plain delete text.
                ResetConfirm();
                UpdateSelectionControls();
            }
        }

        /// <summary>
        /// Builds the whole panel once. _panel being non-null marks it as built, and Destroy clears
        /// it so the next Show builds the panel again.
        /// </summary>
        private static bool EnsureBuilt()
        {
            if (_panel != null)
            {
                return true;
            }

            if (GUIManager.CustomGUIFront == null)
            {
                return false;
            }

            var gui = GUIManager.Instance;
            var centre = new Vector2(0.5f, 0.5f);
            var top = new Vector2(0.5f, 1f);

            var panelObject = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, centre, centre,
                Vector2.zero, PanelWidth, PanelHeight, false);
            panelObject.name = "Truncated.PlayerPinColors.AdminPanel";
            _panel = (RectTransform)panelObject.transform;
            // Lets the panel be dragged while ScreenClampedDrag keeps it on screen.
            ScreenClampedDrag.Attach(panelObject, _panel, "admin window");
            VanillaUiScale.Apply(_panel);

            // Title / summary sit at the top of the woodpanel.
            AddText("Saved Pin Colors", _panel, top, new Vector2(0f, -34f), gui.NorseBold, 32,
                gui.ValheimOrange, width: 600f, height: 44f);
            // The summary text is filled in by every Show. The title is fixed, so no reference to
            // it is kept.
            _summary = AddText(string.Empty, _panel, top, new Vector2(0f, -70f), gui.AveriaSerifBold, 15,
                gui.ValheimBeige, width: 812f, height: 24f);

            BuildHeader(gui);
            BuildTable(gui);

            _status = AddText(string.Empty, _panel, new Vector2(0.5f, 0f), new Vector2(0f, StatusCenterY),
                gui.AveriaSerifBold, 15, gui.ValheimBeige, width: 812f, height: 40f);
            // Long status messages wrap inside the 812 px box instead of running past the panel.
            _status.horizontalOverflow = HorizontalWrapMode.Wrap;

            // Bottom buttons, offset up by BottomMargin from the bottom edge.
            var bottom = new Vector2(0.5f, 0f);
            // Buttons are centred at 22 + 46 / 2 = 45 px, so they span 22–68 px above the bottom
            // edge.
            float buttonY = BottomMargin + ButtonHeight / 2f;

            var refresh = gui.CreateButton("Refresh", _panel, bottom, bottom,
                new Vector2(-260f, buttonY), width: 150f, height: ButtonHeight);
            refresh.GetComponent<Button>().onClick.AddListener(OnRefresh);

            var deleteObject = gui.CreateButton(string.Empty, _panel, bottom, bottom,
                new Vector2(0f, buttonY), width: 240f, height: ButtonHeight);
            _deleteButton = deleteObject.GetComponent<Button>();
            _deleteLabel = deleteObject.GetComponentInChildren<Text>();
            // Stores the label's normal color so UpdateSelectionControls can restore it after the
            // red confirm color.
            _deleteLabelColor = _deleteLabel.color;
            _deleteButton.onClick.AddListener(OnDelete);

            var close = gui.CreateButton("Close", _panel, bottom, bottom,
                new Vector2(260f, buttonY), width: 150f, height: ButtonHeight);
            close.GetComponent<Button>().onClick.AddListener(Close);

            // Built hidden; Show activates it.
            panelObject.SetActive(false);
            return true;
        }

        /// <summary>Select-all checkbox + column headings, sitting just above the scroll box.</summary>
        private static void BuildHeader(GUIManager gui)
        {
            // Anchored at the top-left, 24 px in from the side like the table box, so the headings
            // line up with the row columns below.
            var header = CreateRect("Header", _panel);
            header.anchorMin = header.anchorMax = new Vector2(0f, 1f);
            header.pivot = new Vector2(0f, 0.5f);
            header.sizeDelta = new Vector2(RowWidth, HeaderHeight);
            header.anchoredPosition = new Vector2(SidePadding, -HeaderCenterY);

            _selectAll = AddCheckbox(gui, header);
            // The _settingToggles guard matters here. When UpdateSelectionControls unchecks
            // select-all because one row was unchecked, SetAllSelected would otherwise run and
            // clear every selection.
            _selectAll.onValueChanged.AddListener(on =>
            {
                if (!_settingToggles)
                {
                    SetAllSelected(on);
                }
            });

            AddHeading(gui, header, "Character", NameColumn);
            AddHeading(gui, header, "Platform ID", PlatformColumn);
            AddHeading(gui, header, "Colors", ColorColumn);
            AddHeading(gui, header, "First seen", FirstSeenColumn);
            AddHeading(gui, header, "Last login", LastSeenColumn);
            AddHeading(gui, header, "Status", OnlineColumn);
        }

        private static void AddHeading(GUIManager gui, RectTransform header, string text, Column column)
        {
            // The heading is placed on its column's centre with the column's width, giving the
            // same horizontal span as the cells beneath it.
            AddText(text, header, new Vector2(0f, 0.5f), new Vector2(column.Center, 0f),
                gui.AveriaSerifBold, 16, gui.ValheimOrange, width: column.Width, height: HeaderHeight,
                alignment: TextAnchor.MiddleLeft);
        }

        /// <summary>The scroll box: viewport + rows + a stock Scrollbar bolted to the right edge.</summary>
        private static void BuildTable(GUIManager gui)
        {
            // One object serves as viewport, masked clip area and ScrollRect. Its translucent
            // Image also draws the table background behind the rows.
            var holder = new GameObject("Table", typeof(RectTransform), typeof(Image), typeof(RectMask2D),
                typeof(ScrollRect));
            var viewport = (RectTransform)holder.transform;
            viewport.SetParent(_panel, false);
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.offsetMin = new Vector2(SidePadding, TableBottom);
            // The right offset leaves room for the 12 px scrollbar and the 4 px gap outside the
            // box.
            viewport.offsetMax = new Vector2(-SidePadding - ScrollbarWidth - ScrollbarGap, -TableTop);
            holder.GetComponent<Image>().color = TableBackground;

            // The content sits at the top and spans the viewport's full width. Its height stays 0
            // until BuildRows sets it to entries × RowHeight.
            _content = CreateRect("Rows", viewport);
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0.5f, 1f);
            _content.sizeDelta = Vector2.zero;
            _content.anchoredPosition = Vector2.zero;

            // A dark track just right of the box, with a handle in the Valheim orange.
            var barObject = new GameObject("Scrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            var bar = (RectTransform)barObject.transform;
            // The scrollbar is parented to the panel rather than the viewport, so the viewport's
            // RectMask2D does not clip it. It shares the table's top and bottom offsets.
            bar.SetParent(_panel, false);
            bar.anchorMin = new Vector2(1f, 0f);
            bar.anchorMax = new Vector2(1f, 1f);
            bar.pivot = new Vector2(1f, 0.5f);
            bar.offsetMin = new Vector2(-SidePadding - ScrollbarWidth, TableBottom);
            bar.offsetMax = new Vector2(-SidePadding, -TableTop);
            barObject.GetComponent<Image>().color = ScrollTrackColor;

            var slidingArea = CreateRect("Sliding Area", bar);
            Stretch(slidingArea, 0f);

            var handleObject = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            var handle = (RectTransform)handleObject.transform;
            handle.SetParent(slidingArea, false);
            // The handle starts stretched over the sliding area. Scrollbar then sets its anchors
            // from the scroll position and the visible fraction.
            Stretch(handle, 0f);
            var handleImage = handleObject.GetComponent<Image>();
            handleImage.color = gui.ValheimOrange;

            var scrollbar = barObject.GetComponent<Scrollbar>();
            scrollbar.handleRect = handle;
            scrollbar.targetGraphic = handleImage;
            scrollbar.direction = Scrollbar.Direction.BottomToTop;

            _scroll = holder.GetComponent<ScrollRect>();
            _scroll.viewport = viewport;
            _scroll.content = _content;
            _scroll.horizontal = false;
            _scroll.vertical = true;
            // Clamped stops the content at its ends without elastic overshoot.
            _scroll.movementType = ScrollRect.MovementType.Clamped;
            _scroll.scrollSensitivity = ScrollSensitivity;
            _scroll.verticalScrollbar = scrollbar;
            _scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        }

        private static void BuildRows(IReadOnlyList<AdminEntry> entries)
        {
            // Unity destroys these objects only after the current frame, but the new rows are
            // placed by explicit positions, so the old ones do not push them around.
            foreach (Transform child in _content)
            {
                UnityEngine.Object.Destroy(child.gameObject);
            }

            Rows.Clear();
            var gui = GUIManager.Instance;
            // Gives the content its full height so the ScrollRect can work out the scroll range,
            // for example 12 × 34 = 408 px.
            _content.sizeDelta = new Vector2(0f, entries.Count * RowHeight);

            for (int i = 0; i < entries.Count; i++)
            {
                Rows.Add(BuildRow(gui, entries[i], i));
            }
        }

        private static Row BuildRow(GUIManager gui, AdminEntry entry, int index)
        {
            var rowObject = new GameObject("Row " + entry.Name, typeof(RectTransform), typeof(Image));
            var row = (RectTransform)rowObject.transform;
            row.SetParent(_content, false);
            row.anchorMin = new Vector2(0f, 1f);
            row.anchorMax = new Vector2(1f, 1f);
            row.pivot = new Vector2(0.5f, 1f);
            row.sizeDelta = new Vector2(0f, RowHeight);
            // Rows stack downward from the top: index 2 sits 68 px below the content's top edge.
            row.anchoredPosition = new Vector2(0f, -index * RowHeight);

            var background = rowObject.GetComponent<Image>();
            // Odd rows get a faint stripe, and even rows stay transparent over the table
            // background.
            background.color = index % 2 == 1 ? StripeColor : Color.clear;
            background.raycastTarget = false;

            var listedRow = new Row { Entry = entry, Toggle = AddCheckbox(gui, row) };
            // The checkbox state is restored from Selected before the listener is attached, so
            // this does not count as a click.
            listedRow.Toggle.isOn = Selected.Contains(entry.Key);
            listedRow.Toggle.onValueChanged.AddListener(on =>
            {
                if (_settingToggles)
                {
                    return;
                }

                if (on)
                {
                    Selected.Add(entry.Key);
                }
                else
                {
                    Selected.Remove(entry.Key);
                }

                // Any change to the selection disarms a pending delete. An armed button therefore
                // always refers to the selection whose count its label showed.
                ResetConfirm();
                UpdateSelectionControls();
            });

            AddCell(gui, row, entry.Name, NameColumn, gui.ValheimBeige);
            AddCell(gui, row, entry.PlatformId, PlatformColumn, gui.ValheimBeige);
            // Centres at 378 + 17 = 395 and 378 + 52 = 430. Each swatch is 26 px wide, so both
            // stay inside the 378–448 column.
            AddColorBlock(row, entry.PrimaryColor, ColorColumn.X + 17f, true);
            AddColorBlock(row, entry.SecondaryColor, ColorColumn.X + 52f, false);
            AddDateCell(gui, row, entry.FirstSeen, FirstSeenColumn);
            AddDateCell(gui, row, entry.LastSeen, LastSeenColumn);
            // Offline rows leave the status cell empty.
            if (entry.Online)
            {
                AddCell(gui, row, "Online", OnlineColumn, OnlineTextColor);
            }

            return listedRow;
        }

        private static void AddCell(GUIManager gui, RectTransform row, string text, Column column, Color color)
        {
            var cell = AddText(text, row, new Vector2(0f, 0.5f), new Vector2(column.Center, 0f),
                gui.AveriaSerifBold, 15, color, width: column.Width, height: RowHeight,
                alignment: TextAnchor.MiddleLeft);
            cell.horizontalOverflow = HorizontalWrapMode.Wrap;
            cell.verticalOverflow = VerticalWrapMode.Truncate;
        }

        private static void AddDateCell(GUIManager gui, RectTransform row, string stored, Column column)
        {
            // Timestamps are shown in local time as year-month-day, hour:minute on a 24-hour
            // clock, using invariant formatting. Values that cannot be parsed show "Unknown" in
            // grey.
            if (WorldColorStore.TryParseTimestamp(stored, out var time))
            {
                AddCell(gui, row, time.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                    column, gui.ValheimBeige);
            }
            else
            {
                AddCell(gui, row, "Unknown", column, UnknownTextColor);
            }
        }

        /// <summary>
        ///     One of a character's two saved colors as an outlined swatch. A color that isn't saved
        ///     shows the default (game primary or default secondary) marked with a "D".
        /// </summary>
        private static void AddColorBlock(RectTransform row, string hex, float centerX, bool isPrimary)
        {
            var blockObject = new GameObject("Color", typeof(RectTransform), typeof(Image), typeof(Outline));
            var block = (RectTransform)blockObject.transform;
            block.SetParent(row, false);
            block.anchorMin = block.anchorMax = new Vector2(0f, 0.5f);
            block.sizeDelta = new Vector2(26f, 20f);
            block.anchoredPosition = new Vector2(centerX, 0f);

            // FromHex gives no color for a hex string it cannot read, and that case is drawn as
            // the default.
            var saved = ColorUtil.FromHex(hex);
            var drawn = saved ?? (isPrimary ? ColorUtil.GamePrimary : PinRecolor.DefaultSecondary);

            var image = blockObject.GetComponent<Image>();
            // Forced fully opaque so the swatch shows the hue even when the stored color is
            // translucent.
            image.color = new Color(drawn.r, drawn.g, drawn.b, 1f);
            image.raycastTarget = false;

            var outline = blockObject.GetComponent<Outline>();
            outline.effectColor = Color.black;
            outline.effectDistance = new Vector2(1f, -1f);

            // The "D" marker appears only when no color was read. Its text color comes from
            // ContrastText so it stays readable on the default swatch.
            if (saved == null)
            {
                var marker = GUIManager.Instance.CreateText("D", block, new Vector2(0.5f, 0.5f),
                    new Vector2(0.5f, 0.5f), Vector2.zero, GUIManager.Instance.AveriaSerifBold, 15,
                    ColorUtil.ContrastText(drawn), false, Color.clear, 26f, 20f, false)
                    .GetComponent<Text>();
                marker.alignment = TextAnchor.MiddleCenter;
                marker.raycastTarget = false;
            }
        }

        /// <summary>A Valheim checkbox toggle, sized and anchored to the checkbox column.</summary>
        private static Toggle AddCheckbox(GUIManager gui, RectTransform parent)
        {
            var checkbox = gui.CreateToggle(parent, CheckboxSize, CheckboxSize);
            var rect = (RectTransform)checkbox.transform;
            rect.SetParent(parent, false);
            rect.localScale = Vector3.one;
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            // Centred in the 36 px checkbox column at x = 18, vertically centred in the row or
            // header.
            rect.anchoredPosition = new Vector2(CheckColumn.Center, 0f);

            // The stock toggle's label isn't used.
            var label = rect.Find("Label");
            if (label != null)
            {
                label.gameObject.SetActive(false);
            }

            var toggle = checkbox.GetComponent<Toggle>();
            // Starts unchecked. BuildRow then sets the row's real state before attaching its
            // listener.
            toggle.isOn = false;
            return toggle;
        }

        private static void SetAllSelected(bool on)
        {
            // The guard stops each row's listener from running per toggle. Otherwise every row
            // would disarm the button and recompute controls, and select-all would be flipped
            // partway through the loop. Selected is updated directly instead.
            _settingToggles = true;
            foreach (var row in Rows)
            {
                row.Toggle.isOn = on;
                if (on)
                {
                    Selected.Add(row.Entry.Key);
                }
                else
                {
                    Selected.Remove(row.Entry.Key);
                }
            }

            _settingToggles = false;
            ResetConfirm();
            UpdateSelectionControls();
        }

        private static void UpdateSelectionControls()
        {
            // Only listed rows are counted, so the number matches what the admin can see and what
            // OnDelete would send.
            int selectedCount = Rows.Count(r => Selected.Contains(r.Entry.Key));

            _settingToggles = true;
            // With an empty table, select-all shows unchecked. It is checked only when every
            // listed row is selected.
            _selectAll.isOn = Rows.Count > 0 && selectedCount == Rows.Count;
            _settingToggles = false;

            _deleteButton.interactable = selectedCount > 0;

            bool confirming = _confirmUntil > 0f;
            // Armed with three rows selected, the label reads "Click again to delete 3" in
            // ConfirmTextColor. Otherwise it shows the count, or the bare text when nothing is
            // selected.
            _deleteLabel.text = confirming
                ? $"Click again to delete {selectedCount}"
                : selectedCount > 0
                    ? $"Delete selected ({selectedCount})"
                    : "Delete selected";
            _deleteLabel.color = confirming ? ConfirmTextColor : _deleteLabelColor;
        }

        private static void ResetConfirm()
        {
            _confirmUntil = float.NegativeInfinity;
        }

        /// <summary>
        ///     First click arms the button for a few seconds; a second click inside that time sends the delete request.
        /// </summary>
        private static void OnDelete()
        {
            // Builds the request from the current rows, not straight from Selected.
            var chosen = Rows.Where(r => Selected.Contains(r.Entry.Key)).Select(r => r.Entry).ToList();
            if (chosen.Count == 0)
            {
                return;
            }

            // The second check also treats a window that lapsed before Tick disarmed it as a first
            // click, so a late click arms again instead of deleting.
            if (_confirmUntil <= 0f || Time.unscaledTime > _confirmUntil)
            {
                _confirmUntil = Time.unscaledTime + ConfirmSeconds;
                UpdateSelectionControls();
                return;
            }

            // Disarmed before sending, so a third click starts a new confirmation.
            ResetConfirm();
            UpdateSelectionControls();
            // The status stays "Deleting..." until the next listing arrives through Show, which a
            // host shows inside RequestDelete, so it is set first.
            _status.text = "Deleting...";
            if (!AdminCommand.RequestDelete(chosen))
                _status.text = "Not connected to a server.";
        }

        private static void OnRefresh()
        {
            ResetConfirm();
            UpdateSelectionControls();
            // The text stays until the new listing reaches Show, unless the request cannot be
            // sent.
            _status.text = "Refreshing...";
            if (!AdminCommand.RequestList())
                _status.text = "Not connected to a server.";
        }

        private static RectTransform CreateRect(string name, Transform parent)
        {
            // SetParent with false keeps local values, so callers set anchors and offsets relative
            // to the parent.
            var obj = new GameObject(name, typeof(RectTransform));
            obj.transform.SetParent(parent, false);
            return (RectTransform)obj.transform;
        }

        private static void Stretch(RectTransform rect, float padding)
        {
            // Fills the parent with the given inset on every side. Both callers pass 0.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(padding, padding);
            rect.offsetMax = new Vector2(-padding, -padding);
        }

        private static Text AddText(string text, Transform parent, Vector2 anchor, Vector2 position,
            Font font, int size, Color color, float width, float height, TextAnchor alignment = TextAnchor.MiddleCenter)
        {
            var label = GUIManager.Instance.CreateText(text, parent, anchor, anchor, position, font, size,
                color, true, Color.black, width, height, false).GetComponent<Text>();
            label.alignment = alignment;
            // Labels never take raycasts, so clicks and scroll-wheel input go to the checkboxes,
            // buttons and scroll view beneath them.
            label.raycastTarget = false;
            return label;
        }
    }
}
