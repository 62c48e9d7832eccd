/*
 * Runs a board-test station window. Keyboard bursts or serial scanner data become a PCB barcode,
 * which gates a test sequence: wait for an optional start signal, run the board test, judge
 * voltage and current against editable limits, and write header and measurement records to a
 * database. Typed characters are buffered by timing and committed on Enter, Tab or an idle timer,
 * while serial scans are marshalled onto the dispatcher; both paths end in ProcessScannerTextAsync
 * and then RunBoardSequenceAsync. The shared _isBoardTestRunning flag drops scans and repeat
 * starts while a test is in progress. A successful login after first render starts the serial
 * scanner, and logout repeats that login cycle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Data;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Housing.Login;
using Housing.Models;
using Housing.Services;

namespace Housing;

public partial class MainWindow : Window
{
    private const string BarcodeRequiredMessage = "스캐너로 PCB_Barcode를 스캔해주세요.";
    private const string BoardReadyMessage = "스캔 완료. 시료 투입 후 Housing 장비 시작 버튼을 눌러주세요.";
    private const string BarcodeInvalidMessage = "스캔 형식이 올바르지 않습니다. PCBA S/N 바코드를 스캔해주세요.";
    /// <summary>
    /// Serves both as the placeholder text and as the numeric format string used by FormatDecimal
    /// and FormatCurrentLimit, so changing it changes both.
    /// </summary>
    private const string DefaultOutputValue = "0.00";
    /// <summary>
    /// Unparseable input shorter than this is ignored without a message, so a few stray keystrokes
    /// do not overwrite the status text.
    /// </summary>
    private const int ScannerInputMinimumLength = 4;
    private readonly StringBuilder _scannerInputBuffer = new();
    private readonly DispatcherTimer _scannerInputCommitTimer;
    /// <summary>
    /// Characters arriving further apart than this start a new burst, so typing "A" and then "B"
    /// 200 ms later leaves only "B" buffered.
    /// </summary>
    private static readonly TimeSpan ScannerInputMaxGap = TimeSpan.FromMilliseconds(80);
    /// <summary>
    /// After this much quiet time the timer commits the buffer as a complete scan, which covers
    /// scanners that send no Enter or Tab suffix.
    /// </summary>
    private static readonly TimeSpan ScannerInputIdleCommitDelay = TimeSpan.FromMilliseconds(250);
    private DateTime _lastScannerInputAt = DateTime.MinValue;
    private SerialBarcodeScanner? _barcodeScanner;
    /// <summary>
    /// Keeps the unrounded voltage for the database record, because the text box holds only two
    /// decimals.
    /// </summary>
    private decimal? _lastMeasuredVoltage;
    /// <summary>
    /// Voltage limits are in volts and current limits in amps; the current text boxes show
    /// milliamps.
    /// </summary>
    private InspectionJudgementSettings _inspectionSettings;
    private StartupLoginWindowResult _loginResult = new();
    private bool _isStartupLoginShown;
    private bool _isBoardTestRunning;
    private static readonly decimal MilliampsPerAmp = 1000m;

    public MainWindow()
    {
        _inspectionSettings = InspectionSettingsStore.Load(GetInspectionSettingsIniPath());
        InitializeComponent();
        _scannerInputCommitTimer = new DispatcherTimer { Interval = ScannerInputIdleCommitDelay };
        _scannerInputCommitTimer.Tick += ScannerInputCommitTimer_Tick;
        // Marks every routed command on the barcode box as handled (see
        // BarcodeTextBox_PreviewExecuted), so paste, cut and undo cannot put text into it around
        // the scan buffer.
        CommandManager.AddPreviewExecutedHandler(BarcodeTextBox, BarcodeTextBox_PreviewExecuted);
        // Runs after InitializeComponent because it writes into the limit text boxes.
        ApplyInspectionSettingsToTextBoxes();
        ApplyLoginResult();
        ResetScreen();
    }

    /// <summary>
    /// Shows the login once, after the window is visible so the dialog can be owned by it; the flag
    /// blocks repeat renders, and a cancelled login closes the window.
    /// </summary>
    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);

        if (_isStartupLoginShown)
        {
            return;
        }

        _isStartupLoginShown = true;

        if (!ShowLoginPopup())
        {
            Close();
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // The scanner is disposed first so no further serial events are marshalled onto a closing
        // window.
        _barcodeScanner?.Dispose();
        _scannerInputCommitTimer.Stop();
        CommandManager.RemovePreviewExecutedHandler(BarcodeTextBox, BarcodeTextBox_PreviewExecuted);
        base.OnClosed(e);
    }

    /// <summary>
    /// Any non-blank text, including text set programmatically from an accepted scan, shows the
    /// ready message; clearing the box also clears the IC S/N.
    /// </summary>
    private void BarcodeTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(BarcodeTextBox.Text))
        {
            IcSnOutputTextBox.Clear();
            ResultOutputTextBox.Text = BarcodeRequiredMessage;
            return;
        }

        ResultOutputTextBox.Text = BoardReadyMessage;
    }

    private void BarcodeTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Every typed character is swallowed here, so text reaches the box only when a buffered
        // scan is accepted in ProcessScannerTextAsync.
        e.Handled = true;
        AppendScannerText(e.Text);
    }

    private async void BarcodeTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // A terminator commits immediately; with nothing buffered this still runs the board
        // sequence with the barcode already in the box.
        if (e.Key is Key.Enter or Key.Return or Key.Tab)
        {
            e.Handled = true;
            await CompleteScannerInputAsync(runBoardSequence: true);
            return;
        }

        // Editing keys and Ctrl or Alt chords discard the pending burst instead of editing the
        // box.
        if (e.Key is Key.Back or Key.Delete or Key.Escape ||
            Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ||
            Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
        {
            e.Handled = true;
            ClearPendingScannerInput();
        }
    }

    private void BarcodeTextBox_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        e.Handled = true;
    }

    private void ScannerInputCommitTimer_Tick(object? sender, EventArgs e)
    {
        // Stopped first so the tick fires once per burst; the commit is fire-and-forget because a
        // tick handler cannot await.
        _scannerInputCommitTimer.Stop();
        _ = CompleteScannerInputAsync(runBoardSequence: true);
    }

    private void AppendScannerText(string text)
    {
        var now = DateTime.UtcNow;
        // Only a non-empty buffer is checked, so the first character of a burst always starts the
        // buffer fresh.
        if (_scannerInputBuffer.Length > 0 && now - _lastScannerInputAt > ScannerInputMaxGap)
        {
            _scannerInputBuffer.Clear();
        }

        _lastScannerInputAt = now;
        _scannerInputBuffer.Append(text);

        // Restarting the timer on every character pushes the idle commit to 250 ms after the last
        // one.
        _scannerInputCommitTimer.Stop();
        _scannerInputCommitTimer.Start();
    }

    private async Task CompleteScannerInputAsync(bool runBoardSequence)
    {
        _scannerInputCommitTimer.Stop();
        // The buffer is taken and cleared before awaiting, so keystrokes that arrive during
        // processing start a new burst.
        var bufferedInput = _scannerInputBuffer.ToString().Trim();
        _scannerInputBuffer.Clear();

        await ProcessScannerTextAsync(bufferedInput, runBoardSequence, showInvalidInput: true);
    }

    /// <summary>
    /// Returns whether the text parsed as a barcode. Accepted text replaces the box; invalid text
    /// of at least four characters clears it and shows the format message (when showInvalidInput is
    /// set); shorter invalid text changes nothing. With runBoardSequence set, the sequence runs for
    /// accepted or empty text, and empty text reruns with the barcode already shown. Example: "AB"
    /// returns false with no message and no run.
    /// </summary>
    private async Task<bool> ProcessScannerTextAsync(string scannerText, bool runBoardSequence, bool showInvalidInput)
    {
        // A scan that arrives while a test runs is dropped, so the record keeps the barcode the
        // test started with.
        if (_isBoardTestRunning)
        {
            return false;
        }

        scannerText = scannerText.Trim();
        var hasScannerText = scannerText.Length > 0;
        var acceptedScannerInput = TryExtractPcbBarcode(scannerText, out var acceptedBarcode);

        if (acceptedScannerInput)
        {
            BarcodeTextBox.Text = acceptedBarcode;
            // Puts the caret after the accepted barcode.
            BarcodeTextBox.CaretIndex = BarcodeTextBox.Text.Length;
        }
        else if (showInvalidInput && hasScannerText && scannerText.Length >= ScannerInputMinimumLength)
        {
            BarcodeTextBox.Clear();
            ResultOutputTextBox.Text = BarcodeInvalidMessage;
            FocusBarcodeInput();
        }

        if (runBoardSequence)
        {
            if (hasScannerText == false || acceptedScannerInput)
            {
                await RunBoardSequenceAsync();
            }

            return acceptedScannerInput;
        }

        FocusBarcodeInput();
        return acceptedScannerInput;
    }

    private void StartBarcodeScanner()
    {
        // Makes the method idempotent, so a login after logout keeps the scanner that is already
        // running.
        if (_barcodeScanner is not null)
        {
            return;
        }

        SerialBarcodeScanner? scanner = null;

        try
        {
            var hardwareIniPath = GetHardwareIniPath();
            var settings = BarcodeScannerSettings.Load(hardwareIniPath);
            // A disabled scanner returns without a message, leaving keyboard input as the only
            // source.
            if (!settings.Enabled)
            {
                return;
            }

            // Passes the set of ports used by the board link and by serial instrument channels,
            // built in GetReservedBarcodeScannerPortNames.
            scanner = new SerialBarcodeScanner(settings, GetReservedBarcodeScannerPortNames(hardwareIniPath));
            scanner.ScanReceived += BarcodeScanner_ScanReceived;
            scanner.Start();
            _barcodeScanner = scanner;
        }
        catch (Exception ex)
        {
            // Disposes a partly built scanner so its port is not held, then shows the error text
            // below the scan prompt.
            scanner?.Dispose();
            _barcodeScanner?.Dispose();
            _barcodeScanner = null;

            ResultOutputTextBox.Text = $"{BarcodeRequiredMessage}{Environment.NewLine}Barcode scanner COM: {ex.Message}";
        }
    }

    private void BarcodeScanner_ScanReceived(object? sender, BarcodeScanReceivedEventArgs e)
    {
        // Serial data arrives on a background thread; do UI and measurement state updates on WPF.
        Dispatcher.BeginInvoke(
            new Action(async () =>
            {
                try
                {
                    // A scan that parses confirms its port before processing; invalid text is
                    // reported only when the event marks its port as confirmed, so noise from
                    // another port stays silent.
                    if (TryExtractPcbBarcode(e.Text, out _))
                    {
                        _barcodeScanner?.ConfirmPort(e.PortName);
                    }

                    await ProcessScannerTextAsync(e.Text, runBoardSequence: true, showInvalidInput: e.IsConfirmedPort);
                }
                catch (Exception ex)
                {
                    ResultOutputTextBox.Text = $"Barcode scanner input failed: {ex.Message}";
                }
            }),
            DispatcherPriority.Input);
    }

    /// <summary>
    /// Tries three formats in order and returns the first match. Example: "PCBA S/N : AB12-34"
    /// yields "AB12-34". The labelled pattern is unanchored, so a longer run of serial characters
    /// yields its first 50.
    /// </summary>
    private static bool TryExtractPcbBarcode(string scannerText, out string pcbBarcode)
    {
        pcbBarcode = string.Empty;

        if (string.IsNullOrWhiteSpace(scannerText))
        {
            return false;
        }

        var serialMatch = Regex.Match(
            scannerText,
            @"PCBA\s*S/N\s*:\s*(?<serial>[A-Za-z0-9-]{4,50})",
            RegexOptions.IgnoreCase);

        if (serialMatch.Success)
        {
            pcbBarcode = serialMatch.Groups["serial"].Value.Trim();
            return true;
        }

        // The whole scan as a bare code, checked by IsPlainPcbBarcode.
        var plainBarcode = scannerText.Trim();
        if (IsPlainPcbBarcode(plainBarcode))
        {
            pcbBarcode = plainBarcode;
            return true;
        }

        // Last fallback is a "KEY:VALUE;" list such as "MODEL:X;SERIAL:S1;OPTION:Y"; all three
        // keys must be present and SERIAL is returned. A repeated key keeps its first value.
        var values = scannerText
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(part => part.Split(':', 2, StringSplitOptions.TrimEntries))
            .Where(parts => parts.Length == 2)
            .DistinctBy(parts => parts[0], StringComparer.OrdinalIgnoreCase)
            .ToDictionary(parts => parts[0], parts => parts[1], StringComparer.OrdinalIgnoreCase);

        if (values.ContainsKey("MODEL") == false ||
            values.TryGetValue("SERIAL", out var serial) == false ||
            values.ContainsKey("OPTION") == false)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(serial))
        {
            return false;
        }

        pcbBarcode = serial.Trim();
        // Unlike the other two formats, the SERIAL value is checked only for length, not for its
        // characters.
        return pcbBarcode.Length <= 50;
    }

    /// <summary>
    /// Requires 4 to 50 characters that start with a letter or digit, contain only letters, digits
    /// and hyphens, and include at least one digit; "ABCD" fails and "AB-1" passes.
    /// </summary>
    private static bool IsPlainPcbBarcode(string value) =>
        Regex.IsMatch(value, @"^[A-Za-z0-9][A-Za-z0-9-]{3,49}$") &&
        Regex.IsMatch(value, @"\d");

    private void ClearPendingScannerInput()
    {
        // Stopping the timer keeps a discarded burst from being committed later.
        _scannerInputCommitTimer.Stop();
        _scannerInputBuffer.Clear();
    }

    /// <summary>
    /// The equipment start path enters the same sequence as a scan, so the running-flag guard
    /// covers both.
    /// </summary>
    public async Task OnEquipmentStartButtonPressedAsync()
    {
        await RunBoardSequenceAsync();
    }

    /// <summary>
    /// Runs one test. The barcode and limit checks happen before the running flag is set, so their
    /// failures leave inputs enabled. The limits are read and saved from the text boxes before the
    /// test, so the judgement always uses what is shown.
    /// </summary>
    private async Task RunBoardSequenceAsync()
    {
        if (_isBoardTestRunning)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(BarcodeTextBox.Text))
        {
            ResultOutputTextBox.Text = BarcodeRequiredMessage;
            FocusBarcodeInput();
            return;
        }

        if (TryApplyInspectionSettingsFromTextBoxes() == false)
        {
            return;
        }

        try
        {
            // Set inside try so the finally block always clears it and re-enables the inputs.
            _isBoardTestRunning = true;
            SetInputEnabled(false);

            // The hardware file is loaded again on each run, so edits to it apply to the next
            // test.
            var boardSettings = BoardHardwareSettings.Load(GetHardwareIniPath());
            var equipmentSettings = EquipmentMeasurementSettings.Load(GetHardwareIniPath());
            var startSignalSettings = StartSignalSettings.Load(GetHardwareIniPath());
            DateTime? settleStartedAtUtc = await WaitForEquipmentStartSignalAsync(startSignalSettings);
            // Null when the start signal is disabled; otherwise the signal time plus the
            // configured delay, so a signal at time t with a delay of 1500 ms gives t + 1.5 s.
            var voltageReadStartedAtUtc = settleStartedAtUtc?.AddMilliseconds(startSignalSettings.PostSignalDelayMilliseconds);
            ResultOutputTextBox.Text = "보드 테스트 시작" + Environment.NewLine +
                                       "1. 시료 연결 확인" + Environment.NewLine +
                                       "2. IC_SN 읽기" + Environment.NewLine +
                                       "3. CAL DEFAULT 조건 설정" + Environment.NewLine +
                                       "4. 시작 신호 기준 지연 후 계측 장비에서 V/A 읽기";

            var boardTestService = new BoardTestService(boardSettings, equipmentSettings);
            string? dbHeaderSaveError = null;
            // Called with the IC S/N in the middle of the test; it shows the value and saves the
            // header. A database error is kept in a local variable rather than thrown, so the
            // measurement continues.
            var result = await boardTestService.RunAsync(async icSn =>
            {
                IcSnOutputTextBox.Text = icSn;
                dbHeaderSaveError = await SaveHeaderStatusAsync(icSn);
            }, voltageReadStartedAtUtc);
            // Replaces the interim value with the final one from the result.
            IcSnOutputTextBox.Text = result.IcSn;
            _lastMeasuredVoltage = result.Voltage;
            VOutputTextBox.Text = FormatDecimal(result.Voltage);
            AOutputTextBox.Text = FormatCurrent(result.Current);
            // Judged in volts and amps against the limits saved just before the run.
            var resultCode = _inspectionSettings.IsPass(result.Voltage, result.Current) ? "OK" : "NG";
            ResultOutputTextBox.Text = resultCode;
            // Saved after the result code is shown; CreateMeasurementRecord reads the barcode, IC
            // S/N and current from the text boxes filled above.
            var dbSaveError = await SaveMeasurementStatusAsync(resultCode);

            ResultOutputTextBox.Text = resultCode + Environment.NewLine + BuildDbSaveMessage(dbHeaderSaveError, dbSaveError);
        }
        catch (Exception ex)
        {
            // Any failure, including one raised while waiting for the start signal, replaces the
            // status; a header saved before the failure stays saved.
            ResultOutputTextBox.Text = "보드 테스트 실패: " + ex.Message;
        }
        finally
        {
            _isBoardTestRunning = false;
            SetInputEnabled(true);
            FocusBarcodeInput();
        }
    }

    /// <summary>
    /// Returns null when the signal is disabled; otherwise returns the time taken just after the
    /// signal. The post-signal delay is not awaited here; it is only announced, and the caller adds
    /// it to the returned time. A delay of 1500 ms is shown as "1.5".
    /// </summary>
    private async Task<DateTime?> WaitForEquipmentStartSignalAsync(StartSignalSettings settings)
    {
        if (settings.Enabled == false)
        {
            return null;
        }

        ResultOutputTextBox.Text = "장비 시작 신호 대기" + Environment.NewLine +
                                   StartSignalWatcher.Describe(settings) + Environment.NewLine +
                                   "시료를 넣고 Housing 장비 시작 버튼을 눌러주세요.";

        await StartSignalWatcher.WaitForStartAsync(settings);

        var startedAtUtc = DateTime.UtcNow;
        if (settings.PostSignalDelayMilliseconds <= 0)
        {
            ResultOutputTextBox.Text = "장비 시작 신호 수신 완료";
            return startedAtUtc;
        }

        ResultOutputTextBox.Text = "장비 시작 신호 수신 완료" +
                                   Environment.NewLine +
                                   $"전압 측정은 신호 수신 후 {settings.PostSignalDelayMilliseconds / 1000.0:0.###}초 이후 시작합니다.";
        return startedAtUtc;
    }

    private async void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        // Disabled first so a second click cannot start another logout while the power command is
        // awaited.
        LogoutButton.IsEnabled = false;
        // Errors from this command are shown but do not stop the logout.
        await RunEquipmentLogoutCommandAsync();

        ResetScreen();
        _loginResult = new StartupLoginWindowResult();
        OperatorTextBlock.Text = "-";
        LogoutButton.Visibility = Visibility.Collapsed;

        // Cancelling the new login closes the window; the running scanner is kept and reused after
        // the next login.
        if (ShowLoginPopup() == false)
        {
            Close();
        }
    }

    private async Task RunEquipmentLogoutCommandAsync()
    {
        try
        {
            var hardwareIniPath = GetHardwareIniPath();
            var settings = EquipmentMeasurementSettings.Load(hardwareIniPath);
            var measurementService = new EquipmentMeasurementService(settings);
            await measurementService.RunLogoutCommandAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                "파워서플라이 logout 전원 OFF 실패: " + ex.Message,
                "Logout",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private bool ShowLoginPopup()
    {
        var loginWindow = new StartupLoginWindow
        {
            Owner = this
        };

        // Any dialog result other than true, such as closing the dialog, counts as a cancel.
        if (loginWindow.ShowDialog() != true)
        {
            return false;
        }

        _loginResult = loginWindow.Result;
        ApplyLoginResult();
        ResetScreen();
        // The scanner starts only after a successful login, so scans cannot trigger tests before
        // an operator is set.
        StartBarcodeScanner();
        return true;
    }

    private void ApplyLoginResult()
    {
        OperatorTextBlock.Text = string.IsNullOrWhiteSpace(_loginResult.Operator) ? "-" : _loginResult.Operator;
        // A blank operator counts as logged out, so the logout button is hidden and disabled.
        var isLoggedIn = string.IsNullOrWhiteSpace(_loginResult.Operator) == false;
        LogoutButton.Visibility = isLoggedIn ? Visibility.Visible : Visibility.Collapsed;
        LogoutButton.IsEnabled = isLoggedIn;
    }

    private void ResetScreen()
    {
        BarcodeTextBox.Clear();
        IcSnOutputTextBox.Clear();
        _lastMeasuredVoltage = null;
        VOutputTextBox.Text = DefaultOutputValue;
        // Zero current is shown as "0.000" in milliamps, while voltage uses the two-decimal
        // placeholder.
        AOutputTextBox.Text = FormatCurrent(0m);
        ResultOutputTextBox.Text = BarcodeRequiredMessage;
        FocusBarcodeInput();
    }

    private void SetInputEnabled(bool isEnabled)
    {
        // Locks the barcode box, the four limit boxes and logout for the length of a test.
        BarcodeTextBox.IsEnabled = isEnabled;
        VMinTextBox.IsEnabled = isEnabled;
        VMaxTextBox.IsEnabled = isEnabled;
        AMinTextBox.IsEnabled = isEnabled;
        AMaxTextBox.IsEnabled = isEnabled;
        LogoutButton.IsEnabled = isEnabled;
    }

    private void FocusBarcodeInput()
    {
        // Deferred at Input priority so it runs after pending state changes, such as re-enabling
        // the box in the finally block of RunBoardSequenceAsync.
        Dispatcher.BeginInvoke(
            new Action(() =>
            {
                BarcodeTextBox.Focus();
                Keyboard.Focus(BarcodeTextBox);
                BarcodeTextBox.SelectAll();
            }),
            DispatcherPriority.Input);
    }

    /// <summary>
    /// Returns null on success or the exception message on failure; the database settings are
    /// loaded again on each call.
    /// </summary>
    private async Task<string?> SaveHeaderStatusAsync(string icSn)
    {
        try
        {
            var databaseSettings = DatabaseSettings.Load(GetDatabaseIniPath());
            var repository = new HousingAssemblyRepository(databaseSettings);
            var record = CreateHeaderRecord(icSn);

            await repository.UpsertHeaderAsync(record);
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    private async Task<string?> SaveMeasurementStatusAsync(string resultCode)
    {
        try
        {
            var databaseSettings = DatabaseSettings.Load(GetDatabaseIniPath());
            var repository = new HousingAssemblyRepository(databaseSettings);
            var record = CreateMeasurementRecord(resultCode);

            await repository.UpdateMeasurementAsync(record);
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Joins the non-blank errors; for example (null, "timeout") gives the failure text with
    /// "(timeout)", and all-null input gives the success text.
    /// </summary>
    private static string BuildDbSaveMessage(params string?[] errors)
    {
        var messages = new List<string>();

        foreach (var error in errors)
        {
            if (!string.IsNullOrWhiteSpace(error))
            {
                messages.Add(error);
            }
        }

        if (messages.Count > 0)
        {
            return "DB 저장 실패 (" + string.Join("; ", messages) + ")";
        }

        return "DB 저장 완료";
    }

    private HousingAssemblyRecord CreateHeaderRecord(string icSn)
    {
        // The barcode comes from the text box, which cannot change during the test because the box
        // is disabled and scans are dropped.
        var pcbBarcode = BarcodeTextBox.Text.Trim();

        return new HousingAssemblyRecord
        {
            IcSn = icSn,
            PcbBarcode = pcbBarcode,
            Maker = _loginResult.Maker,
            Model = _loginResult.Model,
            Variant1 = _loginResult.Variant1,
            Variant2 = _loginResult.Variant2,
            Operator = _loginResult.Operator,
            ProductionDate = DateTime.Now,
            Line = _loginResult.LineNo,
            LotNo = _loginResult.LotNo,
            JigNo = _loginResult.JigNo
        };
    }

    private HousingAssemblyRecord CreateMeasurementRecord(string resultCode)
    {
        var pcbBarcode = BarcodeTextBox.Text.Trim();
        var icSn = IcSnOutputTextBox.Text.Trim();

        // When the test produced no IC S/N, the barcode is used as the IC S/N and is written back
        // to the screen so the display matches the record.
        if (string.IsNullOrWhiteSpace(icSn))
        {
            icSn = pcbBarcode;
            IcSnOutputTextBox.Text = icSn;
        }

        return new HousingAssemblyRecord
        {
            IcSn = icSn,
            PcbBarcode = pcbBarcode,
            PtVol1 = _lastMeasuredVoltage ?? ParseDecimal(VOutputTextBox.Text),
            PtCurrent1 = MilliampsToAmps(ParseDecimal(AOutputTextBox.Text)),
            Result = resultCode,
            Spare1 = null,
            Spare2 = null,
            Spare3 = null,
            Spare4 = null
        };
    }

    /// <summary>
    /// Stored amps are shown as milliamps with two decimals; 0.05 A is shown as "50.00".
    /// </summary>
    private void ApplyInspectionSettingsToTextBoxes()
    {
        VMinTextBox.Text = FormatDecimal(_inspectionSettings.VMin);
        VMaxTextBox.Text = FormatDecimal(_inspectionSettings.VMax);
        AMinTextBox.Text = FormatCurrentLimit(_inspectionSettings.AMin);
        AMaxTextBox.Text = FormatCurrentLimit(_inspectionSettings.AMax);
    }

    private bool TryApplyInspectionSettingsFromTextBoxes()
    {
        // Stops at the first unreadable field, which has already shown its message and taken
        // focus.
        if (TryReadRangeValue(VMinTextBox, "V 최소값", out var vMin) == false ||
            TryReadRangeValue(VMaxTextBox, "V 최대값", out var vMax) == false ||
            TryReadRangeValue(AMinTextBox, "mA 최소값", out var aMinMilliamps) == false ||
            TryReadRangeValue(AMaxTextBox, "mA 최대값", out var aMaxMilliamps) == false)
        {
            return false;
        }

        var aMin = MilliampsToAmps(aMinMilliamps);
        var aMax = MilliampsToAmps(aMaxMilliamps);

        // Equal minimum and maximum pass this check; only an inverted range is rejected.
        if (vMin > vMax)
        {
            MessageBox.Show(this, "V 최소값은 최대값보다 클 수 없습니다.", "판정 범위", MessageBoxButton.OK, MessageBoxImage.Warning);
            VMinTextBox.Focus();
            return false;
        }

        if (aMin > aMax)
        {
            MessageBox.Show(this, "A 최소값은 최대값보다 클 수 없습니다.", "판정 범위", MessageBoxButton.OK, MessageBoxImage.Warning);
            AMinTextBox.Focus();
            return false;
        }

        _inspectionSettings = new InspectionJudgementSettings
        {
            VMin = vMin,
            VMax = vMax,
            AMin = aMin,
            AMax = aMax
        };

        // Saves the limits to the user settings file on every run, so they persist across
        // restarts.
        InspectionSettingsStore.Save(GetInspectionSettingsIniPath(), _inspectionSettings);
        return true;
    }

    private bool TryReadRangeValue(TextBox textBox, string fieldName, out decimal value)
    {
        // Tries the invariant culture first and then the current culture.
        if (decimal.TryParse(textBox.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out value))
        {
            return true;
        }

        if (decimal.TryParse(textBox.Text, out value))
        {
            return true;
        }

        MessageBox.Show(this, fieldName + "은 숫자로 입력하세요.", "판정 범위", MessageBoxButton.OK, MessageBoxImage.Warning);
        textBox.Focus();
        return false;
    }

    private static decimal ParseDecimal(string value)
    {
        // Unparseable text becomes 0 rather than failing the record.
        if (!decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var result))
        {
            return 0m;
        }

        return result;
    }

    private static string FormatDecimal(decimal value)
    {
        return value.ToString(DefaultOutputValue, System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string FormatCurrent(decimal value)
    {
        // Shows current as milliamps with three decimals; 0.0123 A is shown as "12.300".
        return AmpsToMilliamps(value).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string FormatCurrentLimit(decimal value)
    {
        // Limits use two decimals, unlike the three-decimal measured current.
        return AmpsToMilliamps(value).ToString(DefaultOutputValue, System.Globalization.CultureInfo.InvariantCulture);
    }

    private static decimal AmpsToMilliamps(decimal amps)
    {
        return amps * MilliampsPerAmp;
    }

    private static decimal MilliampsToAmps(decimal milliamps)
    {
        return milliamps / MilliampsPerAmp;
    }

    /// <summary>
    /// Collects the board port and any serial instrument channel ports in a case-insensitive set,
    /// so "COM3" and "com3" count once.
    /// </summary>
    private static IReadOnlyCollection<string> GetReservedBarcodeScannerPortNames(string hardwareIniPath)
    {
        var reservedPortNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var boardSettings = BoardHardwareSettings.Load(hardwareIniPath);
        AddReservedPortName(reservedPortNames, boardSettings.PortName);

        var equipmentSettings = EquipmentMeasurementSettings.Load(hardwareIniPath);
        AddReservedScpiChannelPortName(reservedPortNames, equipmentSettings.Voltage);
        AddReservedScpiChannelPortName(reservedPortNames, equipmentSettings.Current);

        return reservedPortNames;
    }

    private static void AddReservedScpiChannelPortName(ISet<string> reservedPortNames, ScpiChannelSettings channel)
    {
        // Only channels whose connection is "Serial" or "COM" reserve a port.
        if (string.Equals(channel.Connection, "Serial", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(channel.Connection, "COM", StringComparison.OrdinalIgnoreCase))
        {
            AddReservedPortName(reservedPortNames, channel.PortName);
        }
    }

    private static void AddReservedPortName(ISet<string> reservedPortNames, string? portName)
    {
        // Ports that IsAutoPort reports are not reserved.
        if (BarcodeScannerSettings.IsAutoPort(portName))
        {
            return;
        }

        reservedPortNames.Add(portName!.Trim());
    }

    /// <summary>
    /// Read from the install directory and never copied, unlike the inspection settings.
    /// </summary>
    private static string GetDatabaseIniPath()
    {
        return Path.Combine(AppContext.BaseDirectory, "Database.ini");
    }

    private static string GetHardwareIniPath()
    {
        return Path.Combine(AppContext.BaseDirectory, "Hardware.ini");
    }

    private static string GetInspectionSettingsIniPath()
    {
        return GetWritableSettingsPath("InspectionSettings.ini");
    }

    /// <summary>
    /// On first use, copies the installed default into a per-user folder under local application
    /// data and then always returns that copy, so user edits are never overwritten. If neither file
    /// exists, the path is still returned.
    /// </summary>
    private static string GetWritableSettingsPath(string fileName)
    {
        var settingsDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PRITEVIK Housing");

        Directory.CreateDirectory(settingsDirectory);

        var writablePath = Path.Combine(settingsDirectory, fileName);
        if (File.Exists(writablePath) == false)
        {
            var installedPath = Path.Combine(AppContext.BaseDirectory, fileName);
            if (File.Exists(installedPath))
            {
                File.Copy(installedPath, writablePath);
            }
        }

        return writablePath;
    }
}
