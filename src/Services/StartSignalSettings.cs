using System;
using System.Collections.Generic;
using System.IO;

namespace Housing.Services;

/// <summary>
/// NI-6501 start button settings, read from the [StartSignal] section of Hardware.ini.
/// Missing or unparsable keys fall back to the property defaults.
/// </summary>
public sealed class StartSignalSettings
{
    public bool Enabled { get; set; }

    public string PhysicalChannel { get; set; } = string.Empty;

    /// <summary>
    /// ActiveLevel=High or Low in the file; High means the button reads as a high line.
    /// </summary>
    public bool ActiveHigh { get; set; } = true;

    public bool RequireInactiveBeforeStart { get; set; } = true;

    public int TimeoutMilliseconds { get; set; }

    public int PollIntervalMilliseconds { get; set; } = 20;

    public int PostSignalDelayMilliseconds { get; set; }

    public static StartSignalSettings Load(string filePath)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Hardware.ini 파일을 찾을 수 없습니다.", filePath);
        }

        var values = IniFile.LoadSection(filePath, "StartSignal");
        return new StartSignalSettings
        {
            Enabled = GetBool(values, "Enabled", false),
            PhysicalChannel = GetString(values, "PhysicalChannel", string.Empty),
            ActiveHigh = GetActiveHigh(values, "ActiveLevel", true),
            RequireInactiveBeforeStart = GetBool(values, "RequireInactiveBeforeStart", true),
            TimeoutMilliseconds = GetInt(values, "TimeoutMilliseconds", 0),
            PollIntervalMilliseconds = GetInt(values, "PollIntervalMilliseconds", 20),
            PostSignalDelayMilliseconds = GetInt(values, "PostSignalDelayMilliseconds", 0)
        };
    }

    public bool IsActive(bool lineHigh)
    {
        return lineHigh == ActiveHigh;
    }

    private static string GetString(Dictionary<string, string> values, string key, string defaultValue)
    {
        if (!values.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
        {
            return defaultValue;
        }

        return value.Trim();
    }

    private static int GetInt(Dictionary<string, string> values, string key, int defaultValue)
    {
        return values.TryGetValue(key, out var value) && int.TryParse(value, out var result)
            ? result
            : defaultValue;
    }

    private static bool GetBool(Dictionary<string, string> values, string key, bool defaultValue)
    {
        if (!values.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
        {
            return defaultValue;
        }

        return value.Trim().ToUpperInvariant() switch
        {
            "TRUE" or "YES" or "ON" or "1" => true,
            "FALSE" or "NO" or "OFF" or "0" => false,
            _ => defaultValue
        };
    }

    private static bool GetActiveHigh(Dictionary<string, string> values, string key, bool defaultValue)
    {
        if (!values.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
        {
            return defaultValue;
        }

        return value.Trim().ToUpperInvariant() switch
        {
            "HIGH" => true,
            "LOW" => false,
            _ => defaultValue
        };
    }
}
