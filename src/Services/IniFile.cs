/*
 * Reads one named section of an INI-style text file into a case-insensitive key/value dictionary,
 * skipping blank lines, ';' and '#' comments, and lines without a key.
 */
using System.IO;

namespace Housing.Services;

public static class IniFile
{
    public static Dictionary<string, string> LoadSection(string filePath, string sectionName)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var inSection = false;
        foreach (var rawLine in File.ReadAllLines(filePath))
        {
            var line = rawLine.Trim();
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith(';') || line.StartsWith('#'))
            {
                continue;
            }

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                var name = line[1..^1].Trim();
                // Each section header resets the flag, so a later different section stops
                // collection and a repeated header for the wanted section resumes it.
                inSection = string.Equals(name, sectionName, StringComparison.OrdinalIgnoreCase);
                continue;
            }

            if (!inSection)
            {
                continue;
            }

            var separatorIndex = line.IndexOf('=');
            // An index of -1 (no '=') or 0 (empty key) skips the line. The split is at the first
            // '=', so "a=b=c" gives key "a" and value "b=c", and a later duplicate key overwrites
            // the earlier one.
            if (separatorIndex <= 0)
            {
                continue;
            }

            var key = line[..separatorIndex].Trim();
            var value = line[(separatorIndex + 1)..].Trim();
            values[key] = value;
        }

        return values;
    }
}
