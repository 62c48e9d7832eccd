/*
 * Checks that HousingAssemblyRepository and LoginAccountRepository reach a TdsServerStandIn on a
 * local port through a Database.ini written into a TempFolder, then reads rows and operators back
 * from the server's Database object. The constructor writes the ini from the port of the server
 * the field initializers created, and Dispose releases both. xUnit builds a fresh instance per
 * test, so rows do not carry over between tests. Header and Measurement build the two partial
 * records that are saved in turn: the header upsert first, then the measurement update.
 * DeviceTests reuses them together with WriteDatabaseIni.
 */
using Housing.Models;
using Housing.Services;
using Housing.Stubs;
using Microsoft.Data.SqlClient;

namespace Housing.Tests;

/// <summary>
/// Saving the housing row and the login check through the SQL Server stand-in in stubs/SqlServer,
/// with settings loaded from a Database.ini that points at it.
/// </summary>
public sealed class DatabaseTests : IDisposable
{
    private readonly TempFolder _folder = new();
    /// <summary>
    /// The account and password given here are the same strings WriteDatabaseIni writes as DbId and
    /// DbPw, so the two must be changed together.
    /// </summary>
    private readonly TdsServerStandIn _server = new("housing", "Secret#1");
    private readonly string _databaseIni;

    public DatabaseTests()
    {
        // Field initializers run before this body, so _server.Port already holds the port that the
        // ini's IP line names.
        _databaseIni = WriteDatabaseIni(_folder, _server);
    }

    public void Dispose()
    {
        _server.Dispose();
        _folder.Dispose();
    }

    /// <summary>
    /// It is public and static so DeviceTests can point a repository at its own server. IP uses SQL
    /// Server's host,port form, and the returned path is what DatabaseSettings.Load and
    /// LoginSettings.Load read.
    /// </summary>
    public static string WriteDatabaseIni(TempFolder folder, TdsServerStandIn server) => folder.Write("Database.ini", $"""
        [Database]
        IP=127.0.0.1,{server.Port}
        Database=Housing
        DbId=housing
        DbPw=Secret#1
        Encrypt=false
        [Login]
        ProcessName=Housing
        """);

    /// <summary>
    /// The header record as MainWindow builds it from the login result when the IC serial is read.
    /// </summary>
    public static HousingAssemblyRecord Header(string icSn, string lotNo = "LOT-0001") => new()
    {
        IcSn = icSn,
        PcbBarcode = "AB12-34",
        Maker = "AMO",
        Model = "MODEL-1",
        Variant1 = "V1",
        Variant2 = "V2",
        Operator = "op1",
        ProductionDate = DateTime.Now,
        Line = "L1",
        LotNo = lotNo,
        JigNo = "JIG-1"
    };

    /// <summary>
    /// The measurement record as MainWindow builds it after judging.
    /// </summary>
    public static HousingAssemblyRecord Measurement(string icSn, decimal voltage, decimal current, string result) => new()
    {
        IcSn = icSn,
        PcbBarcode = "AB12-34",
        PtVol1 = voltage,
        PtCurrent1 = current,
        Result = result,
        Spare1 = null,
        Spare2 = null,
        Spare3 = null,
        Spare4 = null
    };

    /// <summary>
    /// Each call reloads the settings and builds a new repository, so consecutive saves in a test
    /// share no client-side state.
    /// </summary>
    private HousingAssemblyRepository Repository() => new(DatabaseSettings.Load(_databaseIni));

    [Fact]
    public async Task HeaderThenMeasurementIsSavedAndASecondHeaderUpdatesTheRow()
    {
        var header = Header("00AB12CD");
        // The upsert creates the row keyed by serial 00AB12CD with the header columns; the
        // measurement update below needs that row to exist.
        await Repository().UpsertHeaderAsync(header);
        await Repository().UpdateMeasurementAsync(Measurement("00AB12CD", 3.3m, 0.13m, "OK"));

        var row = _server.Database.Row("00AB12CD")!;
        Assert.Equal(("AB12-34", "AMO", "MODEL-1", "V1", "V2", "op1", "L1", "LOT-0001", "JIG-1"),
            (row["PCB_Barcode"], row["Maker"], row["Model"], row["Variant_1"], row["Variant_2"], row["Operator"], row["Line"], row["Lot_No"], row["Jig_No"]));
        // ProductionDate carries DateTime.Now at full precision, so this equality shows the stored
        // date comes back unchanged.
        Assert.Equal(header.ProductionDate, row["Production_Date"]);
        Assert.Equal((3.3m, 0.13m, "OK"), (row["PT_Vol_1"], row["PT_Current_1"], row["Result"]));
        // Spares set to null in Measurement come back as null columns.
        Assert.All(new[] { "Spare_1", "Spare_2", "Spare_3", "Spare_4" }, spare => Assert.Null(row[spare]));

        // This repeats the serial in lower case with lot LOT-0002. The row count stays at one and
        // Lot_No changes, so the header upsert finds the existing row regardless of case and
        // updates it.
        await Repository().UpsertHeaderAsync(Header("00ab12cd", lotNo: "LOT-0002"));
        Assert.Equal(1, _server.Database.RowCount);
        // Result is still OK after the second header upsert, so the header write leaves the
        // measurement columns untouched.
        Assert.Equal(("LOT-0002", "OK"), (_server.Database.Row("00AB12CD")!["Lot_No"], _server.Database.Row("00AB12CD")!["Result"]));
    }

