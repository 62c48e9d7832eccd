/*
 * Holds voltage and current limits and judges a measurement against them.
 */
namespace Housing.Models;

public sealed class InspectionJudgementSettings
{
    public decimal VMin { get; set; } = 0.00m;
    public decimal VMax { get; set; } = 9.99m;
    public decimal AMin { get; set; } = 0.00m;
    public decimal AMax { get; set; } = 9.99m;

    /// <summary>
    /// Both ranges are inclusive: with the defaults, 9.99 passes and 10.00 fails.
    /// </summary>
    public bool IsPass(decimal voltage, decimal current)
    {
        return voltage >= VMin && voltage <= VMax
            && current >= AMin && current <= AMax;
    }
}
