/*
 * Loads the settings classes from files written into a TempFolder, or from the shipped ini files
 * under src. The tests check defaults for missing, blank or unparsable keys, errors for missing
 * files, key aliases, checks on procedure and process names, and inclusive judgement limits.
 */
using Housing.Models;
using Housing.Services;

namespace Housing.Tests;

public sealed class SettingsTests : IDisposable
{
    private readonly TempFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    [Fact]
    public void JudgementLimitsSavedFromTheScreenLoadBackAndJudgeInclusively()
    {
        var path = _folder.File("InspectionSettings.ini");
        // Save writes the four limits to the ini that Load reads back.
        InspectionSettingsStore.Save(path, new InspectionJudgementSettings { VMin = 1.5m, VMax = 3.3m, AMin = 0.25m, AMax = 0.5m });

        var loaded = InspectionSettingsStore.Load(path);

        Assert.Equal((1.5m, 3.3m, 0.25m, 0.5m), (loaded.VMin, loaded.VMax, loaded.AMin, loaded.AMax));
        // The bounds are inclusive: 1.5 V and 0.5 A sit exactly on VMin and AMax and pass. 3.31 V
        // above VMax or 0.24 A below AMin fails.
        Assert.True(loaded.IsPass(1.5m, 0.5m));
        Assert.True(loaded.IsPass(3.3m, 0.25m));
        Assert.False(loaded.IsPass(3.31m, 0.3m));
        Assert.False(loaded.IsPass(2m, 0.24m));
    }

    [Fact]
    public void JudgementFileIsCreatedWithDefaultsAndBadValuesFallBack()
    {
        var path = _folder.File("InspectionSettings.ini");
        // Loading a missing file creates it with defaults, under which 9.99 V with 0 A passes and
        // 10.00 V fails.
        var created = InspectionSettingsStore.Load(path);
        Assert.True(File.Exists(path));
        Assert.True(created.IsPass(9.99m, 0m));
        Assert.False(created.IsPass(10.00m, 0m));

        // VMin=abc falls back to 0, VMax takes 5, and the absent AMax keeps its default of 9.99.
        File.WriteAllText(path, "[Judgement]\nVMin=abc\nVMax=5\n");
        var loaded = InspectionSettingsStore.Load(path);
        Assert.Equal((0m, 5m, 9.99m), (loaded.VMin, loaded.VMax, loaded.AMax));
    }

    [Fact]
    public void ShippedSettingsFilesLoad()
    {
        // This climbs five folders from the test build output to the repository's src, so it
        // depends on the depth of the output folder.
        var src = Path.Combine(AppContext.BaseDirectory, "../../../../../src");
        var hardware = Path.Combine(src, "Hardware.ini");
        var database = Path.Combine(src, "Database.ini");

        Assert.Equal("Auto", BoardHardwareSettings.Load(hardware).PortName);
        Assert.False(BarcodeScannerSettings.Load(hardware).Enabled);
        Assert.Equal("E362", EquipmentMeasurementSettings.Load(hardware).Current.IdnMatch);
        Assert.False(StartSignalSettings.Load(hardware).Enabled);
        Assert.Equal("localhost", DatabaseSettings.Load(database).Ip);
        Assert.Equal("dbo.CheckOperator", LoginSettings.Load(database).GetProcedureName());
    }

