using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Briledex.Core.Ui;

//  One tab of the crafting table done for real. The base table's own window, its theme and its artwork; the columns are
// ours.
sealed class MenuPage
{
    private const float ButtonHeight = 44f;
    private const float ButtonGap = 8f;
    private const float WordsScale = 0.8f;             //  a word that wants to be read, against the theme's own
    private const float TitleScale = 0.7f;             //  the line that names a setting over the words under it
    private const float SettingScale = 0.65f;          //  the words a button that opens something caption
    private const float LabelScale = 0.6f;             //  the line above a field, biggest of the small ones
    private const float HeadingHeight = 28f;           //  a heading strip's own line
    private const float HeadingPad = 5f;               //  the heading word sat off its own strip by this much
    private const float CountWidth = 44f;              //  the count a heading carries at its end, and what the word stops short of
    private const float TileHeight = 36f;              //  a tile, shorter than a button stands
    private const float TileGap = 6f;                  //  between two tiles in a half
    private const float EdgeWidth = 4f;                //  the strip down a heading strip's own left
    private const float FieldHeight = 38f;             //  a field, and the buttons that act on it
    private const float FramePad = 6f;                 //  a block holding a field is framed, and this is the pad around it
    private const float FrameGap = 4f;                 //  between what a frame holds
    private const float ScrollGap = 4f;                //  the bar's own gap from the column it stands at
    private const string Back = "Назад";
    private const float LiveEvery = 0.25f;    //  a word of what is open, looked at a few times the second, not the frame

    private readonly MenuTabs.Tab _tab;
    private InventoryGui _gui;

    private GameObject _sectionsPane;
    private RectTransform _rowsRoot;
    private float _baseHeight;
    private readonly List<GameObject> _rows = new();
    private readonly List<GameObject> _groups = new();
    private readonly List<List<KeyValuePair<TMP_Text, Func<string>>>> _words = new();
    private readonly Dictionary<TMP_Text, GameObject> _blockOf = new();

    private GameObject _details;
    private Image _icon;
    private TMP_Text _name;

    private readonly List<List<KeyValuePair<TMP_InputField, MenuTabs.Entry>>> _filled = new();
    private readonly List<List<KeyValuePair<TMP_InputField, MenuTabs.Entry>>> _shared = new();
    private readonly List<string> _filledFor = new();

    //  the list a section opens onto, beside the other ways of opening the piece: one button for each row, filling the
    //  same page to the right
    private GameObject _listView;
    private ScrollRect _listScroll;
    private RectTransform _listContent;
    private TMP_Text _listEmpty;
    private readonly List<Button> _listTiles = new();
    private readonly List<Heading> _listHeadings = new();
    private readonly List<Heading> _listNotes = new();
    private readonly List<GridLayoutGroup> _listBlocks = new();
    private Fields.Look _look;
    private float _listWidth;
    private int _listFor = -1;

    //  the game's own list, and the two widths a column can stand at: the whole width, and that width less a bar's
    //  own room
    private ScrollRect _gameScroll;
    private float _wideWidth;
    private float _narrowWidth;

    private static readonly string[] KeptInDetails = { "Icon", "Name" };
    private static readonly Color HeadingInk = new(1f, 0.78f, 0.35f);
    private static readonly Color StripInk = new(0.23f, 0.17f, 0.12f, 0.85f);
    private static readonly Color CountInk = new(0.7f, 0.6f, 0.47f);

    //  what is open can move, so the page looks at it a few times the second. `Tick` returns at once for a page that is
    //  shut, so a player up and looking at nothing of this pays for nothing but the read itself.
    private float _liveAt;

    private static readonly HashSet<string> MeasuredTabs = new();

    private static bool _toldTakers;
    private static bool _toldRow;

    private MenuPage(MenuTabs.Tab tab)
    {
        _tab = tab;
    }

    internal static MenuPage Build(InventoryGui gui, MenuTabs.Tab tab, Transform listSource, Transform detailsSource)
    {
        var page = new MenuPage(tab) { _gui = gui };
        var craftPanel = gui.m_crafting;

        //  the list Briledex gets on the left — the game's button frame, and nothing of its recipes in it
        page._sectionsPane = Object.Instantiate(listSource.gameObject, craftPanel);
        page._sectionsPane.name = "Briledex " + tab.Caption + " sections";
        // The list root is found in the copy by its path under the source, so the copy's own root
        // is used and never the game's.
        var listRoot = (RectTransform)page._sectionsPane.transform.Find(PathBetween(listSource, gui.m_recipeListRoot));
        var leftover = new List<GameObject>();
        foreach (Transform child in listRoot) leftover.Add(child.gameObject);
        // Children are gathered first and destroyed after, so the transform is not changed while
        // it is being walked. Object.Destroy only takes effect at the end of the frame.
        foreach (var child in leftover) Object.Destroy(child);
        page._rowsRoot = listRoot;

        //  the piece shown on the right — the game's own header, and nothing else of it
        page._details = Object.Instantiate(detailsSource.gameObject, craftPanel);
        page._details.name = "Briledex " + tab.Caption + " section";
        foreach (Transform child in page._details.transform)
        {
            // Only the header children named in KeptInDetails stay drawn. The rest of the game's
            // details page is switched off, not removed.
            child.gameObject.SetActive(Array.IndexOf(KeptInDetails, child.name) >= 0);
        }
        page._icon = page._details.transform.Find("Icon")?.GetComponent<Image>();
        page._name = page._details.transform.Find("Name")?.GetComponent<TMP_Text>();

        var actions = ActionsArea((RectTransform)page._details.transform);
        page._look = Fields.LookOf(gui, detailsSource);
        page._gameScroll = page._sectionsPane.GetComponentInChildren<ScrollRect>(true);

        // The column width is the craft button's width, held down to the actions area when that
        // area has been laid out. For example, a 300 button in a 280 area gives 280 wide, and with
        // a 10 bar plus a 4 gap, 266 narrow.
        page._wideWidth = ButtonWidth(gui);
        if (actions.rect.width >= 1f)
        {
            page._wideWidth = Mathf.Min(page._wideWidth, actions.rect.width);
        }
        page._narrowWidth = page._wideWidth - page.BarRoom();

        var anyList = false;
        for (var i = 0; i < tab.Sections.Count; i++)
        {
            var section = tab.Sections[i];
            var hasList = section.Rows != null;
            // The shared list view is built only when at least one section opens onto rows.
            anyList |= hasList;

            page._rows.Add(page.Row(gui, listRoot, section, i));
            var words = new List<KeyValuePair<TMP_Text, Func<string>>>();
            var filled = new List<KeyValuePair<TMP_InputField, MenuTabs.Entry>>();
            var shared = new List<KeyValuePair<TMP_InputField, MenuTabs.Entry>>();
            page._groups.Add(page.Group(actions, section, words, filled, shared,
                hasList ? page.CloseRow : null));
            page._words.Add(words);
            page._filled.Add(filled);
            page._shared.Add(shared);
            // A null here means none of the section's fields have been filled for any row yet, so
            // the first Choose on a row fills them.
            page._filledFor.Add(null);
        }
        if (anyList)
        {
            page.ListView(actions);
        }

        // The height is read before Size, so the rows root never shrinks below the frame's own
        // height.
        page._baseHeight = listRoot.rect.height;
        page.Size(tab.Sections.Count);
        page.TellListOnce();

        // The page is built hidden. Show(true) brings it up later.
        page.Show(false);
        return page;
    }

