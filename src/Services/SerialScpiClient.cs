using System.IO.Ports;
using System.Text;

namespace Housing.Services;

/// <summary>
/// SCPI over a serial line. Commands end with the terminator, and a reply is read up to it.
/// </summary>
public sealed class SerialScpiClient : IScpiClient
{
    private readonly SerialPort _serialPort;

    public string PortName => _serialPort.PortName;

    /// <summary>
    /// A named port is opened as given. "Auto" or blank probes the ports in port-number order with
    /// *IDN? and keeps the first whose reply holds one of the IDN tokens, or the first that answers
    /// when there are none; this runs in the constructor and throws if no port fits.
    /// </summary>
    public SerialScpiClient(string portName, int baudRate, int timeoutMilliseconds, string[] idnMatches, string terminator)
    {
        _serialPort = BarcodeScannerSettings.IsAutoPort(portName)
            ? OpenFirstMatching(baudRate, timeoutMilliseconds, idnMatches, terminator)
            : OpenPort(portName.Trim(), baudRate, timeoutMilliseconds, terminator);
    }

    public Task SendAsync(string command)
    {
        return Task.Run(() => Send(_serialPort, command));
    }

    public Task<string> QueryAsync(string command)
    {
        return Task.Run(() => Query(_serialPort, command));
    }

    private static SerialPort OpenPort(string portName, int baudRate, int timeoutMilliseconds, string terminator)
    {
        var serialPort = new SerialPort(portName, baudRate)
        {
            Encoding = Encoding.ASCII,
            NewLine = terminator,
            ReadTimeout = timeoutMilliseconds,
            WriteTimeout = timeoutMilliseconds
        };

        try
        {
            serialPort.Open();
            serialPort.DiscardInBuffer();
            serialPort.DiscardOutBuffer();
            return serialPort;
        }
        catch
        {
            serialPort.Dispose();
            throw;
        }
    }

    private static SerialPort OpenFirstMatching(int baudRate, int timeoutMilliseconds, string[] idnMatches, string terminator)
    {
        string[] portNames = SerialBoardClient.GetOrderedPortNames();
        if (portNames.Length == 0)
        {
            throw new InvalidOperationException("사용 가능한 COM 포트를 찾을 수 없습니다.");
        }

        var results = new List<string>();
        foreach (string portName in portNames)
        {
            SerialPort? serialPort = null;
            try
            {
                serialPort = OpenPort(portName, baudRate, timeoutMilliseconds, terminator);
                string idn = Query(serialPort, "*IDN?");
                results.Add($"{portName}: {idn}");
                if (idnMatches.Length == 0 || idnMatches.Any(token => idn.Contains(token, StringComparison.OrdinalIgnoreCase)))
                {
                    return serialPort;
                }
            }
            catch (Exception ex)
            {
                results.Add($"{portName}: {ex.Message}");
            }

            serialPort?.Dispose();
        }

        string keywords = idnMatches.Length == 0 ? string.Empty : " IDN 키워드: " + string.Join(", ", idnMatches) + ".";
        throw new InvalidOperationException("시리얼 장비 자동 검색 실패." + keywords + " 확인 결과: " + string.Join(" / ", results));
    }

    private static void Send(SerialPort serialPort, string command)
    {
        serialPort.Write(command.Trim() + serialPort.NewLine);
    }

    private static string Query(SerialPort serialPort, string command)
    {
        serialPort.DiscardInBuffer();
        Send(serialPort, command);
        return serialPort.ReadLine().Trim();
    }

    public void Dispose()
    {
        _serialPort.Dispose();
    }
}
