/*
 * Talks to a board over one serial port using ASCII text commands ended by CR LF. The port name is
 * fixed at construction: either the configured name or, in auto mode, the first port in numeric
 * order that passes the CanConnectBoard probe. Commands are written and their reply lines read on
 * a thread-pool task. Open opens the port lazily, and it stays open until Dispose.
 */
using System.Text;
using System.IO.Ports;
using System.Text.RegularExpressions;

namespace Housing.Services;

public sealed class SerialBoardClient : IDisposable
{
    private readonly BoardHardwareSettings _settings;
    private readonly SerialPort _serialPort;

    public string PortName => _serialPort.PortName;

    public SerialBoardClient(BoardHardwareSettings settings)
    {
        _settings = settings;
        // In auto mode each probed port is opened and closed in turn, so construction can take up
        // to about ReadTimeout per port and throws if no port answers.
        string portName = ResolvePortName(settings);
        _serialPort = CreateSerialPort(portName, _settings);
    }

    public void Open()
    {
        if (!_serialPort.IsOpen)
        {
            _serialPort.Open();
            _serialPort.DiscardInBuffer();
            _serialPort.DiscardOutBuffer();
        }
    }

    public Task<string> SendCommandAsync(string command, int timeoutMilliseconds, bool waitForEndToken)
    {
        return Task.Run(() => SendCommand(command, timeoutMilliseconds, waitForEndToken));
    }

    /// <summary>
    /// Writes without reading any reply. A blank command returns before the port is opened.
    /// </summary>
    public Task SendOnlyAsync(string command)
    {
        return Task.Run(() =>
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                return;
            }

            Open();
            _serialPort.DiscardInBuffer();
            _serialPort.Write(command.Trim() + "\r\n");
        });
    }

    private static SerialPort CreateSerialPort(string portName, BoardHardwareSettings settings)
    {
        return new SerialPort(portName, settings.BaudRate)
        {
            Encoding = Encoding.ASCII,
            NewLine = "\r\n",
            ReadTimeout = settings.ReadTimeout,
            WriteTimeout = settings.ReadTimeout,
            DtrEnable = settings.DtrEnable,
            RtsEnable = settings.RtsEnable
        };
    }

    private static string ResolvePortName(BoardHardwareSettings settings)
    {
        if (!IsAutoPort(settings.PortName))
        {
            return settings.PortName.Trim();
        }

        string[] availablePorts = GetOrderedPortNames();
        if (availablePorts.Length == 0)
        {
            throw new InvalidOperationException("사용 가능한 COM 포트를 찾을 수 없습니다.");
        }

        foreach (string portName in availablePorts)
        {
            if (CanConnectBoard(portName, settings))
            {
                return portName;
            }
        }

        throw new InvalidOperationException("보드 자동 포트 검색 실패. 확인한 포트: " + string.Join(", ", availablePorts));
    }

    /// <summary>
    /// A blank name or "Auto" in any letter case selects automatic probing.
    /// </summary>
    private static bool IsAutoPort(string? portName)
    {
        return string.IsNullOrWhiteSpace(portName) || string.Equals(portName.Trim(), "Auto", StringComparison.OrdinalIgnoreCase);
    }

    internal static string[] GetOrderedPortNames()
    {
        return SerialPort.GetPortNames()
            .OrderBy(GetPortNumber)
            .ThenBy(portName => portName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static int GetPortNumber(string portName)
    {
        Match match = Regex.Match(portName, @"\d+");
        return match.Success && int.TryParse(match.Value, out int number)
            ? number
            : int.MaxValue;
    }

    /// <summary>
    /// Returns true if the port opens and either no ConnectCommand is set or a trimmed line equal
    /// to "Success", ignoring case, arrives before ReadTimeout elapses. A line containing EndToken,
    /// a read timeout, or any exception such as a busy port counts as no board. The using disposes
    /// the probe port in every case, so Open reopens the chosen port later.
    /// </summary>
    private static bool CanConnectBoard(string portName, BoardHardwareSettings settings)
    {
        try
        {
            using var serialPort = CreateSerialPort(portName, settings);
            serialPort.Open();
            serialPort.DiscardInBuffer();
            serialPort.DiscardOutBuffer();

            if (string.IsNullOrWhiteSpace(settings.ConnectCommand))
            {
                return true;
            }

            serialPort.Write(settings.ConnectCommand.Trim() + "\r\n");
            DateTime startedAt = DateTime.UtcNow;
            while ((DateTime.UtcNow - startedAt).TotalMilliseconds < settings.ReadTimeout)
            {
                try
                {
                    string line = serialPort.ReadLine();
                    if (IsSuccessLine(line))
                    {
                        return true;
                    }

                    if (!string.IsNullOrWhiteSpace(settings.EndToken) &&
                        line.Contains(settings.EndToken, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
                catch (TimeoutException)
                {
                    return false;
                }
            }
        }
        catch
        {
            return false;
        }

        return false;
    }

    private static bool IsSuccessLine(string line)
    {
        return string.Equals(line.Trim(), "Success", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sets the read timeout to at least 500 ms, discards stale input and writes the command. It
    /// then collects lines until the deadline passes, a read times out, or a stop line is read: the
    /// first line when waitForEndToken is false, otherwise a line containing EndToken. An empty
    /// result means no reply arrived. Because the deadline is only checked between reads, a
    /// timeoutMilliseconds of 200 still lets one ReadLine block for up to 500 ms.
    /// </summary>
    private string SendCommand(string command, int timeoutMilliseconds, bool waitForEndToken)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return string.Empty;
        }

        Open();
        _serialPort.ReadTimeout = Math.Max(500, timeoutMilliseconds);
        _serialPort.DiscardInBuffer();
        _serialPort.Write(command.Trim() + "\r\n");

        DateTime startedAt = DateTime.UtcNow;
        var response = new StringBuilder();

        while ((DateTime.UtcNow - startedAt).TotalMilliseconds < timeoutMilliseconds)
        {
            try
            {
                string line = _serialPort.ReadLine();
                response.AppendLine(line);

                if (!waitForEndToken)
                {
                    break;
                }

                if (line.Contains(_settings.EndToken, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
            }
            catch (TimeoutException)
            {
                break;
            }
        }

        return response.ToString();
    }

    public void Dispose()
    {
        _serialPort.Dispose();
    }
}
