/*
 * Tests StartSignalWatcher against the NI-DAQmx stub library, driving its digital line by writing
 * "1" or "0" into a per-test file whose path the constructor exports with libc setenv. Each test
 * writes a Hardware.ini with a 10 ms poll interval plus its own [StartSignal] keys, loads it with
 * StartSignalSettings.Load and awaits WaitForStartAsync. The variable must be set before any wait
 * starts, and Dispose deletes the folder with the line file.
 */
using System.Runtime.InteropServices;
using Housing.Services;

namespace Housing.Tests;

/// <summary>
/// The start button through the NI-DAQmx stand-in (stubs/NiDaqmx), whose line level is the file
/// named by NIDAQMX_STUB_LINE_FILE.
/// </summary>
public sealed class StartSignalTests : IDisposable
{
    /// <summary>
    /// Each test gets its own instance and therefore its own folder, so line files never collide
    /// between tests.
    /// </summary>
    private readonly TempFolder _folder = new();
    private readonly string _lineFile;

    public StartSignalTests()
    {
        _lineFile = _folder.File("line.txt");
        // The stand-in reads the native environment, which Environment.SetEnvironmentVariable
        // does not change on Linux.
        setenv("NIDAQMX_STUB_LINE_FILE", _lineFile, 1);
    }

    public void Dispose() => _folder.Dispose();

    [DllImport("libc", CharSet = CharSet.Ansi)]
    private static extern int setenv(string name, string value, int overwrite);

    /// <summary>
    /// Overwrites the whole file on every call, so the stub only ever sees the latest level.
    /// </summary>
    private void SetLine(bool high) => File.WriteAllText(_lineFile, high ? "1" : "0");

    /// <summary>
    /// The section text follows the poll line directly, so every key passed in must end with a
    /// newline; 10 ms polling lets each 300 ms delay span many polls.
    /// </summary>
    private StartSignalSettings Load(string section) =>
        StartSignalSettings.Load(_folder.Write("Hardware.ini", "[StartSignal]\nPollIntervalMilliseconds=10\n" + section));

    [Fact]
    public async Task ButtonHeldFromThePreviousCycleMustBeReleasedAndPressedAgain()
    {
        var settings = Load("Enabled=true\nPhysicalChannel=Dev1/port0/line0\nRequireInactiveBeforeStart=true\n");
        SetLine(high: true);

        // With RequireInactiveBeforeStart, a line already high does not count: the wait stays
        // pending through 300 ms high and 300 ms low, and completes only on the next high.
        var wait = StartSignalWatcher.WaitForStartAsync(settings);
        await Task.Delay(300);
        Assert.False(wait.IsCompleted);
        SetLine(high: false);
        await Task.Delay(300);
        Assert.False(wait.IsCompleted);
        SetLine(high: true);
        // The 5 s bound makes a missed edge fail the test instead of hanging it.
        await wait.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Contains("Dev1/port0/line0", StartSignalWatcher.Describe(settings));
    }

    [Fact]
    public async Task LowActiveLevelStartsOnALowLine()
    {
        // With ActiveLevel=Low and no inactive phase required, a line that is already low
        // completes the wait.
        var settings = Load("Enabled=true\nPhysicalChannel=Dev1/port2/line7\nActiveLevel=Low\nRequireInactiveBeforeStart=false\n");
        SetLine(high: false);
        await StartSignalWatcher.WaitForStartAsync(settings).WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task TimeoutNamesTheChannel()
    {
        // The line stays low, so the wait must end with TimeoutException after 200 ms.
        var settings = Load("Enabled=true\nPhysicalChannel=Dev1/port0/line1\nTimeoutMilliseconds=200\n");
        SetLine(high: false);
        var error = await Assert.ThrowsAsync<TimeoutException>(() => StartSignalWatcher.WaitForStartAsync(settings));
        Assert.Contains("채널=Dev1/port0/line1", error.Message);
    }

    [Fact]
    public async Task DisabledReturnsAtOnceAndBadChannelsAreReported()
    {
        // Enabled=false must complete within 1 s, whatever the line file holds.
        await StartSignalWatcher.WaitForStartAsync(Load("Enabled=false\n")).WaitAsync(TimeSpan.FromSeconds(1));

        var blank = await Assert.ThrowsAsync<InvalidOperationException>(() => StartSignalWatcher.WaitForStartAsync(Load("Enabled=true\n")));
        Assert.Contains("PhysicalChannel", blank.Message);

        // The line reads high here, so the expected exception comes from creating the port3
        // channel.
        SetLine(high: true);
        var unknown = await Assert.ThrowsAsync<InvalidOperationException>(
            () => StartSignalWatcher.WaitForStartAsync(Load("Enabled=true\nPhysicalChannel=Dev1/port3/line0\n")));
        Assert.StartsWith("NI-6501 DI 채널 생성 실패: ", unknown.Message);
        Assert.Contains("Dev1/port3/line0", unknown.Message);
    }
}
