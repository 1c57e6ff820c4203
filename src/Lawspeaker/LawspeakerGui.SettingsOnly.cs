/*
 * An in-game settings editor window, drawn with Unity's immediate-mode GUI on every OnGUI call
 * while it is open. Draw dims the screen, swallows mouse clicks outside the window, then lays out
 * a header, a search box, a plugin list and the selected plugin's entries. Settings come from
 * Catalog.Read through a snapshot that is reused for up to 0.4 seconds and dropped whenever Submit
 * or Note runs, so the next frame reads it again. Typed text lives in a draft map, and a dirty set
 * marks drafts the user changed. Changes go through Submit to Authority, and styles are built
 * lazily and released by Shutdown.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Lawspeaker
{
    public static partial class LawspeakerGui
    {
        /// <summary>
        /// Passed to GUILayout.Window on every frame, so Unity treats each frame's window as the
        /// same one.
        /// </summary>
        private const int WindowId = 4157;

        private static readonly Color Gold = new Color(1.000f, 0.843f, 0.376f, 1f);
        private static readonly Color Backdrop = new Color(0f, 0f, 0f, 0.8f);
        private static readonly Color Ink = new Color(0.902f, 0.882f, 0.839f, 1f);
        private static readonly Color Muted = new Color(0.604f, 0.639f, 0.678f, 1f);

        /// <summary>
        /// Stays a zero Rect until the first Draw, which centres the window. After that it holds
        /// whatever GUILayout.Window returns, so a dragged position is kept.
        /// </summary>
        private static Rect s_rect;
        /// <summary>
        /// Scroll positions for the two panes. They are kept across frames because BeginScrollView
        /// returns the updated position.
        /// </summary>
        private static Vector2 s_plugins;
        private static Vector2 s_entries;
        private static string s_query = "";
        /// <summary>
        /// GUID of the plugin whose entries are shown. It is empty until DrawPlugins falls back to
        /// the first visible plugin.
        /// </summary>
        private static string s_selected = "";
        /// <summary>
        /// Whether shared entries are pushed to the server. s_pushInit makes Toggle set the default
        /// only on the first open, so the user's later choice survives closing and reopening.
        /// </summary>
        private static bool s_pushShared = true;
        private static bool s_pushInit;
        /// <summary>
        /// Status line text, its error colouring, and the unscaled time after which it is hidden.
        /// </summary>
        private static string s_status = "";
        private static bool s_statusBad;
        private static float s_statusUntil;
        /// <summary>
        /// Text being edited per entry, keyed by DraftId. Ids in s_dirty were typed by the user and
        /// are not overwritten by newer catalog values.
        /// </summary>
        private static readonly Dictionary<string, string> s_draft =
            new Dictionary<string, string>();
        private static readonly HashSet<string> s_dirty = new HashSet<string>();
        /// <summary>
        /// Cached catalog snapshot and the unscaled time it was read. Setting s_snap to null forces
        /// a fresh read on the next Current call.
        /// </summary>
        private static Snapshot s_snap;
        private static float s_snapAt;

        /// <summary>
        /// True once EnsureStyles has built the styles and textures. Shutdown resets it, so a later
        /// Draw builds them again.
        /// </summary>
        private static bool s_styles;
        private static GUIStyle s_window;
        private static GUIStyle s_title;
        private static GUIStyle s_muted;
        private static GUIStyle s_section;
        private static GUIStyle s_button;
        private static GUIStyle s_buttonOn;
        private static GUIStyle s_field;
        private static GUIStyle s_badge;
        private static GUIStyle s_badgeLocal;
        private static GUIStyle s_statusStyle;
        private static GUIStyle s_statusBadStyle;
        private static Texture2D s_obsidian;
        private static Texture2D s_panel;
        private static Texture2D s_gold;
        private static Texture2D s_line;
        private static Texture2D s_white;

        public static bool IsOpen { get; private set; }

        public static void Toggle()
        {
            IsOpen = !IsOpen;
            // Only on the first open, the push toggle defaults to on when this game is the server
            // or the local player is admin or host. With no network instance it defaults to off.
            if (IsOpen && !s_pushInit)
            {
                var znet = ZNet.instance;
                s_pushShared = znet != null && (znet.IsServer() || znet.LocalPlayerIsAdminOrHost());
                s_pushInit = true;
            }
        }

        public static void Note(string text, bool bad)
        {
            // A null text becomes empty, which hides the status label. The note stays visible for
            // 6 seconds of unscaled time.
            s_status = text ?? "";
            s_statusBad = bad;
            s_statusUntil = Time.unscaledTime + 6f;
            // Dropping the snapshot makes the next frame reread the catalog, so the window
            // reflects whatever the note reports.
            s_snap = null;
        }

        public static void Shutdown()
        {
            IsOpen = false;
            // Each texture goes through Destroy by reference. Clearing s_styles makes the next
            // Draw rebuild styles that point at new textures.
            Destroy(ref s_obsidian);
            Destroy(ref s_panel);
            Destroy(ref s_gold);
            Destroy(ref s_line);
            Destroy(ref s_white);
            s_styles = false;
        }

        public static void Draw()
        {
            if (!IsOpen) return;
            EnsureStyles();

            // Size is capped at 1080 by 700 with a 20-pixel margin on each side. On a 1280 by 720
            // screen this gives w=1080 and h=680, centred at x=100, y=20.
            var w = Mathf.Min(1080f, Screen.width - 40f);
            var h = Mathf.Min(700f, Screen.height - 40f);
            // A width under 50 means the rect was never set, so only the first draw centres the
            // window and later frames keep the dragged position.
            if (s_rect.width < 50f)
                s_rect = new Rect(
                    (Screen.width - w) * 0.5f,
                    (Screen.height - h) * 0.5f, w, h);

            // Lower GUI.depth draws on top. Depth is restored in finally so GUI code drawn
            // afterwards is unaffected even if the window throws.
            var depth = GUI.depth;
            GUI.depth = -50;
            try
            {
                DrawBackdrop();
                // Runs before the window so clicks outside it are consumed before anything else in
                // this pass sees them.
                HoldMouse();
                s_rect = GUILayout.Window(
                    WindowId, s_rect, DrawWindow, GUIContent.none, s_window);
            }
            finally { GUI.depth = depth; }
        }

        private static void DrawBackdrop()
        {
            var was = GUI.color;
            GUI.color = Backdrop;
            // The white texture is tinted by GUI.color to an 80 percent black overlay. The
            // previous colour is restored afterwards so later drawing is not tinted.
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), s_white);
            GUI.color = was;
        }

        // Mouse events outside the window go no further.
        private static void HoldMouse()
        {
            var ev = Event.current;
            if (ev == null) return;
            // Layout and Repaint events must reach every control for layout and drawing to work,
            // so only real mouse input is consumed.
            if (ev.type == EventType.Repaint || ev.type == EventType.Layout) return;
            if (!ev.isMouse) return;
            if (!s_rect.Contains(ev.mousePosition)) ev.Use();
        }

        private static void DrawWindow(int id)
        {
            var snap = Current();
            // The trimmed query is shared by both panes, so the plugin list and the entry list
            // filter the same way.
            var query = (s_query ?? "").Trim();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Lawspeaker", s_title, GUILayout.ExpandWidth(false));
            GUILayout.Label(snap.RoleLabel ?? "", s_muted);
            if (GUILayout.Button("Close", s_button, GUILayout.Width(72f)))
                IsOpen = false;
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            // When pushing is not allowed, a disabled toggle fixed at false is drawn and its
            // result ignored, so s_pushShared keeps its value for later.
            GUI.enabled = snap.CanPush;
            if (snap.CanPush)
                s_pushShared = GUILayout.Toggle(
                    s_pushShared, " Push shared settings to the server");
            else
                GUILayout.Toggle(false, " Push shared settings to the server");
            GUI.enabled = true;
            GUILayout.FlexibleSpace();
            GUILayout.Label("http://127.0.0.1:" + LawspeakerPlugin.Port + "/", s_muted);
            GUILayout.EndHorizontal();

            // The status shows only while its 6-second window lasts.
            if (Time.unscaledTime < s_statusUntil && !string.IsNullOrEmpty(s_status))
                GUILayout.Label(s_status, s_statusBad ? s_statusBadStyle : s_statusStyle);

            GUILayout.BeginHorizontal();
            GUILayout.Label("Search", s_muted, GUILayout.Width(52f));
            s_query = GUILayout.TextField(s_query ?? "", s_field);
            GUILayout.EndHorizontal();

            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            DrawPlugins(snap, query);
            DrawEntries(snap, query);
            GUILayout.EndHorizontal();

            // Only the top 28 pixels act as a drag handle. The 10000 width covers the window at
            // any size.
            GUI.DragWindow(new Rect(0, 0, 10000, 28));
        }

        private static void DrawPlugins(Snapshot snap, string query)
        {
            // Plugins show when the query is empty, matches the plugin name or GUID, or matches
            // any entry. Each button shows the number of entries the right pane would list.
            s_plugins = GUILayout.BeginScrollView(s_plugins, GUILayout.Width(250f));

            var any = false;
            var first = "";
            var found = false;
            for (var i = 0; i < snap.Plugins.Count; i++)
            {
                var p = snap.Plugins[i];
                if (!PluginVisible(p, query)) continue;
                any = true;
                // Remembers the first visible plugin as the fallback selection.
                if (first.Length == 0) first = p.Guid;
                if (p.Guid == s_selected) found = true;
                var n = CountShown(p, query);
                // The background colour is reset after each button so the gold tint marks only the
                // selected plugin.
                GUI.backgroundColor = p.Guid == s_selected ? Gold : Color.white;
                if (GUILayout.Button(p.Name + "   " + n,
                        p.Guid == s_selected ? s_buttonOn : s_button))
                    s_selected = p.Guid;
                GUI.backgroundColor = Color.white;
            }

            // When the filter hides the current selection, the first visible plugin becomes
            // selected. When nothing matches, the selection is left as it was.
            if (!any)
                GUILayout.Label("No settings match.", s_muted);
            else if (!found) s_selected = first;

            GUILayout.EndScrollView();
        }

        private static void DrawEntries(Snapshot snap, string query)
        {
            s_entries = GUILayout.BeginScrollView(s_entries);
            // FindSelected falls back to the first plugin, so this is null only when the snapshot
            // has no plugins. The early return still closes the scroll view to keep Begin/End
            // calls balanced.
            var plugin = FindSelected(snap);
            if (plugin == null)
            {
                GUILayout.Label(
                    "Pick a mod. Only mods that are loaded have settings here.", s_muted);
                GUILayout.EndScrollView();
                return;
            }

            GUILayout.Label(plugin.Name + "   " + plugin.Version, s_title);
            GUILayout.Label(plugin.Guid, s_muted);

            string section = null;
            // A name or GUID hit (or an empty query) shows every entry. Otherwise only entries
            // whose section, key or description match are shown, the same rule CountShown uses.
            var whole = NameHit(plugin, query);
            for (var i = 0; i < plugin.Entries.Count; i++)
            {
                var e = plugin.Entries[i];
                if (!whole && !EntryHit(e, query)) continue;
                // A section header is printed each time the section differs from the previous
                // shown entry. Entries of one section share a header only when they are adjacent
                // in the list.
                if (e.Section != section)
                {
                    section = e.Section;
                    GUILayout.Space(8f);
                    GUILayout.Label(section, s_section);
                }
                DrawEntry(plugin, e, snap.CanPush);
            }

            GUILayout.EndScrollView();
        }

        private static void DrawEntry(PluginSlice plugin, EntrySlice entry, bool canPush)
        {
            var id = DraftId(plugin.Guid, entry.Section, entry.Key);
            // The draft is reloaded from the catalog when there is none, or when the user has not
            // typed and the catalog value changed. For example, a clean draft "5" becomes "7"
            // after the value changes to 7, while a dirty draft is kept.
            if (!s_draft.TryGetValue(id, out var draft) ||
                (!s_dirty.Contains(id) && draft != entry.Value))
            {
                if (!s_dirty.Contains(id))
                {
                    draft = entry.Value ?? "";
                    s_draft[id] = draft;
                }
            }

            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.BeginHorizontal();
            GUILayout.Label(entry.Key, s_title, GUILayout.ExpandWidth(false));
            if (entry.Local) GUILayout.Label("this computer", s_badgeLocal, GUILayout.ExpandWidth(false));
            else GUILayout.Label("shared", s_badge, GUILayout.ExpandWidth(false));
            GUILayout.FlexibleSpace();
            GUILayout.Label(entry.Type ?? "", s_muted, GUILayout.ExpandWidth(false));
            GUILayout.EndHorizontal();

            if (!string.IsNullOrEmpty(entry.Description))
                GUILayout.Label(entry.Description, s_muted);

            // Read-only entries show the value and a reason without any control. The vertical
            // group is closed before returning so layout calls stay paired.
            if (entry.ReadOnly)
            {
                GUILayout.Label(entry.Value, s_field);
                GUILayout.Label(entry.ReadOnlyReason ?? "read only", s_muted);
                GUILayout.EndVertical();
                return;
            }

            // An entry is pushed only when pushing is allowed, the toggle is on, and the entry is
            // not local to this computer.
            var push = canPush && s_pushShared && !entry.Local;
            if (entry.Kind == "bool")
            {
                // Only "true" in any letter case counts as On, and any other value reads as Off.
                // The button submits the opposite value directly, without a draft, so "True" shows
                // On and a click sends "false".
                var on = string.Equals(entry.Value, "true", StringComparison.OrdinalIgnoreCase);
                var was = on;
                GUI.backgroundColor = on ? Gold : Color.white;
                if (GUILayout.Button(on ? "On" : "Off", s_button, GUILayout.Width(88f)))
                    Submit(plugin.Guid, entry.Section, entry.Key, was ? "false" : "true", push);
                GUI.backgroundColor = Color.white;
            }
            else if (entry.Kind == "choice" && entry.Choices != null &&
                     entry.Choices.Count > 0 && entry.Choices.Count <= 16)
            {
                // A draft not in the list gives -1, so no cell is highlighted and any click counts
                // as a change. The grid is two columns wide.
                var at = entry.Choices.IndexOf(draft);
                var pick = GUILayout.SelectionGrid(at, entry.Choices.ToArray(), 2, s_button);
                if (pick >= 0 && pick != at && pick < entry.Choices.Count)
                    Submit(plugin.Guid, entry.Section, entry.Key, entry.Choices[pick], push);
            }
            else
            {
                // The text field is named by the draft id so it can be told apart from the others.
                GUI.SetNextControlName(id);
                var next = GUILayout.TextField(draft ?? "", s_field);
                // Typing stores the text and marks it dirty, so catalog refreshes no longer
                // replace it until Save or Reset.
                if (next != draft)
                {
                    s_draft[id] = next;
                    s_dirty.Add(id);
                    draft = next;
                }
                // Shown when either bound is set. A missing bound leaves that side of the text
                // blank.
                if (!string.IsNullOrEmpty(entry.Min) || !string.IsNullOrEmpty(entry.Max))
                    GUILayout.Label("Range " + entry.Min + " to " + entry.Max, s_muted);

                GUILayout.BeginHorizontal();
                if (GUILayout.Button(push ? "Save for everyone" : "Save here", s_button,
                        GUILayout.Width(160f)))
                {
                    // Save sends the typed text and clears the dirty mark. From then on the draft
                    // follows the catalog value again.
                    Submit(plugin.Guid, entry.Section, entry.Key, draft ?? "", push);
                    s_dirty.Remove(id);
                }
                if (GUILayout.Button("Reset", s_button, GUILayout.Width(72f)))
                {
                    // Reset sends the default, and the draft shows it at once rather than waiting
                    // for the catalog.
                    Submit(plugin.Guid, entry.Section, entry.Key,
                        entry.DefaultValue ?? "", push);
                    s_draft[id] = entry.DefaultValue ?? "";
                    s_dirty.Remove(id);
                }
                GUILayout.EndHorizontal();
            }

            if (entry.Local && !string.IsNullOrEmpty(entry.LocalReason))
                GUILayout.Label(entry.LocalReason, s_muted);

            GUILayout.EndVertical();
        }

        private static void Submit(
            string guid, string section, string key, string value, bool push)
        {
            // Every change gets a fresh id, the GUID as 32 hex digits without dashes. A null value
            // is sent as an empty string.
            var change = new Authority.Change
            {
                Id = Guid.NewGuid().ToString("N"),
                Guid = guid,
                Section = section,
                Key = key,
                Value = value ?? "",
                Push = push
            };
            Authority.Prepare(change.Id);
            Authority.Begin(change);
            // Clears the cached snapshot so the next frame shows the catalog after the change
            // instead of waiting up to 0.4 seconds.
            s_snap = null;
        }

        private static Snapshot Current()
        {
            // The catalog is read at most every 0.4 seconds of unscaled time. A read at t=10.0 is
            // reused by every frame until t=10.4.
            if (s_snap == null || Time.unscaledTime - s_snapAt > 0.4f)
            {
                s_snap = Catalog.Read();
                s_snapAt = Time.unscaledTime;
            }
            return s_snap;
        }

        private static PluginSlice FindSelected(Snapshot snap)
        {
            for (var i = 0; i < snap.Plugins.Count; i++)
                if (snap.Plugins[i].Guid == s_selected) return snap.Plugins[i];
            // Falls back to the first plugin when the selected GUID is not in the snapshot, for
            // example before anything was picked.
            return snap.Plugins.Count > 0 ? snap.Plugins[0] : null;
        }

        private static bool PluginVisible(PluginSlice plugin, string query)
        {
            if (query.Length == 0) return true;
            if (NameHit(plugin, query)) return true;
            for (var i = 0; i < plugin.Entries.Count; i++)
                if (EntryHit(plugin.Entries[i], query)) return true;
            return false;
        }

        private static int CountShown(PluginSlice plugin, string query)
        {
            // An empty query or a name hit counts every entry. Otherwise it counts only the
            // entries EntryHit accepts, matching the rows DrawEntries shows.
            if (query.Length == 0 || NameHit(plugin, query)) return plugin.Entries.Count;
            var n = 0;
            for (var i = 0; i < plugin.Entries.Count; i++)
                if (EntryHit(plugin.Entries[i], query)) n++;
            return n;
        }

        private static bool NameHit(PluginSlice plugin, string query)
        {
            if (query.Length == 0) return true;
            return Contains(plugin.Name, query) || Contains(plugin.Guid, query);
        }

        private static bool EntryHit(EntrySlice entry, string query)
        {
            return Contains(entry.Section, query) || Contains(entry.Key, query) ||
                   Contains(entry.Description, query);
        }

        private static bool Contains(string text, string query)
        {
            // A case-insensitive substring test, so "port" matches "WebPort". A null text never
            // matches.
            return text != null && text.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string DraftId(string guid, string section, string key)
        {
            // The parts are joined with the unit separator character so that, for example, section
            // "a" with key "bc" and section "ab" with key "c" get different ids.
            return guid + "\x1F" + section + "\x1F" + key;
        }

        private static void EnsureStyles()
        {
            // Set first, so styles are built once. This must run inside OnGUI, because GUI.skin is
            // used as the base for every style.
            if (s_styles) return;
            s_styles = true;

            s_white = Solid(Color.white);
            s_obsidian = Solid(new Color(0.086f, 0.102f, 0.125f, 0.98f));
            s_panel = Solid(new Color(0.114f, 0.133f, 0.165f, 1f));
            s_gold = Solid(Gold);
            s_line = Solid(new Color(0.169f, 0.192f, 0.231f, 1f));

            s_window = new GUIStyle(GUI.skin.window);
            s_window.normal.background = s_obsidian;
            s_window.onNormal.background = s_obsidian;
            s_window.padding = new RectOffset(14, 14, 12, 14);
            s_window.border = new RectOffset(0, 0, 0, 0);

            s_title = new GUIStyle(GUI.skin.label);
            s_title.fontSize = 16;
            s_title.fontStyle = FontStyle.Bold;
            s_title.normal.textColor = Gold;

            s_muted = new GUIStyle(GUI.skin.label);
            s_muted.fontSize = 12;
            s_muted.wordWrap = true;
            s_muted.normal.textColor = Muted;

            // Copied from the title style, so section headers stay bold but are smaller and drawn
            // in the ink colour.
            s_section = new GUIStyle(s_title);
            s_section.fontSize = 13;
            s_section.normal.textColor = Ink;

            s_button = new GUIStyle(GUI.skin.button);
            s_button.fontSize = 13;
            s_button.normal.textColor = Ink;
            s_button.normal.background = s_panel;
            s_button.hover.background = s_line;
            s_button.hover.textColor = Gold;
            s_button.padding = new RectOffset(8, 8, 5, 5);

            // The selected plugin button is dark text on gold, and keeps the same look on hover.
            s_buttonOn = new GUIStyle(s_button);
            s_buttonOn.normal.textColor = new Color(0.086f, 0.102f, 0.125f, 1f);
            s_buttonOn.normal.background = s_gold;
            s_buttonOn.hover.background = s_gold;
            s_buttonOn.hover.textColor = new Color(0.086f, 0.102f, 0.125f, 1f);

            s_field = new GUIStyle(GUI.skin.textField);
            s_field.fontSize = 13;
            s_field.normal.textColor = Ink;
            s_field.normal.background = s_panel;
            s_field.focused.textColor = Gold;
            s_field.padding = new RectOffset(6, 6, 4, 4);

            s_badge = new GUIStyle(s_muted);
            s_badge.normal.textColor = Gold;
            s_badgeLocal = new GUIStyle(s_muted);
            s_badgeLocal.normal.textColor = new Color(0.624f, 0.769f, 0.867f, 1f);
            s_statusStyle = new GUIStyle(s_muted);
            s_statusStyle.normal.textColor = Gold;
            s_statusBadStyle = new GUIStyle(s_muted);
            s_statusBadStyle.normal.textColor = new Color(0.878f, 0.478f, 0.478f, 1f);
        }

        private static Texture2D Solid(Color color)
        {
            // A 1x1 texture that styles stretch to fill an area. Apply is needed for the SetPixel
            // change to take effect in rendering.
            var t = new Texture2D(1, 1);
            t.SetPixel(0, 0, color);
            t.Apply();
            return t;
        }
    }
}
