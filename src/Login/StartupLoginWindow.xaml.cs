/*
 * Collects the production context (maker, model, two variants, line, lot, jig) and an operator ID
 * and password at startup, and requires every field to be filled. In offline preview mode the
 * values are accepted as they are; otherwise the ID and password are checked against the database.
 * On success the values go to Result, are written to the history file, and the window closes with
 * DialogResult true. Each text box offers earlier entries from LoginHistoryStore in a popup, and
 * at most one popup is open at a time, tracked in _openHistoryPopup. The operator value "su" is
 * removed from history instead of being remembered, and it is also removed when the window opens.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Housing.Services;

namespace Housing.Login;

/// <summary>
/// Values the caller reads from Result after a successful login. TryReadRequiredFields fills every
/// string trimmed and non-empty, and the password is not carried here.
/// </summary>
public sealed class StartupLoginWindowResult
{
    public string Maker { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string Variant1 { get; set; } = string.Empty;
    public string Variant2 { get; set; } = string.Empty;
    public string Operator { get; set; } = string.Empty;
    public string LineNo { get; set; } = string.Empty;
    public string LotNo { get; set; } = string.Empty;
    public string JigNo { get; set; } = string.Empty;
}

public partial class StartupLoginWindow : Window
{
    /// <summary>
    /// History key for the operator field, shared by the menu, by saving, and by the cleanup of the
    /// suppressed value.
    /// </summary>
    private const string OperatorHistoryFieldName = "Operator";
    /// <summary>
    /// Operator ID that is forgotten instead of remembered. IsSuppressedOperatorHistoryValue
    /// compares it trimmed and ignoring case.
    /// </summary>
    private const string SuppressedOperatorHistoryValue = "su";

    private readonly LoginHistoryStore _loginHistoryStore;
    /// <summary>
    /// The popup currently shown, or null. CloseHistoryPopup uses it so that opening a new menu
    /// first hides the previous one.
    /// </summary>
    private Popup? _openHistoryPopup;

    /// <summary>
    /// Starts as an empty result, so reading it after the window was closed without logging in
    /// gives empty strings.
    /// </summary>
    public StartupLoginWindowResult Result { get; private set; } = new();

    public StartupLoginWindow()
    {
        // The store must exist before the focus handlers attached below can open a history menu,
        // including the one that focusing OperatorTextBox can trigger.
        _loginHistoryStore = LoginHistoryStore.Load(GetLoginHistoryPath());
        RemoveSuppressedOperatorHistory();

        InitializeComponent();
        AttachLoginHistoryMenus();
        // The password box and login button have no history, so entering them only hides a menu
        // that another field left open.
        PasswordBox.GotKeyboardFocus += delegate { CloseHistoryPopup(); };
        LoginButton.GotKeyboardFocus += delegate { CloseHistoryPopup(); };

        OperatorTextBox.Focus();
    }

    /// <summary>
    /// The clicked button is disabled while the check runs, so a second click cannot start another
    /// lookup. The finally block re-enables it on every path, including the early return after
    /// rejected credentials.
    /// </summary>
    private async void LogInButton_Click(object sender, RoutedEventArgs e)
    {
        CloseHistoryPopup();

        if (!TryReadRequiredFields(out StartupLoginWindowResult loginResult, out string password))
            return;

        if (sender is Button loginSource)
            loginSource.IsEnabled = false;

        try
        {
            // Database.ini is read again on every click. In offline preview mode the credentials
            // are not checked at all.
            LoginSettings loginSettings = LoginSettings.Load(GetDatabaseIniPath());
            if (loginSettings.OfflinePreview)
            {
                Result = loginResult;
                SaveLoginHistory(loginResult);
                DialogResult = true;
                Close();
                return;
            }

            LoginAccountRepository repository = new(
                DatabaseSettings.Load(GetDatabaseIniPath()),
                loginSettings);

            // On wrong credentials only the password is cleared, so the operator can retype it
            // without filling in the other fields again.
            if (!await repository.ExistsAsync(loginResult.Operator, password))
            {
                MessageBox.Show(this, "DB에 등록된 ID/PW가 아닙니다.", "Login", MessageBoxButton.OK, MessageBoxImage.Error);
                PasswordBox.Clear();
                PasswordBox.Focus();
                return;
            }

            // Result and history are set only after the database check passes.
            Result = loginResult;
            SaveLoginHistory(loginResult);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // Any failure while loading settings or querying the database lands here. The window
            // stays open and the finally block re-enables the button.
            MessageBox.Show(this, "로그인 DB 확인 실패: " + ex.Message, "Login", MessageBoxButton.OK, MessageBoxImage.Error);
            OperatorTextBox.Focus();
            OperatorTextBox.SelectAll();
        }
        finally
        {
            if (sender is Button loginButton)
                loginButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Reads the fields in on-screen order and stops at the first empty one, which the helper has
    /// already reported and focused. On false, result is an empty object.
    /// </summary>
    private bool TryReadRequiredFields(out StartupLoginWindowResult result, out string password)
    {
        result = new StartupLoginWindowResult();
        password = string.Empty;

        // Because of the short-circuit ||, later boxes are not read once one fails, so each click
        // shows at most one warning.
        if (!TryReadTextBox(MakerTextBox, "Maker", out string maker) ||
            !TryReadTextBox(ModelTextBox, "Model", out string model) ||
            !TryReadTextBox(Variant1TextBox, "Variant 1", out string variant1) ||
            !TryReadTextBox(Variant2TextBox, "Variant 2", out string variant2) ||
            !TryReadTextBox(OperatorTextBox, "ID", out string operatorId) ||
            !TryReadPasswordBox(PasswordBox, "PW", out password) ||
            !TryReadTextBox(LineNoTextBox, "Line", out string lineNo) ||
            !TryReadTextBox(LotNoTextBox, "Lot No", out string lotNo) ||
            !TryReadTextBox(JigNoTextBox, "Jig No", out string jigNo))
        {
            return false;
        }

        result = new StartupLoginWindowResult
        {
            Maker = maker,
            Model = model,
            Variant1 = variant1,
            Variant2 = variant2,
            Operator = operatorId,
            LineNo = lineNo,
            LotNo = lotNo,
            JigNo = jigNo
        };
        return true;
    }

    private void AttachLoginHistoryMenus()
    {
        // Each field names the control that gets focus after a history pick, forming the chain
        // Maker, Model, Variant1, Variant2, Operator, password, Line, Lot, Jig, login button.
        // These keys must match the ones used in SaveLoginHistory.
        AttachHistoryMenu(MakerTextBox, "Maker", ModelTextBox);
        AttachHistoryMenu(ModelTextBox, "Model", Variant1TextBox);
        AttachHistoryMenu(Variant1TextBox, "Variant1", Variant2TextBox);
        AttachHistoryMenu(Variant2TextBox, "Variant2", OperatorTextBox);
        AttachHistoryMenu(OperatorTextBox, OperatorHistoryFieldName, PasswordBox);
        AttachHistoryMenu(LineNoTextBox, "LineNo", LotNoTextBox);
        AttachHistoryMenu(LotNoTextBox, "LotNo", JigNoTextBox);
        AttachHistoryMenu(JigNoTextBox, "JigNo", LoginButton);
    }

    private void AttachHistoryMenu(TextBox textBox, string fieldName, Control nextFocusControl)
    {
        // A click on a box that already has focus raises no GotKeyboardFocus, so the preview mouse
        // handler reopens the menu in that case.
        textBox.GotKeyboardFocus += delegate { ShowHistoryMenu(textBox, fieldName, nextFocusControl); };
        textBox.PreviewMouseLeftButtonDown += delegate
        {
            if (textBox.IsKeyboardFocusWithin)
                ShowHistoryMenu(textBox, fieldName, nextFocusControl);
        };
    }

    private void ShowHistoryMenu(TextBox textBox, string fieldName, Control nextFocusControl)
    {
        // When the field has no history, any menu left open from the previous field is hidden
        // instead of staying visible.
        IReadOnlyList<string> values = _loginHistoryStore.GetValues(fieldName);
        if (values.Count == 0)
        {
            CloseHistoryPopup();
            return;
        }

        CloseHistoryPopup();

        // The menu is at least 160 wide, or as wide as the box if that is wider; for example, a
        // 120-wide box gets a 160-wide menu.
        double width = Math.Max(160, textBox.ActualWidth);
        StackPanel panel = new();
        foreach (string value in values)
        {
            Button item = new()
            {
                Content = value,
                MinWidth = width,
                Padding = new Thickness(10, 6, 10, 6),
                BorderThickness = new Thickness(0),
                Background = textBox.Background,
                Foreground = textBox.Foreground,
                HorizontalContentAlignment = HorizontalAlignment.Left
            };
            item.Click += delegate
            {
                // Each button's handler captures its own value from the foreach loop. The caret
                // moves to the end so that typing continues after the picked text.
                textBox.Text = value;
                textBox.CaretIndex = textBox.Text.Length;
                CloseHistoryPopup();
                FocusControl(nextFocusControl);
            };
            panel.Children.Add(item);
        }

        // With StaysOpen true, a click elsewhere does not close the popup. Closing relies on the
        // CloseHistoryPopup calls made on focus changes, picks and login.
        Popup popup = new()
        {
            PlacementTarget = textBox,
            Placement = PlacementMode.Bottom,
            HorizontalOffset = 0,
            StaysOpen = true,
            AllowsTransparency = true,
            Focusable = false,
            Child = new Border
            {
                Width = width,
                MaxHeight = 180,
                Background = textBox.Background,
                BorderBrush = textBox.BorderBrush,
                BorderThickness = new Thickness(1),
                Child = new ScrollViewer
                {
                    MaxHeight = 180,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = panel
                }
            }
        };

        // Recorded before opening so that the next CloseHistoryPopup can find it.
        _openHistoryPopup = popup;
        popup.IsOpen = true;
    }

    private void CloseHistoryPopup()
    {
        if (_openHistoryPopup is not null)
        {
            _openHistoryPopup.IsOpen = false;
            _openHistoryPopup = null;
        }
    }

    private void FocusControl(Control control)
    {
        // The focus change is queued at Input priority, so it runs after the current click
        // handling finishes. Focusing the next text box fires its own history menu.
        Dispatcher.BeginInvoke(new Action(delegate
        {
            control.Focus();
            if (control is TextBox textBox)
                textBox.CaretIndex = textBox.Text.Length;
            else if (control is PasswordBox passwordBox)
                passwordBox.Focus();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Save failures are swallowed after the values have been remembered in memory.
    /// </summary>
    private void SaveLoginHistory(StartupLoginWindowResult result)
    {
        _loginHistoryStore.Remember("Maker", result.Maker);
        _loginHistoryStore.Remember("Model", result.Model);
        _loginHistoryStore.Remember("Variant1", result.Variant1);
        _loginHistoryStore.Remember("Variant2", result.Variant2);
        RememberOperatorHistory(result.Operator);
        _loginHistoryStore.Remember("LineNo", result.LineNo);
        _loginHistoryStore.Remember("LotNo", result.LotNo);
        _loginHistoryStore.Remember("JigNo", result.JigNo);
        try
        {
            _loginHistoryStore.Save();
        }
        catch
        {
            // A history file that cannot be written must not refuse a login already accepted.
        }
    }

    private void RememberOperatorHistory(string operatorId)
    {
        // Any existing entry for the suppressed ID is removed, and the ID is not added.
        if (IsSuppressedOperatorHistoryValue(operatorId))
        {
            _loginHistoryStore.Forget(OperatorHistoryFieldName, operatorId);
            return;
        }

        _loginHistoryStore.Remember(OperatorHistoryFieldName, operatorId);
    }

    private void RemoveSuppressedOperatorHistory()
    {
        try
        {
            // Saves only when Forget reports a removal, so an unchanged history file is not
            // rewritten on every startup.
            if (_loginHistoryStore.Forget(OperatorHistoryFieldName, SuppressedOperatorHistoryValue))
                _loginHistoryStore.Save();
        }
        catch
        {
            // A failed cleanup must not block the login window.
        }
    }

    private static bool IsSuppressedOperatorHistoryValue(string value)
    {
        // For example, " SU " counts as suppressed.
        return string.Equals(value.Trim(), SuppressedOperatorHistoryValue, StringComparison.OrdinalIgnoreCase);
    }

    private bool TryReadTextBox(TextBox textBox, string fieldName, out string value)
    {
        // The value is trimmed, so a box holding only spaces counts as empty.
        value = textBox.Text.Trim();
        if (!string.IsNullOrWhiteSpace(value))
            return true;

        MessageBox.Show(this, $"{fieldName}을(를) 입력하세요.", "Login", MessageBoxButton.OK, MessageBoxImage.Warning);
        textBox.Focus();
        textBox.SelectAll();
        return false;
    }

    private bool TryReadPasswordBox(PasswordBox passwordBox, string fieldName, out string value)
    {
        // The password is kept exactly as typed and is not trimmed, but a whitespace-only password
        // is rejected.
        value = passwordBox.Password;
        if (!string.IsNullOrWhiteSpace(value))
            return true;

        MessageBox.Show(this, $"{fieldName}을(를) 입력하세요.", "Login", MessageBoxButton.OK, MessageBoxImage.Warning);
        passwordBox.Focus();
        passwordBox.SelectAll();
        return false;
    }

    private static string GetDatabaseIniPath()
    {
        // The file sits beside the executable and is read for both LoginSettings and
        // DatabaseSettings.
        return System.IO.Path.Combine(AppContext.BaseDirectory, "Database.ini");
    }

    private static string GetLoginHistoryPath()
    {
        // Per-user roaming application data folder, under Housing\LoginHistory.json.
        return System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Housing",
            "LoginHistory.json");
    }
}
