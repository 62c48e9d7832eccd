/*
 * Reads the [Login] section for the stored procedure name, the process name and the
 * offline-preview flag, using defaults for missing or blank keys. Load throws when the file is
 * missing. The process name is validated once at load, while the procedure name is validated each
 * time GetProcedureName is called. Both are limited to small character sets because they are sent
 * as command text and as a parameter.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace Housing.Services;

public sealed class LoginSettings
{
    private const string DefaultProcedure = "dbo.CheckOperator";
    private const string DefaultProcessName = "Housing";

    public string Procedure { get; set; } = DefaultProcedure;
    public string ProcessName { get; set; } = DefaultProcessName;
    public bool OfflinePreview { get; set; }

    public static LoginSettings Load(string filePath)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Database.ini file was not found.", filePath);
        }

        var values = IniFile.LoadSection(filePath, "Login");
        return new LoginSettings
        {
            Procedure = GetString(values, "Procedure", DefaultProcedure),
            ProcessName = GetProcessName(values),
            OfflinePreview = GetBool(values, "OfflinePreview", false)
        };
    }

    public string GetProcedureName()
    {
        // Allows one to three dot-separated parts, such as "db.dbo.Proc"; empty parts are removed,
        // so ".Proc" becomes "Proc", but "db..Proc" keeps its empty schema part, which stands for
        // the default schema.
        var parts = Procedure.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Zero parts (for example "" or "..") or more than three parts throw. A part with other
        // characters, such as "dbo.Check-Op", also throws.
        if (parts.Length is > 3 or 0 || parts.Any(part => !IsSqlIdentifier(part)))
        {
            throw new InvalidOperationException("Check Database.ini [Login] Procedure value.");
        }

        // Takes the ".." path only for three raw segments with an empty middle, such as
        // "db..Proc"; "dbo.CheckOperator" simply rejoins as "dbo.CheckOperator".
        var keepsDefaultSchema = Procedure.Split('.', StringSplitOptions.TrimEntries) is [_, "", _] && parts.Length == 2;
        return string.Join(keepsDefaultSchema ? ".." : ".", parts);
    }

    private static string GetProcessName(Dictionary<string, string> values)
    {
        var processName = GetString(values, "ProcessName", DefaultProcessName);
        // Allows 1 to 30 letters, digits, underscores, spaces or hyphens. The 30 matches the
        // NVarChar(30) @ProcessName parameter in LoginAccountRepository, and a bad value makes
        // Load throw.
        if (!Regex.IsMatch(processName, "^[A-Za-z0-9_ -]{1,30}$"))
        {
            throw new InvalidOperationException("Check Database.ini [Login] ProcessName value.");
        }

        return processName;
    }

    private static string GetString(Dictionary<string, string> values, string key, string defaultValue)
    {
        // A whitespace-only value counts as missing and takes the default.
        return values.TryGetValue(key, out var raw) && !string.IsNullOrWhiteSpace(raw)
            ? raw.Trim()
            : defaultValue;
    }

    private static bool GetBool(Dictionary<string, string> values, string key, bool defaultValue)
    {
        if (!values.TryGetValue(key, out var raw) || string.IsNullOrWhiteSpace(raw))
        {
            return defaultValue;
        }

        // Matching ignores case, and an unrecognised value such as "maybe" quietly returns the
        // default instead of throwing.
        return raw.Trim().ToUpperInvariant() switch
        {
            "1" or "YES" or "TRUE" or "ON" => true,
            "0" or "NO" or "FALSE" or "OFF" => false,
            _ => defaultValue
        };
    }

    private static bool IsSqlIdentifier(string value)
    {
        // A part must start with a letter or underscore, so bracketed names and names with '@',
        // '#' or '$' are rejected.
        return Regex.IsMatch(value, "^[A-Za-z_][A-Za-z0-9_]*$");
    }
}
