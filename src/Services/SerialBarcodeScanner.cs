/*
 * Opens one or more serial ports as barcode scanner inputs and raises ScanReceived for each
 * complete scan read from them. Start opens either the single configured port or every available
 * port that is not excluded, and keeps a PortSession for each port it opens; ConfirmPort later
 * narrows these to one port and closes the rest. Received data goes from the DataReceived handler
 * into a per-session buffer that is split on CR or LF, and the session's timer commits any
 * leftover text after an idle delay. _sync guards the session list, the confirmed name and the
 * disposed flag, while each session's Sync guards its own buffer and timer. Start must run before
 * any scan can arrive, and Dispose closes every remaining session.
 */
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;

namespace Housing.Services;

public sealed class SerialBarcodeScanner : IDisposable
{
    private readonly BarcodeScannerSettings _settings;
    /// <summary>
    /// Names are stored trimmed and upper-cased, so Contains matches the candidates from
    /// GetCandidatePortNames, which are normalized the same way; blank entries are dropped.
    /// </summary>
    private readonly HashSet<string> _excludedPortNames;
    private readonly List<PortSession> _sessions = [];
    private readonly object _sync = new();
    private bool _disposed;
    /// <summary>
    /// Null until one port is known to be the scanner. Start sets it when the port was configured
    /// explicitly or only one port opened, and ConfirmPort sets it otherwise; scans from this port
    /// are flagged as confirmed.
    /// </summary>
    private string? _confirmedPortName;

