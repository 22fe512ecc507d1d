using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Briledex.Core.Ui
{
    // Tabs on the table-menu. Each tab holds one or more sections; a plugin
    // registers its tabs here and CraftTabs reads them when it stocks the
    // panel. A tab only says what it holds, not where it is wanted — that is
    // what keeps two plugins from knowing about one another.
    internal static class MenuTabs
    {
        /// <summary>
        /// Section ids, the names Called gives a section and Find looks it up by.
        /// </summary>
        internal const string ServerBuilds = "server-builds";
        internal const string BuildSettings = "build-settings";
        internal const string AdminBuildTiles = "admin-build-tiles";

        public sealed class Tab
        {
            public readonly string Caption;
            public int Chosen;
            public readonly List<Section> Sections = new List<Section>();

            public Tab(string caption) { Caption = caption; }
            /// <summary>
            /// Hands back the new section so its entries can be chained on; sections keep the order
            /// they were added in.
            /// </summary>
            public Section Add(string title, string iconPrefab)
            {
                Section section = new Section(title, iconPrefab);
                Sections.Add(section);
                return section;
            }
        }

        // One titled box within a tab; a tab may hold several.
        public sealed class Section
        {
            public readonly string Title;
            public readonly string IconPrefab;

            // The rows to show, read each time the panel is opened. Null while
            // this section is not a list.
            public Func<IReadOnlyList<Row>> Rows;
            /// <summary>
            /// The words shown when Rows gives nothing. Only List sets it, so it is null whenever
            /// Rows is.
            /// </summary>
            public Func<string> Empty;

            // The setting whose choice the tile is drawn in.
            public string ChosenKey;

            // Named so Find can hand the section out.
            public string Id;
            public bool IsLive;

            // Asked for when the panel is opened rather than as it is shaped.
            public Action Opened;

            // Set by Refill when what is here no longer matches what is in the
            // world, asking the stocking to shape the panel again.
            //
            // Only the stocking may use this. Refilling here would replace the panel
            // while a tile's own action is still on the stack.
            public bool RefillAsked;

            /// <summary>
            /// Kept in the order they were added, except where Insert puts entries in front of a
            /// mark.
            /// </summary>
            public readonly List<Entry> Entries = new List<Entry>();

            public Section(string title, string iconPrefab)
            {
                Title = title;
                IconPrefab = iconPrefab;
            }

            public Section Action(string caption, UnityAction onClick)
            {
                Entries.Add(new Entry(caption, onClick));
                return this;
            }

            // A box the player types into.
            //
            // apply is what the field does with what was typed; fill sets what
            // the box holds when the panel is first shaped.
            public Section Field(string label, string hint, string caption,
                Action<string> apply, string accepts = null, int limit = 32, Func<string> fill = null)
            {
                // Limit defaults to 32 letters. The entry is kept here and not handed back, so its
                // Text cannot be read later.
                Entries.Add(new Entry(label, hint, caption, apply, accepts, limit, fill));
                return this;
            }

            // The same box, handed back so its words can be read later.
            public Section Field(string label, string hint, string caption,
                Action<string> apply, string accepts, int limit, out Entry field)
            {
                // The entry handed out is the one added, so reading field.Text later reads this
                // very box.
                field = new Entry(label, hint, caption, apply, accepts, limit, null);
                Entries.Add(field);
                return this;
            }

            // A box that holds what is typed into it and applies nothing; whoever
            // asked for it reads its Text when it wants the words.
            public Section Input(string label, string hint, string accepts, int limit,
                out Entry field)
            {
                field = new Entry(label, hint, null, null, accepts, limit, null);
                Entries.Add(field);
                return this;
            }

            // The same box, with what it holds when the panel is first shaped.
            public Section Input(string label, string hint, string accepts, int limit,
                Func<string> fill, out Entry field)
            {
                field = new Entry(label, hint, null, null, accepts, limit, fill);
                Entries.Add(field);
                return this;
            }

            // A box whose words are kept in same, so every box given it holds
            // the same words.
            public Section Input(string label, string hint, string accepts, int limit,
                Shared same)
            {
                // Nothing is handed back: the words are read from same, which every box given it
                // writes into.
                Entries.Add(new Entry(label, hint, null, null, accepts, limit, null, same));
                return this;
            }

            public Section Setting(string title, Func<string> says, Func<string> caption, UnityAction onClick)
            {
                Entries.Add(new Entry(title, says, caption, onClick));
                return this;
            }

            // A setting the player can type into: what it is called, what it is
            // now, and what typing a new one does.
            public Section Value(string title, Func<string> says, string hint, string caption,
                Action<string> apply, string accepts, int limit)
            {
                Entries.Add(new Entry(title, says, hint, caption, apply, accepts, limit));
                return this;
            }

            // Caption is read when the tile is drawn, so it cannot say "offer" once
            // and be wrong until the panel is reopened.
            public Section Toggle(Func<string> caption, UnityAction onClick)
            {
                // A Tile like the one below, but its caption is kept in CaptionOf instead of
                // Caption.
                Entries.Add(Entry.TileOf(caption, onClick));
                return this;
            }

            public Section Tile(string caption, UnityAction onClick)
            {
                Entries.Add(Entry.TileOf(caption, onClick));
                return this;
            }

            public Section Button(Func<string> caption, UnityAction onClick)
            {
                // Unlike Toggle, this makes a Plain entry, not a Tile, with its caption read
                // through CaptionOf.
                Entries.Add(new Entry(caption, onClick));
                return this;
            }

            public Section Heading(string title)
            {
                Entries.Add(Entry.HeadingOf(title));
                return this;
            }

            public Section Strip(Func<string> says)
            {
                Entries.Add(Entry.StripOf(says));
                return this;
            }

            // A named place in the entries that Insert can put others in front of.
            public Section Mark(string name)
            {
                // The name is kept in Caption, and the mark is an entry like any other in the
                // list.
                Entries.Add(Entry.MarkOf(name));
                return this;
            }

            // Puts entries in front of the mark of that name, or at the end when
            // there is no such mark.
            public Section Insert(string mark, params Entry[] entries)
            {
                // With no matching mark, the entries are added at the end.
                int at = Entries.Count;
                for (int i = 0; i < Entries.Count; i++)
                {
                    // Only a Mark entry matches, so a plain entry whose caption happens to equal
                    // the name is passed over. The first mark of that name wins.
                    if (Entries[i].Kind == Entry.Kinds.Mark && Entries[i].Caption == mark)
                    {
                        at = i;
                        break;
                    }
                }
                // The entries keep their own order and the mark stays behind them, so a later
                // Insert at the same mark lands after these. An empty list inserts nothing.
                Entries.InsertRange(at, entries);
                return this;
            }

            public Section Text(Func<string> says)
            {
                Entries.Add(new Entry(says));
                return this;
            }

            // A multi-line label under a title.
            public Section Block(string title, Func<string> says)
            {
                Entries.Add(new Entry(title, says));
                return this;
            }

            public Section Called(string id)
            {
                // Find hands out the first section with this id across all tabs, so a second
                // section given the same id is never found.
                Id = id;
                return this;
            }

            public Section Live()
            {
                IsLive = true;
                return this;
            }

            public Section OnOpen(Action opened)
            {
                Opened = opened;
                return this;
            }

            /// <summary>
            /// Only raises the flag; the panel is not reshaped here.
            /// </summary>
            public void Refill() { RefillAsked = true; }

            public Section List(Func<IReadOnlyList<Row>> rows, string empty)
            {
                // The fixed words are captured, so Empty gives the same string every time.
                return List(rows, () => empty);
            }

            // Empty can depend on what is in the rows: why there is nothing to say
            // is not the same for a shop that has not built and one that was told so.
            public Section List(Func<IReadOnlyList<Row>> rows, Func<string> empty)
            {
                Rows = rows;
                Empty = empty;
                return this;
            }
        }

        public sealed class Row
        {
            public readonly string Title;
            public readonly string Key;
            public readonly string Aside; // a datum without a caption of its own
            public readonly UnityAction Act;
            public readonly string Words;

            // A line with nothing to press. One without a key is a heading.
            public Row(string title, string key, string aside = null)
                : this(title, key, aside, null, null) { }

            // A line the player reads and then presses — one choice among
            // several of a setting, say.
            public Row(string title, string key, UnityAction act)
                : this(title, key, null, act, null) { }

            /// <summary>
            /// Words stays null for every row except one made by Note, which is how IsNote tells
            /// them apart.
            /// </summary>
            private Row(string title, string key, string aside, UnityAction act, string words)
            {
                Title = title;
                Key = key;
                Aside = aside;
                Act = act;
                Words = words;
            }

            // A line of words rather than a choice; its words are never null.
            public static Row Note(string title, string words)
                => new Row(title, null, null, null, words ?? "");

            public bool IsNote => Words != null;
            /// <summary>
            /// A row with a key is a choice. One with no key and no words is a heading, and a Note
            /// has no key but does have words.
            /// </summary>
            public bool IsHeading => Key == null && Words == null;
        }

        public sealed class Entry
        {
            // What an entry is, said outright rather than guessed from what
            // else it was given.
            public enum Kinds { Plain, Heading, Strip, Tile, Mark }

            /// <summary>
            /// Left at Plain by every constructor except the private one the factories below use.
            /// </summary>
            public readonly Kinds Kind;
            public readonly string Caption;
            public readonly UnityAction OnClick;

            public Entry(string caption, UnityAction onClick)
            {
                Caption = caption;
                OnClick = onClick;
            }

            // A box the player types into. hint names what goes in; caption is
            // what is printed with it.
            public readonly string Hint;
            public readonly string Label; // the labelled box's own heading — separate from Caption
            public readonly Action<string> Apply;
            public readonly string Accepts;
            public readonly int Limit;
            public readonly Func<string> Fill;

            // The name shown with the entry's value — or null, which is what
            // most entries are.
            public readonly string Heading;

            // Where the words are kept when several boxes share them; left null
            // the entry keeps them itself.
            public readonly Shared Same;
            /// <summary>
            /// Starts empty, not null, so a box with nothing typed reads as "".
            /// </summary>
            string _text = "";
            public string Text
            {
                get { return Same == null ? _text : Same.Text; }
                // With Same set, writing here changes the words of every box that shares it.
                set { if (Same != null) Same.Text = value; else _text = value; }
            }

            // Words read each time the entry is drawn.
            public readonly Func<string> Says;

            // A caption read each time the entry is drawn.
            public readonly Func<string> CaptionOf;

            public Entry(string label, string hint, string caption, Action<string> apply,
                string accepts, int limit, Func<string> fill, Shared same = null)
            {
                Label = label;
                Hint = hint;
                Caption = caption;
                Apply = apply;
                Accepts = accepts;
                Limit = limit;
                Fill = fill;
                Same = same;
            }

            public Entry(Func<string> says) { Says = says; }

            public Entry(Func<string> captionOf, UnityAction onClick)
            {
                CaptionOf = captionOf;
                OnClick = onClick;
            }

            // A value and the name of what it is.
            public Entry(string heading, Func<string> says)
            {
                Heading = heading;
                Says = says;
            }

            public Entry(string heading, Func<string> says, Func<string> captionOf, UnityAction onClick)
            {
                Heading = heading;
                Says = says;
                CaptionOf = captionOf;
                OnClick = onClick;
            }

            // A value the player can type into, wearing the name of what it is.
            public Entry(string heading, Func<string> says, string hint, string caption,
                Action<string> apply, string accepts, int limit)
            {
                Heading = heading;
                Says = says;
                Hint = hint;
                Caption = caption;
                Apply = apply;
                Accepts = accepts;
                Limit = limit;
            }

            Entry(Kinds kind, string caption, Func<string> says,
                Func<string> captionOf, UnityAction onClick)
            {
                Kind = kind;
                Caption = caption;
                Says = says;
                CaptionOf = captionOf;
                OnClick = onClick;
            }

            public static Entry HeadingOf(string title)
                => new Entry(Kinds.Heading, title, null, null, null);

            public static Entry StripOf(Func<string> says)
                => new Entry(Kinds.Strip, null, says, null, null);

            public static Entry TileOf(string caption, UnityAction onClick)
                => new Entry(Kinds.Tile, caption, null, null, onClick);

            public static Entry TileOf(Func<string> caption, UnityAction onClick)
                => new Entry(Kinds.Tile, null, null, caption, onClick);

            public static Entry MarkOf(string name)
                => new Entry(Kinds.Mark, name, null, null, null);

            /// <summary>
            /// Only a hint makes an entry a box to type into. Value entries count too, and they are
            /// also headed.
            /// </summary>
            public bool IsField { get { return Hint != null; } }
            // A box the player types into and keeps — a message, a value the
            // plugin holds rather than hands over.
            public bool IsBare { get { return IsField && Apply == null; } }
            public bool IsHeaded { get { return Heading != null; } }
        }

        // Words held for every box that is given this one.
        public sealed class Shared
        {
            public string Text = "";
        }

        /// <summary>
        /// The live list, tabs in the order they were registered.
        /// </summary>
        public static IReadOnlyList<Tab> All { get { return Registered; } }
        public static Section Find(string id)
        {
            // The first match in tab order, then section order. Null when no section has that id.
            foreach (Tab tab in Registered)
                foreach (Section section in tab.Sections)
                    if (section.Id == id) return section;
            return null;
        }

        static readonly List<Tab> Registered = new List<Tab>();

        /// <summary>
        /// Nothing is checked for duplicates: adding the same caption twice gives two tabs.
        /// </summary>
        public static Tab Add(string caption)
        {
            Tab tab = new Tab(caption);
            Registered.Add(tab);
            return tab;
        }

        // Asks CraftTabs to stock the panel again.
        internal static void Refresh() { CraftTabs.Refresh(); }
    }
}