    internal void Show(bool shown)
    {
        _sectionsPane.SetActive(shown);
        _details.SetActive(shown);
        if (!shown) return;

        // Moving both panes to the end of their parent draws them over the game's own list and
        // details.
        _sectionsPane.transform.SetAsLastSibling();
        _details.transform.SetAsLastSibling();
        Choose(_tab.Chosen);
    }

    //  something of what is open can alter it without the page being opened again
    internal void Refresh()
    {
        if (!_details.activeSelf) return;  //  the tab is shut
        Choose(_tab.Chosen);
    }

    //  and something of what is open moves on its own, with nothing asking of it and no input — a timer counting down.
    //  The words are said a few times the second, and only while the page is open and its section is live.
    internal void Tick()
    {
        // Tick uses unscaled time, so live words keep moving while the game's time scale is slowed
        // or stopped.
        if (!_details.activeSelf || Time.unscaledTime < _liveAt) return;
        var chosen = _tab.Chosen;
        // A chosen index out of range, or a section that is not live, makes Tick do nothing and
        // leaves the timer unchanged.
        if (chosen < 0 || chosen >= _tab.Sections.Count || !_tab.Sections[chosen].IsLive) return;
        _liveAt = Time.unscaledTime + LiveEvery;
        Say(chosen);
    }

    private void Choose(int index)
    {
        var sections = _tab.Sections;
        if (sections.Count == 0) return;
        // The index is clamped and written back, so a stale Chosen from an earlier, longer list
        // lands on the last section.
        index = Mathf.Clamp(index, 0, sections.Count - 1);
        _tab.Chosen = index;

        var section = sections[index];
        IReadOnlyList<MenuTabs.Row> rows = null;
        MenuTabs.Row row = null;
        if (section.Rows != null)
        {
            rows = RowsOf(section);
            row = RowFor(rows, section.ChosenKey);
            // A key whose row has gone from the list, or that points at a heading, is dropped, and
            // the section falls back to its list.
            section.ChosenKey = row != null ? row.Key : null;
        }
        else
        {
            _listFor = -1;
        }

        var shown = row != null ? row.Key : null;
        // Fields are filled only when the shown row changes, so a Refresh keeps what the player
        // has typed. RefillAsked forces one more fill and is always cleared after.
        if (shown != _filledFor[index])
        {
            _filledFor[index] = shown;
            if (shown != null) FillFields(index);
        }
        else if (section.RefillAsked && shown != null)
        {
            FillFields(index);
        }
        section.RefillAsked = false;

        ShowShared(index);

        // A section with rows shows its list only while no row is open. When a row is open, its
        // own column shows instead.
        var showingList = rows != null && row == null;
        for (var i = 0; i < _rows.Count; i++)
        {
            _rows[i].transform.Find("selected")?.gameObject.SetActive(i == index);
            _groups[i].SetActive(i == index && !showingList);
            Paint(_rows[i].transform.Find("icon")?.GetComponent<Image>(), sections[i]);
        }
        if (_listView != null)
        {
            _listView.SetActive(showingList);
        }
        if (showingList)
        {
            FillList(index, rows);
        }

        if (_name != null)
        {
            _name.text = row != null ? row.Title : section.Title;
        }
        Paint(_icon, section);
        Say(index);
    }

    private void OpenSection(int index)
    {
        var section = _tab.Sections[index];
        if (section.Rows != null)
        {
            // Opening a section from the left always starts at its list, not at the row last open
            // in it.
            section.ChosenKey = null;
        }
        if (section.Opened != null)
        {
            try
            {
                // A failing Opened handler is logged, and the section still opens.
                section.Opened();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("«" + section.Title + "» stumbled as it opened: " + ex);
            }
        }
        Choose(index);
    }

    private void OpenRow(string key)
    {
        _tab.Sections[_tab.Chosen].ChosenKey = key;
        Choose(_tab.Chosen);
    }

    private void CloseRow()
    {
        _tab.Sections[_tab.Chosen].ChosenKey = null;
        Choose(_tab.Chosen);
    }

    private static IReadOnlyList<MenuTabs.Row> RowsOf(MenuTabs.Section section)
    {
        try
        {
            // A null or throwing row source is treated as an empty list, so the page shows its
            // empty text.
            return section.Rows() ?? new List<MenuTabs.Row>();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("The list «" + section.Title + "» could not be made: " + ex);
            return new List<MenuTabs.Row>();
        }
    }

    private static MenuTabs.Row RowFor(IReadOnlyList<MenuTabs.Row> rows, string key)
    {
        if (key == null) return null;
        foreach (var row in rows)
        {
            if (!row.IsHeading && row.Key == key) return row;
        }
        return null;
    }

