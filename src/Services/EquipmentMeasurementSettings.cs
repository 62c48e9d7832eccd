/*
 * Loads instrument settings from the Equipment section of an INI file: shared timing and command
 * values, plus one ScpiChannelSettings each for voltage and current. LoadChannel reads the same
 * keys for both channels, told apart only by a Voltage or Current prefix. It also supplies a
 * channel-specific default read command and IDN match list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Housing.Services;

public sealed class EquipmentMeasurementSettings
{
    /// <summary>
    /// Timeout is passed to every client that EquipmentMeasurementService opens. SettleMilliseconds
    /// is the pause between the optional current setup and the reads.
    /// </summary>
    public int Timeout { get; set; } = 5000;
    public int SettleMilliseconds { get; set; } = 300;
    public string PreBoardCommand { get; set; } = string.Empty;
    /// <summary>
    /// The default of zero means BoardTestService adds no delay after the pre-board command.
    /// </summary>
    public int PreBoardDelayMilliseconds { get; set; }
    public string LogoutCommand { get; set; } = string.Empty;
    public ScpiChannelSettings Voltage { get; set; } = new();
    public ScpiChannelSettings Current { get; set; } = new();

    public static EquipmentMeasurementSettings Load(string filePath)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Hardware.ini 파일을 찾을 수 없습니다.", filePath);
        }

        var values = IniFile.LoadSection(filePath, "Equipment");
        return new EquipmentMeasurementSettings
        {
            Timeout = GetInt(values, "Timeout", 5000),
            SettleMilliseconds = GetInt(values, "SettleMilliseconds", 300),
            PreBoardCommand = GetString(values, "PreBoardCommand", string.Empty),
            PreBoardDelayMilliseconds = GetInt(values, "PreBoardDelayMilliseconds", 0),
            LogoutCommand = GetString(values, "LogoutCommand", string.Empty),
            Voltage = LoadChannel(values, "Voltage", "MEAS:VOLT:DC?", "34460,34461,34465,34470,3446,3447"),
            Current = LoadChannel(values, "Current", "MEAS:CURR? CH1", "E362")
        };
    }

    /// <summary>
    /// Each key is the prefix plus a name. For example, prefix "Voltage" reads VoltageConnection,
    /// VoltageResource (not VoltageResourceName), VoltagePort, and so on.
    /// </summary>
    private static ScpiChannelSettings LoadChannel(
        Dictionary<string, string> values,
        string prefix,
        string defaultReadCommand,
        string defaultIdnMatch)
    {
        return new ScpiChannelSettings
        {
            Connection = GetString(values, prefix + "Connection", string.Empty),
            ResourceName = GetString(values, prefix + "Resource", string.Empty),
            IdnMatch = GetString(values, prefix + "IdnMatch", defaultIdnMatch),
            Host = GetString(values, prefix + "Host", string.Empty),
            Port = GetInt(values, prefix + "Port", 5025),
            PortName = GetString(values, prefix + "PortName", string.Empty),
            BaudRate = GetInt(values, prefix + "BaudRate", 115200),
            Terminator = GetString(values, prefix + "Terminator", string.Empty),
            SetupCommand = GetString(values, prefix + "SetupCommand", string.Empty),
            CleanupCommand = GetString(values, prefix + "CleanupCommand", string.Empty),
            ReadCommand = GetString(values, prefix + "ReadCommand", defaultReadCommand)
        };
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
    /// An int.TryParse failure, such as "5025/tcp", falls back to the default instead of throwing.
    /// </summary>
    private static int GetInt(Dictionary<string, string> values, string key, int defaultValue)
    {
        return values.TryGetValue(key, out var value) && int.TryParse(value, out var result)
            ? result
            : defaultValue;
    }
}

/// <summary>
/// The defaults here apply only when an instance is built directly, because LoadChannel sets every
/// property.
/// </summary>
public sealed class ScpiChannelSettings
{
    public string Connection { get; set; } = string.Empty;
    public string ResourceName { get; set; } = string.Empty;
    public string IdnMatch { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; } = 5025;
    public string PortName { get; set; } = string.Empty;
    public int BaudRate { get; set; } = 115200;
    public string Terminator { get; set; } = string.Empty;
    public string SetupCommand { get; set; } = string.Empty;
    public string CleanupCommand { get; set; } = string.Empty;
    public string ReadCommand { get; set; } = string.Empty;

    /// <summary>
    /// Splits on commas or semicolons and trims each token. For example, "34460, 34461;;E362" gives
    /// ["34460","34461","E362"], and an empty IdnMatch gives an empty array.
    /// </summary>
    public string[] GetIdnMatches()
    {
        return IdnMatch
            .Split([',', ';'], StringSplitOptions.RemoveEmptyEntries)
            .Select(value => value.Trim())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToArray();
    }

    /// <summary>
    /// A blank or whitespace-only Terminator yields "\n". Any other value is returned exactly as
    /// stored.
    /// </summary>
    public string GetTerminator()
    {
        return string.IsNullOrWhiteSpace(Terminator) ? "\n" : Terminator;
    }
}
