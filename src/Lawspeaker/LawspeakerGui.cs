/*
 * Draws an IMGUI settings panel over a dimmed backdrop, with a search box, a mods tab and three
 * key tabs, and turns button presses into change requests. Each frame Draw calls DrawWindow, which
 * reads a Snapshot through Current (cached for 0.4 seconds) and routes to DrawPlugins and
 * DrawEntries, or to DrawKeyList. Typed text lives in s_draft, keyed by DraftId and flagged in
 * s_dirty, until Save, Reset or Clear sends it. Submit and SubmitKey send changes by building an
 * Authority.Change, calling Authority.Prepare and then Authority.Begin with its id, and dropping
 * the cached snapshot. Shutdown frees the textures and clears s_styles so the next Draw rebuilds
 * them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Lawspeaker;

// The panel itself, drawn with IMGUI.
//
// Fields are drafts. They commit on a button rather than on every keystroke, so a half typed
// value is never applied.
public static partial class LawspeakerGui
{
    /// <summary>
    /// Passed to GUILayout.Window, which uses it to keep track of this window from frame to frame.
    /// </summary>
    private const int WindowId = 4157;

    public static bool IsOpen { get; private set; }
    /// <summary>
    /// Stays zero until the first Draw. It is reassigned from GUILayout.Window on every frame, so a
    /// dragged position carries over.
    /// </summary>
    private static Rect s_rect;
    private static Vector2 s_plugins;
    /// <summary>
    /// Shared by the mod entry list and the key list. Tab resets it so a newly chosen list starts
    /// at the top.
    /// </summary>
    private static Vector2 s_entries;
    private static string s_query = "";
    /// <summary>
    /// Holds a plugin Guid. DrawPlugins moves it to the first visible plugin when the current one
    /// is filtered out.
    /// </summary>
    private static string s_selected = "";
    /// <summary>
    /// One of "mods", "standard", "global" or "player". Blurb and the list choice in DrawKeyList
    /// treat any value other than the first three as "player".
    /// </summary>
    private static string s_tab = "mods";

    // Add a key. Only the fields that apply to the tab in front of you are used.
    private static string s_addName = "";
    private static string s_addValue = "";
    /// <summary>
    /// Lets Toggle pick the default for s_pushShared on the first open only, so the player's later
    /// choice survives closing and reopening.
    /// </summary>
    private static bool s_pushInit;
    private static bool s_pushShared = true;
    private static string s_status = "";
    private static bool s_statusBad;
    /// <summary>
    /// Measured in unscaled time, so the status expires even while the game's time scale is zero.
    /// </summary>
    private static float s_statusUntil;
    /// <summary>
    /// Holds the text shown in editable fields. An id in s_dirty has been edited since its last
    /// commit, and that flag stops the live value from overwriting it.
    /// </summary>
    private static readonly Dictionary<string, string> s_draft = new Dictionary<string, string>();
    private static readonly HashSet<string> s_dirty = new HashSet<string>();
    /// <summary>
    /// A null value forces Current to read again on the next call.
    /// </summary>
    private static Snapshot s_snap;
    private static float s_snapAt;

    private static bool s_styles;
    private static GUIStyle s_window, s_title, s_muted, s_section, s_button, s_buttonOn;
    private static GUIStyle s_field, s_badge, s_badgeLocal, s_statusStyle, s_statusBadStyle;
    private static Texture2D s_obsidian, s_panel, s_gold, s_line, s_white;

    private static readonly Color Gold = new Color(1f, 0.843f, 0.376f, 1f);
    private static readonly Color Backdrop = new Color(0f, 0f, 0f, 0.8f);
    private static readonly Color Ink = new Color(0.902f, 0.882f, 0.839f, 1f);
    private static readonly Color Muted = new Color(0.604f, 0.639f, 0.678f, 1f);

    /// <summary>
    /// Flips visibility. On the first open only, pushing defaults to on when ZNet reports this
    /// machine as the server or the local player as admin or host, and to off when there is no ZNet
    /// instance.
    /// </summary>
    public static void Toggle()
    {
        IsOpen = !IsOpen;
        if (IsOpen && !s_pushInit)
        {
            var z = ZNet.instance;
            s_pushShared = z != null && (z.IsServer() || z.LocalPlayerIsAdminOrHost());
            s_pushInit = true;
        }
    }

    // A result of a change. It is what tells the player the change happened rather than
    // silently succeeding.
    public static void Note(string text, bool bad)
    {
        // Null becomes empty, which DrawWindow treats as nothing to show.
        s_status = text ?? "";
        s_statusBad = bad;
        s_statusUntil = Time.unscaledTime + 6f;
        // Dropping the snapshot makes the next frame show fresh state at once instead of after the
        // cache runs out.
        s_snap = null;
    }

    /// <summary>
    /// Styles point at these textures, so s_styles is reset along with them and EnsureStyles
    /// rebuilds both together on the next Draw.
    /// </summary>
    public static void Shutdown()
    {
        IsOpen = false;
        Destroy(ref s_obsidian);
        Destroy(ref s_panel);
        Destroy(ref s_gold);
        Destroy(ref s_line);
        Destroy(ref s_white);
        s_styles = false;
    }

    public static void Draw()
    {
        if (!IsOpen)
        {
            return;
        }

        EnsureStyles();

        // Caps the window at 1080 by 700 and keeps a 20 pixel margin on each side. For example, a
        // 1280 by 720 screen gives 1080 by 680.
        float width = Mathf.Min(1080f, Screen.width - 40f);
        float height = Mathf.Min(700f, Screen.height - 40f);
        // Centers only while the rect is unset, so a window the player has moved stays where it
        // was put.
        if (s_rect.width < 50f)
        {
            s_rect = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);
        }

        // In front of the console, chat and anything else the game draws with IMGUI.
        int saved = GUI.depth;
        GUI.depth = -50;
        // The finally block restores the depth even if drawing throws.
        try
        {
            // The backdrop goes first so the window paints over it, and HoldMouse runs before the
            // window so outside clicks are consumed first.
            DrawBackdrop();
            HoldMouse();
            s_rect = GUILayout.Window(WindowId, s_rect, DrawWindow, GUIContent.none, s_window);
        }
        finally
        {
            GUI.depth = saved;
        }
    }

    private static void DrawBackdrop()
    {
        Color before = GUI.color;
        GUI.color = Backdrop;
        // The white texture, tinted by GUI.color, becomes the 80 percent black overlay. The color
        // is restored so later controls are not tinted.
        GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), s_white);
        GUI.color = before;
    }

    // Stops a click outside the panel from reaching the game underneath.
    private static void HoldMouse()
    {
        var ev = Event.current;
        // Layout and Repaint pass through, and so does any event that is not a mouse event, so
        // keyboard input is never consumed here.
        if (ev == null || ev.type == EventType.Repaint || ev.type == EventType.Layout || !ev.isMouse)
        {
            return;
        }

        if (!s_rect.Contains(ev.mousePosition))
        {
            // Marks the event as used so later IMGUI handlers in this pass ignore it. Clicks
            // inside the rect are left for the window's controls.
            ev.Use();
        }
    }

    private static void DrawWindow(int id)
    {
        // One snapshot per call keeps the header, the tabs and the lists in agreement.
        var snap = Current();
        // Only this copy is trimmed. s_query keeps exactly what the player typed, so the text
        // field does not jump.
        string query = s_query == null ? "" : s_query.Trim();

        GUILayout.BeginHorizontal();
        GUILayout.Label("Lawspeaker", s_title, GUILayout.ExpandWidth(false));
        GUILayout.Label(snap.RoleLabel ?? "", s_muted);
        if (GUILayout.Button("Close", s_button, GUILayout.Width(72f)))
        {
            IsOpen = false;
        }
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        if (s_tab == "mods")
        {
            // Without push rights the checkbox is greyed and shown unchecked. s_pushShared itself
            // is kept and reappears when rights return.
            GUI.enabled = snap.CanPush;
            if (snap.CanPush)
            {
                s_pushShared = GUILayout.Toggle(s_pushShared, " Push shared settings to the server");
            }
            else
            {
                GUILayout.Toggle(false, " Push shared settings to the server");
            }
            GUI.enabled = true;
        }
        else
        {
            GUILayout.Label(Blurb(snap), s_muted);
        }
        GUILayout.FlexibleSpace();
        // Shows the local address built from the plugin's port.
        GUILayout.Label("http://127.0.0.1:" + LawspeakerPlugin.Port + "/", s_muted);
        GUILayout.EndHorizontal();

        if (Time.unscaledTime < s_statusUntil && !string.IsNullOrEmpty(s_status))
        {
            GUILayout.Label(s_status, s_statusBad ? s_statusBadStyle : s_statusStyle);
        }

        GUILayout.BeginHorizontal();
        GUILayout.Label("Search", s_muted, GUILayout.Width(52f));
        s_query = GUILayout.TextField(s_query ?? "", s_field);
        GUILayout.EndHorizontal();

        DrawTabs(snap);
        GUILayout.Space(6f);

        if (s_tab == "mods")
        {
            GUILayout.BeginHorizontal();
            DrawPlugins(snap, query);
            DrawEntries(snap, query);
            GUILayout.EndHorizontal();
        }
        else
        {
            DrawKeyList(snap, query);
        }

        // Dragging works only on a 28 pixel strip along the top. The 10000 width covers any window
        // width.
        GUI.DragWindow(new Rect(0, 0, 10000, 28));
    }

    private static void DrawTabs(Snapshot snap)
    {
        GUILayout.BeginHorizontal();
        Tab("Mods", "mods", snap.Plugins != null ? snap.Plugins.Count : 0);
        Tab("Standard keys", "standard", Count(snap.StandardKeys));
        Tab("Global keys", "global", Count(snap.GlobalKeys));
        Tab("Player keys", "player", Count(snap.PlayerKeys));
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Each label carries its item count. Clicking the tab that is already active changes nothing,
    /// not even the scroll position.
    /// </summary>
    private static void Tab(string label, string id, int count)
    {
        bool on = s_tab == id;
        if (GUILayout.Button(label + "  " + count, on ? s_buttonOn : s_button))
        {
            if (s_tab != id)
            {
                s_tab = id;
                s_entries = Vector2.zero;
            }
        }
    }

    private static int Count(List<KeySlice> list)
    {
        return list == null ? 0 : list.Count;
    }

    /// <summary>
    /// Any tab other than standard or global gets the player blurb. It is only called off the mods
    /// tab.
    /// </summary>
    private static string Blurb(Snapshot snap)
    {
        if (s_tab == "standard")
        {
            return snap.StandardBlurb ?? "";
        }
        if (s_tab == "global")
        {
            return snap.GlobalBlurb ?? "";
        }
        return snap.PlayerBlurb ?? "";
    }

    // The world keys and the per player keys, as a reader and as an editor at the same time.
    // Anyone at the keyboard can read them. The world keys need a running world and an admin to
    // change them; the player keys need a loaded character.
    private static void DrawKeyList(Snapshot snap, string query)
    {
        s_entries = GUILayout.BeginScrollView(s_entries);

        // True for the standard and global tabs, which hold world keys.
        bool world = s_tab != "player";
        // Each early return closes the scroll view so Begin and End stay balanced.
        if (world && !snap.InWorld)
        {
            GUILayout.Label("Not in a world. These keys appear once a world is running.", s_muted);
            GUILayout.EndScrollView();
            return;
        }
        if (!world && !snap.HasPlayer)
        {
            GUILayout.Label("No character is loaded on this machine.", s_muted);
            GUILayout.EndScrollView();
            return;
        }
        if (world && !snap.CanPush)
        {
            GUILayout.Label("You can look. An admin is who can change them.", s_muted);
        }

        // A null list becomes empty so the loop and the messages below still work.
        List<KeySlice> list = s_tab == "standard" ? snap.StandardKeys : s_tab == "global" ? snap.GlobalKeys : snap.PlayerKeys;
        if (list == null)
        {
            list = new List<KeySlice>();
        }

        string lastGroup = null;
        bool shown = false;
        for (int i = 0; i < list.Count; i++)
        {
            var row = list[i];
            if (query.Length > 0 && !KeyHit(row, query))
            {
                continue;
            }

            shown = true;
            // A header prints whenever Group differs from the previous shown row, so a group gets
            // one header only if its rows sit together in the list.
            if (row.Group != lastGroup)
            {
                lastGroup = row.Group;
                GUILayout.Space(8f);
                GUILayout.Label(lastGroup ?? "", s_section);
            }

            // Player keys are always editable here, since reaching this point means a character
            // exists. World keys are editable only with CanPush.
            DrawKey(row, !world || snap.CanPush);
        }

        if (!shown)
        {
            // Tells an empty list apart from a search that hides every row.
            GUILayout.Label(list.Count == 0 ? "No keys yet." : "No keys match.", s_muted);
        }

        // Only the global tab with push rights and the player tab with a character get an add row.
        // The standard tab never does.
        if ((s_tab == "global" && snap.CanPush) || (s_tab == "player" && snap.HasPlayer))
        {
            GUILayout.Space(10f);
            GUILayout.Label("Add a key", s_section);
            GUILayout.BeginHorizontal();
            GUI.SetNextControlName("lawspeaker-add-name");
            s_addName = GUILayout.TextField(s_addName ?? "", s_field);
            GUI.SetNextControlName("lawspeaker-add-value");
            s_addValue = GUILayout.TextField(s_addValue ?? "", s_field);
            if (GUILayout.Button("Add", s_button, GUILayout.Width(72f)))
            {
                string name = (s_addName ?? "").Trim();
                if (name.Length == 0)
                {
                    Note("The key needs a name.", true);
                }
                else
                {
                    string value = (s_addValue ?? "").Trim();
                    // A blank value is sent as "true". For example, name "foo" with an empty value
                    // submits foo=true. Both fields are cleared right after sending.
                    SubmitKey(s_tab, name, value.Length == 0 ? "true" : value);
                    s_addName = "";
                    s_addValue = "";
                }
            }
            GUILayout.EndHorizontal();
        }

        GUILayout.EndScrollView();
    }

    /// <summary>
    /// Shows one key in a box. It is display only when not editable, ReadOnly or of kind "info".
    /// Bools become a toggle button, and anything else becomes a draft text field.
    /// </summary>
    private static void DrawKey(KeySlice row, bool editable)
    {
        GUILayout.BeginVertical(GUI.skin.box);
        GUILayout.BeginHorizontal();
        GUILayout.Label(string.IsNullOrEmpty(row.Label) ? row.Name : row.Label, s_title, GUILayout.ExpandWidth(false));
        GUILayout.FlexibleSpace();
        GUILayout.Label(row.Name ?? "", s_muted, GUILayout.ExpandWidth(false));
        GUILayout.EndHorizontal();
        if (!string.IsNullOrEmpty(row.Description))
        {
            GUILayout.Label(row.Description, s_muted);
        }

        bool show = !editable || row.ReadOnly || row.Kind == "info";
        if (show)
        {
            // Bools show On or Off. Other kinds show their value, or "default" when it is empty.
            GUILayout.Label(row.Kind == "bool" ? (row.On ? "On" : "Off") : (string.IsNullOrEmpty(row.Value) ? "default" : row.Value), s_muted);
            GUILayout.EndVertical();
            return;
        }

        if (row.Kind == "bool")
        {
            GUI.backgroundColor = row.On ? Gold : Color.white;
            if (GUILayout.Button(row.On ? "On" : "Off", s_button, GUILayout.Width(88f)))
            {
                // Off is sent as an empty value and on as "true", the same encoding Clear uses.
                SubmitKey(s_tab, row.Name, row.On ? "" : "true");
            }
            GUI.backgroundColor = Color.white;
            GUILayout.EndVertical();
            return;
        }

        // The tab fills the first slot of the id, so the same key name on two tabs keeps separate
        // drafts.
        string id = DraftId(s_tab, row.Name, "");
        string cur;
        // With no draft, or with a clean draft that differs from the live value, the live value is
        // copied in. For example, if the live value moves from "3" to "5", a clean draft follows
        // it to "5", while a dirty "7" stays put.
        if (!s_draft.TryGetValue(id, out cur) || (!s_dirty.Contains(id) && cur != (row.Value ?? "")))
        {
            if (!s_dirty.Contains(id))
            {
                cur = row.Value ?? "";
                s_draft[id] = cur;
            }
        }

        GUI.SetNextControlName(id);
        string next = GUILayout.TextField(cur ?? "", s_field);
        if (next != cur)
        {
            s_draft[id] = next;
            s_dirty.Add(id);
            cur = next;
        }

        GUILayout.BeginHorizontal();
        if (GUILayout.Button(s_tab == "player" ? "Save on this character" : "Save for the world", s_button, GUILayout.Width(200f)))
        {
            // Saving clears the dirty flag, so a later refresh brings the draft in line with
            // whatever value comes back.
            SubmitKey(s_tab, row.Name, cur ?? "");
            s_dirty.Remove(id);
        }
        // Clear appears only when the key is on or has a value.
        if (row.On || !string.IsNullOrEmpty(row.Value))
        {
            if (GUILayout.Button("Clear", s_button, GUILayout.Width(72f)))
            {
                SubmitKey(s_tab, row.Name, "");
                s_draft[id] = "";
                s_dirty.Remove(id);
            }
        }
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();
    }

    private static bool KeyHit(KeySlice row, string query)
    {
        return Contains(row.Label, query) || Contains(row.Name, query) || Contains(row.Group, query)
            || Contains(row.Description, query) || Contains(row.Value, query);
    }

    /// <summary>
    /// The tab id doubles as the store. Every store except "player" is pushed. The change gets a
    /// fresh 32 digit hex id, and Prepare must see that id before Begin.
    /// </summary>
    private static void SubmitKey(string store, string name, string value)
    {
        var c = new Authority.Change { Id = Guid.NewGuid().ToString("N"), Store = store, Key = name ?? "", Value = value ?? "" };
        c.Push = store != "player";
        Authority.Prepare(c.Id);
        Authority.Begin(c);
        s_snap = null;
    }

    /// <summary>
    /// Left column, 250 pixels wide. It remembers the first visible plugin and whether the selected
    /// one survived the search. Each button's number comes from CountShown.
    /// </summary>
    private static void DrawPlugins(Snapshot snap, string query)
    {
        s_plugins = GUILayout.BeginScrollView(s_plugins, GUILayout.Width(250f));
        bool any = false;
        string first = "";
        bool selectedShown = false;
        for (int i = 0; i < snap.Plugins.Count; i++)
        {
            var plugin = snap.Plugins[i];
            bool hit = PluginVisible(plugin, query);
            if (!hit)
            {
                continue;
            }

            any = true;
            if (first.Length == 0)
            {
                first = plugin.Guid;
            }
            if (plugin.Guid == s_selected)
            {
                selectedShown = true;
            }

            int shown = CountShown(plugin, query);
            GUI.backgroundColor = plugin.Guid == s_selected ? Gold : Color.white;
            if (GUILayout.Button(plugin.Name + "   " + shown, plugin.Guid == s_selected ? s_buttonOn : s_button))
            {
                s_selected = plugin.Guid;
            }
            GUI.backgroundColor = Color.white;
        }

        if (!any)
        {
            GUILayout.Label("No settings match.", s_muted);
        }
        else if (!selectedShown)
        {
            // If the search hides the selected mod, selection moves to the first one that matches.
            // When nothing matches, s_selected is left alone.
            s_selected = first;
        }
        GUILayout.EndScrollView();
    }

    private static void DrawEntries(Snapshot snap, string query)
    {
        s_entries = GUILayout.BeginScrollView(s_entries);

        // FindSelected falls back to the first plugin, which can differ from the first visible
        // one.
        var plugin = FindSelected(snap);
        if (plugin == null)
        {
            GUILayout.Label("Pick a mod. Only mods that are loaded have settings here.", s_muted);
            GUILayout.EndScrollView();
            return;
        }

        GUILayout.Label(plugin.Name + "   " + plugin.Version, s_title);
        GUILayout.Label(plugin.Guid, s_muted);

        string lastSection = null;
        // When the search matches the mod's name or Guid, every entry shows. Otherwise only
        // matching entries show. An empty search counts as a name match.
        bool nameHit = NameHit(plugin, query);
        for (int i = 0; i < plugin.Entries.Count; i++)
        {
            var entry = plugin.Entries[i];
            bool hit = nameHit || EntryHit(entry, query);
            if (!hit)
            {
                continue;
            }

            if (entry.Section != lastSection)
            {
                lastSection = entry.Section;
                GUILayout.Space(8f);
                GUILayout.Label(lastSection, s_section);
            }

            DrawEntry(plugin, entry, snap.CanPush);
        }

        GUILayout.EndScrollView();
    }

    /// <summary>
    /// Draft handling follows the same rule as in DrawKey, keyed by Guid, section and key.
    /// </summary>
    private static void DrawEntry(PluginSlice plugin, EntrySlice entry, bool canPush)
    {
        string id = DraftId(plugin.Guid, entry.Section, entry.Key);
        string cur;
        if (!s_draft.TryGetValue(id, out cur) || (!s_dirty.Contains(id) && cur != entry.Value))
        {
            if (!s_dirty.Contains(id))
            {
                cur = entry.Value ?? "";
                s_draft[id] = cur;
            }
        }

        GUILayout.BeginVertical(GUI.skin.box);
        GUILayout.BeginHorizontal();
        GUILayout.Label(entry.Key, s_title, GUILayout.ExpandWidth(false));
        if (entry.Local)
        {
            GUILayout.Label("this computer", s_badgeLocal, GUILayout.ExpandWidth(false));
        }
        else
        {
            GUILayout.Label("shared", s_badge, GUILayout.ExpandWidth(false));
        }
        GUILayout.FlexibleSpace();
        GUILayout.Label(entry.Type ?? "", s_muted, GUILayout.ExpandWidth(false));
        GUILayout.EndHorizontal();

        if (!string.IsNullOrEmpty(entry.Description))
        {
            GUILayout.Label(entry.Description, s_muted);
        }

        if (entry.ReadOnly)
        {
            // Read-only entries show their value as plain text, plus the reason, or "read only"
            // when none is given.
            GUILayout.Label(entry.Value, s_field);
            GUILayout.Label(entry.ReadOnlyReason ?? "read only", s_muted);
            GUILayout.EndVertical();
            return;
        }

        // An entry is pushed only when the snapshot allows it, the checkbox is on and the entry is
        // not local. Local entries always save on this machine.
        bool push = canPush && s_pushShared && !entry.Local;

        if (entry.Kind == "bool")
        {
            // Only "true", in any case, counts as on. Pressing the button sends the opposite as
            // "true" or "false".
            bool on = string.Equals(entry.Value, "true", StringComparison.OrdinalIgnoreCase);
            GUI.backgroundColor = on ? Gold : Color.white;
            if (GUILayout.Button(on ? "On" : "Off", s_button, GUILayout.Width(88f)))
            {
                Submit(plugin.Guid, entry.Section, entry.Key, on ? "false" : "true", push);
            }
            GUI.backgroundColor = Color.white;
        }
        else if (entry.Kind == "choice" && entry.Choices != null && entry.Choices.Count > 0 && entry.Choices.Count <= 16)
        {
            // When the draft is not among the choices, the index is -1 and no button is
            // highlighted. A pick is sent at once, without a draft.
            int index = entry.Choices.IndexOf(cur);
            int picked = GUILayout.SelectionGrid(index, entry.Choices.ToArray(), 2, s_button);
            if (picked >= 0 && picked != index && picked < entry.Choices.Count)
            {
                Submit(plugin.Guid, entry.Section, entry.Key, entry.Choices[picked], push);
            }
        }
        else
        {
            GUI.SetNextControlName(id);
            string next = GUILayout.TextField(cur ?? "", s_field);
            if (next != cur)
            {
                s_draft[id] = next;
                s_dirty.Add(id);
                cur = next;
            }

            if (!string.IsNullOrEmpty(entry.Min) || !string.IsNullOrEmpty(entry.Max))
            {
                // Shown when either bound exists. A missing bound prints as empty text.
                GUILayout.Label("Range " + entry.Min + " to " + entry.Max, s_muted);
            }

            GUILayout.BeginHorizontal();
            if (GUILayout.Button(push ? "Save for everyone" : "Save here", s_button, GUILayout.Width(160f)))
            {
                Submit(plugin.Guid, entry.Section, entry.Key, cur ?? "", push);
                s_dirty.Remove(id);
            }
            if (GUILayout.Button("Reset", s_button, GUILayout.Width(72f)))
            {
                // Sends DefaultValue, or empty when there is none, and sets the draft to match so
                // the field shows it at once.
                Submit(plugin.Guid, entry.Section, entry.Key, entry.DefaultValue ?? "", push);
                s_draft[id] = entry.DefaultValue ?? "";
                s_dirty.Remove(id);
            }
            GUILayout.EndHorizontal();
        }

        if (entry.Local && !string.IsNullOrEmpty(entry.LocalReason))
        {
            GUILayout.Label(entry.LocalReason, s_muted);
        }

        GUILayout.EndVertical();
    }

    /// <summary>
    /// Works like SubmitKey, but targets a mod entry by Guid, section and key, and the caller
    /// decides whether to push.
    /// </summary>
    private static void Submit(string guid, string section, string key, string value, bool push)
    {
        var c = new Authority.Change { Id = Guid.NewGuid().ToString("N"), Guid = guid, Section = section, Key = key, Value = value ?? "" };
        c.Push = push;
        Authority.Prepare(c.Id);
        Authority.Begin(c);
        s_snap = null;
    }

    /// <summary>
    /// Rereads the catalog at most every 0.4 seconds of unscaled time, because DrawWindow runs for
    /// several IMGUI events every frame.
    /// </summary>
    private static Snapshot Current()
    {
        if (s_snap == null || Time.unscaledTime - s_snapAt > 0.4f)
        {
            s_snap = Catalog.Read();
            s_snapAt = Time.unscaledTime;
        }
        return s_snap;
    }

    /// <summary>
    /// Returns the selected plugin, or else the first one, or null when the list is empty.
    /// </summary>
    private static PluginSlice FindSelected(Snapshot snap)
    {
        for (int i = 0; i < snap.Plugins.Count; i++)
        {
            if (snap.Plugins[i].Guid == s_selected)
            {
                return snap.Plugins[i];
            }
        }
        return snap.Plugins.Count > 0 ? snap.Plugins[0] : null;
    }

    /// <summary>
    /// Keeps the plugin when the search is empty, when its name or Guid matches, or when any of its
    /// entries matches.
    /// </summary>
    private static bool PluginVisible(PluginSlice plugin, string query)
    {
        if (query.Length == 0)
        {
            return true;
        }
        if (NameHit(plugin, query))
        {
            return true;
        }
        for (int i = 0; i < plugin.Entries.Count; i++)
        {
            if (EntryHit(plugin.Entries[i], query))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Counts the same way DrawEntries filters: all entries on a name match, otherwise only the
    /// entries that match.
    /// </summary>
    private static int CountShown(PluginSlice plugin, string query)
    {
        if (query.Length == 0 || NameHit(plugin, query))
        {
            return plugin.Entries.Count;
        }
        int shown = 0;
        for (int i = 0; i < plugin.Entries.Count; i++)
        {
            if (EntryHit(plugin.Entries[i], query))
            {
                shown++;
            }
        }
        return shown;
    }

    /// <summary>
    /// Returns true on an empty search, which is how DrawEntries shows everything when nothing has
    /// been typed.
    /// </summary>
    private static bool NameHit(PluginSlice plugin, string query)
    {
        if (query.Length == 0)
        {
            return true;
        }
        return Contains(plugin.Name, query) || Contains(plugin.Guid, query);
    }

    /// <summary>
    /// Values are not searched here, while KeyHit does search them.
    /// </summary>
    private static bool EntryHit(EntrySlice entry, string query)
    {
        return Contains(entry.Section, query) || Contains(entry.Key, query) || Contains(entry.Description, query);
    }

    /// <summary>
    /// Case-insensitive substring test. Null text never matches, and an empty query matches any
    /// non-null text.
    /// </summary>
    private static bool Contains(string text, string query)
    {
        return text != null && text.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// The separator keeps parts apart, so ("ab","c") and ("a","bc") give different ids, as long as
    /// no part itself contains U+001F.
    /// </summary>
    private static string DraftId(string guid, string section, string key)
    {
        return guid + "\u001F" + section + "\u001F" + key;
    }

    /// <summary>
    /// Runs once, on the first Draw, because GUI.skin is only usable inside an OnGUI pass. The flag
    /// is set before building.
    /// </summary>
    private static void EnsureStyles()
    {
        if (s_styles)
        {
            return;
        }
        s_styles = true;

        s_white = Solid(Color.white);
        s_obsidian = Solid(new Color(0.086f, 0.102f, 0.125f, 0.98f));
        s_panel = Solid(new Color(0.114f, 0.133f, 0.165f, 1f));
        s_gold = Solid(Gold);
        s_line = Solid(new Color(0.169f, 0.192f, 0.231f, 1f));

        // Starts from the skin's window style, with a flat dark background and a zero border so
        // nothing is sliced.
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

        // The selected look uses dark text on gold, and hovering keeps it unchanged.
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

    /// <summary>
    /// A 1 by 1 texture that IMGUI stretches to fill. Apply uploads the pixel so it can be drawn.
    /// </summary>
    private static Texture2D Solid(Color color)
    {
        var tex = new Texture2D(1, 1);
        tex.SetPixel(0, 0, color);
        tex.Apply();
        return tex;
    }

    private static void Destroy(ref Texture2D texture)
    {
        // Textures belong to the engine, not the garbage collector, so each one is freed here.
        if (texture != null)
        {
            UnityEngine.Object.Destroy(texture);
        }
        // Nulling the caller's field makes a second Shutdown harmless and lets EnsureStyles create
        // the texture again.
        texture = null;
    }
}