    private void FillList(int index, IReadOnlyList<MenuTabs.Row> rows)
    {
        // The list only resets to its top when it was last filled for a different section. A
        // refill of the same section keeps the scroll position.
        var otherSection = _listFor != index;

        _listFor = index;

        var placed = 0;
        _listEmpty.gameObject.SetActive(rows.Count == 0);
        if (rows.Count == 0)
        {
            _listEmpty.text = _tab.Sections[index].Empty?.Invoke() ?? "Пусто";
            // Every shown item takes the next sibling index in row order, so the layout group
            // stacks them the way the rows come.
            _listEmpty.transform.SetSiblingIndex(placed++);
        }
        var tiles = 0;
        var heads = 0;
        var notes = 0;
        var blocks = 0;
        var filled = 0;
        GridLayoutGroup block = null;
        foreach (var row in rows)
        {
            if (row.IsNote)
            {
                while (_listNotes.Count <= notes) _listNotes.Add(NewNote());
                var note = _listNotes[notes++];
                note.Root.SetActive(true);
                note.Name.text = row.Title;
                note.Count.text = row.Words;
                note.Root.transform.SetSiblingIndex(placed++);
                // A heading or a note ends the current grid, so the tiles after it start a new
                // two-wide block.
                block = null;
            }
            else if (row.IsHeading)
            {
                while (_listHeadings.Count <= heads) _listHeadings.Add(NewHeading());
                var head = _listHeadings[heads++];
                head.Root.SetActive(true);
                head.Name.text = row.Title;
                head.Count.text = row.Aside ?? "";
                //  the strip has to be as tall as its line wraps to at its own width, or a long word runs out of its own
                //  strip at the bottom and into the tile standing under it
                var measured = head.Name.GetPreferredValues(row.Title, HeadingNameWidth(), 0);
                Widgets.Size(head.Root, _listWidth, Mathf.Max(HeadingHeight, Mathf.Ceil(measured.y) + 2 * HeadingPad));
                head.Root.transform.SetSiblingIndex(placed++);
                block = null;
            }
            else
            {
                if (block == null)
                {
                    block = Pooled(_listBlocks, blocks++, NewBlock);
                    block.transform.SetSiblingIndex(placed++);
                    filled = 0;
                }
                var button = Pooled(_listTiles, tiles++, NewTile);
                Wire(button, row);
                // Pooled tiles are moved into whichever block they land in on each fill, so one
                // tile can belong to different blocks over time.
                button.transform.SetParent(block.transform, false);
                button.transform.SetSiblingIndex(filled++);
            }
        }
        // Pooled items not used this time are hidden, not destroyed, so they can be reused on the
        // next fill.
        for (var i = heads; i < _listHeadings.Count; i++) _listHeadings[i].Root.SetActive(false);
        for (var i = notes; i < _listNotes.Count; i++) _listNotes[i].Root.SetActive(false);
        for (var i = blocks; i < _listBlocks.Count; i++) _listBlocks[i].gameObject.SetActive(false);
        for (var i = tiles; i < _listTiles.Count; i++) _listTiles[i].gameObject.SetActive(false);

        //  a list opened for another section starts at its top
        if (!otherSection) return;
        _listScroll.StopMovement();
        _listContent.anchoredPosition = Vector2.zero;
    }

    /// <summary>
    /// The pool grows to hold the item at index `at` and switches it on. Index order is the order
    /// items are used in within one fill.
    /// </summary>
    private static T Pooled<T>(List<T> pool, int at, Func<T> make) where T : Component
    {
        while (pool.Count <= at) pool.Add(make());
        var item = pool[at];
        item.gameObject.SetActive(true);
        return item;
    }

    private void Wire(Button button, MenuTabs.Row row)
    {
        var title = row.Title;
        var key = row.Key;

        // A new event throws away the listeners from the copied button and from any earlier wiring
        // of this pooled tile.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(() => Widgets.Announce(title));
        if (row.Act != null)
        {
            button.onClick.AddListener(row.Act);
        }
        else
        {
            // A row with no action of its own opens as the chosen row of the current section.
            button.onClick.AddListener(() => OpenRow(key));
        }
        GameLook.Caption(button, title);
    }

    private Button NewTile()
    {
        // The tile is made with an empty caption and a click that does nothing. Wire gives it both
        // on each fill.
        var fresh = GameLook.Copy(_gui.m_craftButton, _listContent, "", delegate { });
        fresh.name = "Briledex list tile " + _listTiles.Count;
        var label = fresh.GetComponentInChildren<TMP_Text>(true);
        if (label != null)
        {
            label.enableAutoSizing = true;
            label.fontSizeMin = 12f;
            label.fontSizeMax = _look.Size * SettingScale;
            label.textWrappingMode = TextWrappingModes.Normal;
            label.overflowMode = TextOverflowModes.Ellipsis;
        }
        PassScrollOn(fresh.gameObject, _listScroll);
        return fresh;
    }

    private GridLayoutGroup NewBlock()
    {
        var box = new GameObject("Briledex list block " + _listBlocks.Count, typeof(RectTransform));
        box.transform.SetParent(_listContent, false);
        var grid = box.AddComponent<GridLayoutGroup>();
        // Two columns share the width less one gap. For example, (266 − 6) / 2 gives 130-wide
        // cells.
        grid.cellSize = new Vector2(Mathf.Floor((_listWidth - TileGap) / 2), TileHeight);
        grid.spacing = new Vector2(TileGap, TileGap);
        grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        grid.constraintCount = 2;
        grid.startCorner = GridLayoutGroup.Corner.UpperLeft;
        grid.startAxis = GridLayoutGroup.Axis.Horizontal;
        grid.childAlignment = TextAnchor.UpperLeft;
        return grid;
    }

    //  the column scrolls when a wheel is over it, even over the tiles. Each copied button is its own scroll target, so
    //  the column is answered here instead.
    private static void PassScrollOn(GameObject copy, ScrollRect column)
    {
        var everything = copy.GetComponentsInChildren<IScrollHandler>(true);
        // The root gets a carrier too, so the wheel over any part of the copy reaches the column.
        var carrier = copy.AddComponent<ScrollPassOn>();
        carrier.List = column;
        foreach (var handler in everything)
        {
            var go = ((Component)handler).gameObject;
            //  anything of the copy that takes the wheel as well, nested inside, is passed on too or the inner one
            //  swallows it first
            if (go.GetComponent<ScrollPassOn>() == null)
            {
                var pass = go.AddComponent<ScrollPassOn>();
                pass.List = column;
            }
        }

        // The static flag means the handler list is logged once for the whole session, not once
        // per page.
        if (_toldTakers) return;
        _toldTakers = true;

        var names = new List<string>();
        foreach (var found in everything)
        {
            names.Add(found.GetType().Name + " on " + ((Component)found).name);
        }
        Plugin.Log.LogInfo(names.Count == 0
            ? "List buttons: nothing in the copied craft button takes the wheel."
            : "List buttons: the wheel was taken by " + string.Join(", ", names)
              + " — handed on to the list.");
    }

