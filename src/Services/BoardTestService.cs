/*
 * Runs one board measurement cycle in a fixed order. First the current instrument gets optional
 * pre-board setup. Then a serial exchange with the board confirms the connection and reads the IC
 * serial number. Finally the voltage and current instruments are read. CONNECT must report Success
 * and READ_ID must yield a hex ID before the callback, CAL_DEFAULT and measurement run; if either
 * check fails, the method throws and nothing after it runs. Every command and response is appended
 * to one StringBuilder log, which is returned with the readings.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Housing.Models;

namespace Housing.Services;

public sealed class BoardTestService
{
    private readonly BoardHardwareSettings _boardSettings;
    private readonly EquipmentMeasurementSettings _equipmentSettings;

    public BoardTestService(BoardHardwareSettings boardSettings, EquipmentMeasurementSettings equipmentSettings)
    {
        _boardSettings = boardSettings;
        _equipmentSettings = equipmentSettings;
    }

    /// <summary>
    /// onIcSnReadAsync is awaited as soon as the ID is known, before CAL_DEFAULT, while the board
    /// port is still open. measurementNotBeforeUtc sets the earliest UTC time at which the
    /// instrument read may start.
    /// </summary>
    public async Task<BoardMeasurementResult> RunAsync(
        Func<string, Task>? onIcSnReadAsync = null,
        DateTime? measurementNotBeforeUtc = null)
    {
        var log = new StringBuilder();
        // One equipment service instance serves both the pre-board command and the final read.
        var equipmentService = new EquipmentMeasurementService(_equipmentSettings);
        log.Append(await equipmentService.RunPreBoardCommandAsync());
        if (_equipmentSettings.PreBoardDelayMilliseconds > 0)
        {
            log.AppendLine($"> CURRENT PRE-BOARD DELAY: {_equipmentSettings.PreBoardDelayMilliseconds} ms");
            await Task.Delay(_equipmentSettings.PreBoardDelayMilliseconds);
        }

        // The board client is disposed only when RunAsync returns or throws. The port therefore
        // stays open through the equipment read at the end.
        using var boardClient = new SerialBoardClient(_boardSettings);
        log.AppendLine($"> BOARD PORT: {boardClient.PortName} @ {_boardSettings.BaudRate}");

        await SendOnlyAndLogAsync(boardClient, "PRE_CONNECT", _boardSettings.PreConnectCommand, log);
        // Waits for the end token up to ReadTimeout. The response must contain a line that is
        // exactly Success, ignoring case and surrounding whitespace.
        var connect = await SendAndLogAsync(boardClient, "CONNECT", _boardSettings.ConnectCommand, _boardSettings.ReadTimeout, true, log);
        if (!ContainsSuccess(connect))
        {
            throw new InvalidOperationException("시료 연결 확인 실패");
        }

        var readIdResponse = await SendAndLogAsync(boardClient, "READ_ID", _boardSettings.ReadIdCommand, _boardSettings.ReadTimeout, true, log);
        // An empty result, meaning no qualifying hex line was found, triggers the exception below.
        var icSn = ExtractFirstHexLine(readIdResponse);
        if (string.IsNullOrWhiteSpace(icSn))
        {
            throw new InvalidOperationException("IC_SN 읽기 실패");
        }

        await SendOnlyAndLogAsync(boardClient, "POST_READ_ID", _boardSettings.PostReadIdCommand, log);
        if (onIcSnReadAsync is not null)
        {
            await onIcSnReadAsync(icSn);
        }

        // CAL_DEFAULT does not wait for the end token, and its response is only logged, never
        // checked.
        await SendAndLogAsync(boardClient, "CAL_DEFAULT", _boardSettings.CalDefaultCommand, _boardSettings.ReadTimeout, false, log);

        if (measurementNotBeforeUtc.HasValue)
        {
            // If the deadline has already passed, for example 200 ms ago, waitTime is negative and
            // no delay occurs.
            var waitTime = measurementNotBeforeUtc.Value - DateTime.UtcNow;
            if (waitTime > TimeSpan.Zero)
            {
                log.AppendLine($"> MEASUREMENT START DELAY: {(int)waitTime.TotalMilliseconds} ms");
                await Task.Delay(waitTime);
            }
        }

        var equipmentResult = await equipmentService.ReadAsync();
        log.Append(equipmentResult.RawLog);

        return new BoardMeasurementResult
        {
            IcSn = icSn,
            Voltage = equipmentResult.Voltage,
            Current = equipmentResult.Current,
            RawLog = log.ToString()
        };
    }

    private static async Task<string> SendAndLogAsync(
        SerialBoardClient client,
        string label,
        string command,
        int timeoutMilliseconds,
        bool waitForEndToken,
        StringBuilder log)
    {
        log.AppendLine($"> BOARD {label}: {command}");
        var response = await client.SendCommandAsync(command, timeoutMilliseconds, waitForEndToken);
        log.Append(response);
        return response;
    }

    /// <summary>
    /// A blank command is skipped without a log line, so an empty PRE_CONNECT or POST_READ_ID does
    /// nothing.
    /// </summary>
    private static async Task SendOnlyAndLogAsync(SerialBoardClient client, string label, string command, StringBuilder log)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return;
        }

        log.AppendLine($"> BOARD {label}: {command}");
        await client.SendOnlyAsync(command);
    }

    /// <summary>
    /// Splits on CRLF or LF and requires a whole line equal to Success. "Success: 1" or "NoSuccess"
    /// would not count.
    /// </summary>
    private static bool ContainsSuccess(string response)
    {
        return response
            .Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries)
            .Any(line => string.Equals(line.Trim(), "Success", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the first line of 8 to 32 hex digits, upper-cased. For example, "  0a1b2c3d " gives
    /// "0A1B2C3D". A 7-digit or 33-digit line is passed over, and no match returns an empty string.
    /// </summary>
    private static string ExtractFirstHexLine(string response)
    {
        foreach (var line in response.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = line.Trim();
            if (trimmed.Equals("<end>", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Equals("Fail", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (Regex.IsMatch(trimmed, "^[0-9A-Fa-f]{8,32}$"))
            {
                return trimmed.ToUpperInvariant();
            }
        }

        return string.Empty;
    }
}
