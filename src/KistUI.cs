/*
 * Builds and drives a hand-made uGUI and TextMeshPro window on the game's inventory canvas. It has
 * a Kist page listing stored stacks, which can be sorted, searched and taken from, and a Hird page
 * for members, invites, renaming and anchoring. Build creates the widget tree once and keeps it in
 * static fields. Tick runs each frame: it handles the toggle key, Escape, wheel scrolling and the
 * status line, and calls Rebuild whenever _dirty is set. Rebuild destroys every row tracked in
 * _rows and recreates the visible page from KistClient's current state. Clicks call into
 * KistClient or change tab or sort and set _dirty, and Build points KistClient.OnStateChanged at
 * MarkDirty so pushed state redraws too.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ThorsKist;

/// <summary>
/// The window, built by hand — no asset bundle to drift out of step with the game,
/// and the scaling is plain C#.
/// </summary>
public static class KistUI
{
    /// <summary>
    /// Set by Open and cleared by Close; once the toggle keys are handled, Tick stops here while
    /// this is false, and both BlocksGameInput and WantsAnchorStatus require it.
    /// </summary>
    public static bool IsOpen;

    // ---- palette -------------------------------------------------------------
    private static readonly Color Parchment = new(0.87f, 0.82f, 0.70f);
    private static readonly Color Dim = new(0.62f, 0.58f, 0.50f);
    private static readonly Color PanelBg = new(0.07f, 0.065f, 0.06f, 0.97f);
    private static readonly Color RowBg = new(0.13f, 0.12f, 0.10f, 0.85f);
    private static readonly Color RowAlt = new(0.17f, 0.15f, 0.12f, 0.85f);
    private static readonly Color Accent = new(0.79f, 0.63f, 0.31f);
    private static readonly Color BtnBg = new(0.24f, 0.21f, 0.16f);
    private static readonly Color BtnBgHot = new(0.36f, 0.30f, 0.20f);
    private static readonly Color Bad = new(0.82f, 0.36f, 0.30f);

    // ---- scaled metrics ------------------------------------------------------
    private static float S => Mathf.Clamp(Main.UiScale.Value, 0.6f, 1.6f);
    /// <summary>
    /// Every metric multiplies the configured scale after clamping it to 0.6–1.6: a scale of 1
    /// gives RowH 18, and a scale of 2 is held at 1.6, giving Round(28.8) = 29.
    /// </summary>
    private static float RowH => Mathf.Round(18f * S);
    private static float FontRow => 12f * S;
    private static float FontSmall => 10.5f * S;
    private static float FontHead => 20f * S;
    private static float IconSize => Mathf.Round(16f * S);

    // Take buttons, sized off the UI scale.
    private static float BtnW => Mathf.Round(30f * S);
    /// <summary>
    /// Used both as the list's layout spacing and in the wheel step, so row pitch and scroll
    /// distance stay equal.
    /// </summary>
    private const float RowGap = 0f;
    private const float BtnGap = 2f;
    private const float BtnEdge = 3f;
    /// <summary>
    /// Width of the three take buttons, their two gaps and the right margin; at S = 1 that is 3 +
    /// 90 + 4 = 97, and AddItemRow places the amount and tag columns to the left of it.
    /// </summary>
    private static float BtnStripW => BtnEdge + BtnW * 3f + BtnGap * 2f;

    // ---- state ---------------------------------------------------------------
    private enum Tab { Kist, Hird }
    /// <summary>
    /// Static, so the last tab chosen is still showing the next time the window opens.
    /// </summary>
    private static Tab _tab = Tab.Kist;
    /// <summary>
    /// Kept outside the input field because Rebuild destroys and recreates the field; the new field
    /// is refilled from here.
    /// </summary>
    private static string _hirdNameDraft = "";
    private static string _renameDraft = "";
    /// <summary>
    /// The hird name the rename draft was last seeded from; null until the rename row is first
    /// built.
    /// </summary>
    private static string? _renameSeededFrom;
    /// <summary>
    /// Starts true so the first Tick after the window is built lays out rows.
    /// </summary>
    private static bool _dirty = true;
    /// <summary>
    /// Every row made by AddItemRow, AddRow and AddNotice is registered here; ClearRows destroys
    /// only what is listed, so an unregistered row would survive into the next rebuild.
    /// </summary>
    private static readonly List<GameObject> _rows = new();
    /// <summary>
    /// Matched to SortOrder by index; Rebuild pairs button i with SortOrder[i].
    /// </summary>
    private static readonly List<Button> _sortButtons = new();
    /// <summary>
    /// Left-to-right order of the sort buttons.
    /// </summary>
    private static readonly SortMode[] SortOrder =
    {
        SortMode.Name, SortMode.Quantity, SortMode.Progression, SortMode.Category,
    };

    /// <summary>
    /// Created by Build, null before then and after Open discards it on a screen-size change; most
    /// fields below are set alongside it.
    /// </summary>
    private static GameObject? _root;
    /// <summary>
    /// Parent of the Kist page rows; _hirdContent is the parent of the Hird page rows.
    /// </summary>
    private static RectTransform? _content;
    private static RectTransform? _hirdContent;
    private static ScrollRect? _kistScroll;
    private static ScrollRect? _hirdScroll;
    private static GameObject? _kistPage;
    private static GameObject? _hirdPage;
    private static TMP_Text? _title;
    private static TMP_Text? _status;
    private static TMP_Text? _countLabel;
    private static TMP_InputField? _search;
    private static TMP_InputField? _hirdName;
    private static TMP_InputField? _renameField;
    private static Button? _tabKist;
    private static Button? _tabHird;
    private static GameObject? _sortBar;
    private static TMP_FontAsset? _font;
    /// <summary>
    /// The last CanTake that Tick saw. Take buttons bake their enabled state in when built, so a
    /// change forces a rebuild.
    /// </summary>
    private static bool _lastCanTake;
    /// <summary>
    /// Kept only in memory, unlike the mode, which lives in config; SetSort clears it whenever a
    /// different mode is picked.
    /// </summary>
    private static bool _sortReversed;
    /// <summary>
    /// Screen size in pixels when Build last ran; Open compares it with the current size.
    /// </summary>
    private static Vector2 _builtForScreen;

    /// <summary>
    /// True only while the window is open and its root object is actually active in the hierarchy.
    /// </summary>
    public static bool BlocksGameInput =>
        IsOpen && _root != null && _root.activeInHierarchy;

    public static bool WantsAnchorStatus => IsOpen && _tab == Tab.Hird && KistClient.IsOwner;

    /// <summary>
    /// Per-frame driver. The early returns fix the order: a missing player closes the window first,
    /// then the toggle, then Escape, then cursor, scroll, status and finally any pending rebuild.
    /// </summary>
    public static void Tick()
    {
        // Without a local player the window cannot stay open, so it is closed and nothing else
        // runs this frame.
        if (Player.m_localPlayer == null)
        {
            if (IsOpen) Close();
            return;
        }

        // Skipped while any text field, chat or the console has focus, so typing the hotkey's
        // character into a box does not toggle the window.
        if (Main.OpenKistKey.Value.IsDown() && !TypingSomewhere())
        {
            if (IsOpen) Close(); else Open();
        }

        if (!IsOpen) return;

        // Returns without rebuilding; a cleared search marks the list dirty, and the next frame
        // redraws it.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            // Escape first clears an active search, then closes.
            if (_search != null && _search.text.Length > 0)
            {
                _search.text = "";
                _dirty = true;
            }
            else
            {
                Close();
            }
            return;
        }

        // Hold the cursor free while the window is up.
        Cursor.visible = true;
        // Set every frame while open, not just in Open, so the cursor stays free for as long as
        // the window is up.
        Cursor.lockState = CursorLockMode.None;

        HandleScroll();

        if (_status != null) _status.text = StatusLine();

        // Re-lay out the rows when moving in or out of take range.
        var canTake = KistClient.CanTake;
        if (canTake != _lastCanTake) { _lastCanTake = canTake; _dirty = true; }

        if (_dirty) Rebuild();
    }

    private static void HandleScroll()
    {
        // Scrolls the visible page by whole rows per wheel notch, replacing the ScrollRect's own
        // wheel handling, whose sensitivity NewScrollList sets to zero.
        var scroll = Input.mouseScrollDelta.y;
        if (Mathf.Approximately(scroll, 0f))
        {
            return;
        }

        var active = _tab == Tab.Kist ? _kistScroll : _hirdScroll;
        if (active == null || active.content == null)
        {
            return;
        }

        // At S = 1 with three rows per notch, one notch up gives 1 × 3 × (18 + 0) = 54 units;
        // large deltas are capped at ±3 notches per frame.
        var step = Mathf.Clamp(scroll, -3f, 3f)
                   * Main.ScrollRowsPerNotch.Value
                   * (RowH + RowGap);
        // The content is pivoted at its top, so y = 0 shows the first row and y = max the last;
        // when the content fits the viewport there is nothing to scroll.
        var max = active.content.rect.height - active.viewport.rect.height;
        if (max <= 0f)
        {
            return;
        }

        var position = active.content.anchoredPosition;
        // Wheel up is a positive delta, so subtracting moves y toward 0, the top of the list.
        position.y = Mathf.Clamp(position.y - step, 0f, max);
        active.content.anchoredPosition = position;
    }

    /// <summary>
    /// True when the chat box, the console or one of this window's own input fields has keyboard
    /// focus.
    /// </summary>
    private static bool TypingSomewhere()
    {
        if (Chat.instance != null && Chat.instance.HasFocus()) return true;
        if (Console.IsVisible()) return true;
        return (_search != null && _search.isFocused)
               || (_hirdName != null && _hirdName.isFocused)
               || (_renameField != null && _renameField.isFocused);
    }

    // ------------------------------------------------------------------ open/close

    public static void Open()
    {
        // The window hangs off the inventory GUI's canvas, so nothing can open until that exists.
        if (InventoryGui.instance == null) return;

        // The Canvas can be swapped between menus; rebuild against the one that is up now
        // rather than wedging controls inside a parent that has since been destroyed.
        if (_root != null && _builtForScreen != new Vector2(Screen.width, Screen.height))
        {
            // Nulling _root makes the Build below create a fresh window sized for the new screen.
            UnityEngine.Object.Destroy(_root);
            _root = null;
        }

        // Does nothing when a window already exists, so reopening reuses the same widgets.
        Build();
        if (_root == null)
        {
            return;
        }

        IsOpen = true;
        _root.SetActive(true);
        // Moves the window to the end of its parent's children so it draws over its siblings.
        _root.transform.SetAsLastSibling();
        _dirty = true;
        // Fresh state is asked for on every open rather than only once.
        KistClient.RequestState();
        if (_tab == Tab.Kist && _search != null)
        {
            // On the Kist tab the search is emptied and focused, so typing starts a fresh search
            // at once.
            _search.text = "";
            _search.ActivateInputField();
        }
    }

    public static void Close()
    {
        // Only hides the window; the widget tree and rows stay alive for the next Open.
        IsOpen = false;
        if (_search != null) _search.DeactivateInputField();
        if (_root != null) _root.SetActive(false);
    }

    public static void MarkDirty() => _dirty = true;

    // ------------------------------------------------------------------ build

    /// <summary>
    /// Pressing the sort already in force reverses it; any other picks that mode afresh.
    /// </summary>
    private static void SetSort(SortMode mode)
    {
        // The mode is stored in config, the direction only here. Pressing Name twice reverses
        // Name; pressing Quantity afterwards picks Quantity in its normal direction.
        if (Main.KistSortMode.Value == mode) _sortReversed = !_sortReversed;
        else
        {
            Main.KistSortMode.Value = mode;
            _sortReversed = false;
        }

        _dirty = true;
    }

    private static void Build()
    {
        // Build runs only when no window exists; Open clears _root first when a rebuild is wanted.
        if (_root != null) return;

        var canvas = InventoryGui.instance.GetComponentInParent<Canvas>();
        if (canvas == null) return;

        // Parents the window on the root canvas, not the inventory's own sub-canvas.
        var host = (canvas.rootCanvas != null ? canvas.rootCanvas : canvas).transform;

        _font = FindFont();

        // A plain assignment, so this replaces whatever handler was set before.
        KistClient.OnStateChanged = MarkDirty;

        _builtForScreen = new Vector2(Screen.width, Screen.height);

        var hostRect = host as RectTransform;
        // Uses the host's rect in canvas units when it is a RectTransform, so sizes follow canvas
        // scaling; raw pixels are only a fallback.
        var screenW = hostRect != null ? hostRect.rect.width : Screen.width;
        var screenH = hostRect != null ? hostRect.rect.height : Screen.height;

        // Width is 82% of the host, capped at 1180: a 1920-wide host would give 1574.4, so 1180 is
        // used.
        var winW = Mathf.Min(1180f, screenW * 0.82f);
        var winH = screenH * 0.86f;

        // Title bar, tab row and padding heights scale with S; at S = 1 they are 34, 26 and 10.
        var header = Mathf.Round(34f * S);
        var tabH = Mathf.Round(26f * S);
        var pad = Mathf.Round(10f * S);

        _root = NewPanel("ThorsKist_Window", host, PanelBg);
        var win = (RectTransform)_root.transform;
        win.anchorMax = win.anchorMin = new Vector2(0.5f, 0.5f);
        win.pivot = new Vector2(0.5f, 0.5f);
        win.sizeDelta = new Vector2(winW, winH);
        win.anchoredPosition = Vector2.zero;
        AddOutline(_root, Accent);

        // Title bar: the Kist's name on the left, window controls on the right.
        _title = NewText(_root.transform, "THOR'S KIST", FontHead, Accent, TextAlignmentOptions.Left);
        // Anchored top-left, with the pivot at the same corner, so the title's top-left sits pad
        // in from the window corner.
        Place(_title.rectTransform, new Vector2(0f, 1f), new Vector2(pad, -pad),
            new Vector2(winW * 0.45f, header));

        var close = NewButton(_root.transform, "X", FontRow, Close);
        Place((RectTransform)close.transform, new Vector2(1f, 1f), new Vector2(-pad, -pad), new Vector2(header, header));

        // Status line, well left of X so a long range string can't slide under the button.
        _status = NewText(_root.transform, "", FontSmall, Dim, TextAlignmentOptions.Right);
        // Right-anchored and shifted left by pad + header + 6: the X button is a header-wide
        // square at the right, so the status text ends 6 units before it.
        Place(_status.rectTransform, new Vector2(1f, 1f), new Vector2(-(pad + header + 6f), -pad),
            new Vector2(winW * 0.5f, header));

        // Tab row.
        var tabY = -(pad + header + 4f);
        // The tab row starts at tabY = -(10 + 34 + 4) = -48 at S = 1.
        var tabW = Mathf.Round(92f * S);
        _tabKist = NewButton(_root.transform, "KIST", FontRow, () => { _tab = Tab.Kist; _dirty = true; });
        Place((RectTransform)_tabKist.transform, new Vector2(0f, 1f), new Vector2(pad, tabY), new Vector2(tabW, tabH));
        _tabHird = NewButton(_root.transform, "HIRD", FontRow, () => { _tab = Tab.Hird; _dirty = true; });
        Place((RectTransform)_tabHird.transform, new Vector2(0f, 1f), new Vector2(pad + tabW + 4f, tabY), new Vector2(tabW, tabH));

        _countLabel = NewText(_root.transform, "", FontSmall, Dim, TextAlignmentOptions.Left);
        // Placed after both tabs: at S = 1, x = 10 + 2 × 92 + 14 = 208.
        Place(_countLabel.rectTransform, new Vector2(0f, 1f), new Vector2(pad + tabW * 2f + 14f, tabY),
            new Vector2(winW * 0.25f, tabH), new Vector2(0f, 1f));

        _search = NewInput(_root.transform, "Search the Kist...");
        var searchW = Mathf.Min(340f, winW * 0.34f);
        Place((RectTransform)_search.transform, new Vector2(1f, 1f), new Vector2(-pad, tabY),
            new Vector2(searchW, tabH), new Vector2(1f, 1f));
        // Any keystroke in the search marks the list dirty, so filtering happens on the next Tick.
        _search.onValueChanged.AddListener(_ => _dirty = true);

        // Sorting sits between the tabs and the list, so flipping how the Kist is ordered
        // doesn't mean leaving it. Other pages hide it rather than rebuilding it away.
        var sortY = tabY - (tabH + 4f);
        // Transparent, so NewPanel makes it ignore raycasts; only its buttons take clicks.
        _sortBar = NewPanel("sortbar", _root.transform, Color.clear);
        Place((RectTransform)_sortBar.transform, new Vector2(0f, 1f), new Vector2(pad, sortY),
            new Vector2(winW - pad * 2f, tabH), new Vector2(0f, 1f));

        Place(NewText(_sortBar.transform, "SORT", FontSmall, Dim, TextAlignmentOptions.Left).rectTransform,
            new Vector2(0f, 0.5f), new Vector2(2f, 0f), new Vector2(44f * S, tabH), new Vector2(0f, 0.5f));

        // Cleared because a rebuilt window creates a new set of buttons.
        _sortButtons.Clear();
        var sortBtnW = Mathf.Round(84f * S);
        // Buttons start just after the "SORT" label, at x = 50 when S = 1, and each one moves the
        // next 84 + 3 = 87 to the right.
        var sortX = 44f * S + 6f;
        foreach (var mode in SortOrder)
        {
            var captured = mode;
            var sortBtn = NewButton(_sortBar.transform, KistSort.ModeLabel(mode), FontSmall, () => SetSort(captured));
            Place((RectTransform)sortBtn.transform, new Vector2(0f, 0.5f), new Vector2(sortX, 0f),
                new Vector2(sortBtnW, tabH - 4f), new Vector2(0f, 0.5f));
            _sortButtons.Add(sortBtn);
            sortX += sortBtnW + 3f;
        }

        // The body starts below the padding, header, tab row and sort bar: at S = 1 that is 10 +
        // 34 + 4 + 26 + 4 + 26 + 6 = 110.
        var contentTop = pad + header + 4f + tabH + 4f + tabH + 6f;

        // Two pages over the same body region; only one is visible.
        _kistPage = NewPanel("page_kist", _root.transform, Color.clear);
        // Both pages fill the same body area; Rebuild activates one and hides the other.
        Stretch((RectTransform)_kistPage.transform, pad, pad, contentTop, pad);
        _kistScroll = NewScrollList(_kistPage.transform, out _content);

        _hirdPage = NewPanel("page_hird", _root.transform, Color.clear);
        Stretch((RectTransform)_hirdPage.transform, pad, pad, contentTop, pad);
        _hirdScroll = NewScrollList(_hirdPage.transform, out _hirdContent);

        // Built hidden; Open is what shows it.
        _root.SetActive(false);
    }

    /// <summary>
    /// Borrows the font of the first TextMeshPro label under the inventory GUI, inactive ones
    /// included; null leaves TextMeshPro's default font in place.
    /// </summary>
    private static TMP_FontAsset? FindFont()
    {
        if (InventoryGui.instance != null)
        {
            var label = InventoryGui.instance.GetComponentInChildren<TMP_Text>(true);
            if (label != null && label.font != null) return label.font;
        }

        return null;
    }

    // ------------------------------------------------------------------ rows

    private static void Rebuild()
    {
        // Cleared first, so a MarkDirty raised while rows are being built leaves the flag set and
        // the next Tick rebuilds again.
        _dirty = false;
        if (_root == null) return;

        var kistTab = _tab == Tab.Kist;
        // These fields are all set by Build together with _root, so once _root exists they are
        // present.
        _kistPage!.SetActive(kistTab);
        _hirdPage!.SetActive(!kistTab);
        _search!.gameObject.SetActive(kistTab);
        if (_sortBar != null) _sortBar.SetActive(kistTab);

        Tint(_tabKist!, kistTab ? BtnBgHot : BtnBg);
        Tint(_tabHird!, kistTab ? BtnBg : BtnBgHot);

        // Highlight the mode in force, with an arrow showing its direction.
        for (int i = 0; i < _sortButtons.Count && i < SortOrder.Length; i++)
        {
            // The active button is lit and gets a direction mark: " v" normally and " ^" when
            // reversed. Others show the bare label.
            var active = SortOrder[i] == Main.KistSortMode.Value;
            Tint(_sortButtons[i], active ? BtnBgHot : BtnBg);
            var label = _sortButtons[i].GetComponentInChildren<TMP_Text>();
            if (label == null) continue;
            label.text = KistSort.ModeLabel(SortOrder[i])
                + (active ? (_sortReversed ? " ^" : " v") : "");
            label.color = active ? Accent : Parchment;
        }

        // Once in a hird, its name is appended to the title in upper case.
        _title!.text = KistClient.InHird
            ? "THOR'S KIST  —  " + KistClient.Hird.Name.ToUpperInvariant()
            : "THOR'S KIST";

        _status!.text = StatusLine();

        // ClearRows empties both pages, because every row of either page is in _rows.
        ClearRows();
        if (kistTab) BuildKistRows();
        else BuildHirdRows();
    }

    /// <summary>
    /// The first matching case wins: no hird (with or without an invite), locked below the member
    /// minimum, unlimited range, and only then the distance and radius line.
    /// </summary>
    private static string StatusLine()
    {
        if (!KistClient.InHird)
        {
            return KistClient.HasPendingInvite ? "<color=#C9A227>You have an invitation</color>" : "No hird";
        }

        if (!KistClient.KistUnlocked)
        {
            return $"<color=#D15C4C>Locked — needs {KistClient.MinHirdSize} members " +
                   $"({KistClient.Hird.Members.Count} so far)</color>";
        }

        if (Main.UnlimitedRange.Value)
        {
            return "In range (unlimited)";
        }

        // Distance is shown green when taking is possible and red otherwise, followed by the three
        // configured radii in whole metres.
        var dist = Mathf.RoundToInt(KistClient.DistanceToAnchor);
        var colour = KistClient.CanTake ? "#9BBF7A" : "#D15C4C";
        return $"<color={colour}>{dist}m from the Kist</color>" +
               $"   deposit {Mathf.RoundToInt(Main.DepositRadius.Value)}m / " +
               $"take {Mathf.RoundToInt(Main.TakeRadius.Value)}m / " +
               $"craft {Mathf.RoundToInt(Main.CraftRadius.Value)}m";
    }

    private static void ClearRows()
    {
        foreach (var row in _rows)
        {
            // Rows already destroyed compare equal to null in Unity and are skipped.
            if (row != null) UnityEngine.Object.Destroy(row);
        }

        _rows.Clear();
    }

    private static void BuildKistRows()
    {
        // Cleared first so the early-return cases show no stale count.
        if (_countLabel != null) _countLabel.text = "";

        if (!KistClient.InHird)
        {
            AddNotice(_content!, "You are not in a hird. Open the HIRD tab to found one.");
            return;
        }

        // An empty or absent Kist shows how to deposit, naming the configured modifier key.
        if (KistClient.Kist == null || KistClient.Kist.NrOfItems() == 0)
        {
            AddNotice(_content!, $"The Kist is empty. Hold {Main.DepositModifier.Value.MainKey} and " +
                                 "left-click an item in your inventory to store it.");
            return;
        }

        // Trimmed and lower-cased once here; each name is lower-cased below, so matching ignores
        // case.
        var filter = _search != null ? (_search.text ?? "").Trim().ToLowerInvariant() : "";
        var mode = Main.KistSortMode.Value;

        // Each row keeps the slot of its own stack, so Take still lands on the right one
        // whatever order the list is shown in.
        var arranged = KistSort.Arrange(KistClient.Kist.GetAllItems(), mode);
        if (_sortReversed) arranged.Reverse();

        var canTake = KistClient.CanTake;
        var shown = 0;

        foreach (var item in arranged)
        {
            var name = KistSort.DisplayName(item);
            // Plain substring match on the display name; "bronze" matches any name containing it.
            if (filter.Length > 0 && name.ToLowerInvariant().IndexOf(filter) < 0)
            {
                continue;
            }

            // The count of rows shown so far picks the stripe colour, so a filtered list still
            // alternates cleanly.
            AddItemRow(item, name, KistSort.RowTag(item, mode), shown, canTake);
            shown++;
        }

        if (_countLabel != null)
        {
            // With a filter it reads like "3 of 12 stacks", counting stacks and not items.
            _countLabel.text = filter.Length > 0
                ? $"{shown} of {arranged.Count} stacks"
                : $"{arranged.Count} stacks";
        }

        // Only reached with a filter set, since the empty-Kist case returned earlier.
        if (shown == 0)
        {
            AddNotice(_content!, $"Nothing here matches \"{filter}\".");
        }
    }

    private static void AddItemRow(ItemDrop.ItemData item, string label, string tag, int index, bool canTake)
    {
        // Kist rows always go under _content; even and odd index alternate RowBg and RowAlt.
        var row = NewPanel("row", _content!, index % 2 == 0 ? RowBg : RowAlt);
        var le = row.AddComponent<LayoutElement>();
        // The vertical layout sizes rows from these LayoutElement values, which also set the
        // scroll height.
        le.minHeight = RowH;
        le.preferredHeight = RowH;
        _rows.Add(row);

        // Icon
        var iconObj = new GameObject("icon", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        iconObj.transform.SetParent(row.transform, false);
        var img = iconObj.GetComponent<Image>();
        img.sprite = item.GetIcon();
        img.preserveAspect = true;
        img.raycastTarget = false;
        // The icon is pivoted at its centre, so x = 4 + IconSize / 2 puts its left edge 4 units
        // inside the row.
        Place((RectTransform)iconObj.transform, new Vector2(0f, 0.5f), new Vector2(4f + IconSize * 0.5f, 0f),
            new Vector2(IconSize, IconSize), new Vector2(0.5f, 0.5f));

        // Name, qualified so two stacks of the same item at different qualities can't be
        // mistaken for each other.
        var quality = item.m_shared.m_maxQuality > 1 ? $"  <color=#8C8677>q{item.m_quality}</color>" : "";
        var nameText = NewText(row.transform, label + quality, FontRow, Parchment, TextAlignmentOptions.Left);
        Place(nameText.rectTransform, new Vector2(0f, 0.5f), new Vector2(IconSize + 8f, 0f),
            new Vector2(380f * S, RowH), new Vector2(0f, 0.5f));

        // Amount.
        var amount = NewText(row.transform, $"x{item.m_stack}", FontRow, Accent, TextAlignmentOptions.Right);
        // Right-anchored, ending 8 units left of the take-button strip.
        Place(amount.rectTransform, new Vector2(1f, 0.5f), new Vector2(-(BtnStripW + 8f), 0f),
            new Vector2(90f * S, RowH));

        if (!string.IsNullOrEmpty(tag))
        {
            var tagText = NewText(row.transform, tag, FontSmall, Dim, TextAlignmentOptions.Right);
            // Sits 10 units left of the 90-unit amount column, so tag, amount and buttons never
            // overlap.
            Place(tagText.rectTransform, new Vector2(1f, 0.5f),
                new Vector2(-(BtnStripW + 8f + 90f * S + 10f), 0f), new Vector2(130f * S, RowH));
        }

        // Take: all, ten, one — right-aligned against the row edge.
        var slot = item.m_gridPos;
        // Copied now, so each button's lambda keeps the slot, name and amount as they were when
        // this row was built.
        var itemName = item.m_shared.m_name;
        var stack = item.m_stack;
        var bh = RowH - 2f;

        AddTakeButton(row, "All", -BtnEdge, bh, canTake, slot, itemName, stack);
        // Enabled only for stacks of more than one, since for a single item it would equal "1".
        // The amount is min(stack, 10): a stack of 7 takes 7, a stack of 25 takes 10.
        AddTakeButton(row, "10", -(BtnEdge + BtnW + BtnGap), bh, canTake && stack > 1, slot, itemName,
            Mathf.Min(stack, 10));
        // Offsets are right edges measured from the row's right side: at S = 1, All sits at -3, 10
        // at -35 and 1 at -67.
        AddTakeButton(row, "1", -(BtnEdge + (BtnW + BtnGap) * 2f), bh, canTake, slot, itemName, 1);
    }

    private static void AddTakeButton(GameObject row, string label, float x, float h,
        bool enabled, Vector2i slot, string itemName, int amount)
    {
        // The button's pivot equals its right-centre anchor, so x is the distance of its right
        // edge from the row's right edge.
        var b = NewButton(row.transform, label, FontSmall, () => KistClient.Take(slot, itemName, amount));
        Place((RectTransform)b.transform, new Vector2(1f, 0.5f), new Vector2(x, 0f), new Vector2(BtnW, h));
        b.interactable = enabled;
        // A disabled button is repainted darker on top of the ColorBlock's disabled tint.
        if (!enabled) Tint(b, new Color(0.16f, 0.15f, 0.13f));
    }

    // ------------------------------------------------------------------ hird page

    private static void BuildHirdRows()
    {
        // Sections come in order: invitation, then either the founding form (which returns) or
        // members, invites, invite list, rename, Kist location and actions.
        if (_countLabel != null) _countLabel.text = "";

        if (KistClient.HasPendingInvite)
        {
            AddSection("INVITATION");
            // A pending invite is shown whether or not the player is already in a hird.
            AddNotice(_hirdContent!, $"{KistClient.PendingInviteFrom} invites you to join \"{KistClient.PendingInviteHird}\".");

            var row = AddRow(RowH + 4f);
            var accept = NewButton(row.transform, "Accept", FontRow, KistClient.AcceptInvite);
            Place((RectTransform)accept.transform, new Vector2(0f, 0.5f), new Vector2(14f, 0f),
                new Vector2(78f * S, RowH));
            var decline = NewButton(row.transform, "Decline", FontRow, KistClient.DeclineInvite);
            Place((RectTransform)decline.transform, new Vector2(0f, 0.5f), new Vector2(84f * S + 14f, 0f),
                new Vector2(78f * S, RowH));
        }

        if (!KistClient.InHird)
        {
            AddSection("FOUND A HIRD");
            // The founder counts as a member, hence one fewer than the minimum: a minimum of 3
            // asks for 2 more.
            AddNotice(_hirdContent!, "A Kist belongs to a hird, never to one person. Found one, then invite at least " +
                                     $"{KistClient.MinHirdSize - 1} more — the Kist stays shut until then.");
            var row = AddRow(RowH + 4f);
            _hirdName = NewInput(row.transform, "Name your hird...");
            Place((RectTransform)_hirdName.transform, new Vector2(0f, 0.5f), new Vector2(14f, 0f),
                new Vector2(260f * S, RowH));
            // Refilled from the draft, because this field is recreated on every Hird rebuild.
            _hirdName.text = _hirdNameDraft;
            _hirdName.onValueChanged.AddListener(v => _hirdNameDraft = v);
            // The draft and the field are cleared as soon as Found is pressed, whether or not the
            // request succeeds.
            var create = NewButton(row.transform, "Found", FontRow, () => { KistClient.CreateHird(_hirdNameDraft); _hirdName!.text = _hirdNameDraft = ""; });
            Place((RectTransform)create.transform, new Vector2(0f, 0.5f), new Vector2(266f * S + 18f, 0f),
                new Vector2(78f * S, RowH));
            return;
        }

        var hird = KistClient.Hird;
        var owner = KistClient.IsOwner;

        // The member count also appears in the heading.
        AddSection($"MEMBERS ({hird.Members.Count})");
        for (int i = 0; i < hird.Members.Count; i++)
        {
            var m = hird.Members[i];
            var row = AddRow(RowH, i % 2 == 0 ? RowBg : RowAlt);
            // The member whose id equals the hird's owner id is marked as founder.
            var founder = m.PlayerId == hird.OwnerId ? "  <color=#C9A227>(founder)</color>" : "";
            Place(NewText(row.transform, m.Name + founder, FontRow, Parchment, TextAlignmentOptions.Left).rectTransform,
                new Vector2(0f, 0.5f), new Vector2(14f, 0f), new Vector2(420f * S, RowH), new Vector2(0f, 0.5f));

            // Only the owner sees Remove, and never on the founder's own row.
            if (owner && m.PlayerId != hird.OwnerId)
            {
                var id = m.PlayerId;
                var kick = NewButton(row.transform, "Remove", FontSmall, () => KistClient.Kick(id));
                Place((RectTransform)kick.transform, new Vector2(1f, 0.5f), new Vector2(-14f, 0f),
                    new Vector2(68f * S, RowH - 2f));
            }
        }

        // The section appears only when invites are outstanding.
        if (hird.Invites.Count > 0)
        {
            AddSection("INVITED");
            foreach (var inv in hird.Invites)
            {
                var row = AddRow(RowH);
                var t = NewText(row.transform, inv.Name + "  <color=#8C8677>awaiting reply</color>",
                    FontSmall, Dim, TextAlignmentOptions.Left);
                Place(t.rectTransform, new Vector2(0f, 0.5f), new Vector2(14f, 0f), new Vector2(420f * S, RowH), new Vector2(0f, 0.5f));
            }
        }

        if (owner)
        {
            AddSection("INVITE");
            // An empty roster shows a notice instead of an empty section.
            if (KistClient.Roster.Count == 0)
            {
                AddNotice(_hirdContent!, "Nobody else is online who could join a hird.");
            }
            else
            {
                for (int i = 0; i < KistClient.Roster.Count; i++)
                {
                    var p = KistClient.Roster[i];
                    // Players IsInvited reports true for get no Invite row.
                    if (hird.IsInvited(p.PlayerId)) continue;

                    var row = AddRow(RowH, i % 2 == 0 ? RowBg : RowAlt);
                    Place(NewText(row.transform, p.Name, FontRow, Parchment, TextAlignmentOptions.Left).rectTransform,
                        new Vector2(0f, 0.5f), new Vector2(14f, 0f), new Vector2(420f * S, RowH), new Vector2(0f, 0.5f));
                    var id = p.PlayerId;
                    var name = p.Name;
                    var invite = NewButton(row.transform, "Invite", FontSmall, () => KistClient.Invite(id, name));
                    Place((RectTransform)invite.transform, new Vector2(1f, 0.5f), new Vector2(-14f, 0f),
                        new Vector2(84f * S, RowH - 4f));
                }
            }
        }

        // Renaming is offered only to the owner.
        if (owner) AddRenameRow(hird);

        AddSection("THE KIST");
        // Only the horizontal x and z of the anchor are shown, rounded to whole units.
        AddNotice(_hirdContent!, $"The Kist sits at {Mathf.RoundToInt(hird.Anchor.x)}, {Mathf.RoundToInt(hird.Anchor.z)}. " +
                                 "Everything reaches it from within the configured radius.");

        if (owner)
        {
            AddAnchorRequirements();
        }

        // One row of action buttons laid out left to right; cx is the next button's left edge.
        var choices = AddRow(RowH + 4f);
        float cx = 14f;
        if (owner)
        {
            var have = KistClient.AnchorCostHeld();
            var canAfford = have >= KistClient.AnchorCostAmount;
            // Anchoring is clickable only when KistClient allows it and the player holds at least
            // the cost amount.
            var anchorOk = KistClient.AnchorAllowed && canAfford;
            var anchor = NewButton(choices.transform, "Anchor Kist to this location", FontSmall,
                KistClient.SetAnchorHere);
            Place((RectTransform)anchor.transform, new Vector2(0f, 0.5f), new Vector2(cx, 0f),
                new Vector2(190f * S, RowH));
            anchor.interactable = anchorOk;
            if (!anchorOk) Tint(anchor, new Color(0.16f, 0.15f, 0.13f));
            // Advances by the 190-unit button plus a 6-unit gap, scaled by S.
            cx += 196f * S;
        }

        var leave = NewButton(choices.transform, "Leave hird", FontSmall, KistClient.Leave);
        Place((RectTransform)leave.transform, new Vector2(0f, 0.5f), new Vector2(cx, 0f),
            new Vector2(92f * S, RowH));
        // Leave is offered to everyone; Disband follows only for the owner.
        cx += 98f * S;

        if (owner)
        {
            var disband = NewButton(choices.transform, "Disband", FontSmall, KistClient.Disband);
            Place((RectTransform)disband.transform, new Vector2(0f, 0.5f), new Vector2(cx, 0f),
                new Vector2(80f * S, RowH));
            // Disband is tinted a dark red to set it apart.
            Tint(disband, new Color(0.34f, 0.16f, 0.14f));
        }
    }

    /// <summary>
    /// Only reseeds the draft when the hird's name differs from the one last seeded, so rebuilds
    /// between keystrokes keep the edit.
    /// </summary>
    private static void AddRenameRow(Hird h)
    {
        AddSection("HIRD NAME");

        // Seeded from the Hird rather than left stale, but only once per name, so what
        // the founder is in the middle of typing is never clobbered by an incoming push.
        if (_renameSeededFrom != h.Name)
        {
            _renameDraft = h.Name;
            _renameSeededFrom = h.Name;
        }

        var row = AddRow(RowH + 4f);
        _renameField = NewInput(row.transform, "Name this hird...");
        Place((RectTransform)_renameField.transform, new Vector2(0f, 0.5f), new Vector2(14f, 0f),
            new Vector2(260f * S, RowH));
        // Filled from the draft, not the hird name, so an edit in progress survives a rebuild.
        _renameField.text = _renameDraft;
        _renameField.onValueChanged.AddListener(v => _renameDraft = v);
        // Sends whatever the draft holds at the moment of the click.
        var rename = NewButton(row.transform, "Rename", FontSmall, () => KistClient.RenameHird(_renameDraft));
        Place((RectTransform)rename.transform, new Vector2(0f, 0.5f), new Vector2(266f * S + 18f, 0f),
            new Vector2(78f * S, RowH));
    }

    /// <summary>
    /// Adds notices about the anchor cost and, when anchoring is refused and a reason is given,
    /// that reason in red.
    /// </summary>
    private static void AddAnchorRequirements()
    {
        var label = KistClient.AnchorCostLabel();
        var have = KistClient.AnchorCostHeld();
        // Green when the carried amount covers the cost; otherwise red, with the carried amount
        // added.
        var enough = have >= KistClient.AnchorCostAmount;

        // The cost line is shown only when there is a cost label, meaning a cost is configured.
        if (label.Length > 0)
        {
            var colour = enough ? "#9BBF7A" : "#D15C4C";
            AddNotice(_hirdContent!, $"Re-anchoring costs <color={colour}>{label}</color>" +
                                     (enough ? "" : $"  (you carry {have})") +
                                     $", and every member of the hird must be standing within {Mathf.RoundToInt(Main.AnchorRadius.Value)}m.");
        }

        if (!KistClient.AnchorAllowed && KistClient.AnchorReason.Length > 0)
        {
            AddNotice(_hirdContent!, $"<color=#D15C4C>{KistClient.AnchorReason}</color>");
        }
    }

    private static GameObject AddSection(string label)
    {
        // A transparent row slightly taller than a normal one, its text aligned bottom-left as a
        // heading.
        var row = AddRow(RowH + 3f, Color.clear);
        Place(NewText(row.transform, label, FontSmall, Accent, TextAlignmentOptions.BottomLeft).rectTransform,
            new Vector2(0f, 0.5f), new Vector2(8f, 0f), new Vector2(500f * S, RowH), new Vector2(0f, 0.5f));
        return row;
    }

    /// <summary>
    /// Hird page rows always go under _hirdContent and are registered in _rows for ClearRows.
    /// </summary>
    private static GameObject AddRow(float height) => AddRow(height, Color.clear);

    private static GameObject AddRow(float height, Color bg)
    {
        var row = NewPanel("row", _hirdContent!, bg);
        var le = row.AddComponent<LayoutElement>();
        le.minHeight = height;
        le.preferredHeight = height;
        _rows.Add(row);
        return row;
    }

    /// <summary>
    /// Word wrapping — a fixed-height label (RowH) has no room for two or three lines,
    /// so the row's own height is grown to fit, and the column re-lays-out to suit.
    /// </summary>
    private static void AddNotice(RectTransform parent, string text)
    {
        // Unlike AddRow, this takes its parent, so notices work on both pages.
        var row = NewPanel("notice", parent, Color.clear);
        var le = row.AddComponent<LayoutElement>();
        var height = NoticeHeight(text, parent);
        le.minHeight = height;
        le.preferredHeight = height;
        _rows.Add(row);

        var notice = NewText(row.transform, text, FontSmall, Dim, TextAlignmentOptions.TopLeft);
        // Overflow, not the ellipsis NewText sets, because the row was sized to hold all the
        // lines.
        notice.overflowMode = TextOverflowModes.Overflow;
        Stretch(notice.rectTransform, 10f, 10f, 2f, 2f);
    }

    private static float NoticeHeight(string text, RectTransform parent)
    {
        // An empty notice gets one row's height.
        if (string.IsNullOrEmpty(text)) return RowH;

        // About what fits on one line at this font size, give or take a little slack so
        // short tail lengths don't eat a whole extra row.
        var plain = Regex.Replace(text, "<[^>]+>", "");
        // Falls back to 600 when the parent has not been laid out yet and its width is 0 or 1.
        var width = parent != null && parent.rect.width > 1f ? parent.rect.width - 20f : 600f;
        // Estimates a glyph as 0.52 of the font size: at S = 1 on a 600-wide parent that gives 600
        // / 5.46 ≈ 110 characters per line, and never fewer than 20.
        var charsPerLine = Mathf.Max(20f, width / (FontSmall * 0.52f));
        var lines = Mathf.Max(1, Mathf.CeilToInt(plain.Length / charsPerLine));
        // A 250-character notice at that width needs ceil(2.27) = 3 lines: 3 × 10.5 × 1.3 + 6 ≈
        // 47, above the RowH floor of 18.
        return Mathf.Max(RowH, lines * FontSmall * 1.3f + 6f);
    }

    // ------------------------------------------------------------------ widgets

    private static GameObject NewPanel(string name, Transform parent, Color bg)
    {
        // Every panel, row and button background starts as a bare Image on a RectTransform,
        // parented without keeping world position.
        var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        go.transform.SetParent(parent, false);
        var img = go.GetComponent<Image>();
        img.color = bg;
        // Only visible panels catch raycasts: the window background (alpha 0.97) blocks clicks,
        // while Color.clear pages and rows let them through.
        img.raycastTarget = bg.a > 0.01f;
        return go;
    }

    private static void AddOutline(GameObject go, Color colour)
    {
        // A 2-unit outline offset down and right, in the given colour at 55% alpha.
        var outline = go.AddComponent<Outline>();
        outline.effectColor = new Color(colour.r, colour.g, colour.b, 0.55f);
        outline.effectDistance = new Vector2(2f, -2f);
    }

    private static TMP_Text NewText(Transform parent, string text, float size, Color colour, TextAlignmentOptions align)
    {
        var go = new GameObject("text", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var label = go.AddComponent<TextMeshProUGUI>();
        // When FindFont found nothing, TextMeshPro's default font stays.
        if (_font != null) label.font = _font;
        label.text = text;
        label.fontSize = size;
        label.color = colour;
        label.alignment = align;
        label.richText = true;
        // Labels never catch clicks; the button or panel underneath does.
        label.raycastTarget = false;
        // Long text is cut with an ellipsis; inputs and notices switch this to Overflow.
        label.overflowMode = TextOverflowModes.Ellipsis;
        return label;
    }

    private static Button NewButton(Transform parent, string label, float size, UnityEngine.Events.UnityAction onClick)
    {
        // The button's background is its own panel, whose Image is the tint target.
        var go = NewPanel("button", parent, BtnBg);
        var button = go.AddComponent<Button>();
        button.targetGraphic = go.GetComponent<Image>();
        var colours = button.colors;
        // The ColorBlock multiplies the Image colour, so white keeps whatever Tint set, 1.25
        // brightens on hover and 0.55 with alpha 0.6 dims when disabled.
        colours.normalColor = Color.white;
        colours.highlightedColor = new Color(1.25f, 1.25f, 1.25f);
        colours.pressedColor = new Color(0.8f, 0.8f, 0.8f);
        colours.disabledColor = new Color(0.55f, 0.55f, 0.55f, 0.6f);
        button.colors = colours;
        button.onClick.AddListener(onClick);

        var text = NewText(go.transform, label, size, Parchment, TextAlignmentOptions.Center);
        Stretch(text.rectTransform, 2f, 2f, 1f, 1f);
        return button;
    }

    /// <summary>
    /// Sets the base Image colour that the button's ColorBlock then multiplies.
    /// </summary>
    private static void Tint(Button b, Color c)
    {
        if (b == null) return;
        var img = b.GetComponent<Image>();
        if (img != null) img.color = c;
    }

    private static TMP_InputField NewInput(Transform parent, string placeholder)
    {
        // A dark box with a muted outline; the field component goes on this same object.
        var go = NewPanel("input", parent, new Color(0.05f, 0.05f, 0.045f));
        AddOutline(go, new Color(0.4f, 0.36f, 0.28f));

        // Build inactive, then switch on. TMP_InputField's OnEnable is what wires its
        // caret mesh to the viewport, so it has to run after the field is fully set up.
        go.SetActive(false);

        // The RectMask2D clips text that overflows past the 8-unit side insets.
        var viewport = new GameObject("area", typeof(RectTransform), typeof(RectMask2D));
        viewport.transform.SetParent(go.transform, false);
        Stretch((RectTransform)viewport.transform, 8f, 8f, 2f, 2f);

        var text = NewText(viewport.transform, "", FontRow, Parchment, TextAlignmentOptions.Left);
        Stretch(text.rectTransform, 0f, 0f, 0f, 0f);
        text.raycastTarget = true;

        // A single line overflows rather than being cut off with an ellipsis; the
        // placeholder below likewise.
        text.overflowMode = TextOverflowModes.Overflow;
        text.richText = false;

        var ph = NewText(viewport.transform, placeholder, FontRow, new Color(0.45f, 0.42f, 0.36f), TextAlignmentOptions.Left);
        Stretch(ph.rectTransform, 0f, 0f, 0f, 0f);
        ph.overflowMode = TextOverflowModes.Overflow;
        ph.richText = false;

        var field = go.AddComponent<TMP_InputField>();
        field.textViewport = (RectTransform)viewport.transform;
        field.textComponent = text;
        field.placeholder = ph;
        field.fontAsset = text.font;
        field.pointSize = FontRow;
        field.lineType = TMP_InputField.LineType.SingleLine;
        // Input is capped at 40 characters and taken as plain text, with no rich-text tags.
        field.characterLimit = 40;
        field.richText = false;

        field.customCaretColor = true;
        field.caretColor = Parchment;
        field.caretWidth = 2;
        field.selectionColor = new Color(0.79f, 0.63f, 0.31f, 0.45f);

        // Switch on only now the component is fully wired, so OnEnable really does set up
        // the caret and text area, then force the label to lay out.
        go.SetActive(true);
        field.ForceLabelUpdate();
        return field;
    }

    /// <summary>
    /// Builds a masked viewport holding a top-anchored content column whose height follows its
    /// rows.
    /// </summary>
    private static ScrollRect NewScrollList(Transform parent, out RectTransform content)
    {
        var viewport = NewPanel("viewport", parent, new Color(0f, 0f, 0f, 0.25f));
        viewport.AddComponent<RectMask2D>();
        var vp = (RectTransform)viewport.transform;
        Stretch(vp, 0f, 0f, 0f, 0f);

        var contentGo = new GameObject("content", typeof(RectTransform));
        contentGo.transform.SetParent(viewport.transform, false);
        var c = (RectTransform)contentGo.transform;
        // Anchored along the top edge with a top pivot, so anchoredPosition.y is how far the list
        // is scrolled down.
        c.anchorMin = new Vector2(0f, 1f);
        c.anchorMax = new Vector2(1f, 1f);
        c.pivot = new Vector2(0.5f, 1f);
        c.offsetMin = Vector2.zero;
        c.offsetMax = Vector2.zero;

        var layout = contentGo.AddComponent<VerticalLayoutGroup>();
        layout.childControlWidth = true;
        // The layout group reads each row's LayoutElement height and stretches rows to full width.
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        layout.spacing = RowGap;
        layout.padding = new RectOffset(2, 2, 2, 2);

        var fitter = contentGo.AddComponent<ContentSizeFitter>();
        // The fitter sets the content height to the rows' total preferred height, which
        // HandleScroll uses to compute its limit.
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        var scroll = viewport.AddComponent<ScrollRect>();
        scroll.content = c;
        scroll.viewport = vp;
        scroll.horizontal = false;
        scroll.vertical = true;
        // Clamped movement stops dragging past either end.
        scroll.movementType = ScrollRect.MovementType.Clamped;
        // Our own handler does the wheel stepping, so the ScrollRect's own sensitivity is off.
        scroll.scrollSensitivity = 0f;

        content = c;
        return scroll;
    }

    /// <summary>
    /// This overload uses the anchor as the pivot, so the offset positions that same corner or edge
    /// of the element.
    /// </summary>
    private static void Place(RectTransform rt, Vector2 anchor, Vector2 offset, Vector2 size)
        => Place(rt, anchor, offset, size, anchor);

    /// <summary>
    /// Pins the element to a single anchor point, sets its size directly and offsets its pivot from
    /// the anchor.
    /// </summary>
    private static void Place(RectTransform rt, Vector2 anchor, Vector2 offset, Vector2 size, Vector2 pivot)
    {
        rt.anchorMin = rt.anchorMax = anchor;
        rt.pivot = pivot;
        rt.sizeDelta = size;
        rt.anchoredPosition = offset;
    }

    /// <summary>
    /// Stretches the element over its parent, inset by the four given margins.
    /// </summary>
    private static void Stretch(RectTransform rt, float left, float right, float top, float bottom)
    {
        rt.anchorMin = new Vector2(0f, 0f);
        rt.anchorMax = new Vector2(1f, 1f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.offsetMin = new Vector2(left, bottom);
        rt.offsetMax = new Vector2(-right, -top);
    }
}
