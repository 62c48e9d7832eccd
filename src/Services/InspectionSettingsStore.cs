/*
 * Loads and saves the voltage and current limits in the [Judgement] section of an INI file. A
 * missing file is created with a new settings object's values on first load. Keys that are absent
 * or unparsable fall back to per-key literals. Reading and writing both use the invariant culture,
 * so the decimal separator is always '.'.
 */
using System.IO;
using Housing.Models;

namespace Housing.Services;

public static class InspectionSettingsStore
{
    public static InspectionJudgementSettings Load(string filePath)
    {
        if (!File.Exists(filePath))
        {
            var settings = new InspectionJudgementSettings();
            Save(filePath, settings);
            return settings;
        }

        var values = IniFile.LoadSection(filePath, "Judgement");
        return new InspectionJudgementSettings
        {
            VMin = GetDecimal(values, "VMin", 0.00m),
            VMax = GetDecimal(values, "VMax", 9.99m),
            AMin = GetDecimal(values, "AMin", 0.00m),
            AMax = GetDecimal(values, "AMax", 9.99m)
        };
    }

    public static void Save(string filePath, InspectionJudgementSettings settings)
    {
        var lines = new[]
        {
            "[Judgement]",
            $"VMin={Format(settings.VMin)}",
            $"VMax={Format(settings.VMax)}",
            $"AMin={Format(settings.AMin)}",
            $"AMax={Format(settings.AMax)}"
        };
        File.WriteAllLines(filePath, lines);
    }

    private static decimal GetDecimal(Dictionary<string, string> values, string key, decimal defaultValue)
    {
        // NumberStyles.Number also accepts a ',' group separator, so under the invariant culture
        // "1,5" parses as 15 rather than 1.5.
        return values.TryGetValue(key, out var raw)
            && decimal.TryParse(raw, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? value
            : defaultValue;
    }

    private static string Format(decimal value)
    {
        // Trailing zeros are dropped and at most six decimals are kept, so 9.90 is written as
        // "9.9" and 0.00 as "0".
        return value.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
    }
}
