/*
 * Data shapes for a settings snapshot: Snapshot holds the role fields that Authority.Describe
 * fills, plus lists of plugins with their config entries and three groups of keys.
 */
using System.Collections.Generic;

namespace Lawspeaker
{
    /// <summary>
    /// Role, RoleLabel, CanPush, InWorld and Dedicated are the fields Authority.Describe sets from
    /// the network state.
    /// </summary>
    public sealed class Snapshot
    {
        public string Role { get; set; }
        public string RoleLabel { get; set; }
        public bool CanPush { get; set; }
        public bool InWorld { get; set; }
        public bool Dedicated { get; set; }
        public bool HasPlayer { get; set; }
        public string StandardBlurb { get; set; }
        public string GlobalBlurb { get; set; }
        public string PlayerBlurb { get; set; }
        public List<PluginSlice> Plugins { get; set; }
        public List<KeySlice> StandardKeys { get; set; }
        public List<KeySlice> GlobalKeys { get; set; }
        public List<KeySlice> PlayerKeys { get; set; }
    }

    /// <summary>
    /// One entry in the StandardKeys, GlobalKeys or PlayerKeys list of a Snapshot.
    /// </summary>
    public sealed class KeySlice
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string Group { get; set; }
        public string Kind { get; set; }
        public string Value { get; set; }
        public bool On { get; set; }
        public bool ReadOnly { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// One plugin listed in Snapshot.Plugins, with its config entries.
    /// </summary>
    public sealed class PluginSlice
    {
        public string Guid { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public List<EntrySlice> Entries { get; set; }
    }

    /// <summary>
    /// One config entry. Min, Max and Step are strings like Value, and the Local and ReadOnly flags
    /// each have a matching reason string.
    /// </summary>
    public sealed class EntrySlice
    {
        public string Section { get; set; }
        public string Key { get; set; }
        public string Type { get; set; }
        public string Kind { get; set; }
        public string Value { get; set; }
        public string DefaultValue { get; set; }
        public string Description { get; set; }
        public bool Local { get; set; }
        public string LocalReason { get; set; }
        public bool ReadOnly { get; set; }
        public string ReadOnlyReason { get; set; }
        public List<string> Choices { get; set; }
        public string Min { get; set; }
        public string Max { get; set; }
        public string Step { get; set; }
    }
}
