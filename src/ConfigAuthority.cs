/*
 * Makes a client run with the server's configuration values and keeps them in force until
 * restored. Entries from this plugin's config and, when present, the races plugin's config are
 * indexed by group, section and key. The server reloads changed files, edits single values and
 * serializes every entry into a sorted text snapshot. The client decodes that snapshot, requires
 * an identical key set, validates every value, then writes them without saving while recording its
 * own originals and the locked server values. The SettingChanged handler and Enforce put locked
 * values back, and Restore reverts originals and save flags; the applying flag keeps the handler
 * from reacting to these writes.
 */
using System; using System.Collections.Generic; using System.Globalization;
using System.IO; using System.Linq; using System.Text;
using BepInEx; using BepInEx.Bootstrap; using BepInEx.Configuration;
using UnityEngine;

namespace DalriFen;
public sealed class ConfigAuthority
{
    /// <summary>
    /// Keys have the form group, tab, Base64 section, tab, Base64 key; Decode rebuilds the same
    /// form.
    /// </summary>
    readonly Dictionary<string, ConfigEntryBase> entries = new Dictionary<string, ConfigEntryBase>();
    /// <summary>
    /// The client's own serialized value per entry, recorded only on the first Apply so later
    /// Applies keep the true originals.
    /// </summary>
    readonly Dictionary<ConfigEntryBase, string> originals = new Dictionary<ConfigEntryBase, string>();
    /// <summary>
    /// Server values as read back from each entry after setting, compared against in Changed and
    /// Enforce.
    /// </summary>
    readonly Dictionary<ConfigEntryBase, string> locked = new Dictionary<ConfigEntryBase, string>();
    /// <summary>
    /// Each file's SaveOnConfigSet before the first Apply, restored by Restore.
    /// </summary>
    readonly Dictionary<ConfigFile, bool> saveFlags = new Dictionary<ConfigFile, bool>();
    readonly List<ConfigFile> files = new List<ConfigFile>();
    /// <summary>
    /// Last write time seen per file, so ReloadServerFiles can skip unchanged files.
    /// </summary>
    readonly Dictionary<ConfigFile, DateTime> stamps = new Dictionary<ConfigFile, DateTime>();
    bool applying;
    bool active;
    public bool Received { get; private set; }
    public void Discover(BaseUnityPlugin owner)
    {
        AddFile("kag", owner.Config);
        if (Chainloader.PluginInfos.TryGetValue("com.nandor.racesofvalheim", out PluginInfo races))
        {
            BaseUnityPlugin racesInstance = races.Instance;
            if (racesInstance != null) AddFile("races", racesInstance.Config);
        }
    }
    static string Key(string group, string section, string key)
    {
        // Base64 keeps tabs or newlines inside a section or key from breaking the tab and newline
        // row format; section "Time" becomes "VGltZQ==".
        return group + "\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes(section)) + "\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes(key));
    }
    void AddFile(string group, ConfigFile file)
    {
        // A file is subscribed only once, while its entries are indexed again on every call.
        if (!files.Contains(file))
        {
            files.Add(file);
            file.SettingChanged += Changed;
        }
        foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in file)
            entries[Key(group, pair.Key.Section, pair.Key.Key)] = pair.Value;
    }
    public bool Manages(ConfigFile file) => files.Contains(file);
    public void ReloadServerFiles(bool force)
    {
        foreach (ConfigFile file in files)
        {
            DateTime stamp = File.GetLastWriteTimeUtc(file.ConfigFilePath);
            // A file with no stamp yet is always reloaded; the stamp is read again after the
            // reload.
            if (!force && stamps.TryGetValue(file, out DateTime previous) && previous == stamp) continue;
            file.Reload();
            stamps[file] = File.GetLastWriteTimeUtc(file.ConfigFilePath);
        }
    }
    public void SetServerValue(string group, string section, string key, string value)
    {
        if (!entries.TryGetValue(Key(group, section, key), out ConfigEntryBase entry)) throw new FormatException("Unknown configuration entry");
        // Reject syntax that would poison the whole snapshot.
        TomlTypeConverter.ConvertToValue(value, entry.SettingType);
        entry.SetSerializedValue(value);
        entry.ConfigFile.Save();
    }
    public string Snapshot()
    {
        // Explicitly ordinal: client ordering must not depend on the client culture/ICU.
        StringBuilder text = new StringBuilder("KAGCFG2\n");
        foreach (KeyValuePair<string, ConfigEntryBase> pair in entries.OrderBy(p => p.Key, StringComparer.Ordinal))
            text.Append(pair.Key).Append('\t')
                .Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(pair.Value.GetSerializedValue()))).Append('\n');
        string packet = text.ToString();
        // All content is ASCII, so this character count equals the byte count.
        if (packet.Length > 1048576) throw new InvalidOperationException("Server configuration exceeds 1 MiB");
        return packet;
    }
    public static Dictionary<string, string> Decode(string text)
    {
        if (text == null || text.Length > 1048576 || !text.StartsWith("KAGCFG2\n", StringComparison.Ordinal)) throw new FormatException("Invalid configuration packet");
        Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);
        // Substring(8) skips the eight-character header including its newline; the trailing
        // newline yields an empty final row.
        foreach (string row in text.Substring(8).Split('\n'))
        {
            if (row.Length == 0) continue;
            string[] cells = row.Split('\t');
            if (cells.Length != 4 || (cells[0] != "kag" && cells[0] != "races")) throw new FormatException("Invalid config row");
            // Decodes section and key only so invalid Base64 throws a FormatException; the text is
            // discarded.
            Encoding.UTF8.GetString(Convert.FromBase64String(cells[1])); Encoding.UTF8.GetString(Convert.FromBase64String(cells[2]));
            string key = cells[0] + "\t" + cells[1] + "\t" + cells[2];
            if (result.ContainsKey(key)) throw new FormatException("Duplicate configuration key");
            result.Add(key, Encoding.UTF8.GetString(Convert.FromBase64String(cells[3])));
        }
        return result;
    }
    public void Apply(string text)
    {
        Dictionary<string, string> values = Decode(text);
        // Equal counts plus every local key present means the two key sets are identical.
        if (values.Count != entries.Count || entries.Keys.Any(k => !values.ContainsKey(k)))
            throw new InvalidOperationException("Server/client configuration schema differs. Install matching RacesOfValheim and KAG versions.");
        // Validate every value before exposing any half-applied config.
        foreach (KeyValuePair<string, string> pair in values) TomlTypeConverter.ConvertToValue(pair.Value, entries[pair.Key].SettingType);
        applying = true;
        try
        {
            foreach (ConfigFile file in files)
            {
                // Recorded only once, so a second Apply does not store the already disabled flag
                // as the original.
                if (!saveFlags.ContainsKey(file)) saveFlags[file] = file.SaveOnConfigSet;
                // Server values are not written into the client's config files.
                file.SaveOnConfigSet = false;
            }
            foreach (KeyValuePair<string, string> pair in values)
            {
                ConfigEntryBase entry = entries[pair.Key];
                if (!originals.ContainsKey(entry)) originals[entry] = entry.GetSerializedValue();
                // Reading back stores the entry's own serialized form, so later comparisons match
                // exactly.
                entry.SetSerializedValue(pair.Value); locked[entry] = entry.GetSerializedValue();
            }
            active = true; Received = true;
        }
        finally { applying = false; }
    }
    void Changed(object sender, SettingChangedEventArgs args)
    {
        // Ignores changes before any Apply and this class's own writes.
        if (!active || applying) return;
        if (!locked.TryGetValue(args.ChangedSetting, out string lockedValue)) return;
        if (args.ChangedSetting.GetSerializedValue() == lockedValue) return;
        applying = true;
        // Writes the locked value back; applying stops this write from re-entering the handler.
        try { args.ChangedSetting.SetSerializedValue(lockedValue); }
        finally { applying = false; }
    }
    public void Enforce()
    {
        if (!active) return;
        applying = true;
        try
        {
            // Saving is switched off again on each call before locked values are rewritten.
            foreach (ConfigFile file in files) file.SaveOnConfigSet = false;
            foreach (KeyValuePair<ConfigEntryBase, string> pair in locked)
                if (pair.Key.GetSerializedValue() != pair.Value) pair.Key.SetSerializedValue(pair.Value);
        }
        finally { applying = false; }
    }
    public void Restore()
    {
        active = false; Received = false; applying = true;
        try
        {
            // Originals are written while saving is still off, then the earlier save flags are
            // restored.
            foreach (KeyValuePair<ConfigEntryBase, string> original in originals) original.Key.SetSerializedValue(original.Value);
            foreach (KeyValuePair<ConfigFile, bool> flag in saveFlags) flag.Key.SaveOnConfigSet = flag.Value;
            originals.Clear(); locked.Clear(); saveFlags.Clear();
        }
        finally { applying = false; }
    }
}
