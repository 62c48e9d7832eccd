/*
 * Holds the serial port parameters and the command strings sent to the board, read from the Board
 * section of an INI file. Load assigns a fresh instance key by key. Each getter returns its
 * default when the key is missing or blank, so the INI only needs the values that differ. The
 * private getters match the internal ones in BarcodeScannerSettings.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Housing.Services;

public sealed class BoardHardwareSettings
{
    public string PortName { get; set; } = "Auto";

    public int BaudRate { get; set; } = 115200;

    public int ReadTimeout { get; set; } = 5000;

    /// <summary>
    /// A blank INI value for any command falls back to its default here. A command therefore cannot
    /// be cleared to empty through the file, only by setting the property in code.
    /// </summary>
    public string PreConnectCommand { get; set; } = "x00o";

    public string ConnectCommand { get; set; } = "x00c_001101:owt28006727ea97c7801";

    public string ReadIdCommand { get; set; } = "x00c_001101:ow2800326003e";

    public string PostReadIdCommand { get; set; } = "x00o";

    public string CalDefaultCommand { get; set; } = "x00c_001001:owt28006727ea97c7801";

    /// <summary>
    /// BoardTestService's hex-line parser skips a literal "&lt;end&gt;" line on its own, so
    /// changing EndToken does not change that skip.
    /// </summary>
    public string EndToken { get; set; } = "<end>";

    /// <summary>
    /// DTR and RTS default to off for the board, whereas the barcode scanner settings default both
    /// to on.
    /// </summary>
    public bool DtrEnable { get; set; }

    public bool RtsEnable { get; set; }

    /// <summary>
    /// Throws FileNotFoundException when the path is absent. Otherwise each property is assigned
    /// from the Board section in turn, and the instance is returned.
    /// </summary>
    public static BoardHardwareSettings Load(string filePath)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Hardware.ini 파일을 찾을 수 없습니다.", filePath);
        }

        var values = IniFile.LoadSection(filePath, "Board");
        var settings = new BoardHardwareSettings();
        settings.PortName = GetString(values, "PortName", "Auto");
        settings.BaudRate = GetInt(values, "BaudRate", 115200);
        settings.ReadTimeout = GetInt(values, "ReadTimeout", 5000);
        settings.PreConnectCommand = GetString(values, "PreConnectCommand", "x00o");
        settings.ConnectCommand = GetString(values, "ConnectCommand", "x00c_001101:owt28006727ea97c7801");
        settings.ReadIdCommand = GetString(values, "ReadIdCommand", "x00c_001101:ow2800326003e");
        settings.PostReadIdCommand = GetString(values, "PostReadIdCommand", "x00o");
        settings.CalDefaultCommand = GetString(values, "CalDefaultCommand", "x00c_001001:owt28006727ea97c7801");
        settings.EndToken = GetString(values, "EndToken", "<end>");
        settings.DtrEnable = GetBool(values, "DtrEnable", false);
        settings.RtsEnable = GetBool(values, "RtsEnable", false);
        return settings;
    }

    private static string GetString(Dictionary<string, string> values, string key, string defaultValue)
    {
        if (!values.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
        {
            return defaultValue;
        }

        return value.Trim();
    }

    /// <summary>
    /// Falls back to defaultValue when the key is missing or int.TryParse fails. For example,
    /// "115200 baud" yields the 115200 default.
    /// </summary>
    private static int GetInt(Dictionary<string, string> values, string key, int defaultValue)
    {
        return values.TryGetValue(key, out var value) && int.TryParse(value, out var result)
            ? result
            : defaultValue;
    }

    /// <summary>
    /// "on", "yes", "1" and "true" in any case give true; the matching negatives give false; any
    /// other text keeps defaultValue.
    /// </summary>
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
}
