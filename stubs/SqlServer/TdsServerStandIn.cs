// Stand-in for SQL Server, which test machines lack: a TDS 7.4 listener on 127.0.0.1 without TLS
// (PRELOGIN answers that encryption is not supported, so the client must not require it). It takes
// PRELOGIN, LOGIN7 (checking the login name and password it was given) and RPC requests:
// sp_executesql, run on the HousingDatabase stand-in, and the dbo.CheckOperator procedure.
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace Housing.Stubs;

public sealed class TdsServerStandIn : IDisposable
{
    private const byte PreLoginPacket = 0x12;
    private const byte LoginPacket = 0x10;
    private const byte RpcPacket = 0x03;
    private const byte AttentionPacket = 0x06;
    private const byte ReplyPacket = 0x04;
    private const ushort SpExecuteSql = 10;
    private const ushort DoneMore = 0x01;
    private const ushort DoneError = 0x02;
    private const ushort DoneCount = 0x10;
    private const ushort DoneAttention = 0x20;
    private static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

    private readonly TcpListener _listener;
    private readonly string _loginName;
    private readonly string _password;

    public TdsServerStandIn(string loginName, string password)
    {
        _loginName = loginName;
        _password = password;
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptAsync();
    }

    public int Port { get; }

    public HousingDatabase Database { get; } = new();

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
            {
                _ = ServeAsync(await _listener.AcceptTcpClientAsync());
            }
        }
        catch (Exception ex) when (ex is ObjectDisposedException or SocketException)
        {
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            try
            {
                while (await ReadMessageAsync(stream) is var (type, payload))
                {
                    // An attention packet gets a DONE with the attention bit at once; nothing is
                    // cancelled, since each request is answered before the next is read.
                    var (reply, keepOpen) = type switch
                    {
                        PreLoginPacket => (PreLoginReply(), true),
                        LoginPacket => LoginReply(payload),
                        RpcPacket => (RpcReply(payload), true),
                        AttentionPacket => (Done(0xFD, DoneAttention, 0, 0), true),
                        _ => (ErrorReply(new SqlStandInException(40000, $"The stand-in does not take TDS packets of type 0x{type:X2}.")), true)
                    };
                    await WriteMessageAsync(stream, reply);
                    if (!keepOpen)
                    {
                        return;
                    }
                }
            }
            catch (IOException)
            {
            }
        }
    }

    private static async Task<(byte Type, byte[] Payload)?> ReadMessageAsync(NetworkStream stream)
    {
        var payload = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            if (!await ReadExactAsync(stream, header))
            {
                return null;
            }

            var body = new byte[((header[2] << 8) | header[3]) - 8];
            if (!await ReadExactAsync(stream, body))
            {
                return null;
            }

            payload.Write(body);
            if ((header[1] & 0x01) != 0)
            {
                return (header[0], payload.ToArray());
            }
        }
    }

    private static async Task<bool> ReadExactAsync(NetworkStream stream, byte[] buffer)
    {
        try
        {
            await stream.ReadExactlyAsync(buffer);
            return true;
        }
        catch (EndOfStreamException)
        {
            return false;
        }
    }

    private static async Task WriteMessageAsync(NetworkStream stream, byte[] message)
    {
        const int maxBody = 4096 - 8;
        byte packetId = 1;
        for (var offset = 0; offset == 0 || offset < message.Length; offset += maxBody)
        {
            var length = Math.Min(maxBody, message.Length - offset);
            var last = offset + length >= message.Length;
            var packet = new byte[length + 8];
            packet[0] = ReplyPacket;
            packet[1] = (byte)(last ? 0x01 : 0x00);
            packet[2] = (byte)((length + 8) >> 8);
            packet[3] = (byte)(length + 8);
            packet[6] = packetId++;
            Array.Copy(message, offset, packet, 8, length);
            await stream.WriteAsync(packet);
        }
    }

    /// <summary>
    /// The client's PRELOGIN options are not read: every client gets this same fixed reply, unlike
    /// SQL Server, which answers what the client asked.
    /// </summary>
    private static byte[] PreLoginReply()
    {
        // VERSION 16.0, ENCRYPTION not supported, INSTOPT, THREADID, MARS off.
        (byte Token, byte[] Data)[] options =
        [
            (0x00, [16, 0, 0x10, 0x00, 0, 0]),
            (0x01, [0x02]),
            (0x02, [0x00]),
            (0x03, [0, 0, 0, 0]),
            (0x04, [0x00])
        ];
        var reply = new MemoryStream();
        var offset = options.Length * 5 + 1;
        foreach (var (token, data) in options)
        {
            reply.Write([token, (byte)(offset >> 8), (byte)offset, 0, (byte)data.Length]);
            offset += data.Length;
        }

        reply.WriteByte(0xFF);
        foreach (var (_, data) in options)
        {
            reply.Write(data);
        }

        return reply.ToArray();
    }

    private (byte[] Reply, bool KeepOpen) LoginReply(byte[] login)
    {
        string Field(int position)
        {
            var offset = BitConverter.ToUInt16(login, position);
            var length = BitConverter.ToUInt16(login, position + 2);
            return Encoding.Unicode.GetString(login, offset, length * 2);
        }

        var userName = Field(40);
        var passwordBytes = new byte[BitConverter.ToUInt16(login, 46) * 2];
        for (var index = 0; index < passwordBytes.Length; index++)
        {
            // LOGIN7 sends each password byte with its nibbles swapped and XORed with 0xA5.
            var value = login[BitConverter.ToUInt16(login, 44) + index] ^ 0xA5;
            passwordBytes[index] = (byte)(((value & 0x0F) << 4) | (value >> 4));
        }

        if (userName != _loginName || Encoding.Unicode.GetString(passwordBytes) != _password)
        {
            return (ErrorReply(new SqlStandInException(18456, $"Login failed for user '{userName}'."), 0xFD), false);
        }

        // Any database name in LOGIN7 is accepted and echoed back as the new database, where SQL
        // Server fails the login for a database it does not have.
        var database = Field(68);
        var tokens = new TokenWriter();
        tokens.EnvChange(1, w => { w.BVarChar(database); w.BVarChar("master"); });
        tokens.EnvChange(7, w => { w.Byte((byte)Collation.Length); w.Bytes(Collation); w.Byte(0); });
        // The packet size is always reported as 4096, whatever size LOGIN7 asked for, while SQL
        // Server takes the requested size; WriteMessageAsync splits replies at 4096.
        tokens.EnvChange(4, w => { w.BVarChar("8000"); w.BVarChar("4096"); });
        tokens.Token(0xAD, w =>
        {
            w.Byte(1);
            w.Bytes([0x74, 0x00, 0x00, 0x04]);
            w.BVarChar("Microsoft SQL Server");
            w.Bytes([16, 0, 0x10, 0x00]);
        });
        tokens.Done(0xFD, 0, 0, 0);
        return (tokens.ToArray(), true);
    }

    private byte[] RpcReply(byte[] request)
    {
        try
        {
            var reader = new PayloadReader(request);
            // ALL_HEADERS are skipped unread, so any transaction descriptor the client sends has
            // no effect.
            reader.Skip((int)reader.UInt32() - 4);
            var nameLength = reader.UInt16();
            var procedure = nameLength == 0xFFFF ? (reader.UInt16() == SpExecuteSql ? "sp_executesql" : "?") : reader.Unicode(nameLength);
            // The option flags are ignored, as is each parameter's status byte below, so no output
            // parameter value is ever sent back.
            reader.UInt16();
            var positional = new List<object?>();
            var named = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            while (!reader.AtEnd)
            {
                var name = reader.Unicode(reader.Byte());
                reader.Byte();
                var value = reader.Value();
                positional.Add(value);
                if (name.Length > 0)
                {
                    named[name] = value;
                }
            }

            var tokens = new TokenWriter();
            var shortName = procedure.Split('.').Last().Trim('[', ']');
            if (shortName.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var (command, count) in Database.Execute(positional[0] as string ?? string.Empty, named))
                {
                    tokens.Done(0xFF, DoneMore | DoneCount, command, count);
                }
            }
            else if (shortName.Equals("CheckOperator", StringComparison.OrdinalIgnoreCase))
            {
                var found = Database.CheckOperator(named);
                tokens.Token(0x81, w => { w.UInt16(1); w.UInt32(0); w.UInt16(1); w.Bytes([0x26, 4]); w.BVarChar(string.Empty); });
                tokens.Token(0xD1, w => { w.Byte(4); w.UInt32((uint)found); });
                tokens.Done(0xFF, DoneMore | DoneCount, 0xC1, 1);
            }
            else
            {
                throw new SqlStandInException(2812, $"Could not find stored procedure '{procedure}'.");
            }

            // The return status is fixed at 0, whatever a procedure would return on SQL Server.
            tokens.Token(0x79, w => w.UInt32(0));
            tokens.Done(0xFE, 0, 0xE0, 0);
            return tokens.ToArray();
        }
        catch (SqlStandInException error)
        {
            // On an error the reply holds only the error and a DONEPROC; counts for statements
            // that ran before it are not sent, where SQL Server sends their DONEINPROC tokens
            // first.
            return ErrorReply(error, 0xFE);
        }
    }

    private static byte[] ErrorReply(SqlStandInException error, byte doneToken = 0xFD)
    {
        var tokens = new TokenWriter();
        tokens.Token(0xAA, w =>
        {
            w.UInt32((uint)error.Number);
            w.Byte(1);
            w.Byte(error.Number is 18456 or 2627 ? (byte)14 : (byte)16);
            w.UsVarChar(error.Message);
            // The server name is fixed and the line number below is always 1, where SQL Server
            // gives its own name and the line that failed.
            w.BVarChar("stand-in");
            w.BVarChar(string.Empty);
            w.UInt32(1);
        });
        tokens.Done(doneToken, DoneError, 0, 0);
        return tokens.ToArray();
    }

    private static byte[] Done(byte token, ushort status, byte command, long count)
    {
        var tokens = new TokenWriter();
        tokens.Done(token, status, command, count);
        return tokens.ToArray();
    }

    public void Dispose() => _listener.Stop();

    private sealed class TokenWriter
    {
        private readonly MemoryStream _stream = new();

        public void Byte(byte value) => _stream.WriteByte(value);
        public void Bytes(byte[] value) => _stream.Write(value);
        public void UInt16(ushort value) => Bytes(BitConverter.GetBytes(value));
        public void UInt32(uint value) => Bytes(BitConverter.GetBytes(value));

        public void BVarChar(string value)
        {
            Byte((byte)value.Length);
            Bytes(Encoding.Unicode.GetBytes(value));
        }

        public void UsVarChar(string value)
        {
            UInt16((ushort)value.Length);
            Bytes(Encoding.Unicode.GetBytes(value));
        }

        /// <summary>
        /// A token with a two-byte length before its body.
        /// </summary>
        public void Token(byte token, Action<TokenWriter> body)
        {
            var inner = new TokenWriter();
            body(inner);
            var bytes = inner.ToArray();
            Byte(token);
            if (token is not 0x81 and not 0xD1 and not 0x79)
            {
                UInt16((ushort)bytes.Length);
            }

            Bytes(bytes);
        }

        public void EnvChange(byte type, Action<TokenWriter> values) => Token(0xE3, w => { w.Byte(type); values(w); });

        public void Done(byte token, ushort status, byte command, long count)
        {
            Byte(token);
            UInt16(status);
            UInt16(command);
            Bytes(BitConverter.GetBytes(count));
        }

        public byte[] ToArray() => _stream.ToArray();
    }

    private sealed class PayloadReader(byte[] data)
    {
        private int _position;

        public bool AtEnd => _position >= data.Length;

        public byte Byte() => data[_position++];

        public ushort UInt16() => (ushort)(Byte() | (Byte() << 8));

        public uint UInt32() => (uint)(UInt16() | (UInt16() << 16));

        public void Skip(int count) => _position += count;

        public string Unicode(int characters)
        {
            var text = Encoding.Unicode.GetString(data, _position, characters * 2);
            _position += characters * 2;
            return text;
        }

        private byte[] Take(int count)
        {
            var bytes = data[_position..(_position + count)];
            _position += count;
            return bytes;
        }

        private ulong Little(int count) => Take(count).Select((value, index) => (ulong)value << (8 * index)).Aggregate(0UL, (sum, part) => sum | part);

        /// <summary>
        /// One parameter's TYPE_INFO and value: nvarchar (PLP for max), datetime2, decimal or int.
        /// </summary>
        public object? Value()
        {
            var type = Byte();
            switch (type)
            {
                case 0xE7:
                {
                    var maxLength = UInt16();
                    Skip(Collation.Length);
                    if (maxLength != 0xFFFF)
                    {
                        var length = UInt16();
                        return length == 0xFFFF ? null : Encoding.Unicode.GetString(Take(length));
                    }

                    if (Little(8) == ulong.MaxValue)
                    {
                        return null;
                    }

                    var text = new MemoryStream();
                    for (var chunk = UInt32(); chunk != 0; chunk = UInt32())
                    {
                        text.Write(Take((int)chunk));
                    }

                    return Encoding.Unicode.GetString(text.ToArray());
                }
                case 0x2A:
                {
                    var scale = Byte();
                    var length = Byte();
                    if (length == 0)
                    {
                        return null;
                    }

                    var time = Little(length - 3);
                    var days = (int)Little(3);
                    return DateTime.MinValue.AddDays(days).AddTicks((long)time * (long)Math.Pow(10, 7 - scale));
                }
                case 0x6A or 0x6C:
                {
                    Byte();
                    Byte();
                    var scale = Byte();
                    var length = Byte();
                    if (length == 0)
                    {
                        return null;
                    }

                    var positive = Byte() == 1;
                    var magnitude = new BigInteger(Take(length - 1), isUnsigned: true);
                    var value = (decimal)magnitude / (decimal)Math.Pow(10, scale);
                    return positive ? value : -value;
                }
                case 0x26:
                {
                    Byte();
                    var length = Byte();
                    return length == 0 ? null : (int)Little(length);
                }
                default:
                    throw new SqlStandInException(8016, $"The stand-in does not read parameters of TDS type 0x{type:X2}.");
            }
        }
    }
}