    //  a note is a frame holding its own lines, one under the other, left-aligned, grown with the words
    private Heading NewNote()
    {
        var frame = Frame(_listContent, "Briledex list note " + _listNotes.Count);
        Widgets.Width(frame.gameObject, _listWidth);
        var name = NewText(frame, "Briledex note name", _look, _look.Size * TitleScale, HeadingInk,
            TextAlignmentOptions.Left, TextWrappingModes.NoWrap);
        var words = NewText(frame, "Briledex note words", _look, _look.Size * SettingScale, _look.Ink,
            TextAlignmentOptions.TopLeft, TextWrappingModes.Normal, TextOverflowModes.Overflow);
        return new Heading { Root = frame.gameObject, Name = name, Count = words };
    }

    //  a heading strip of its own: a band in the strip's ink, a yellow edge at its left, its words in the heading's own
    //  yellow and its count at its end, a little darker
    private Heading NewHeading()
    {
        var strip = new GameObject("Briledex list heading " + _listHeadings.Count, typeof(RectTransform));
        strip.transform.SetParent(_listContent, false);
        var band = strip.AddComponent<Image>();
        band.color = StripInk;
        band.raycastTarget = false;
        Widgets.Size(strip, _listWidth, HeadingHeight);
        Edge(strip.transform);
        var count = NewText(strip.transform, "Briledex count", _look, _look.Size * LabelScale,
            CountInk, TextAlignmentOptions.Right, TextWrappingModes.NoWrap);
        var countRect = (RectTransform)count.transform;
        countRect.anchorMin = new Vector2(1, 0);
        countRect.anchorMax = Vector2.one;
        countRect.pivot = new Vector2(1, 0.5f);
        countRect.sizeDelta = new Vector2(CountWidth, 0);
        countRect.anchoredPosition = new Vector2(-8, 0);
        var name = NewText(strip.transform, "Briledex name", _look, _look.Size * SettingScale,
            HeadingInk, TextAlignmentOptions.Left, TextWrappingModes.Normal);
        var nameRect = (RectTransform)name.transform;
        nameRect.anchorMin = Vector2.zero;
        nameRect.anchorMax = Vector2.one;
        nameRect.offsetMin = new Vector2(12, 0);
        nameRect.offsetMax = new Vector2(-CountWidth - 12, 0);
        return new Heading { Root = strip, Name = name, Count = count };
    }

    //  a word has to leave room for the count at its end, at the size it will be shown at
    private float HeadingNameWidth()
    {
        return _listWidth - 12f - (CountWidth + 12f);
    }

    private void ListView(RectTransform actions)
    {
        _listScroll = ScrollColumn(actions, "list", false, out _listContent);
        _listView = _listScroll.gameObject;
        _listWidth = _narrowWidth;

        _listEmpty = Words(_listContent, _look, _listWidth);
        _listView.SetActive(false);
    }

    //  a scrolling column on the actions area: a masked viewport, its rows stacked down it, and a copy of the game's own
    //  bar at its side
    private ScrollRect ScrollColumn(RectTransform parent, string name, bool stretch, out RectTransform content)
    {
        var scroller = new GameObject("Briledex " + name, typeof(RectTransform));
        scroller.transform.SetParent(parent, false);
        Stretch((RectTransform)scroller.transform);
        // A clear image gives the scroller a raycast target, so drags and the wheel over empty
        // space still reach the ScrollRect.
        scroller.AddComponent<Image>().color = Color.clear;

        var holder = new GameObject("Briledex " + name + " viewport", typeof(RectTransform));
        holder.transform.SetParent(scroller.transform, false);
        var viewport = (RectTransform)holder.transform;
        Stretch(viewport);
        holder.AddComponent<RectMask2D>();

        var rows = new GameObject("Briledex " + name + " rows", typeof(RectTransform));
        rows.transform.SetParent(viewport, false);
        content = (RectTransform)rows.transform;
        // The content is anchored across the top with its pivot at the top, so the
        // ContentSizeFitter grows it downward from the top.
        content.anchorMin = new Vector2(0, 1);
        content.anchorMax = Vector2.one;
        content.pivot = new Vector2(0.5f, 1);
        content.offsetMin = Vector2.zero;
        content.offsetMax = Vector2.zero;
        var layout = rows.AddComponent<VerticalLayoutGroup>();
        layout.spacing = ButtonGap;
        layout.childAlignment = TextAnchor.UpperCenter;
        layout.childForceExpandWidth = stretch;
        layout.childForceExpandHeight = false;
        //  a stretched column is padded to the button width, centred in the room it is actually given
        if (stretch)
        {
            var room = parent.rect.width;
            if (room >= 1f)
            {
                // For example, 400 of room and a 300 button leave a 50 margin on each side. Less
                // room than the button gives a margin of zero, never a negative one.
                var margin = Mathf.Max(0, Mathf.FloorToInt((room - _wideWidth) / 2));
                layout.padding = new RectOffset(margin, margin, 0, 0);
            }
        }
        rows.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        var bar = ScrollbarCopy(scroller.transform);
        var view = scroller.AddComponent<ScrollRect>();
        view.content = content;
        view.viewport = viewport;
        view.horizontal = false;
        view.vertical = true;
        if (_gameScroll != null)
        {
            // The column copies the game list's scroll feel when that list is found. Otherwise it
            // uses a clamped scroll with a fixed sensitivity.
            view.movementType = _gameScroll.movementType;
            view.elasticity = _gameScroll.elasticity;
            view.inertia = _gameScroll.inertia;
            view.decelerationRate = _gameScroll.decelerationRate;
            view.scrollSensitivity = _gameScroll.scrollSensitivity;
        }
        else
        {
            view.movementType = ScrollRect.MovementType.Clamped;
            view.scrollSensitivity = 44;
        }
        if (bar != null)
        {
            view.verticalScrollbar = bar;
            // The bar hides itself and gives its width back to the viewport whenever the rows fit.
            view.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHideAndExpandViewport;
            view.verticalScrollbarSpacing = ScrollGap;
        }
        return view;
    }

    private float BarRoom()
    {
        var real = _gui.m_recipeListScroll;
        if (real == null) return 0;
        var width = ((RectTransform)real.transform).rect.width;
        // A bar that has not been laid out yet, under 1 wide, counts as 10. The gap is always
        // added on top.
        return (width < 1f ? 10 : width) + ScrollGap;
    }

