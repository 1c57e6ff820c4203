using System;
using System.Collections.Generic;

namespace Lawspeaker
{
    // The key stores behind the window's Standard keys, Global keys and Player keys tabs. World
    // keys are the game's global keys; player keys are the local character's unique keys. A key
    // is held as "name" when it is a plain flag, or as "name value" when it carries a value.
    public static class WorldKeys
    {
        private sealed class Standard
        {
            public readonly string Name;
            public readonly string Label;
            public readonly string Group;
            public readonly string Kind;
            public readonly string Description;

            public Standard(string name, string label, string group, string kind, string description)
            {
                Name = name;
                Label = label;
                Group = group;
                Kind = kind;
                Description = description;
            }
        }

        private const string Boss = "Set once this boss is defeated.";

        // The keys the game itself sets. Rows of one group stay together so the window prints one
        // header for each group.
        private static readonly Standard[] Table = new Standard[]
        {
            new Standard("defeated_eikthyr", "Eikthyr", "Bosses", "bool", Boss),
            new Standard("defeated_gdking", "The Elder", "Bosses", "bool", Boss),
            new Standard("defeated_bonemass", "Bonemass", "Bosses", "bool", Boss),
            new Standard("defeated_dragon", "Moder", "Bosses", "bool", Boss),
            new Standard("defeated_goblinking", "Yagluth", "Bosses", "bool", Boss),
            new Standard("defeated_queen", "The Queen", "Bosses", "bool", Boss),
            new Standard("defeated_fader", "Fader", "Bosses", "bool", Boss),
            new Standard("nomap", "No map", "World modifiers", "bool", "Players have no map."),
            new Standard("noportals", "No portals", "World modifiers", "bool", "Portals cannot be built."),
            new Standard("nobuildcost", "No build cost", "World modifiers", "bool", "Building costs nothing."),
            new Standard("passivemobs", "Passive enemies", "World modifiers", "bool", "Enemies do not attack first."),
            new Standard("playerdamage", "Player damage", "World modifiers", "text", "Damage that players deal, in percent."),
            new Standard("enemydamage", "Enemy damage", "World modifiers", "text", "Damage that enemies deal, in percent.")
        };

        public static void Describe(Snapshot snap)
        {
            List<string> world = ZoneSystem.instance != null ? ZoneSystem.instance.GetGlobalKeys() : new List<string>();
            Player player = Player.m_localPlayer;
            snap.HasPlayer = player != null;
            snap.StandardBlurb = "The keys the game sets itself: bosses defeated and world modifiers.";
            snap.GlobalBlurb = "Every key this world holds. They are shared with everyone in it.";
            snap.PlayerBlurb = "The keys this character holds. They stay on this character.";

            snap.StandardKeys = new List<KeySlice>();
            for (int i = 0; i < Table.Length; i++)
                snap.StandardKeys.Add(Slice(Table[i].Name, Held(world, Table[i].Name)));

            // Standard keys come first in table order, so their groups stay together; the rest
            // follow by name under "Custom".
            snap.GlobalKeys = new List<KeySlice>();
            for (int i = 0; i < Table.Length; i++)
            {
                string held = Held(world, Table[i].Name);
                if (held != null) snap.GlobalKeys.Add(Slice(Table[i].Name, held));
            }
            snap.GlobalKeys.AddRange(Custom(world));
            snap.PlayerKeys = player != null ? Custom(player.GetUniqueKeys()) : new List<KeySlice>();
        }

        // Null when the change may go ahead, or else the reason it may not.
        public static string Validate(string store, string key, string value, bool push)
        {
            if (string.IsNullOrEmpty(key)) return "the key is missing";
            if (key.Length > SettingPolicy.MaxNameLength) return "the key is too long";
            for (int i = 0; i < key.Length; i++)
            {
                // A space would split the name from its value when the key is read back.
                if (char.IsWhiteSpace(key[i]) || char.IsControl(key[i]))
                    return "the key contains white space or a control character";
            }
            value = value ?? "";
            if (value.Length > SettingPolicy.MaxValueLength) return "the value is too long";
            for (int i = 0; i < value.Length; i++)
            {
                if (char.IsControl(value[i])) return "the value contains a control character";
            }
            if (store == "standard" && Find(key) == null) return "that is not a standard key";
            if (SettingPolicy.IsWorldKey(store))
                return ZoneSystem.instance == null ? "Not in a world." : null;
            return Player.m_localPlayer == null ? "No character is loaded." : null;
        }

        // An empty value removes the key, "true" sets it plain, and any other value is held with it.
        public static string Commit(string store, string key, string value)
        {
            value = value ?? "";
            string held = value == "true" ? key : key + " " + value;
            if (SettingPolicy.IsWorldKey(store))
            {
                ZoneSystem zone = ZoneSystem.instance;
                if (zone == null) return "Not in a world.";
                if (value.Length == 0) zone.RemoveGlobalKey(key);
                else zone.SetGlobalKey(held);
                return null;
            }

            Player player = Player.m_localPlayer;
            if (player == null) return "No character is loaded.";
            // Unique keys are matched whole, so the old form of the key is removed first.
            List<string> keys = new List<string>(player.GetUniqueKeys());
            for (int i = 0; i < keys.Count; i++)
            {
                if (string.Equals(NameOf(keys[i]), key, StringComparison.OrdinalIgnoreCase)) player.RemoveUniqueKey(keys[i]);
            }
            if (value.Length > 0) player.AddUniqueKey(held);
            return null;
        }

        private static List<KeySlice> Custom(List<string> keys)
        {
            List<KeySlice> list = new List<KeySlice>();
            for (int i = 0; i < keys.Count; i++)
            {
                if (Find(NameOf(keys[i])) == null) list.Add(Slice(NameOf(keys[i]), keys[i]));
            }
            list.Sort(delegate (KeySlice a, KeySlice b)
            {
                return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
            return list;
        }

        // held is the key as the store holds it, or null when it is not set.
        private static KeySlice Slice(string name, string held)
        {
            Standard known = Find(name);
            int space = held == null ? -1 : held.IndexOf(' ');
            KeySlice row = new KeySlice();
            row.Name = name;
            row.Label = known != null ? known.Label : name;
            row.Group = known != null ? known.Group : "Custom";
            row.Kind = known != null ? known.Kind : (space >= 0 ? "text" : "bool");
            row.Description = known != null ? known.Description : "";
            row.On = held != null;
            row.Value = space >= 0 ? held.Substring(space + 1) : "";
            return row;
        }

        private static string Held(List<string> keys, string name)
        {
            for (int i = 0; i < keys.Count; i++)
            {
                if (string.Equals(NameOf(keys[i]), name, StringComparison.OrdinalIgnoreCase)) return keys[i];
            }
            return null;
        }

        private static Standard Find(string name)
        {
            for (int i = 0; i < Table.Length; i++)
            {
                if (string.Equals(Table[i].Name, name, StringComparison.OrdinalIgnoreCase)) return Table[i];
            }
            return null;
        }

        private static string NameOf(string held)
        {
            int space = held.IndexOf(' ');
            return space >= 0 ? held.Substring(0, space) : held;
        }
    }
}
