/*
 * Keeps a short, most-recent-first list of values per login field and stores it as indented JSON.
 * Load does not throw: a missing, unreadable or malformed file gives an empty history. Remember
 * and Forget change only the in-memory data, and Save must be called to write it back.
 */
using System.IO;
using System.Text.Json;

namespace Housing.Services;

public sealed class LoginHistoryStore
{
    /// <summary>
    /// Caps each field's list; both Remember and GetValues apply it.
    /// </summary>
    private const int MaxHistoryCount = 3;

    private readonly string _filePath;
    private readonly LoginHistoryData _data;

    private LoginHistoryStore(string filePath, LoginHistoryData data)
    {
        _filePath = filePath;
        _data = data;
    }

    public static LoginHistoryStore Load(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return new LoginHistoryStore(filePath, new LoginHistoryData());
            }

            var json = File.ReadAllText(filePath);
            var data = JsonSerializer.Deserialize<LoginHistoryData>(json) ?? new LoginHistoryData();
            // Guards against a JSON file whose "Fields" is null, so the later lookups never see a
            // null dictionary.
            data.Fields ??= new Dictionary<string, List<string>>();
            return new LoginHistoryStore(filePath, data);
        }
        catch
        {
            return new LoginHistoryStore(filePath, new LoginHistoryData());
        }
    }

    public IReadOnlyList<string> GetValues(string fieldName)
    {
        if (!_data.Fields.TryGetValue(fieldName, out var values))
        {
            return Array.Empty<string>();
        }

        // Blank entries are filtered and the cap is applied again here, so a hand-edited file with
        // more entries still yields at most three.
        return values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Take(MaxHistoryCount)
            .ToArray();
    }

    public void Remember(string fieldName, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        if (!_data.Fields.TryGetValue(fieldName, out var values))
        {
            values = new List<string>();
            _data.Fields[fieldName] = values;
        }

        // Duplicates are matched case-insensitively and the new spelling moves to the front. For
        // example, [a, b, c] plus "b" gives [b, a, c], and then adding "d" gives [d, b, a] after
        // the trim below.
        values.RemoveAll(item => string.Equals(item, value, StringComparison.OrdinalIgnoreCase));
        values.Insert(0, value);
        if (values.Count > MaxHistoryCount)
        {
            values.RemoveRange(MaxHistoryCount, values.Count - MaxHistoryCount);
        }
    }

    /// <summary>
    /// Returns true only if at least one case-insensitive match was removed; a field left empty is
    /// deleted, so it disappears from the saved JSON.
    /// </summary>
    public bool Forget(string fieldName, string value)
    {
        if (string.IsNullOrWhiteSpace(value) || !_data.Fields.TryGetValue(fieldName, out var values))
        {
            return false;
        }

        var removedCount = values.RemoveAll(item => string.Equals(item, value, StringComparison.OrdinalIgnoreCase));
        if (values.Count == 0)
        {
            _data.Fields.Remove(fieldName);
        }

        return removedCount > 0;
    }

    public void Save()
    {
        // A bare file name has an empty directory part, so no directory is created for it.
        var directoryName = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrWhiteSpace(directoryName))
        {
            Directory.CreateDirectory(directoryName);
        }

        var json = JsonSerializer.Serialize(_data, new JsonSerializerOptions
        {
            WriteIndented = true
        });
        File.WriteAllText(_filePath, json);
    }

    private sealed class LoginHistoryData
    {
        public Dictionary<string, List<string>> Fields { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
