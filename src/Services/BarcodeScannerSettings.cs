/*
 * Builds barcode scanner settings from the BarcodeScanner section of an INI file. Any key that is
 * missing, blank or unparsable falls back to the same default the property initializer uses. Load
 * checks that the file exists, reads the section once, then passes each key through a typed
 * getter. IsAutoPort lets callers treat a blank port name and "Auto" the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Housing.Services;

public sealed class BarcodeScannerSettings
{
    public bool Enabled { get; set; }

    public string PortName { get; set; } = "Auto";

    public int BaudRate { get; set; } = 9600;

    public int ReadTimeout { get; set; } = 500;

    public int IdleCommitMilliseconds { get; set; } = 250;

    public bool DtrEnable { get; set; } = true;

    public bool RtsEnable { get; set; } = true;

    /// <summary>
    /// The defaults passed to the getters repeat the property initializers, so a missing key gives
    /// the same value as a freshly constructed instance.
    /// </summary>
    public static BarcodeScannerSettings Load(string filePath)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Hardware.ini file was not found.", filePath);
        }

        var values = IniFile.LoadSection(filePath, "BarcodeScanner");
        return new BarcodeScannerSettings
        {
            Enabled = GetBool(values, "Enabled", false),
            PortName = GetString(values, "PortName", "Auto"),
            BaudRate = GetInt(values, "BaudRate", 9600),
            ReadTimeout = GetInt(values, "ReadTimeout", 500),
            IdleCommitMilliseconds = GetInt(values, "IdleCommitMilliseconds", 250),
            DtrEnable = GetBool(values, "DtrEnable", true),
            RtsEnable = GetBool(values, "RtsEnable", true)
        };
    }

    /// <summary>
    /// Returns true for null, empty, whitespace or "Auto" in any case with surrounding spaces. For
    /// example, " auto " gives true and "COM3" gives false.
    /// </summary>
    public static bool IsAutoPort(string portName)
    {
        return string.IsNullOrWhiteSpace(portName) || string.Equals(portName.Trim(), "Auto", StringComparison.OrdinalIgnoreCase);
    }

    internal static string GetString(Dictionary<string, string> values, string key, string defaultValue)
    {
        if (!values.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
        {
            return defaultValue;
        }

        return value.Trim();
    }

    /// <summary>
    /// int.TryParse uses the default integer style, so " 9600 " parses. "9600bps" or a value
    /// outside the int range returns defaultValue instead.
    /// </summary>
    internal static int GetInt(Dictionary<string, string> values, string key, int defaultValue)
    {
        return values.TryGetValue(key, out var value) && int.TryParse(value, out var result)
            ? result
            : defaultValue;
    }

    /// <summary>
    /// Words are compared after trimming and upper-casing. Anything outside the two lists, such as
    /// "enable", keeps defaultValue rather than throwing.
    /// </summary>
    internal static bool GetBool(Dictionary<string, string> values, string key, bool defaultValue)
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
