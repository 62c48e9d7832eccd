// Stand-in for a SCPI instrument (voltmeter or current supply), which test machines lack. It
// listens on TCP 127.0.0.1 or a pseudo-terminal: *IDN? answers its identity, its read command
// answers the present reading, and every other command is recorded in order.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Housing.Stubs;

public sealed class ScpiInstrumentStandIn : IDisposable
{
    private readonly string _identity;
    private readonly string _readCommand;
    private readonly List<string> _commands = [];
    private readonly List<IDisposable> _transports = [];

    public ScpiInstrumentStandIn(string identity, string readCommand)
    {
        _identity = identity;
        _readCommand = readCommand;
    }

    public decimal Reading { get; set; }

    public IReadOnlyList<string> Commands
    {
        get
        {
            lock (_commands)
            {
                return _commands.ToArray();
            }
        }
    }

    /// <summary>
    /// Listens on 127.0.0.1 at the given port (0 for any free one) and returns the port.
    /// </summary>
    public int ListenTcp(int port = 0)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        _transports.Add(new Disposer(listener.Stop));
        _ = AcceptAsync(listener);
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// Opens a pseudo-terminal and returns the port name for the project's code.
    /// </summary>
    public string OpenSerial(string terminator = "\n")
    {
        var line = new PseudoTerminal(terminator, command => Answer(command) is { } reply ? reply + terminator : null);
        _transports.Add(line);
        return line.PortName;
    }

    private async Task AcceptAsync(TcpListener listener)
    {
        try
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = ServeAsync(client);
            }
        }
        catch (ObjectDisposedException)
        {
        }
        catch (SocketException)
        {
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            using var reader = new StreamReader(stream, Encoding.ASCII);
            try
            {
                while (await reader.ReadLineAsync() is { } command)
                {
                    if (Answer(command) is { } reply)
                    {
                        await stream.WriteAsync(Encoding.ASCII.GetBytes(reply + "\n"));
                    }
                }
            }
            catch (IOException)
            {
            }
        }
    }

    private string? Answer(string command)
    {
        command = command.Trim();
        if (command.Equals("*IDN?", StringComparison.OrdinalIgnoreCase))
        {
            return _identity;
        }

        if (command.Equals(_readCommand, StringComparison.OrdinalIgnoreCase))
        {
            return Reading.ToString("+0.00000000E+00;-0.00000000E+00", CultureInfo.InvariantCulture);
        }

        lock (_commands)
        {
            _commands.Add(command);
        }

        return null;
    }

    public void Dispose()
    {
        foreach (var transport in _transports)
        {
            transport.Dispose();
        }
    }

    private sealed class Disposer(Action dispose) : IDisposable
    {
        public void Dispose() => dispose();
    }
}
