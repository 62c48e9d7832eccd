/*
 * Talks SCPI to a voltage instrument and a current instrument, each described by a
 * ScpiChannelSettings. A fresh client is opened per operation over TCP, serial or VISA.
 * RunPreBoardCommandAsync and RunLogoutCommandAsync send semicolon-separated command lists to the
 * current channel and return a log. ReadAsync optionally runs the current channel's setup, waits a
 * settle time, queries both channels and parses the first number in each reply. When setup ran,
 * the same current client is reused for its read and then receives the cleanup commands before
 * disposal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Housing.Models;

namespace Housing.Services;

public sealed class EquipmentMeasurementService
{
    private readonly EquipmentMeasurementSettings _settings;

    public EquipmentMeasurementService(EquipmentMeasurementSettings settings)
    {
        _settings = settings;
    }

    public async Task<string> RunPreBoardCommandAsync()
    {
        var log = new StringBuilder();
        // Returns an empty log without connecting when the current channel is disabled or no
        // pre-board command is set.
        if (IsDisabled(_settings.Current) || string.IsNullOrWhiteSpace(_settings.PreBoardCommand))
        {
            return string.Empty;
        }

        using var client = await CreateClientAsync("CURRENT", _settings.Current);
        log.AppendLine($"> CURRENT PRE-BOARD CONNECT: {DescribeClient(client, _settings.Current)}");
        log.AppendLine($"> CURRENT PRE-BOARD SETUP: {_settings.PreBoardCommand}");
        await SendCommandListAsync(client, _settings.PreBoardCommand);
        return log.ToString();
    }

    public async Task<string> RunLogoutCommandAsync()
    {
        var log = new StringBuilder();
        if (IsDisabled(_settings.Current) || string.IsNullOrWhiteSpace(_settings.LogoutCommand))
        {
            return string.Empty;
        }

        using var client = await CreateClientAsync("CURRENT", _settings.Current);
        log.AppendLine($"> CURRENT LOGOUT CONNECT: {DescribeClient(client, _settings.Current)}");
        log.AppendLine($"> CURRENT LOGOUT: {_settings.LogoutCommand}");
        await SendCommandListAsync(client, _settings.LogoutCommand);
        return log.ToString();
    }

    public async Task<BoardMeasurementResult> ReadAsync()
    {
        var log = new StringBuilder();
        // Declared outside the try so that the finally block can send cleanup and dispose the
        // client even when a read throws.
        IScpiClient? currentClient = null;

        try
        {
            // Setup is sent before the settle delay, and only when there is something to send.
            // Otherwise currentClient stays null, and the current channel opens its own client
            // after the voltage read.
            if (!IsDisabled(_settings.Current) && !string.IsNullOrWhiteSpace(_settings.Current.SetupCommand))
            {
                currentClient = await CreateClientAsync("CURRENT", _settings.Current);
                log.AppendLine($"> CURRENT PRE-READ CONNECT: {DescribeClient(currentClient, _settings.Current)}");
                log.AppendLine($"> CURRENT PRE-READ SETUP: {_settings.Current.SetupCommand}");
                await SendCommandListAsync(currentClient, _settings.Current.SetupCommand);
            }

            if (_settings.SettleMilliseconds > 0)
            {
                await Task.Delay(_settings.SettleMilliseconds);
            }

            var voltage = await ReadChannelAsync("VOLTAGE", _settings.Voltage, log);
            // skipSetupCommand prevents the setup from being sent a second time to the client that
            // already received it.
            var current = currentClient is null
                ? await ReadChannelAsync("CURRENT", _settings.Current, log)
                : await ReadChannelWithClientAsync("CURRENT", _settings.Current, currentClient, log, skipSetupCommand: true);

            return new BoardMeasurementResult
            {
                Voltage = voltage,
                Current = current,
                RawLog = log.ToString()
            };
        }
        finally
        {
            // Cleanup runs after both success and failure. Its own errors are logged rather than
            // thrown, so they do not replace an exception from the reads.
            await SendCleanupCommandAsync(currentClient, _settings.Current, log);
            currentClient?.Dispose();
        }
    }

    /// <summary>
    /// Does nothing when ReadAsync opened no current client. Channels read through ReadChannelAsync
    /// therefore get no cleanup commands.
    /// </summary>
    private static async Task SendCleanupCommandAsync(IScpiClient? client, ScpiChannelSettings channel, StringBuilder log)
    {
        if (client is null || string.IsNullOrWhiteSpace(channel.CleanupCommand))
        {
            return;
        }

        try
        {
            log.AppendLine($"> CURRENT CLEANUP: {channel.CleanupCommand}");
            await SendCommandListAsync(client, channel.CleanupCommand);
        }
        catch (Exception ex)
        {
            log.AppendLine($"> CURRENT CLEANUP FAILED: {ex.Message}");
        }
    }

    /// <summary>
    /// A disabled channel reads as 0 and logs a SKIP line instead of failing. Otherwise a new
    /// client is opened for the single query and disposed afterwards.
    /// </summary>
    private async Task<decimal> ReadChannelAsync(string label, ScpiChannelSettings channel, StringBuilder log, bool skipSetupCommand = false)
    {
        if (IsDisabled(channel))
        {
            log.AppendLine($"> {label} SKIP: disabled in Hardware.ini");
            return 0m;
        }

        // The ReadCommand is checked before connecting, so a misconfigured channel never opens the
        // device.
        if (string.IsNullOrWhiteSpace(channel.ReadCommand))
        {
            throw new InvalidOperationException($"Hardware.ini [Equipment] {label} ReadCommand 값을 확인하세요.");
        }

        using var client = await CreateClientAsync(label, channel);
        return await ReadChannelWithClientAsync(label, channel, client, log, skipSetupCommand);
    }

    private static async Task<decimal> ReadChannelWithClientAsync(
        string label,
        ScpiChannelSettings channel,
        IScpiClient client,
        StringBuilder log,
        bool skipSetupCommand = false)
    {
        if (string.IsNullOrWhiteSpace(channel.ReadCommand))
        {
            throw new InvalidOperationException($"Hardware.ini [Equipment] {label} ReadCommand 값을 확인하세요.");
        }

        log.AppendLine($"> {label} CONNECT: {DescribeClient(client, channel)}");

        if (!skipSetupCommand && !string.IsNullOrWhiteSpace(channel.SetupCommand))
        {
            log.AppendLine($"> {label} SETUP: {channel.SetupCommand}");
            await SendCommandListAsync(client, channel.SetupCommand);
        }

        log.AppendLine($"> {label} READ: {channel.ReadCommand}");
        var response = await client.QueryAsync(channel.ReadCommand);
        log.AppendLine(response);
        return ExtractFirstDecimal(response, label);
    }

    private Task<IScpiClient> CreateClientAsync(string label, ScpiChannelSettings channel)
    {
        // Connection names are matched upper-cased, so "Lan" and "ethernet" both go to TCP. An
        // unrecognised name, or an empty type that could not be inferred, throws.
        var connection = GetConnectionType(channel);
        return connection switch
        {
            "TCP" or "LAN" or "ETHERNET" => CreateTcpClientAsync(label, channel),
            "COM" or "SERIAL" => Task.FromResult<IScpiClient>(new SerialScpiClient(channel.PortName, channel.BaudRate, _settings.Timeout, channel.GetIdnMatches(), channel.GetTerminator())),
            "USB" or "VISA" => CreateVisaClientAsync(channel),
            _ => throw new InvalidOperationException($"{label} 장비 연결 방식은 Visa, Serial, Tcp 중 하나로 설정하세요.")
        };
    }

    /// <summary>
    /// An explicit Connection wins. Otherwise the type comes from the first filled field, checked
    /// in the order Host, ResourceName, PortName, IdnMatch. A channel with only IdnMatch set
    /// resolves to VISA.
    /// </summary>
    private static string GetConnectionType(ScpiChannelSettings channel)
    {
        if (!string.IsNullOrWhiteSpace(channel.Connection))
        {
            return channel.Connection.Trim().ToUpperInvariant();
        }

        if (!string.IsNullOrWhiteSpace(channel.Host))
        {
            return "TCP";
        }

        if (!string.IsNullOrWhiteSpace(channel.ResourceName))
        {
            return "VISA";
        }

        if (!string.IsNullOrWhiteSpace(channel.PortName))
        {
            return "SERIAL";
        }

        if (!string.IsNullOrWhiteSpace(channel.IdnMatch))
        {
            return "VISA";
        }

        return string.Empty;
    }

    private async Task<IScpiClient> CreateTcpClientAsync(string label, ScpiChannelSettings channel)
    {
        if (string.IsNullOrWhiteSpace(channel.Host))
        {
            throw new InvalidOperationException($"Hardware.ini [Equipment] {label} Host 값을 확인하세요.");
        }

        // If IDN validation throws, the connected client is disposed before the exception is
        // rethrown, so the socket does not stay open.
        var client = await TcpScpiClient.ConnectAsync(channel.Host, channel.Port, _settings.Timeout);
        try
        {
            await ValidateTcpIdnAsync(label, channel, client);
            return client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Skipped when no IDN tokens are configured. Otherwise the *IDN? reply must contain at least
    /// one token, ignoring case. For example, "E362" matches a reply containing "e36233A".
    /// </summary>
    private static async Task ValidateTcpIdnAsync(string label, ScpiChannelSettings channel, IScpiClient client)
    {
        var idnMatches = channel.GetIdnMatches();
        if (idnMatches.Length == 0)
        {
            return;
        }

        var idn = await client.QueryAsync("*IDN?");
        if (!idnMatches.Any(token => idn.Contains(token, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException($"{label} LAN IDN mismatch. Expected: {string.Join(", ", idnMatches)} / Actual: {idn}");
        }
    }

    private async Task<IScpiClient> CreateVisaClientAsync(ScpiChannelSettings channel)
    {
        return await VisaScpiClient.OpenMatchingAsync(channel.ResourceName, channel.GetIdnMatches(), _settings.Timeout);
    }

    private static string DescribeClient(IScpiClient client, ScpiChannelSettings channel)
    {
        // Builds the log label. Serial and VISA use the name held by the client, TCP uses the
        // configured host and port, and any other client falls back to the Connection text.
        return client switch
        {
            SerialScpiClient serial => $"Serial {serial.PortName} @ {channel.BaudRate}",
            VisaScpiClient visa => $"VISA {visa.ResourceName}",
            TcpScpiClient => $"TCP {channel.Host}:{channel.Port}",
            _ => channel.Connection
        };
    }

    private static decimal ExtractFirstDecimal(string response, string label)
    {
        // Takes the first number anywhere in the reply, with an optional sign, fraction and
        // exponent. For example, "+1.234E-03,ok" gives 0.001234. A value beyond decimal's range
        // makes decimal.Parse throw OverflowException.
        var match = Regex.Match(response, @"[-+]?\d+(?:\.\d+)?(?:[Ee][-+]?\d+)?");
        if (!match.Success)
        {
            throw new InvalidOperationException($"{label} 측정값 파싱 실패");
        }

        return decimal.Parse(match.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
    }

    private static async Task SendCommandListAsync(IScpiClient client, string commands)
    {
        // A fixed 100 ms pause follows each command, so a list of three commands takes at least
        // 300 ms.
        foreach (var command in SplitCommands(commands))
        {
            await client.SendAsync(command);
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Splits on ';' and drops the blank parts. For example, "*RST; ;CONF:VOLT" gives "*RST" and
    /// "CONF:VOLT".
    /// </summary>
    private static IEnumerable<string> SplitCommands(string commands)
    {
        return commands
            .Split(';')
            .Select(command => command.Trim())
            .Where(command => !string.IsNullOrWhiteSpace(command));
    }

    /// <summary>
    /// Only None, Disabled or Off, in any case, disable a channel. An empty Connection counts as
    /// enabled.
    /// </summary>
    private static bool IsDisabled(ScpiChannelSettings channel)
    {
        var connection = channel.Connection.Trim();
        return string.Equals(connection, "None", StringComparison.OrdinalIgnoreCase)
               || string.Equals(connection, "Disabled", StringComparison.OrdinalIgnoreCase)
               || string.Equals(connection, "Off", StringComparison.OrdinalIgnoreCase);
    }
}
