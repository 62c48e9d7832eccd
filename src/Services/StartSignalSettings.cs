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

        // The same key rules as [BarcodeScanner].
        var values = IniFile.LoadSection(filePath, "StartSignal");
        return new StartSignalSettings
        {
            Enabled = BarcodeScannerSettings.GetBool(values, "Enabled", false),
            PhysicalChannel = BarcodeScannerSettings.GetString(values, "PhysicalChannel", string.Empty),
            ActiveHigh = !BarcodeScannerSettings.GetString(values, "ActiveLevel", "High").Equals("Low", StringComparison.OrdinalIgnoreCase),
            RequireInactiveBeforeStart = BarcodeScannerSettings.GetBool(values, "RequireInactiveBeforeStart", true),
            TimeoutMilliseconds = BarcodeScannerSettings.GetInt(values, "TimeoutMilliseconds", 0),
            PollIntervalMilliseconds = BarcodeScannerSettings.GetInt(values, "PollIntervalMilliseconds", 20),
            PostSignalDelayMilliseconds = BarcodeScannerSettings.GetInt(values, "PostSignalDelayMilliseconds", 0)
        };
    }

    public bool IsActive(bool lineHigh)
    {
        return lineHigh == ActiveHigh;
    }
}
