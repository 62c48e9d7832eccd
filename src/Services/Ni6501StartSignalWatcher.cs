/*
 * Blocks until a start signal appears on one NI-DAQmx digital input line by polling that line on a
 * thread-pool thread. When enabled, it can first wait for the line to become inactive, so a signal
 * already held does not count as a new start, and then waits for it to become active. Both phases
 * share one timeout, and cancellation is checked between reads. The nested class owns the DAQmx
 * task: it creates and starts the task, reads one sample per call, and stops and clears the task
 * on dispose. Native loading failures are turned into InvalidOperationException with setup hints.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Diagnostics;
using System.Threading;

namespace Housing.Services;

public sealed class Ni6501StartSignalWatcher
{
    private readonly StartSignalSettings _settings;

    public Ni6501StartSignalWatcher(StartSignalSettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// When disabled, this returns at once, so callers go on without any hardware access.
    /// </summary>
    public async Task WaitForStartAsync(CancellationToken cancellationToken = default)
    {
        if (!_settings.Enabled)
        {
            return;
        }

        try
        {
            // The blocking native reads and sleeps run off the caller's thread. A token already
            // cancelled before the start keeps the work from running at all.
            await Task.Run(() =>
            {
                WaitForStart(cancellationToken);
            }, cancellationToken);
        }
        catch (DllNotFoundException ex)
        {
            throw new InvalidOperationException("NI-DAQmx 드라이버(nicaiu.dll)를 찾을 수 없습니다. NI-DAQmx Runtime 설치와 NI-6501 인식 상태를 확인하세요.", ex);
        }
        catch (EntryPointNotFoundException ex)
        {
            throw new InvalidOperationException("NI-DAQmx DLL에서 필요한 함수가 보이지 않습니다. NI-DAQmx Runtime 버전을 확인하세요.", ex);
        }
        catch (BadImageFormatException ex)
        {
            throw new InvalidOperationException("NI-DAQmx DLL 비트 수가 현재 프로그램과 맞지 않습니다. x64/x86 Runtime과 실행 설정을 확인하세요.", ex);
        }
    }

    private void WaitForStart(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_settings.PhysicalChannel))
        {
            throw new InvalidOperationException("Hardware.ini [StartSignal] PhysicalChannel 값을 설정하세요.");
        }

        // The using block stops and clears the DAQmx task on every exit path, including timeout,
        // cancellation and read errors.
        using var daq = new DaqmxDigitalInput(_settings.PhysicalChannel);
        // One stopwatch spans both loops: with a 5000 ms limit, 3000 ms spent waiting for release
        // leaves about 2000 ms for the start signal.
        var sw = Stopwatch.StartNew();

        if (_settings.RequireInactiveBeforeStart)
        {
            while (_settings.IsActive(daq.ReadSingleLine()))
            {
                ThrowIfTimedOut(sw, "기존 신호 해제 대기");
                Delay(cancellationToken);
            }
        }

        while (!_settings.IsActive(daq.ReadSingleLine()))
        {
            ThrowIfTimedOut(sw, "시작 신호 대기");
            Delay(cancellationToken);
        }
    }

    private void ThrowIfTimedOut(Stopwatch stopwatch, string state)
    {
        // A limit of zero or less means wait forever. The check runs after each read, so the
        // actual wait can overshoot by about one poll interval. For example, with a 1000 ms limit
        // and 300 ms polling, reads fall near 0, 300, 600, 900 and 1200 ms, and the throw comes at
        // about 1200 ms.
        if (_settings.TimeoutMilliseconds <= 0 || stopwatch.ElapsedMilliseconds <= _settings.TimeoutMilliseconds)
        {
            return;
        }

        throw new TimeoutException(
            $"NI-6501 시작 신호 대기 시간 초과: {state}, 채널={_settings.PhysicalChannel}, 제한={_settings.TimeoutMilliseconds}ms");
    }

    private void Delay(CancellationToken cancellationToken)
    {
        // WaitOne returns true as soon as the token is signalled, so cancellation cuts the sleep
        // short instead of waiting out the full interval; with the default token it just sleeps.
        if (cancellationToken.WaitHandle.WaitOne(_settings.PollIntervalMilliseconds))
        {
            throw new OperationCanceledException(cancellationToken);
        }
    }

    private sealed class DaqmxDigitalInput : IDisposable
    {
        private const int DaqmxValChanPerLine = 0;
        private const int DaqmxValGroupByChannel = 0;

        /// <summary>
        /// Zero means no live task; Dispose resets it to zero, so a second Dispose does nothing.
        /// </summary>
        private nint _taskHandle;

        [DllImport("nicaiu.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int DAQmxCreateTask(string taskName, out nint taskHandle);

        [DllImport("nicaiu.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int DAQmxCreateDIChan(nint taskHandle, string lines, string nameToAssignToLines, int lineGrouping);

        [DllImport("nicaiu.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DAQmxStartTask(nint taskHandle);

        [DllImport("nicaiu.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DAQmxReadDigitalLines(
            nint taskHandle,
            int numSampsPerChan,
            double timeout,
            int fillMode,
            [Out] byte[] readArray,
            uint arraySizeInBytes,
            out int sampsPerChanRead,
            out int numBytesPerSamp,
            nint reserved);

        [DllImport("nicaiu.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DAQmxStopTask(nint taskHandle);

        [DllImport("nicaiu.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DAQmxClearTask(nint taskHandle);

        [DllImport("nicaiu.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int DAQmxGetExtendedErrorInfo(StringBuilder errorString, uint bufferSize);

        public DaqmxDigitalInput(string physicalChannel)
        {
            // If creation fails, Check throws before the try block, so there is no task to clean
            // up.
            Check(DAQmxCreateTask("", out _taskHandle), "NI-DAQmx Task 생성 실패");

            try
            {
                Check(
                    DAQmxCreateDIChan(_taskHandle, physicalChannel, "", DaqmxValChanPerLine),
                    "NI-6501 DI 채널 생성 실패");

                Check(DAQmxStartTask(_taskHandle), "NI-6501 DI Task 시작 실패");
            }
            catch
            {
                // The caller never receives this object and its using block never runs, so a
                // created but unstarted task is cleared here before rethrowing.
                Dispose();
                throw;
            }
        }

        public bool ReadSingleLine()
        {
            // One sample of one line fills one byte, and any nonzero byte reads as high; whether
            // high means active is decided by the settings' IsActive.
            var data = new byte[1];
            Check(
                DAQmxReadDigitalLines(
                    _taskHandle,
                    1,
                    1.0,
                    DaqmxValGroupByChannel,
                    data,
                    (uint)data.Length,
                    out _,
                    out _,
                    nint.Zero),
                "NI-6501 DI 읽기 실패");

            return data[0] != 0;
        }

        public void Dispose()
        {
            if (_taskHandle == nint.Zero)
            {
                return;
            }

            // Return codes are ignored so that disposal itself does not throw.
            DAQmxStopTask(_taskHandle);
            DAQmxClearTask(_taskHandle);
            _taskHandle = nint.Zero;
        }

        private static void Check(int errorCode, string message)
        {
            // In DAQmx, negative codes are errors and positive codes are warnings, so only
            // negative codes throw here.
            if (errorCode >= 0)
            {
                return;
            }

            var detail = GetExtendedErrorInfo();
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(detail) ? message : $"{message}: {detail}");
        }

        private static string GetExtendedErrorInfo()
        {
            // If fetching the detail fails, this returns empty and Check falls back to the plain
            // message.
            var sb = new StringBuilder(2048);
            return DAQmxGetExtendedErrorInfo(sb, (uint)sb.Capacity) != 0
                ? string.Empty
                : sb.ToString().Trim();
        }
    }
}
