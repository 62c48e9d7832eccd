/*
 * Connects to a SCPI instrument over TCP through ConnectAsync, the only way to make an instance,
 * and then writes each command as one ASCII line ending in \n. QueryAsync sends a command and
 * reads one reply line through a StreamReader kept for the client's life, so any bytes it buffered
 * past one reply are read by the next query. One timeout bounds both the connect and each reply
 * wait. Failures surface as TimeoutException, IOException or InvalidOperationException naming the
 * endpoint.
 */
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Housing.Services;

/// <summary>
/// SCPI over a raw TCP socket (LAN instruments, usually port 5025). Commands end with "\n" and a
/// reply is one line.
/// </summary>
public sealed class TcpScpiClient : IScpiClient
{
    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private readonly StreamReader _reader;
    private readonly string _endpoint;
    private readonly int _timeoutMilliseconds;

    private TcpScpiClient(TcpClient client, string endpoint, int timeoutMilliseconds)
    {
        _client = client;
        _stream = client.GetStream();
        _reader = new StreamReader(_stream, Encoding.ASCII);
        _endpoint = endpoint;
        _timeoutMilliseconds = timeoutMilliseconds;
    }

    public static async Task<TcpScpiClient> ConnectAsync(string host, int port, int timeoutMilliseconds)
    {
        var endpoint = $"{host}:{port}";
        var client = new TcpClient { NoDelay = true };
        try
        {
            // On timeout or socket error, the client is disposed before the new exception is
            // thrown.
            using var timeout = new CancellationTokenSource(timeoutMilliseconds);
            await client.ConnectAsync(host, port, timeout.Token);
            return new TcpScpiClient(client, endpoint, timeoutMilliseconds);
        }
        catch (OperationCanceledException)
        {
            client.Dispose();
            throw new TimeoutException($"TCP 장비 연결 시간 초과: {endpoint}");
        }
        catch (SocketException ex)
        {
            client.Dispose();
            throw new InvalidOperationException($"TCP 장비 연결 실패: {endpoint} ({ex.Message})", ex);
        }
    }

    public async Task SendAsync(string command)
    {
        var bytes = Encoding.ASCII.GetBytes(command.Trim() + "\n");
        await _stream.WriteAsync(bytes);
    }

    public async Task<string> QueryAsync(string command)
    {
        await SendAsync(command);
        // Each query gets its own timer: with 2000 ms, a reply after 2500 ms throws
        // TimeoutException, while a closed connection gives null and an IOException.
        using var timeout = new CancellationTokenSource(_timeoutMilliseconds);
        try
        {
            var reply = await _reader.ReadLineAsync(timeout.Token)
                ?? throw new IOException($"TCP 장비 연결이 끊어졌습니다: {_endpoint}");
            return reply.Trim();
        }
        catch (OperationCanceledException)
        {
            throw new TimeoutException($"TCP 장비 응답 시간 초과: {_endpoint}, 명령={command.Trim()}");
        }
    }

    public void Dispose()
    {
        _reader.Dispose();
        _client.Dispose();
    }
}
