/*
 * Drives BoardTestService, EquipmentMeasurementService and SerialBarcodeScanner against a
 * BoardStandIn on a serial port, ScpiInstrumentStandIn instruments reached over TCP or serial, and
 * a PseudoTerminal. All of them are configured through a Hardware.ini written into a TempFolder.
 * WriteHardwareIni fixes the board port, the timeouts and the voltmeter's TCP link, then appends
 * each test's own current-channel keys. RunCycleAsync loads the board and equipment sections from
 * that file and runs one cycle. The first test joins a cycle to the database with DatabaseTests'
 * helpers, saving the header inside the IC-serial callback and the measurement after judging.
 */
using Housing.Models;
using Housing.Services;
using Housing.Stubs;

namespace Housing.Tests;

/// <summary>
/// The board cycle, logout and serial scanner through the device stand-ins in stubs/Devices, with
/// settings loaded from a Hardware.ini that points at them, as MainWindow loads them.
/// </summary>
public sealed class DeviceTests : IDisposable
{
    /// <summary>
    /// The voltmeter identity passes the voltage IDN match used when the ini sets none, while the
    /// second meter in the bad-replies test fails it. The supply identity contains E362, the
    /// CurrentIdnMatch of the logout test.
    /// </summary>
    private const string VoltmeterIdentity = "Keysight Technologies,34461A,MY00000001,A.03.01";
    private const string SupplyIdentity = "Keysight Technologies,E36234A,MY00000002,1.0.4";

    private readonly TempFolder _folder = new();
    /// <summary>
    /// The board is built with serial 00ab12CD, but the cycle hands back 00AB12CD, so the serial is
    /// upper-cased on the way.
    /// </summary>
    private readonly BoardStandIn _board = new("00ab12CD", new BoardHardwareSettings());
    /// <summary>
    /// Reading is the value each instrument returns for its read query. It can change between
    /// cycles, as the first test does to push the current past its limit.
    /// </summary>
    private readonly ScpiInstrumentStandIn _voltmeter = new(VoltmeterIdentity, "MEAS:VOLT:DC?") { Reading = 3.3m };
    private readonly ScpiInstrumentStandIn _supply = new(SupplyIdentity, "MEAS:CURR? CH1") { Reading = 0.125m };

    public void Dispose()
    {
        _board.Dispose();
        _voltmeter.Dispose();
        _supply.Dispose();
        _folder.Dispose();
    }

    /// <summary>
    /// The equipment text lands at the end of [Equipment], the last section, and a repeated key
    /// later in the file wins, as the bad-replies test relies on. Each call rewrites Hardware.ini,
    /// dropping anything appended earlier, and SettleMilliseconds=0 removes the settle wait.
    /// </summary>
    private string WriteHardwareIni(string equipment, BoardStandIn? board = null) => _folder.Write("Hardware.ini", $"""
        [Board]
        PortName={(board ?? _board).PortName}
        ReadTimeout=2000
        [Equipment]
        Timeout=2000
        SettleMilliseconds=0
        VoltageConnection=Tcp
        VoltageHost=127.0.0.1
        VoltagePort={_voltmeter.ListenTcp()}
        {equipment}
        """);

    /// <summary>
    /// onIcSnRead receives the serial read from the board. The first test passes a notBefore three
    /// seconds ahead and then finds a MEASUREMENT START DELAY step in the log.
    /// </summary>
    private static Task<BoardMeasurementResult> RunCycleAsync(string hardwareIni, Func<string, Task>? onIcSnRead = null, DateTime? notBefore = null) =>
        new BoardTestService(BoardHardwareSettings.Load(hardwareIni), EquipmentMeasurementSettings.Load(hardwareIni))
            .RunAsync(onIcSnRead, notBefore);

    /// <summary>
    /// A stand-in records a command a moment after the project's code has sent it.
    /// </summary>
    private static async Task<IReadOnlyList<string>> CommandsAsync(ScpiInstrumentStandIn instrument, int count)
    {
        // It polls up to 50 times at 100 ms, about five seconds. If fewer commands arrive, the
        // list is returned anyway, and the caller's equality check fails showing what did arrive.
        for (var tries = 0; instrument.Commands.Count < count && tries < 50; tries++)
        {
            await Task.Delay(100);
        }

        return instrument.Commands;
    }