    //  a copy of the game's own bar, a sibling of the viewport. Not parented under the viewport: a viewport masks its
    //  descendants to itself, and the bar sits past its edge.
    private Scrollbar ScrollbarCopy(Transform parent)
    {
        var real = _gui.m_recipeListScroll;
        if (real == null) return null;

        var strip = BarRoom() - ScrollGap;
        var copy = Object.Instantiate(real, parent);
        copy.name = "Briledex scrollbar";
        // A new event drops the game's listeners from the copy, so moving this bar never moves the
        // game's own list.
        copy.onValueChanged = new Scrollbar.ScrollEvent();
        copy.gameObject.SetActive(true);

        var rect = (RectTransform)copy.transform;
        rect.anchorMin = new Vector2(1, 0);
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(1, 0.5f);
        rect.anchoredPosition = Vector2.zero;
        // The bar's width is BarRoom less the gap, so the bar plus the viewport spacing add up to
        // exactly what the narrow width left out.
        rect.sizeDelta = new Vector2(strip, 0);
        return copy;
    }

    private static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }

    //  a strip down the parent's own left, in the heading's yellow
    private static void Edge(Transform parent)
    {
        var strip = new GameObject("Briledex edge", typeof(RectTransform));
        strip.transform.SetParent(parent, false);
        // ignoreLayout keeps the edge out of the parent's layout group, so it does not stand as a
        // row of its own.
        strip.AddComponent<LayoutElement>().ignoreLayout = true;
        var rect = (RectTransform)strip.transform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = new Vector2(0, 1);
        rect.pivot = new Vector2(0, 0.5f);
        rect.sizeDelta = new Vector2(EdgeWidth, 0);
        rect.anchoredPosition = Vector2.zero;
        var image = strip.AddComponent<Image>();
        image.color = HeadingInk;
        image.raycastTarget = false;
    }

    private void Size(int count)
    {
        // The rows root is as tall as the rows need, or its original height, whichever is more.
        // For example, 12 sections at a 32 step need 384.
        _rowsRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(_baseHeight, count * _gui.m_recipeListSpace));
    }

    //  says each word against the state behind it, and hides a block whose words say nothing
    private void Say(int index)
    {
        foreach (var cell in _words[index])
        {
            string text;
            try
            {
                text = cell.Value();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("A line of «" + _tab.Sections[index].Title + "» could not be said: " + ex);
                text = "";
            }

            // A null, or a line that throws, shows as empty, and its block, if it has one, is
            // hidden.
            cell.Key.text = text ?? "";
            if (_blockOf.TryGetValue(cell.Key, out var block))
            {
                block.SetActive(cell.Key.text.Length > 0);
            }
        }
    }

    //  the game's own recipe element, copied for a section: its name set, its durability, quality and selection shut
    //  off, and its click opening the section
    private GameObject Row(InventoryGui gui, RectTransform rows, MenuTabs.Section section, int index)
    {
        var fresh = Object.Instantiate(gui.m_recipeElementPrefab, rows);
        fresh.name = "Briledex " + section.Title;
        fresh.SetActive(true);
        ((RectTransform)fresh.transform).anchoredPosition = new Vector2(0, -index * gui.m_recipeListSpace);

        var name = fresh.transform.Find("name")?.GetComponent<TMP_Text>();
        if (name != null)
        {
            name.text = section.Title;
            name.color = Color.white;
        }
        fresh.transform.Find("Durability")?.gameObject.SetActive(false);
        fresh.transform.Find("QualityLevel")?.gameObject.SetActive(false);
        fresh.transform.Find("selected")?.gameObject.SetActive(false);

        TellRowOnce(fresh);
        var button = fresh.GetComponent<Button>();
        if (button != null)
        {
            GameLook.LeaveUnselected(button, "recipe row");
            // Replacing the event drops the prefab's recipe click, leaving only the announce and
            // the open.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => Widgets.Announce(section.Title));
            button.onClick.AddListener(() => OpenSection(index));
        }
        return fresh;
    }

    //  how far the rows reach down the game's own window, for the log, once a tab
    private void TellListOnce()
    {
        if (_rows.Count == 0) return;
        // Tabs are measured once per caption for the whole session, so two tabs sharing a caption
        // are logged once.
        if (!MeasuredTabs.Add(_tab.Caption)) return;

        var window = _gameScroll != null
            ? _gameScroll.viewport != null ? _gameScroll.viewport : (RectTransform)_gameScroll.transform
            : null;
        var step = _gui.m_recipeListSpace;
        var high = ((RectTransform)_rows[0].transform).rect.height;
        var end = (_rows.Count - 1) * step + high;
        var windowHeight = window != null ? window.rect.height : 0;
        Plugin.Log.LogInfo($"Rows of «{_tab.Caption}»: {_rows.Count} a step of {step.ToString("0.#", CultureInfo.InvariantCulture)} px, a row {high.ToString("0.#", CultureInfo.InvariantCulture)} px tall, reaching {end.ToString("0.#", CultureInfo.InvariantCulture)} px down a window {windowHeight.ToString("0.#", CultureInfo.InvariantCulture)} px tall" +
                           (window == null ? " (no window found)" : end <= windowHeight ? " — all in view." : " — the last one runs past the edge."));
    }

    //  the element's own set, each child's own place in it and whether it is drawn — the game's side of a row of its own
    //  kind, for the log, once
    private static void TellRowOnce(GameObject row)
    {
        if (_toldRow) return;
        _toldRow = true;

        var says = new List<string>();
        foreach (Transform child in row.transform)
        {
            var graphic = child.GetComponent<Graphic>();
            says.Add(child.name
                     + (child.gameObject.activeSelf ? "" : " (off)")
                     + (graphic == null ? "" : graphic.raycastTarget ? " [catches]" : " [drawn]"));
        }
        var background = row.GetComponent<Graphic>();
        Plugin.Log.LogInfo("Rows: the recipe row is "
                           + (background == null ? "no graphic" : background.raycastTarget ? "a graphic that catches" : "a graphic")
                           + ", its children drawn in order: " + string.Join(", ", says) + ".");
    }

    private static float ButtonWidth(InventoryGui gui)
    {
        var width = ((RectTransform)gui.m_craftButton.transform).rect.width;
        // A button not yet laid out, under 1 wide, counts as 300.
        return width < 1f ? 300f : width;
    }

    //  one section's own column: a back button where it has a list to go back to, then its entries, each laid out by
    //  its kind
    private GameObject Group(RectTransform actions, MenuTabs.Section section,
        List<KeyValuePair<TMP_Text, Func<string>>> words,
        List<KeyValuePair<TMP_InputField, MenuTabs.Entry>> filled,
        List<KeyValuePair<TMP_InputField, MenuTabs.Entry>> shared,
        UnityAction back)
    {
        var pane = ScrollColumn(actions, section.Title + " actions", true, out var content);

        if (back != null)
        {
            AddButton(content, Back, back, pane);
        }

        //  a run of fields and a run of tiles each stand together, a block apiece
        var run = new List<MenuTabs.Entry>();
        var tiles = new List<MenuTabs.Entry>();
        foreach (var entry in section.Entries)
        {
            // Mark entries make nothing in the column.
            if (entry.Kind == MenuTabs.Entry.Kinds.Mark) continue;

            // A tile ends any run of fields, and a bare field ends any run of tiles. Every other
            // kind ends both, so blocks keep the order of the entries.
            if (entry.Kind == MenuTabs.Entry.Kinds.Tile)
            {
                FieldBlock(content, run, pane, filled, shared);
                tiles.Add(entry);
                continue;
            }
            if (entry.IsField && !entry.IsHeaded)
            {
                TileRows(content, tiles, pane, words);
                run.Add(entry);
                continue;
            }
            FieldBlock(content, run, pane, filled, shared);
            TileRows(content, tiles, pane, words);

            if (entry.Kind == MenuTabs.Entry.Kinds.Heading)
            {
                ColumnHeading(content, entry.Caption);
                continue;
            }
            if (entry.Kind == MenuTabs.Entry.Kinds.Strip)
            {
                StripBlock(content, entry, words);
                continue;
            }
            if (entry.IsHeaded)
            {
                if (entry.IsField)
                {
                    ValueBlock(content, entry, pane, words);
                }
                else if (entry.OnClick == null)
                {
                    WordsBlock(content, entry, words);
                }
                else
                {
                    SettingBlock(content, entry, pane, words);
                }
                continue;
            }
            if (entry.Says != null)
            {
                words.Add(new KeyValuePair<TMP_Text, Func<string>>(Words(content, _look, 0), entry.Says));
            }
            else if (entry.CaptionOf != null)
            {
                var shown = AddButton(content, entry.CaptionOf(), entry.OnClick, pane).GetComponentInChildren<TMP_Text>(true);
                if (shown != null) words.Add(new KeyValuePair<TMP_Text, Func<string>>(shown, entry.CaptionOf));
            }
            else
            {
                AddButton(content, entry.Caption, entry.OnClick, pane);
            }
        }
        // The runs still open at the end are closed here, or the last fields and tiles would never
        // be built.
        FieldBlock(content, run, pane, filled, shared);
        TileRows(content, tiles, pane, words);

        // A column is built hidden. Choose switches on only the chosen section's one.
        pane.gameObject.SetActive(false);
        return pane.gameObject;
    }

    //  a heading strip in the column: the strip's ink, the yellow edge, its title in the heading's yellow
    private void ColumnHeading(Transform column, string title)
    {
        var strip = new GameObject("Briledex heading " + title, typeof(RectTransform));
        strip.transform.SetParent(column, false);
        var band = strip.AddComponent<Image>();
        band.color = StripInk;
        band.raycastTarget = false;
        Widgets.Height(strip, HeadingHeight);
        Edge(strip.transform);
        var name = NewText(strip.transform, "Briledex name", _look, _look.Size * SettingScale,
            HeadingInk, TextAlignmentOptions.Left, TextWrappingModes.NoWrap);
        var nameRect = (RectTransform)name.transform;
        nameRect.anchorMin = Vector2.zero;
        nameRect.anchorMax = Vector2.one;
        nameRect.offsetMin = new Vector2(12, 0);
        nameRect.offsetMax = new Vector2(-8, 0);
        name.text = title;
    }

    //  a framed line of words in the heading's yellow, with no title of its own
    private void StripBlock(Transform column, MenuTabs.Entry entry,
        List<KeyValuePair<TMP_Text, Func<string>>> words)
    {
        var frame = Frame(column, "Briledex strip");
        var line = NewText(frame, "Briledex strip words", _look, _look.Size * SettingScale,
            HeadingInk, TextAlignmentOptions.TopLeft, TextWrappingModes.Normal, TextOverflowModes.Overflow);
        words.Add(new KeyValuePair<TMP_Text, Func<string>>(line, entry.Says));
        _blockOf[line] = frame.gameObject;   //  hidden while it says nothing, as a block of words is
    }

    //  tiles two abreast, a spacer filling the half a lone tile leaves
    private void TileRows(Transform column, List<MenuTabs.Entry> tiles, ScrollRect scroll,
        List<KeyValuePair<TMP_Text, Func<string>>> words)
    {
        for (var first = 0; first < tiles.Count; first += 2)
        {
            var row = new GameObject("Briledex tiles", typeof(RectTransform));
            row.transform.SetParent(column, false);
            var layout = row.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = TileGap;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            Widgets.Height(row, TileHeight);

            for (var next = first; next < first + 2; next++)
            {
                if (next < tiles.Count)
                {
                    ColumnTile(row.transform, tiles[next], scroll, words);
                }
                else
                {
                    Spacer(row.transform);
                }
            }
        }
        // Clearing the list lets the caller keep using the same list for the next run.
        tiles.Clear();
    }

    private void ColumnTile(Transform row, MenuTabs.Entry entry, ScrollRect scroll,
        List<KeyValuePair<TMP_Text, Func<string>>> words)
    {
        var first = entry.CaptionOf != null ? entry.CaptionOf() : entry.Caption;
        var button = GameLook.Copy(_gui.m_craftButton, row, first, entry.OnClick);
        Widgets.Height(button.gameObject, TileHeight);
        var box = button.GetComponent<LayoutElement>();
        // A preferred width of zero and a flexible width of one give both halves the same width,
        // whether a tile or a spacer stands in them.
        box.preferredWidth = 0;
        box.flexibleWidth = 1;

        var label = button.GetComponentInChildren<TMP_Text>(true);
        if (label != null)
        {
            label.enableAutoSizing = true;
            label.fontSizeMin = 12f;
            label.fontSizeMax = _look.Size * SettingScale;
            label.textWrappingMode = TextWrappingModes.Normal;
            label.overflowMode = TextOverflowModes.Ellipsis;
            if (entry.CaptionOf != null) words.Add(new KeyValuePair<TMP_Text, Func<string>>(label, entry.CaptionOf));
        }
        PassScrollOn(button.gameObject, scroll);
    }

    private static void Spacer(Transform row)
    {
        var spacer = new GameObject("Briledex spacer", typeof(RectTransform));
        spacer.transform.SetParent(row, false);
        var box = spacer.AddComponent<LayoutElement>();
        box.preferredWidth = 0;
        box.flexibleWidth = 1;
        box.preferredHeight = TileHeight;
    }

    private Button AddButton(Transform column, string caption, UnityAction onClick, ScrollRect scroll)
    {
        var button = GameLook.Copy(_gui.m_craftButton, column, caption, onClick);
        Widgets.Height(button.gameObject, ButtonHeight);
        PassScrollOn(button.gameObject, scroll);
        return button;
    }

    //  a run of fields in one frame: each field under its own label, and a row of buttons under them all for the
    //  fields that are not bare
    private void FieldBlock(Transform column, List<MenuTabs.Entry> run, ScrollRect scroll,
        List<KeyValuePair<TMP_InputField, MenuTabs.Entry>> filled,
        List<KeyValuePair<TMP_InputField, MenuTabs.Entry>> shared)
    {
        if (run.Count == 0) return;

        var frame = Frame(column, "Briledex fields");

        var buttons = new List<MenuTabs.Entry>();
        foreach (var entry in run)
        {
            if (entry.Label != null) Label(frame, entry.Label);
            var input = Fields.Make(frame, entry, _look);
            Widgets.Height(input.gameObject, FieldHeight);
            if (entry.Fill != null) filled.Add(new KeyValuePair<TMP_InputField, MenuTabs.Entry>(input, entry));
            if (entry.Same != null) shared.Add(new KeyValuePair<TMP_InputField, MenuTabs.Entry>(input, entry));
            if (!entry.IsBare) buttons.Add(entry);
        }

        if (buttons.Count > 0)
        {
            var stands = new GameObject("Briledex field buttons", typeof(RectTransform));
            stands.transform.SetParent(frame, false);
            var across = stands.AddComponent<HorizontalLayoutGroup>();
            across.spacing = FrameGap;
            across.childAlignment = TextAnchor.MiddleCenter;
            across.childForceExpandWidth = true;
            across.childForceExpandHeight = false;
            Widgets.Height(stands, FieldHeight);

            foreach (var entry in buttons)
            {
                // Each button applies what its own field holds at the moment it is clicked.
                var made = GameLook.Copy(_gui.m_craftButton, stands.transform, entry.Caption, () => entry.Apply(entry.Text));
                Widgets.Height(made.gameObject, FieldHeight);
                var abreast = made.GetComponent<LayoutElement>();
                abreast.preferredWidth = 0;
                abreast.flexibleWidth = 1;
                Fit(made);
                PassScrollOn(made.gameObject, scroll);
            }
        }

        run.Clear();
    }

    //  the caption shrinks to fit its button, never past the size it was made at
    private static void Fit(Button button)
    {
        var text = button.GetComponentInChildren<TMP_Text>(true);
        if (text == null) return;
        // The size the caption was made at becomes its upper limit, so auto sizing only ever
        // shrinks it, down to 12.
        var size = text.fontSize;
        text.enableAutoSizing = true;
        text.fontSizeMax = size;
        text.fontSizeMin = 12f;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Ellipsis;
    }

    //  a setting: its title over its words, and a button standing under the words
    private void SettingBlock(Transform column, MenuTabs.Entry entry, ScrollRect scroll,
        List<KeyValuePair<TMP_Text, Func<string>>> words)
    {
        var block = Frame(column, "Briledex setting");
        var title = NewText(block, "Briledex setting name", _look, _look.Size * TitleScale,
            HeadingInk, TextAlignmentOptions.Left, TextWrappingModes.NoWrap);
        title.text = entry.Heading;
        var said = NewText(block, "Briledex setting words", _look, _look.Size * SettingScale,
            _look.Ink, TextAlignmentOptions.TopLeft, TextWrappingModes.Normal);
        words.Add(new KeyValuePair<TMP_Text, Func<string>>(said, entry.Says));
        var button = GameLook.Copy(_gui.m_craftButton, block, entry.Heading, entry.OnClick);
        Widgets.Height(button.gameObject, FieldHeight);
        Fit(button);
        PassScrollOn(button.gameObject, scroll);
        var caption = GameLook.Caption(button, entry.CaptionOf());
        if (caption != null) words.Add(new KeyValuePair<TMP_Text, Func<string>>(caption, entry.CaptionOf));
    }

    private sealed class Heading
    {
        internal GameObject Root;
        internal TMP_Text Name;
        internal TMP_Text Count;
    }

    //  a titled block of words and nothing to act on
    private void WordsBlock(Transform column, MenuTabs.Entry entry,
        List<KeyValuePair<TMP_Text, Func<string>>> words)
    {
        var block = Frame(column, "Briledex words block");
        var title = NewText(block, "Briledex block name", _look, _look.Size * TitleScale,
            HeadingInk, TextAlignmentOptions.Left, TextWrappingModes.NoWrap);
        title.text = entry.Heading;
        var said = NewText(block, "Briledex block words", _look, _look.Size * SettingScale,
            _look.Ink, TextAlignmentOptions.TopLeft, TextWrappingModes.Normal);
        words.Add(new KeyValuePair<TMP_Text, Func<string>>(said, entry.Says));
        _blockOf[said] = block.gameObject;   //  hidden while it says nothing
    }

    //  a value setting: its title over its words, its own field, and a button under both that applies what the field
    //  holds
    private void ValueBlock(Transform column, MenuTabs.Entry entry, ScrollRect scroll,
        List<KeyValuePair<TMP_Text, Func<string>>> words)
    {
        var block = Frame(column, "Briledex value");
        var title = NewText(block, "Briledex value name", _look, _look.Size * TitleScale,
            HeadingInk, TextAlignmentOptions.Left, TextWrappingModes.NoWrap);
        title.text = entry.Heading;
        var said = NewText(block, "Briledex value words", _look, _look.Size * SettingScale,
            _look.Ink, TextAlignmentOptions.TopLeft, TextWrappingModes.Normal);
        words.Add(new KeyValuePair<TMP_Text, Func<string>>(said, entry.Says));
        Widgets.Height(Fields.Make(block, entry, _look).gameObject, FieldHeight);
        var button = GameLook.Copy(_gui.m_craftButton, block, entry.Heading, () => entry.Apply(entry.Text));
        GameLook.Caption(button, entry.Caption);
        Widgets.Height(button.gameObject, FieldHeight);
        Fit(button);
        PassScrollOn(button.gameObject, scroll);
    }

    //  a framed block: the strip's ink, padded, its lines stacked down it, a yellow edge at its left
    private static Transform Frame(Transform column, string name)
    {
        var block = new GameObject(name, typeof(RectTransform));
        block.transform.SetParent(column, false);
        var image = block.AddComponent<Image>();
        image.color = StripInk;
        image.raycastTarget = false;
        var stands = block.AddComponent<VerticalLayoutGroup>();
        stands.padding = new RectOffset(10, 6, 6, 6);
        stands.spacing = FrameGap;
        stands.childAlignment = TextAnchor.UpperLeft;
        stands.childForceExpandWidth = true;
        stands.childForceExpandHeight = false;
        Edge(block.transform);
        return block.transform;
    }

    //  a line set above a field
    private void Label(Transform block, string text)
    {
        var name = NewText(block, "Briledex label", _look, _look.Size * LabelScale,
            HeadingInk, TextAlignmentOptions.BottomLeft, TextWrappingModes.NoWrap);
        name.text = text;
    }

    //  fills a section's fields from what they stand for now; one that fails is left empty
    private void FillFields(int index)
    {
        foreach (var cell in _filled[index])
        {
            string text;
            try
            {
                text = cell.Value.Fill() ?? "";
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("A field of «" + _tab.Sections[index].Title + "» could not be filled: " + ex);
                text = "";
            }

            // Setting the text without notify keeps the field's change handlers from firing. Text
            // is then read back from the field, so it matches what the field actually holds.
            cell.Key.SetTextWithoutNotify(text);
            cell.Value.Text = cell.Key.text;
        }
    }

    //  a shared field is told the value last set, unless it is being typed into
    private void ShowShared(int index)
    {
        foreach (var cell in _shared[index])
        {
            // A field being typed into is left alone. Others are only written when their text
            // differs.
            if (cell.Key != null && !cell.Key.isFocused && cell.Key.text != cell.Value.Text)
            {
                cell.Key.SetTextWithoutNotify(cell.Value.Text);
            }
        }
    }

    //  a block of words, wrapped, at the given width when there is one
    private static TMP_Text Words(Transform parent, Fields.Look look, float width)
    {
        var text = NewText(parent, "Briledex words", look, look.Size * WordsScale,
            look.Ink, TextAlignmentOptions.TopLeft, TextWrappingModes.Normal, TextOverflowModes.Overflow);
        if (width > 0) Widgets.Width(text.gameObject, width);
        return text;
    }

    private static TMP_Text NewText(Transform parent, string name, Fields.Look look, float size, Color ink,
        TextAlignmentOptions alignment, TextWrappingModes wrapping, TextOverflowModes overflow = TextOverflowModes.Ellipsis)
    {
        //  created inactive and switched on last, once the game's own font is on it
        var fresh = new GameObject(name, typeof(RectTransform));
        // The object stays inactive until the font and the material are set, and is switched on
        // last.
        fresh.SetActive(false);
        fresh.transform.SetParent(parent, false);
        var text = fresh.AddComponent<TextMeshProUGUI>();

        if (look.Font != null) text.font = look.Font;
        if (look.Material != null) text.fontSharedMaterial = look.Material;

        text.fontSize = size;
        text.color = ink;
        text.alignment = alignment;
        text.textWrappingMode = wrapping;
        text.overflowMode = overflow;
        text.raycastTarget = false;
        fresh.SetActive(true);
        return text;
    }

    //  the room on the piece's own page under its kept header, where a section's column stands
    private static RectTransform ActionsArea(RectTransform details)
    {
        var area = new GameObject("Briledex actions", typeof(RectTransform));
        area.transform.SetParent(details, false);
        // The area's top stops 80 below the details' top, or at the lowest bottom of the kept
        // header items if that is lower, less 12. For example, with a yMax of 200 and the icon's
        // bottom at 110, offsetMax.y = 110 − 12 − 200 = −102.
        var stop = details.rect.yMax - 80;
        var corners = new Vector3[4];
        foreach (var keep in KeptInDetails)
        {
            if (details.Find(keep) is not RectTransform kept) continue;
            kept.GetWorldCorners(corners);
            stop = Mathf.Min(stop, details.InverseTransformPoint(corners[0]).y);
        }
        var rect = (RectTransform)area.transform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(10, 10);
        rect.offsetMax = new Vector2(-10, stop - 12 - details.rect.yMax);
        return rect;
    }

    //  a section's icon: an item's own from the object data, a piece's own off the scene, or a status effect's
    private static void Paint(Image image, MenuTabs.Section section)
    {
        if (image == null) return;

        var icon = IconOf(section.IconPrefab);
        image.sprite = icon;
        // With no icon found, the image is made clear instead of showing a blank sprite.
        image.color = icon != null ? Color.white : Color.clear;
    }

    private static Sprite IconOf(string prefab)
    {
        if (string.IsNullOrEmpty(prefab)) return null;

        // The prefab name is tried in turn as an item, then as a scene piece, then as a status
        // effect looked up by its stable hash. The first match wins.
        var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        var drop = item != null ? item.GetComponent<ItemDrop>() : null;
        if (drop != null) return drop.m_itemData.GetIcon();

        var piece = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        var placed = piece != null ? piece.GetComponent<Piece>() : null;
        if (placed != null) return placed.m_icon;

        var effect = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(prefab.GetStableHashCode()) : null;
        return effect != null ? effect.m_icon : null;
    }

    private static string PathBetween(Transform top, Transform bottom)
    {
        var hops = new List<string>();
        // The path leaves out the top's own name, so Find on a copy of the top resolves it. A
        // bottom that is not under the top gives its whole chain up to the root.
        for (var at = bottom; at != null && at != top; at = at.parent) hops.Add(at.name);
        hops.Reverse();
        return string.Join("/", hops);
    }

    //  takes the wheel wherever it is put and hands it on to the column, so a button under the pointer does not
    //  swallow it and leave the column unmoved
    private sealed class ScrollPassOn : MonoBehaviour, IScrollHandler
    {
        internal ScrollRect List;

        public void OnScroll(PointerEventData data)
        {
            if (List != null) List.OnScroll(data);
        }
    }
}
