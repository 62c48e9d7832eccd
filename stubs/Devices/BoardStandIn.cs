// Stand-in for the board under test, which test machines lack: it answers the [Board] commands of
// Hardware.ini on a pseudo-terminal as the real board does, with the IC serial it was made with.
using Housing.Services;

namespace Housing.Stubs;

public sealed class BoardStandIn : IDisposable
{
    private readonly BoardHardwareSettings _commands;
    private readonly PseudoTerminal _line;
    private readonly List<string> _received = [];

    public BoardStandIn(string icSerial, BoardHardwareSettings commands)
    {
        IcSerial = icSerial;
        _commands = commands;
        _line = new PseudoTerminal("\r\n", Answer);
    }

    public string IcSerial { get; }

    public string PortName => _line.PortName;

    /// <summary>
    /// False when no sample sits in the jig: CONNECT then answers Fail.
    /// </summary>
    public bool SampleSeated { get; set; } = true;

    public IReadOnlyList<string> Received
    {
        get
        {
            lock (_received)
            {
                return _received.ToArray();
            }
        }
    }

    private string? Answer(string command)
    {
        lock (_received)
        {
            _received.Add(command);
        }

        var end = _commands.EndToken + "\r\n";
        if (command == _commands.ConnectCommand)
        {
            return (SampleSeated ? "Success" : "Fail") + "\r\n" + end;
        }

        if (command == _commands.ReadIdCommand)
        {
            return IcSerial + "\r\n" + end;
        }

        return command == _commands.CalDefaultCommand ? "OK\r\n" : null;
    }

    public void Dispose() => _line.Dispose();
}
