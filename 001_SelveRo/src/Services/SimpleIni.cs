/*
 * Keeps .ini content as ordered sections of key/value pairs and writes it back in that order.
 * Three collections share one invariant, kept by EnsureSection: a section is in _sectionOrder
 * exactly when it has entries in _values and _keyOrder. Load and Set fill them, Get and Entries
 * read them, Remove, MoveFirst and ClearSection edit them, and Save walks _sectionOrder and
 * _keyOrder to rebuild the text.
 */
using System.Text;

namespace SelveRo.Services;

/// <summary>
/// Small .ini reader/writer. Comments (;) and blank lines are skipped on load and not re-written.
/// </summary>
public sealed class SimpleIni
{
    readonly List<string> _sectionOrder = new();
    /// <summary>
    /// Per-section keys in write order, stored with the casing each key first had, since the
    /// dictionaries ignore case.
    /// </summary>
    readonly Dictionary<string, List<string>> _keyOrder = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Dictionary<string, string>> _values = new(StringComparer.OrdinalIgnoreCase);

    public static SimpleIni Load(string path)
    {
        var ini = new SimpleIni();
        if (!File.Exists(path)) return ini;
        string? currentSection = null;
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#')) continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                currentSection = line[1..^1].Trim();
                ini.EnsureSection(currentSection);
                continue;
            }
            var eq = line.IndexOf('=');
            // A line with no '=' or starting with '=' is skipped, as is any pair before the first
            // section header. Only the first '=' splits, so "a=b=c" gives key "a" and value "b=c".
            if (eq <= 0 || currentSection == null) continue;
            var key = line[..eq].Trim();
            var value = line[(eq + 1)..].Trim();
            ini.Set(currentSection, key, value);
        }
        return ini;
    }

    public void Set(string section, string key, string value)
    {
        EnsureSection(section);
        var sec = _values[section];
        // A repeated key overwrites its value but keeps its first position and casing.
        if (!sec.ContainsKey(key)) _keyOrder[section].Add(key);
        sec[key] = value;
    }

    public string? Get(string section, string key)
        => _values.TryGetValue(section, out var sec) && sec.TryGetValue(key, out var v) ? v : null;

    /// <summary>Removes every key in a named section.</summary>
    public void ClearSection(string section)
    {
        // The section also leaves the write order, so Save emits no header for it; a later Set
        // recreates it at the end.
        _sectionOrder.RemoveAll(s => s.Equals(section, StringComparison.OrdinalIgnoreCase));
        _keyOrder.Remove(section);
        _values.Remove(section);
    }

    public IReadOnlyList<KeyValuePair<string, string>> Entries(string section)
        => _values.TryGetValue(section, out var bag)
            ? _keyOrder[section].Select(key => new KeyValuePair<string, string>(key, bag[key])).ToArray()
            : Array.Empty<KeyValuePair<string, string>>();

    /// <summary>Removes one key while preserving the relative order of the others.</summary>
    public bool Remove(string section, string key)
    {
        if (!_values.TryGetValue(section, out var bag) || !bag.Remove(key)) return false;
        // Matched without case because the stored key may differ in casing from the argument.
        _keyOrder[section].RemoveAll(existing =>
            existing.Equals(key, StringComparison.OrdinalIgnoreCase));
        return true;
    }

    /// <summary>Moves one key to the beginning of its section.</summary>
    public void MoveFirst(string section, string key)
    {
        if (!_keyOrder.TryGetValue(section, out var keys)) return;
        var existing = keys.FirstOrDefault(item => item.Equals(key, StringComparison.OrdinalIgnoreCase));
        if (existing == null) return;
        keys.Remove(existing);
        keys.Insert(0, existing);
    }

    public void Save(string path)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var sb = new StringBuilder();
        foreach (var section in _sectionOrder)
        {
            if (sb.Length > 0) sb.AppendLine();
            sb.Append('[').Append(section).AppendLine("]");
            foreach (var key in _keyOrder[section])
            {
                // Keys shorter than 12 characters are padded so '=' lines up: "user" gets 8
                // spaces, giving "user        = value"; longer keys get one space.
                var pad = key.Length < 12 ? new string(' ', 12 - key.Length) : " ";
                sb.Append(key).Append(pad).Append("= ").AppendLine(_values[section][key]);
            }
        }
        // When the ashita.boot section has a non-blank command value, the text is written through
        // PrivateFiles instead of AtomicFile.
        if (!string.IsNullOrWhiteSpace(Get("ashita.boot", "command")))
            PrivateFiles.WriteText(path, sb.ToString());
        else
            AtomicFile.WriteText(path, sb.ToString());
    }

    private void EnsureSection(string section)
    {
        if (_values.ContainsKey(section)) return;
        _sectionOrder.Add(section);
        _values[section] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        _keyOrder[section] = new List<string>();
    }
}
