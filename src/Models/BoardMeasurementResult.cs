/*
 * Carries one board's IC serial, measured voltage and current, and its raw log text.
 */
namespace Housing.Models;

public sealed class BoardMeasurementResult
{
    public string IcSn { get; set; } = string.Empty;
    public decimal Voltage { get; set; }
    public decimal Current { get; set; }
    public string RawLog { get; set; } = string.Empty;
}