    [Fact]
    public void HardwareSectionsKeepDefaultsForMissingBlankOrUnparsableKeys()
    {
        // Spaces around '=' are accepted, and the unparsable or blank values below fall back to
        // defaults.
        var path = _folder.Write("Hardware.ini", """
            [Board]
            PortName = /dev/ttyUSB0
            BaudRate = 9600bps
            ConnectCommand =
            DtrEnable = maybe
            [BarcodeScanner]
            Enabled = yes
            PortName = auto
            RtsEnable = off
            [Equipment]
            VoltageIdnMatch = 34461A; ,KEYSIGHT
            CurrentConnection = Serial
            CurrentPortName = COM3
            [StartSignal]
            Enabled = on
            PhysicalChannel = Dev1/port0/line0
            ActiveLevel = low
            TimeoutMilliseconds = x
            """);

        var board = BoardHardwareSettings.Load(path);
        // 9600bps is not a number, so BaudRate stays 115200. The blank ConnectCommand keeps its
        // default, and DtrEnable=maybe gives false.
        Assert.Equal(("/dev/ttyUSB0", 115200, "x00c_001101:owt28006727ea97c7801", false),
            (board.PortName, board.BaudRate, board.ConnectCommand, board.DtrEnable));

        // Here yes counts as true and off as false, auto is recognised as the automatic port, and
        // the absent DtrEnable defaults to true.
        var scanner = BarcodeScannerSettings.Load(path);
        Assert.True(scanner.Enabled);
        Assert.True(BarcodeScannerSettings.IsAutoPort(scanner.PortName));
        Assert.False(scanner.RtsEnable);
        Assert.True(scanner.DtrEnable);

        var equipment = EquipmentMeasurementSettings.Load(path);
        // The IDN match list is split at semicolons and commas and trimmed, with empty parts
        // dropped.
        Assert.Equal(["34461A", "KEYSIGHT"], equipment.Voltage.GetIdnMatches());
        Assert.Equal("MEAS:VOLT:DC?", equipment.Voltage.ReadCommand);
        // ReadCommand, the terminator and the 5000 timeout are the defaults for absent keys.
        Assert.Equal(("COM3", "\n", 5000), (equipment.Current.PortName, equipment.Current.GetTerminator(), equipment.Timeout));

        // ActiveLevel=low makes a false input count as active. The unparsable timeout becomes 0,
        // and RequireInactiveBeforeStart defaults to true.
        var start = StartSignalSettings.Load(path);
        Assert.True(start.Enabled);
        Assert.True(start.IsActive(false));
        Assert.False(start.IsActive(true));
        Assert.Equal(0, start.TimeoutMilliseconds);
        Assert.True(start.RequireInactiveBeforeStart);
    }

    [Fact]
    public void MissingSettingsFilesAreReported()
    {
        var missing = _folder.File("none.ini");
        // These four loaders throw FileNotFoundException instead of creating the file, unlike
        // InspectionSettingsStore.
        Assert.Throws<FileNotFoundException>(() => BoardHardwareSettings.Load(missing));
        Assert.Throws<FileNotFoundException>(() => StartSignalSettings.Load(missing));
        Assert.Throws<FileNotFoundException>(() => DatabaseSettings.Load(missing));
        Assert.Throws<FileNotFoundException>(() => LoginSettings.Load(missing));
    }

    [Fact]
    public void DatabaseSettingsTakeTheFirstAliasPresentAndRejectMalformedValues()
    {
        var path = _folder.Write("Database.ini", """
            [Database]
            Server = 127.0.0.1,1433
            DB = Housing
            UserId =
            ID = ignored
            PW = secret
            Encrypt = false
            """);

        var settings = DatabaseSettings.Load(path);
        // UserId is present though blank, and it wins over ID because the first alias present is
        // taken. Server, DB and PW stand for IP, Database and DbPw, while TrustServerCertificate
        // defaults to true and Timeout to 5.
        Assert.Equal(("127.0.0.1,1433", "Housing", "", "secret", false, true, 5),
            (settings.Ip, settings.Database, settings.DbId, settings.DbPw, settings.Encrypt, settings.TrustServerCertificate, settings.Timeout));

        _folder.Write("Database.ini", "[Database]\nEncrypt=yes\n");
        // Unlike the hardware booleans, Encrypt=yes is rejected with FormatException.
        Assert.Throws<FormatException>(() => DatabaseSettings.Load(path));
    }

    [Fact]
    public void LoginSettingsCheckTheProcedureNameAndProcessName()
    {
        var path = _folder.Write("Database.ini", "[Login]\nProcedure= Housing . dbo..CheckOperator \nOfflinePreview=maybe\n");
        var settings = LoginSettings.Load(path);
        // The procedure name's parts are trimmed and empty parts dropped. ProcessName defaults to
        // Housing, and OfflinePreview=maybe gives false.
        Assert.Equal("Housing.dbo.CheckOperator", settings.GetProcedureName());
        Assert.Equal("Housing", settings.ProcessName);
        Assert.False(settings.OfflinePreview);

        settings.Procedure = "dbo.CheckOperator;DROP TABLE x";
        // A semicolon in the name, or more than three parts, makes GetProcedureName throw.
        Assert.Throws<InvalidOperationException>(() => settings.GetProcedureName());
        settings.Procedure = "a.b.c.d";
        Assert.Throws<InvalidOperationException>(() => settings.GetProcedureName());

        _folder.Write("Database.ini", "[Login]\nProcessName=Housing'--\n");
        // A process name containing a quote and dashes is rejected already at Load.
        Assert.Throws<InvalidOperationException>(() => LoginSettings.Load(path));
    }
}