    [Fact]
    public async Task MissingHeaderDuplicateInsertAndWholeRowInsert()
    {
        // With no header row, the measurement update does not insert; it throws with this exact
        // message.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => Repository().UpdateMeasurementAsync(Measurement("FFFF0000", 1m, 0.1m, "OK")));
        Assert.Equal("DB measurement update target was not found.", missing.Message);

        // InsertHeaderAsync is a plain insert. A second call for 11112222 surfaces the server's
        // SqlException with number 2627, SQL Server's primary key or unique constraint violation.
        await Repository().InsertHeaderAsync(Header("11112222"));
        var duplicate = await Assert.ThrowsAsync<SqlException>(() => Repository().InsertHeaderAsync(Header("11112222")));
        Assert.Equal(2627, duplicate.Number);

        // InsertAsync writes header and measurement columns into one row. The negative voltage is
        // stored as given, and the whitespace-only Spare3 comes back null while Spare2 keeps its
        // text.
        var whole = Header("33334444");
        whole.PtVol1 = -1.25m;
        whole.PtCurrent1 = 9.99m;
        whole.Result = "NG";
        whole.Spare2 = "note";
        whole.Spare3 = " ";
        await Repository().InsertAsync(whole);
        var row = _server.Database.Row("33334444")!;
        Assert.Equal(("JIG-1", -1.25m, 9.99m, "NG", "note", null), (row["Jig_No"], row["PT_Vol_1"], row["PT_Current_1"], row["Result"], row["Spare_2"], row["Spare_3"]));
    }

    [Fact]
    public async Task LoginCheckAcceptsOnlyAKnownOperatorPasswordAndProcess()
    {
        _server.Database.AddOperator("op1", "pw1", "Housing");
        _server.Database.AddOperator("op2", "pw2", "Other");
        // Both settings come from the same file, whose [Login] section sets ProcessName=Housing,
        // the process the check runs for.
        var repository = new LoginAccountRepository(DatabaseSettings.Load(_databaseIni), LoginSettings.Load(_databaseIni));

        Assert.True(await repository.ExistsAsync("op1", "pw1"));
        // The password comparison is case sensitive: PW1 fails where pw1 passes.
        Assert.False(await repository.ExistsAsync("op1", "PW1"));
        // op2 gives its right password but is registered for process Other, so it is rejected for
        // Housing.
        Assert.False(await repository.ExistsAsync("op2", "pw2"));
    }

    [Fact]
    public async Task DatabaseIniWithoutIpStopsBeforeAnyConnection()
    {
        var path = _folder.Write("NoIp.ini", "[Database]\nDatabase=Housing\nDbId=housing\n");
        // The ini has no IP line, and using the header repository raises InvalidOperationException
        // with a Korean message naming the IP, Database and DbId keys.
        var save = await Assert.ThrowsAsync<InvalidOperationException>(() => new HousingAssemblyRepository(DatabaseSettings.Load(path)).UpsertHeaderAsync(Header("55556666")));
        Assert.Equal("Database.ini의 IP, Database, DbId 값을 확인하세요.", save.Message);

        // The login repository reports the same missing value in English, so each assertion must
        // keep its own repository's wording.
        var login = await Assert.ThrowsAsync<InvalidOperationException>(() => new LoginAccountRepository(DatabaseSettings.Load(path), LoginSettings.Load(path)).ExistsAsync("op1", "pw1"));
        Assert.Equal("Check Database.ini IP, Database, and DbId values.", login.Message);
    }
}
