using System;

namespace Lawspeaker
{
    // What Lawspeaker allows the world to change, kept free of BepInEx so the limits can be tested on
    // their own. Key bindings, a plugin's window and web settings, and Lawspeaker's own settings
    // belong to the one computer they are set on.
    public static class SettingPolicy
    {
        // Our own settings stay on this computer; they are never shared.
        public const string OwnGuid = "com.elvotia.lawspeaker";
        public const string OwnVersion = "1.0.0";

        // Long enough for real names, short enough that nothing here can be used to flood a client.
        public const int MaxNameLength = 180;
        public const int MaxValueLength = 4000;

        // Why a setting may not join the share, or null when it may. Decided by type and identity,
        // never by reading the saved file.
        public static string LocalReason(string pluginGuid, string section, string key, string typeName)
        {
            // GUIDs are compared ignoring case, so any spelling of this plugin's GUID is kept
            // local.
            if (string.Equals(pluginGuid, OwnGuid, StringComparison.OrdinalIgnoreCase))
                return "Lawspeaker's own settings stay on this computer";
            // Type names are matched exactly, with no namespace.
            if (typeName == "KeyboardShortcut" || typeName == "KeyCode")
                return "Key bindings stay on this computer";
            if (LooksLikeWindow(section, key))
                return "Window and web settings stay on this computer";
            return null;
        }

        // The window's key tabs send "standard", "global" or "player"; anything else, empty
        // included, is a plugin entry.
        public static bool IsKeyStore(string store)
        {
            return IsWorldKey(store) || store == "player";
        }

        // Standard and global keys belong to the world and are shared; player keys stay on the
        // character.
        public static bool IsWorldKey(string store)
        {
            return store == "standard" || store == "global";
        }

        // Why one change may not be applied, or null when it may.
        public static string Reject(string pluginGuid, string section, string key, string value)
        {
            string why = CheckName("plugin", pluginGuid);
            if (why != null) return why;
            why = CheckName("section", section);
            if (why != null) return why;
            why = CheckName("key", key);
            if (why != null) return why;

            // Only a null value is refused here. An empty string passes and is applied as a value.
            if (value == null)
                return "the value is missing";
            if (value.Length > MaxValueLength)
                return "the value is too long";

            // Tabs and line breaks are allowed in values so multi-line text survives. Other
            // control characters are refused.
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (char.IsControl(c) && c != '\n' && c != '\r' && c != '\t')
                    return "the value contains a control character";
            }
            return null;
        }

        private static string CheckName(string label, string text)
        {
            // The name checks run in order, plugin, then section, then key, and only the first
            // problem is reported.
            if (string.IsNullOrEmpty(text))
                return "the " + label + " is missing";
            if (text.Length > MaxNameLength)
                return "the " + label + " is too long";
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // Line breaks inside a name would let one name smuggle another section or key.
                if (c == '\n' || c == '\r' || c == '\0' || char.IsControl(c))
                    return "the " + label + " contains a control character";
            }
            return null;
        }

        // Window size and place on screen, the panel's buttons, and any web access setting.
        private static bool LooksLikeWindow(string section, string key)
        {
            // Section and key are joined and lowered, then searched for substrings. For example,
            // section "UI" with key "WebPort" becomes "ui webport" and matches "webport". Any key
            // that merely contains a marker, like "PanelWidthMax", also counts as a window
            // setting.
            string words = (section + " " + key).ToLowerInvariant();
            string[] markers = new string[]
            {
                "hotkey", "webport", "enableweb", "guikey", "fontpercent",
                "panelwidth", "panelleft", "paneltop", "buttonoffset", "buttonwidth", "buttonheight"
            };
            for (int i = 0; i < markers.Length; i++)
                if (words.IndexOf(markers[i], StringComparison.Ordinal) >= 0)
                    return true;
            return false;
        }
    }
}
