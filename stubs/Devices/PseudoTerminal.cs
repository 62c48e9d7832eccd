// Stand-in for a serial cable on test machines: a Linux pseudo-terminal pair made with libc's pty
// calls. The project's code opens PortName (the slave side) as its serial port; the stand-in
// device holds the master side and gets each line the project sends.
using System.Runtime.InteropServices;
using System.Text;

namespace Housing.Stubs;

public sealed class PseudoTerminal : IDisposable
{
    private const int ReadWrite = 2;
    private const int NoControllingTerminal = 0x100;
    private const short PollIn = 1;

    private readonly int _master;
    private readonly int _slave;
    private readonly string _terminator;
    private readonly Func<string, string?> _onLine;
    private readonly Thread _reader;
    private volatile bool _disposed;

    /// <summary>
    /// onLine gets each line without its terminator; a non-null answer is written back.
    /// </summary>
    public PseudoTerminal(string terminator, Func<string, string?> onLine)
    {
        _terminator = terminator;
        _onLine = onLine;
        _master = posix_openpt(ReadWrite | NoControllingTerminal);
        if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
        {
            throw new InvalidOperationException("pseudo-terminal could not be made: errno " + Marshal.GetLastPInvokeError());
        }

        var name = new byte[128];
        ptsname_r(_master, name, (nuint)name.Length);
        PortName = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));

        // The slave side stays open here too, so the master never sees a hang-up when the project
        // closes its port, and it is raw so nothing is echoed or translated.
        _slave = open(PortName, ReadWrite | NoControllingTerminal);
        var termios = new byte[256];
        tcgetattr(_slave, termios);
        cfmakeraw(termios);
        tcsetattr(_slave, 0, termios);

        _reader = new Thread(ReadLoop) { IsBackground = true, Name = "pty " + PortName };
        _reader.Start();
    }

    public string PortName { get; }

    public void Write(string text)
    {
        var bytes = Encoding.ASCII.GetBytes(text);
        write(_master, bytes, bytes.Length);
    }

    private void ReadLoop()
    {
        var pending = new StringBuilder();
        var buffer = new byte[4096];
        while (!_disposed)
        {
            var poll = new PollFd { Fd = _master, Events = PollIn };
            if (Poll(ref poll, 1, 100) <= 0 || (poll.Revents & PollIn) == 0)
            {
                continue;
            }

            var count = read(_master, buffer, buffer.Length);
            if (count <= 0)
            {
                continue;
            }

            pending.Append(Encoding.ASCII.GetString(buffer, 0, (int)count));
            int end;
            while ((end = pending.ToString().IndexOf(_terminator, StringComparison.Ordinal)) >= 0)
            {
                var line = pending.ToString(0, end);
                pending.Remove(0, end + _terminator.Length);
                var answer = _onLine(line);
                if (answer is not null)
                {
                    Write(answer);
                }
            }
        }
    }

    public void Dispose()
    {
        _disposed = true;
        _reader.Join();
        close(_slave);
        close(_master);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd
    {
        public int Fd;
        public short Events;
        public short Revents;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int posix_openpt(int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int grantpt(int fd);

    [DllImport("libc", SetLastError = true)]
    private static extern int unlockpt(int fd);

    [DllImport("libc")]
    private static extern int ptsname_r(int fd, byte[] buffer, nuint length);

    [DllImport("libc", CharSet = CharSet.Ansi)]
    private static extern int open(string path, int flags);

    [DllImport("libc")]
    private static extern int close(int fd);

    [DllImport("libc")]
    private static extern nint read(int fd, byte[] buffer, nint count);

    [DllImport("libc")]
    private static extern nint write(int fd, byte[] buffer, nint count);

    [DllImport("libc", EntryPoint = "poll")]
    private static extern int Poll(ref PollFd fds, nuint count, int timeoutMilliseconds);

    [DllImport("libc")]
    private static extern int tcgetattr(int fd, byte[] termios);

    [DllImport("libc")]
    private static extern void cfmakeraw(byte[] termios);

    [DllImport("libc")]
    private static extern int tcsetattr(int fd, int optionalActions, byte[] termios);
}