    [Fact]
    public async Task BoardCycleReadsTheIcSerialThenVoltageAndCurrent()
    {
        // PreBoardCommand is the first command the supply receives. The setup value joins two
        // commands with a semicolon, and the supply receives them separately.
        var path = WriteHardwareIni($"""
            PreBoardCommand=OUTP ON,(@1)
            CurrentConnection=Serial
            CurrentPortName={_supply.OpenSerial()}
            CurrentSetupCommand=CURR:RANG LOW,(@1);SENS:CURR:NPLC 1,(@1)
            CurrentCleanupCommand=CURR:RANG AUTO,(@1)
            """);
        // This test's own server, disposed at the end of the method, holds the row written by the
        // callback.
        using var server = new TdsServerStandIn("housing", "Secret#1");
        var repository = new HousingAssemblyRepository(DatabaseSettings.Load(DatabaseTests.WriteDatabaseIni(_folder, server)));
        string? icSnSeen = null;
        // Starting at true makes the later assertion fail as well if the callback never runs.
        var calibratedBeforeCallback = true;

        // As MainWindow does, the header row is saved when the IC serial is read.
        var result = await RunCycleAsync(path, async icSn =>
        {
            icSnSeen = icSn;
            // This records whether the board had already received the calibration command when the
            // serial was handed over; the assertion below requires that it had not.
            calibratedBeforeCallback = _board.Received.Contains(new BoardHardwareSettings().CalDefaultCommand);
            await repository.UpsertHeaderAsync(DatabaseTests.Header(icSn));
        }, DateTime.UtcNow.AddSeconds(3));

        Assert.Equal(("00AB12CD", "00AB12CD", 3.3m, 0.125m), (icSnSeen, result.IcSn, result.Voltage, result.Current));
        Assert.False(calibratedBeforeCallback);
        // The board receives exactly these five strings in this order; the second equals the
        // default ConnectCommand checked in SettingsTests.
        Assert.Equal(["x00o", "x00c_001101:owt28006727ea97c7801", "x00c_001101:ow2800326003e", "x00o", "x00c_001001:owt28006727ea97c7801"], _board.Received);
        // The order is the pre-board command, the two setup parts split at the semicolon, then the
        // cleanup command.
        Assert.Equal(["OUTP ON,(@1)", "CURR:RANG LOW,(@1)", "SENS:CURR:NPLC 1,(@1)", "CURR:RANG AUTO,(@1)"], await CommandsAsync(_supply, 4));
        foreach (var step in new[] { "CURRENT PRE-BOARD SETUP", "BOARD CONNECT", "Success", "BOARD READ_ID", "BOARD CAL_DEFAULT",
            "MEASUREMENT START DELAY", "CURRENT PRE-READ SETUP", "VOLTAGE READ: MEAS:VOLT:DC?", "CURRENT READ: MEAS:CURR? CH1" })
        {
            Assert.Contains(step, result.RawLog);
        }

        var limits = new InspectionJudgementSettings { VMin = 3.0m, VMax = 3.6m, AMin = 0.1m, AMax = 0.2m };
        // 3.3 V lies within 3.0–3.6 and 0.125 A within 0.1–0.2, so the cycle passes.
        Assert.True(limits.IsPass(result.Voltage, result.Current));
        // The update fills the row created by the callback's header upsert, and the header's
        // PCB_Barcode is still there afterwards.
        await repository.UpdateMeasurementAsync(DatabaseTests.Measurement(result.IcSn, result.Voltage, result.Current, "OK"));
        Assert.Equal(("AB12-34", 3.3m, "OK"), (server.Database.Row("00AB12CD")!["PCB_Barcode"], server.Database.Row("00AB12CD")!["PT_Vol_1"], server.Database.Row("00AB12CD")!["Result"]));
        // 0.25 A is above AMax 0.2, so a second cycle, run without callback or start time, is
        // judged a fail.
        _supply.Reading = 0.25m;
        var high = await RunCycleAsync(path);
        Assert.False(limits.IsPass(high.Voltage, high.Current));
    }

    [Fact]
    public async Task BoardCycleStopsOnBadRepliesAndSkipsADisabledChannel()
    {
        // With no sample seated, the cycle throws this Korean message instead of returning a
        // measurement.
        _board.SampleSeated = false;
        var path = WriteHardwareIni("CurrentConnection=None");
        var noContact = await Assert.ThrowsAsync<InvalidOperationException>(() => RunCycleAsync(path));
        Assert.Equal("시료 연결 확인 실패", noContact.Message);

        _board.SampleSeated = true;
        // CurrentConnection=None disables the current channel, so the cycle returns current 0 and
        // logs CURRENT SKIP.
        var skipped = await RunCycleAsync(path);
        Assert.Equal((3.3m, 0m), (skipped.Voltage, skipped.Current));
        Assert.Contains("CURRENT SKIP", skipped.RawLog);

        using var otherMeter = new ScpiInstrumentStandIn("Other Maker,DMM7510,1,1", "MEAS:VOLT:DC?");
        // The appended VoltagePort follows the one WriteHardwareIni wrote and wins. It points the
        // voltage channel at a meter whose identity fails the match.
        File.AppendAllText(path, $"\nVoltagePort={otherMeter.ListenTcp()}\n");
        var mismatch = await Assert.ThrowsAsync<InvalidOperationException>(() => RunCycleAsync(path));
        Assert.StartsWith("VOLTAGE LAN IDN mismatch", mismatch.Message);

        using var unreadable = new BoardStandIn("NO-SERIAL", new BoardHardwareSettings());
        // WriteHardwareIni rewrites the file, dropping the appended port, and the board built with
        // NO-SERIAL makes the serial read fail.
        var noSerial = await Assert.ThrowsAsync<InvalidOperationException>(() => RunCycleAsync(WriteHardwareIni("CurrentConnection=None", unreadable)));
        Assert.Equal("IC_SN 읽기 실패", noSerial.Message);
    }

