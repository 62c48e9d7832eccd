/*
 * Reads database connection parameters from the Database section of an INI file. The server,
 * database, user and password each accept alternative key names. Unlike the hardware settings
 * loaders, booleans and integers are parsed strictly and throw on unrecognised text.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Housing.Services;

public sealed class DatabaseSettings
{
    public string Ip { get; set; } = string.Empty;
    public string Database { get; set; } = string.Empty;
    public string DbId { get; set; } = string.Empty;
    public string DbPw { get; set; } = string.Empty;
    public bool Encrypt { get; set; } = true;
    public bool TrustServerCertificate { get; set; } = true;
    public int Timeout { get; set; } = 5;

    public static DatabaseSettings Load(string filePath)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Database.ini 파일을 찾을 수 없습니다.", filePath);
        }

        var values = IniFile.LoadSection(filePath, "Database");
        var settings = new DatabaseSettings();
        settings.Ip = GetValue(values, "IP", "Server");
        settings.Database = GetValue(values, "Database", "DB");
        settings.DbId = GetValue(values, "DbId", "UserId", "ID");
        settings.DbPw = GetValue(values, "DbPw", "Password", "PW");
        settings.Encrypt = GetBool(values, true, "Encrypt");
        settings.TrustServerCertificate = GetBool(values, true, "TrustServerCertificate");
        settings.Timeout = GetInt(values, 5, "Timeout");
        return settings;
    }

    /// <summary>
    /// Tries the keys in order and returns the first one present, trimmed, even if its value is
    /// blank. A blank IP with a filled Server therefore still yields empty. No matching key gives
    /// an empty string.
    /// </summary>
    private static string GetValue(Dictionary<string, string> values, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (values.TryGetValue(key, out var value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    private static bool GetBool(Dictionary<string, string> values, bool defaultValue, params string[] keys)
    {
        var value = GetValue(values, keys);
        // bool.Parse accepts only true or false in any case, so "yes" or "1" throws
        // FormatException. A blank or missing value uses defaultValue.
        return string.IsNullOrWhiteSpace(value) ? defaultValue : bool.Parse(value);
    }

    private static int GetInt(Dictionary<string, string> values, int defaultValue, params string[] keys)
    {
        var value = GetValue(values, keys);
        // int.Parse throws FormatException on text such as "5s", and OverflowException for values
        // beyond the int range.
        return string.IsNullOrWhiteSpace(value) ? defaultValue : int.Parse(value);
    }
}
