/*
 * Holds one housing assembly's identifiers, production context, measured voltage and current,
 * spare text fields and final result as a single record.
 */
namespace Housing.Models;

public sealed class HousingAssemblyRecord
{
    public string IcSn { get; set; } = string.Empty;
    public string PcbBarcode { get; set; } = string.Empty;
    public string Maker { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string Variant1 { get; set; } = string.Empty;
    public string Variant2 { get; set; } = string.Empty;
    public string Operator { get; set; } = string.Empty;
    /// <summary>
    /// Set to the local time when the object is created, unless a value is assigned later.
    /// </summary>
    public DateTime ProductionDate { get; set; } = DateTime.Now;
    public string Line { get; set; } = string.Empty;
    public string LotNo { get; set; } = string.Empty;
    public string JigNo { get; set; } = string.Empty;
    public decimal PtVol1 { get; set; }
    public decimal PtCurrent1 { get; set; }
    public string Spare1 { get; set; }
    public string Spare2 { get; set; }
    public string Spare3 { get; set; }
    public string Spare4 { get; set; }
    public string Result { get; set; } = string.Empty;
}