    [Fact]
    public async Task InstrumentThatDoesNotAnswerTimesOutNamingItsAddress()
    {
        // READ? is not the query the voltmeter was built to answer, and Timeout=300 repeats the
        // earlier Timeout key, so the read ends in a TimeoutException.
        var settings = EquipmentMeasurementSettings.Load(WriteHardwareIni("VoltageReadCommand=READ?\nTimeout=300\nCurrentConnection=None"));
        var error = await Assert.ThrowsAsync<TimeoutException>(() => new EquipmentMeasurementService(settings).ReadAsync());
        // The message must carry the voltmeter's host and port.
        Assert.Contains($"127.0.0.1:{settings.Voltage.Port}", error.Message);
    }

    [Fact]
    public async Task LogoutSendsEachSupplyCommandAndNothingWhenUnset()
    {
        var path = WriteHardwareIni($"CurrentConnection=Tcp\nCurrentHost=127.0.0.1\nCurrentPort={_supply.ListenTcp()}\nCurrentIdnMatch=E362");
        // With no LogoutCommand set, the call returns an empty log and sends nothing.
        Assert.Equal(string.Empty, await new EquipmentMeasurementService(EquipmentMeasurementSettings.Load(path)).RunLogoutCommandAsync());
        Assert.Empty(_supply.Commands);

        // Splitting at semicolons and dropping the blank middle part yields two commands; the log
        // names each with a CURRENT LOGOUT prefix.
        File.AppendAllText(path, "\nLogoutCommand=OUTP OFF,(@1); ;VOLT 0,(@1)\n");
        var log = await new EquipmentMeasurementService(EquipmentMeasurementSettings.Load(path)).RunLogoutCommandAsync();
        Assert.Equal(["OUTP OFF,(@1)", "VOLT 0,(@1)"], await CommandsAsync(_supply, 2));
        Assert.Contains("CURRENT LOGOUT: OUTP OFF", log);
    }

    [Fact]
    public async Task SerialScannerPublishesTerminatedAndUnterminatedScans()
    {
        // The handler adds under a lock and releases the semaphore once per scan, so each
        // WaitAsync below waits for one scan.
        var scans = new List<BarcodeScanReceivedEventArgs>();
        var received = new SemaphoreSlim(0);
        var scanner = new PseudoTerminal("\r\n", _ => null);
        // The scanner upper-cases a fixed port name, as Windows' COM names allow, so it gets a link
        // with an upper-case name relative to the working folder.
        var link = "PTY-" + Guid.NewGuid().ToString("N").ToUpperInvariant();
        // The link lives in the working folder, not the TempFolder, so the finally block deletes
        // it itself.
        File.CreateSymbolicLink(link, scanner.PortName);
        try
        {
            var path = _folder.Write("Hardware.ini", $"[BarcodeScanner]\nEnabled=true\nPortName={link}\nIdleCommitMilliseconds=100\nDtrEnable=false\nRtsEnable=false\n");
            var settings = BarcodeScannerSettings.Load(path);
            using var serialScanner = new SerialBarcodeScanner(settings, [_board.PortName]);
            serialScanner.ScanReceived += (_, e) => { lock (scans) { scans.Add(e); } received.Release(); };
            serialScanner.Start();
            // The confirmed port is the link name as written in the ini.
            Assert.Equal(link, serialScanner.ConfirmedPortName);

            scanner.Write("PCBA S/N: AB12-34\r\n");
            Assert.True(await received.WaitAsync(TimeSpan.FromSeconds(5)));
            // These two writes are 30 ms apart, under the 100 ms IdleCommitMilliseconds, and they
            // join into one unterminated scan.
            scanner.Write("PCBA S/N: ");
            await Task.Delay(30);
            scanner.Write("AB12-34");
            Assert.True(await received.WaitAsync(TimeSpan.FromSeconds(5)));

            // Both scans carry the same text without the terminator, the link's name, and
            // IsConfirmedPort true.
            Assert.All(scans, scan => Assert.Equal(("PCBA S/N: AB12-34", link, true), (scan.Text, scan.PortName, scan.IsConfirmedPort)));
            // Assert.All also passes on an empty list, so the count confirms two scans and shows
            // the split write was not published in pieces.
            Assert.Equal(2, scans.Count);
        }
        finally
        {
            scanner.Dispose();
            File.Delete(link);
        }
    }
}