    public SerialBarcodeScanner(BarcodeScannerSettings settings, IEnumerable<string> excludedPortNames)
    {
        _settings = settings;
        _excludedPortNames = excludedPortNames
            .Where(portName => !string.IsNullOrWhiteSpace(portName))
            .Select(NormalizePortName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public event EventHandler<BarcodeScanReceivedEventArgs>? ScanReceived;

    public string? ConfirmedPortName
    {
        get
        {
            lock (_sync)
            {
                return _confirmedPortName;
            }
        }
    }

    /// <summary>
    /// A port that fails to open is closed and its error text collected, and the loop moves on to
    /// the next candidate. Throws if there are no candidates or if none of them opened, with the
    /// collected errors in the message.
    /// </summary>
    public void Start()
    {
        ThrowIfDisposed();

        string[] candidatePortNames = GetCandidatePortNames();
        if (candidatePortNames.Length == 0)
        {
            throw new InvalidOperationException("No available COM ports for the barcode scanner.");
        }

        var failures = new List<string>();
        foreach (string portName in candidatePortNames)
        {
            PortSession? session = null;
            try
            {
                SerialPort port = CreateSerialPort(portName);
                session = new PortSession(port, CommitBufferedScan);
                // The session is added to _sessions before Open so that data arriving right after
                // opening finds its session in SerialPort_DataReceived instead of being dropped.
                port.DataReceived += SerialPort_DataReceived;

                lock (_sync)
                {
                    _sessions.Add(session);
                }

                port.Open();
                // Clears bytes left over from before this open so that a stale partial scan does
                // not enter the buffer.
                port.DiscardInBuffer();
                port.DiscardOutBuffer();
            }
            catch (Exception ex)
            {
                if (session is not null)
                {
                    lock (_sync)
                    {
                        _sessions.Remove(session);
                    }

                    CloseSession(session);
                }

                failures.Add($"{portName}: {ex.Message}");
            }
        }

        int openedSessionCount;
        lock (_sync)
        {
            openedSessionCount = _sessions.Count;
        }

        if (openedSessionCount == 0)
        {
            string failureDetails = failures.Count == 0 ? string.Empty : " (" + string.Join("; ", failures) + ")";
            throw new InvalidOperationException("Could not open a barcode scanner COM port." + failureDetails);
        }

        // In auto mode with several ports open, nothing is confirmed yet: all ports stay open and
        // publish unconfirmed scans until ConfirmPort picks one. An explicit port yields a single
        // session, so index 0 is that port.
        if (!BarcodeScannerSettings.IsAutoPort(_settings.PortName) || openedSessionCount == 1)
        {
            lock (_sync)
            {
                _confirmedPortName = _sessions[0].Port.PortName;
            }
        }
    }

    /// <summary>
    /// Returns without effect for a blank name, after disposal, for a name other than an already
    /// confirmed one, or for a port that has no open session. Otherwise the matching session is
    /// kept and all others are removed under _sync, then closed after the lock is released.
    /// Repeating the call with the same port changes nothing.
    /// </summary>
    public void ConfirmPort(string? portName)
    {
        if (string.IsNullOrWhiteSpace(portName))
        {
            return;
        }

        List<PortSession> sessionsToClose;
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            string normalizedPortName = NormalizePortName(portName);
            if (!string.IsNullOrWhiteSpace(_confirmedPortName) &&
                !string.Equals(_confirmedPortName, normalizedPortName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            PortSession? confirmedSession = _sessions.FirstOrDefault(session =>
                string.Equals(session.Port.PortName, normalizedPortName, StringComparison.OrdinalIgnoreCase));
            if (confirmedSession is null)
            {
                return;
            }

            _confirmedPortName = confirmedSession.Port.PortName;
            sessionsToClose = _sessions.Where(session => session != confirmedSession).ToList();
            _sessions.RemoveAll(session => session != confirmedSession);
        }

        foreach (PortSession session in sessionsToClose)
        {
            CloseSession(session);
        }
    }

    private SerialPort CreateSerialPort(string portName)
    {
        return new SerialPort(portName, _settings.BaudRate)
        {
            Encoding = Encoding.ASCII,
            NewLine = "\r\n",
            ReadTimeout = _settings.ReadTimeout,
            WriteTimeout = _settings.ReadTimeout,
            DtrEnable = _settings.DtrEnable,
            RtsEnable = _settings.RtsEnable
        };
    }

    private string[] GetCandidatePortNames()
    {
        if (!BarcodeScannerSettings.IsAutoPort(_settings.PortName))
        {
            // An explicit port is the only candidate even if it is excluded or absent; Start then
            // reports the failure when opening it.
            return [NormalizePortName(_settings.PortName)];
        }

        // Ordering is by the first run of digits, with names that have no digits placed last. For
        // example, AUX, COM10 and COM3 come out as COM3, COM10, AUX.
        return SerialPort.GetPortNames()
            .Select(NormalizePortName)
            .Where(portName => !_excludedPortNames.Contains(portName))
            .OrderBy(GetPortNumber)
            .ThenBy(portName => portName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Runs on the port's event thread. The session is looked up under _sync, so a port already
    /// removed by ConfirmPort or Dispose reads nothing. A failed read is ignored, since the port
    /// may be closing at the same moment.
    /// </summary>
    private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (sender is not SerialPort port)
        {
            return;
        }

        PortSession? session;
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            session = _sessions.FirstOrDefault(item => item.Port == port);
        }

        if (session is null)
        {
            return;
        }

        string text;
        try
        {
            text = port.ReadExisting();
        }
        catch
        {
            return;
        }

        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        foreach (string scan in AppendReceivedText(session, text))
        {
            PublishScan(session, scan);
        }
    }

    /// <summary>
    /// Under session.Sync, appends the text, drains every line that ends in CR or LF, and then
    /// either restarts the idle timer if a partial line remains or stops it. The scans are
    /// published by the caller after the lock is released. For example, IdleCommitMilliseconds of
    /// 20 is raised to 50 ms, and each new chunk pushes the commit back again.
    /// </summary>
    private List<string> AppendReceivedText(PortSession session, string text)
    {
        lock (session.Sync)
        {
            if (session.IsDisposed)
            {
                return [];
            }

            session.Buffer.Append(text);
            List<string> scans = DrainCompleteScans(session.Buffer);
            if (session.Buffer.Length > 0)
            {
                int delayMilliseconds = Math.Max(50, _settings.IdleCommitMilliseconds);
                session.CommitTimer.Change(delayMilliseconds, Timeout.Infinite);
            }
            else
            {
                session.CommitTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }

            return scans;
        }
    }

    /// <summary>
    /// Timer callback for scanners that send no line terminator: whatever is still buffered after
    /// the idle delay is taken as one scan.
    /// </summary>
    private void CommitBufferedScan(PortSession session)
    {
        string scan;
        lock (session.Sync)
        {
            // A callback already queued when the session was closed finds its timer disposed.
            if (session.IsDisposed)
            {
                return;
            }

            scan = NormalizeScanText(session.Buffer.ToString());
            session.Buffer.Clear();
            session.CommitTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        PublishScan(session, scan);
    }

    /// <summary>
    /// Skips text that normalizes to blank, a scanner that is disposed, or a session that has been
    /// removed. The handler runs outside _sync, on whichever thread produced the scan: the port's
    /// event thread or a timer thread.
    /// </summary>
    private void PublishScan(PortSession session, string scan)
    {
        scan = NormalizeScanText(scan);
        if (string.IsNullOrWhiteSpace(scan))
        {
            return;
        }

        bool isConfirmed;
        lock (_sync)
        {
            if (_disposed || !_sessions.Contains(session))
            {
                return;
            }

            isConfirmed = string.Equals(_confirmedPortName, session.Port.PortName, StringComparison.OrdinalIgnoreCase);
        }

        // Copying the delegate keeps a concurrent unsubscribe from nulling it between the check
        // and the call.
        EventHandler<BarcodeScanReceivedEventArgs>? handler = ScanReceived;
        if (handler is null)
        {
            return;
        }

        handler(this, new BarcodeScanReceivedEventArgs(
            session.Port.PortName,
            scan,
            isConfirmed));
    }

    /// <summary>
    /// For example, "ABC\r\nDEF\nGH" yields ABC and DEF, with CR LF counted as one terminator, and
    /// GH stays buffered. Empty segments such as those in "\n\n" are skipped. If there is no
    /// terminator at all, the buffer is left unchanged.
    /// </summary>
    private static List<string> DrainCompleteScans(StringBuilder buffer)
    {
        var scans = new List<string>();
        string text = buffer.ToString();
        int consumedLength = 0;

        for (int index = 0; index < text.Length; index++)
        {
            if (text[index] is not '\r' and not '\n')
            {
                continue;
            }

            string scan = NormalizeScanText(text[consumedLength..index]);
            if (scan.Length > 0)
            {
                scans.Add(scan);
            }

            // A CR at the very end whose LF has not arrived yet still ends the scan; the LF
            // arriving later then ends an empty segment, which is dropped.
            if (text[index] == '\r' && index + 1 < text.Length && text[index + 1] == '\n')
            {
                index++;
            }

            consumedLength = index + 1;
        }

        if (consumedLength > 0)
        {
            buffer.Clear();
            if (consumedLength < text.Length)
            {
                buffer.Append(text[consumedLength..]);
            }
        }

        return scans;
    }

    private static string NormalizeScanText(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(text.Length);
        string trimmed = text.Trim();
        foreach (char ch in trimmed)
        {
            if (!char.IsControl(ch))
            {
                builder.Append(ch);
            }
        }

        return builder.ToString().Trim();
    }

    private static string NormalizePortName(string portName)
    {
        return portName.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Reads the first run of digits, such as 12 for "COM12". A name with no digits, or with a
    /// number too large for int, gets int.MaxValue so it sorts last.
    /// </summary>
    private static int GetPortNumber(string portName)
    {
        Match match = Regex.Match(portName, @"\d+");
        return match.Success && int.TryParse(match.Value, out int number)
            ? number
            : int.MaxValue;
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    /// <summary>
    /// The handler is detached first so no further DataReceived calls reach this scanner;
    /// session.Dispose then stops the timer and disposes the port.
    /// </summary>
    private void CloseSession(PortSession session)
    {
        try
        {
            session.Port.DataReceived -= SerialPort_DataReceived;
        }
        catch
        {
            // 포트가 이미 닫혀 있어도 최종 정리는 계속한다.
        }

        session.Dispose();
    }

    /// <summary>
    /// A second call returns at once. Setting the flag and emptying the list under _sync makes
    /// in-flight handlers and ConfirmPort return early; the sessions are then closed outside the
    /// lock.
    /// </summary>
    public void Dispose()
    {
        List<PortSession> sessions;
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            sessions = _sessions.ToList();
            _sessions.Clear();
        }

        foreach (PortSession session in sessions)
        {
            CloseSession(session);
        }
    }

    /// <summary>
    /// Per-port state: the port itself, text received but not yet published, and a timer that calls
    /// back into the scanner's commit with this session.
    /// </summary>
    private sealed class PortSession : IDisposable
    {
        private readonly Action<PortSession> _commitBufferedScan;

        public PortSession(SerialPort port, Action<PortSession> commitBufferedScan)
        {
            Port = port;
            _commitBufferedScan = commitBufferedScan;
            // Created disarmed. AppendReceivedText arms it with a due time and an infinite period,
            // so each arming fires at most once.
            CommitTimer = new Timer(_ => _commitBufferedScan(this), null, Timeout.Infinite, Timeout.Infinite);
        }

        public SerialPort Port { get; }
        public StringBuilder Buffer { get; } = new();
        public object Sync { get; } = new();
        public Timer CommitTimer { get; }
        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            // The timer is disposed first, under Sync, so that it does not fire a commit against a
            // disposed port.
            lock (Sync)
            {
                IsDisposed = true;
                CommitTimer.Dispose();
            }

            Port.Dispose();
        }
    }
}
