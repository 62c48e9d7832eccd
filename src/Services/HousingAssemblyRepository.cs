/*
 * Writes housing assembly rows to dbo.Housing_Assembly on SQL Server, matched by the IC_SN column.
 * Header columns (identity, operator, production date, line, lot, jig) are written either by a
 * plain insert or by an update-or-insert inside one transaction. Measurement columns are then
 * written by a separate update that requires the row to exist already. InsertAsync chains the
 * upsert and the measurement update in that order, so the update finds the row the upsert made.
 * Each method opens its own connection from the settings passed in, and every value is sent as a
 * typed, sized parameter.
 */
using Microsoft.Data.SqlClient;
using Housing.Models;

namespace Housing.Services;

public sealed class HousingAssemblyRepository
{
    private readonly DatabaseSettings _settings;

    public HousingAssemblyRepository(DatabaseSettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// Adds a row with header columns only and does not look for an existing IC_SN first;
    /// measurement columns are written later by UpdateMeasurementAsync.
    /// </summary>
    public async Task InsertHeaderAsync(HousingAssemblyRecord record)
    {
        using var connection = new SqlConnection(CreateConnectionString());
        using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO dbo.Housing_Assembly
(
    [IC_SN],
    [PCB_Barcode],
    [Maker],
    [Model],
    [Variant_1],
    [Variant_2],
    [Operator],
    [Production_Date],
    [Line],
    [Lot_No],
    [Jig_No]
)
VALUES
(
    @IC_SN,
    @PCB_Barcode,
    @Maker,
    @Model,
    @Variant_1,
    @Variant_2,
    @Operator,
    @Production_Date,
    @Line,
    @Lot_No,
    @Jig_No
);
""";

        // Each size matches the NVarChar length declared for that column, and it bounds how many
        // characters are sent for the value.
        AddNVarChar(command, "@IC_SN", 50, record.IcSn);
        AddNVarChar(command, "@PCB_Barcode", 50, record.PcbBarcode);
        AddNVarChar(command, "@Maker", 10, record.Maker);
        AddNVarChar(command, "@Model", 10, record.Model);
        AddNVarChar(command, "@Variant_1", 10, record.Variant1);
        AddNVarChar(command, "@Variant_2", 10, record.Variant2);
        AddNVarChar(command, "@Operator", 10, record.Operator);
        // DateTime2 is used so the full precision of the .NET DateTime is kept.
        command.Parameters.Add(new SqlParameter("@Production_Date", System.Data.SqlDbType.DateTime2)
        {
            Value = record.ProductionDate
        });
        AddNVarChar(command, "@Line", 5, record.Line);
        AddNVarChar(command, "@Lot_No", 8, record.LotNo);
        AddNVarChar(command, "@Jig_No", 10, record.JigNo);

        await connection.OpenAsync();
        await command.ExecuteNonQueryAsync();
    }

    public async Task UpsertHeaderAsync(HousingAssemblyRecord record)
    {
        using var connection = new SqlConnection(CreateConnectionString());
        using var command = connection.CreateCommand();
        command.CommandText = """
SET XACT_ABORT ON;

BEGIN TRANSACTION;

UPDATE dbo.Housing_Assembly WITH (UPDLOCK, HOLDLOCK)
SET
    [PCB_Barcode] = @PCB_Barcode,
    [Maker] = @Maker,
    [Model] = @Model,
    [Variant_1] = @Variant_1,
    [Variant_2] = @Variant_2,
    [Operator] = @Operator,
    [Production_Date] = @Production_Date,
    [Line] = @Line,
    [Lot_No] = @Lot_No,
    [Jig_No] = @Jig_No
WHERE
    [IC_SN] = @IC_SN;

IF @@ROWCOUNT = 0
BEGIN
    INSERT INTO dbo.Housing_Assembly
    (
        [IC_SN],
        [PCB_Barcode],
        [Maker],
        [Model],
        [Variant_1],
        [Variant_2],
        [Operator],
        [Production_Date],
        [Line],
        [Lot_No],
        [Jig_No]
    )
    VALUES
    (
        @IC_SN,
        @PCB_Barcode,
        @Maker,
        @Model,
        @Variant_1,
        @Variant_2,
        @Operator,
        @Production_Date,
        @Line,
        @Lot_No,
        @Jig_No
    );
END;

COMMIT TRANSACTION;
""";

        // These are the same parameters as in InsertHeaderAsync; both the UPDATE and the INSERT
        // branch of the batch use them.
        AddNVarChar(command, "@IC_SN", 50, record.IcSn);
        AddNVarChar(command, "@PCB_Barcode", 50, record.PcbBarcode);
        AddNVarChar(command, "@Maker", 10, record.Maker);
        AddNVarChar(command, "@Model", 10, record.Model);
        AddNVarChar(command, "@Variant_1", 10, record.Variant1);
        AddNVarChar(command, "@Variant_2", 10, record.Variant2);
        AddNVarChar(command, "@Operator", 10, record.Operator);
        command.Parameters.Add(new SqlParameter("@Production_Date", System.Data.SqlDbType.DateTime2)
        {
            Value = record.ProductionDate
        });
        AddNVarChar(command, "@Line", 5, record.Line);
        AddNVarChar(command, "@Lot_No", 8, record.LotNo);
        AddNVarChar(command, "@Jig_No", 10, record.JigNo);

        await connection.OpenAsync();
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Sets only the measurement and result columns and leaves the header columns unchanged. Zero
    /// changed rows means no row has this IC_SN, for example when it is called before any header
    /// write, and that case throws so the caller knows nothing was stored.
    /// </summary>
    public async Task UpdateMeasurementAsync(HousingAssemblyRecord record)
    {
        using var connection = new SqlConnection(CreateConnectionString());
        using var command = connection.CreateCommand();
        command.CommandText = """
UPDATE dbo.Housing_Assembly
SET
    [PT_Vol_1] = @PT_Vol_1,
    [PT_Current_1] = @PT_Current_1,
    [Result] = @Result,
    [Spare_1] = @Spare_1,
    [Spare_2] = @Spare_2,
    [Spare_3] = @Spare_3,
    [Spare_4] = @Spare_4
WHERE
    [IC_SN] = @IC_SN;
""";

        AddNVarChar(command, "@IC_SN", 50, record.IcSn);
        AddDecimal(command, "@PT_Vol_1", record.PtVol1);
        AddDecimal(command, "@PT_Current_1", record.PtCurrent1);
        AddNVarChar(command, "@Result", 5, record.Result);
        // Blank or whitespace spare values are stored as NULL, whereas a blank Result is sent as
        // an empty string.
        AddNullableNVarChar(command, "@Spare_1", 30, record.Spare1);
        AddNullableNVarChar(command, "@Spare_2", 30, record.Spare2);
        AddNullableNVarChar(command, "@Spare_3", 30, record.Spare3);
        AddNullableNVarChar(command, "@Spare_4", 30, record.Spare4);

        await connection.OpenAsync();
        var changed = await command.ExecuteNonQueryAsync();
        if (changed == 0)
        {
            throw new InvalidOperationException("DB measurement update target was not found.");
        }
    }

    /// <summary>
    /// Runs the upsert and then the measurement update on two separate connections with no shared
    /// transaction, so if the second step throws, the header row stays written.
    /// </summary>
    public async Task InsertAsync(HousingAssemblyRecord record)
    {
        await UpsertHeaderAsync(record);
        await UpdateMeasurementAsync(record);
    }

    /// <summary>
    /// Ip, Database and DbId must be non-blank or this throws before any connection is made; DbPw
    /// may be empty.
    /// </summary>
    private string CreateConnectionString()
    {
        if (string.IsNullOrWhiteSpace(_settings.Ip)
            || string.IsNullOrWhiteSpace(_settings.Database)
            || string.IsNullOrWhiteSpace(_settings.DbId))
        {
            throw new InvalidOperationException("Database.ini의 IP, Database, DbId 값을 확인하세요.");
        }

        var builder = new SqlConnectionStringBuilder
        {
            DataSource = _settings.Ip,
            InitialCatalog = _settings.Database,
            UserID = _settings.DbId,
            Password = _settings.DbPw,
            Encrypt = _settings.Encrypt,
            TrustServerCertificate = _settings.TrustServerCertificate,
            ConnectTimeout = _settings.Timeout
        };
        return builder.ConnectionString;
    }

    private static void AddNVarChar(SqlCommand command, string name, int size, string value)
    {
        command.Parameters.Add(new SqlParameter(name, System.Data.SqlDbType.NVarChar, size) { Value = value });
    }

    private static void AddNullableNVarChar(SqlCommand command, string name, int size, string value)
    {
        command.Parameters.Add(new SqlParameter(name, System.Data.SqlDbType.NVarChar, size)
        {
            Value = string.IsNullOrWhiteSpace(value) ? DBNull.Value : value
        });
    }

    /// <summary>
    /// Precision 3 with scale 2 describes values from -9.99 to 9.99 with two decimals, the same
    /// span as the 0.00 to 9.99 default limits in InspectionSettingsStore.
    /// </summary>
    private static void AddDecimal(SqlCommand command, string name, decimal value)
    {
        command.Parameters.Add(new SqlParameter(name, System.Data.SqlDbType.Decimal)
        {
            Precision = 3,
            Scale = 2,
            Value = value
        });
    }
}
