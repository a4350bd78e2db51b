/*
 * Runs a single-instance activation window. A CD key is typed into three segment boxes and sent to
 * AuthService, or a QR panel is used instead. ShowWindow either creates the static instance or
 * brings the existing one forward, and the Closed handler clears it and stops QR polling. While
 * the user types, handlers filter each segment to the allowed alphabet and to 4–8 characters,
 * colour its border, move focus between the boxes, and enable Activate only when all three
 * segments are valid and the state is Idle. OnActivate moves the state through Activating to
 * Success or Fail via SetState, which applies the visual changes on the dispatcher.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BRINOTRO.TrayTool.UI;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Auth
{
    public partial class ActivationWindow : System.Windows.Window
    {
        /// <summary>
        /// The one open window. The Closed handler resets it to null, so the next ShowWindow builds
        /// a fresh window.
        /// </summary>
        private static ActivationWindow? _instance;
        /// <summary>
        /// Set for the duration of construction and Show, so a nested ShowWindow call made during
        /// that time returns without creating a second window.
        /// </summary>
        private static volatile bool _isCreating;

        /// <summary>
        /// Matches every character outside the allowed set, which leaves out I, L, O, 0 and 1. The
        /// Replace call in OnSegInputChanged strips these matches.
        /// </summary>
        private static readonly Regex AlphaRe = new("[^ABCDEFGHJKMNPQRSTUVWXYZ23456789]", RegexOptions.Compiled);

        /// <summary>
        /// The same set as AlphaRe, checked per key in OnSegPreviewKeyDown so that disallowed keys
        /// are rejected before any text changes.
        /// </summary>
        private const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
        /// <summary>
        /// Inclusive bounds for a valid segment length, shared by the border colours, the
        /// auto-advance rule and IsSegmentValid.
        /// </summary>
        private const int SegMinLen = 4;
        private const int SegMaxLen = 8;

        /// <summary>
        /// Only Idle lets RefreshActivateButton enable the button. Activating makes OnActivate
        /// return early and keeps OnQrConfirmed from closing the window.
        /// </summary>
        private UiState _state = UiState.Idle;

        /// <summary>
        /// Raised while OnSegInputChanged rewrites tb.Text, so the TextChanged event caused by that
        /// write is ignored instead of re-entering the handler.
        /// </summary>
        private bool _suppressTextChanged;

        private enum UiState
        {
            Idle,
            Activating,
            Success,
            Fail
        }

        private QrPanel? _qrPanel;

        private ActivationWindow()
        {
            InitializeComponent();

            // The shadow is applied at SourceInitialized, once the native window handle exists.
            SourceInitialized += (_, _) => WindowShadow.Apply(this);

            Closed += (_, _) =>
            {
                _instance = null;
                _qrPanel?.StopPolling();
            };

            // Pre-fills the device name. OnActivate also falls back to MachineName if the user
            // clears the field.
            DeviceNameInput.Text = Environment.MachineName;
        }

        public static void ShowWindow()
        {
            if (_isCreating) return;

            if (_instance != null)
            {
                _instance.Activate();
                _instance.Focus();
                return;
            }

            _isCreating = true;
            try
            {
                _instance = new ActivationWindow();
                _instance.Show();
            }
            finally
            {
                _isCreating = false;
            }
        }

        /// <summary>
        /// Normalises a segment on every edit: uppercase, strip disallowed characters, then cut to
        /// 8. For example, "ab-1cd" becomes "AB-1CD", then "ABCD".
        /// </summary>
        private void OnSegInputChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressTextChanged) return;

            if (sender is not TextBox tb) return;

            _suppressTextChanged = true;
            try
            {
                var raw = tb.Text;
                var caretPos = tb.CaretIndex;

                var uppered = AlphaRe.Replace(raw.ToUpperInvariant(), "");

                if (uppered.Length > SegMaxLen)
                    uppered = uppered.Substring(0, SegMaxLen);

                // Writes back only when something changed. The caret is clamped because stripped
                // characters can leave it past the new end.
                if (uppered != raw)
                {
                    tb.Text = uppered;
                    tb.CaretIndex = Math.Clamp(caretPos, 0, uppered.Length);
                }

                // Tag holds the segment number as a string, "1" to "3". A box with no string Tag
                // is treated as segment 1.
                var segIdx = tb.Tag is string tag ? int.Parse(tag) : 1;
                UpdateSegBorder(segIdx, uppered);

                bool caretAtEnd = tb.CaretIndex == uppered.Length;
                // Focus moves to the next box only when this one holds exactly 8 characters. With
                // 4–7 characters and the caret at the end, the outer test passes but focus stays
                // put.
                if (uppered.Length == SegMaxLen || (uppered.Length >= SegMinLen && caretAtEnd))
                {
                    var next = NextSegBox(segIdx);
                    if (next != null && uppered.Length == SegMaxLen)
                    {
                        next.Focus();
                        next.SelectAll();
                    }
                }

                RefreshActivateButton();
                HideError();
            }
            finally
            {
                _suppressTextChanged = false;
            }
        }

        /// <summary>
        /// Handles navigation between segment boxes before the key reaches the TextBox. It also
        /// swallows any key that does not map to an allowed character, so invalid input never
        /// appears.
        /// </summary>
        private void OnSegPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not TextBox tb) return;

            int segIdx = tb.Tag is string tag ? int.Parse(tag) : 1;

            bool isSeparator = e.Key == Key.OemMinus || e.Key == Key.Subtract;
            bool isTab = e.Key == Key.Tab && e.KeyboardDevice.Modifiers == ModifierKeys.None;

            // On the last box, '-' and Tab are swallowed with nowhere to go, while Right is left
            // to the TextBox.
            if (isSeparator || isTab ||
                (e.Key == Key.Right && tb.CaretIndex == tb.Text.Length))
            {
                var next = NextSegBox(segIdx);
                if (next != null)
                {
                    next.Focus();
                    next.SelectAll();
                    e.Handled = true;
                }
                else if (isSeparator || isTab)
                {
                    e.Handled = true;
                }
                return;
            }

            // Backspace at the very start with no selection jumps to the end of the previous box
            // and deletes nothing.
            if (e.Key == Key.Back && tb.CaretIndex == 0 && tb.SelectionLength == 0)
            {
                var prev = PrevSegBox(segIdx);
                if (prev != null)
                {
                    prev.Focus();
                    prev.CaretIndex = prev.Text.Length;
                    e.Handled = true;
                }
                return;
            }

            // Editing and caret keys always pass through unchanged.
            if (e.Key is Key.Back or Key.Delete or Key.Left or Key.Right or Key.Home or Key.End)
                return;

            // Clipboard and select-all shortcuts pass. Pasted text is cleaned afterwards by
            // OnSegInputChanged.
            if (e.KeyboardDevice.Modifiers == ModifierKeys.Control &&
                (e.Key == Key.A || e.Key == Key.C || e.Key == Key.V || e.Key == Key.X))
                return;

            // Any key KeyToChar cannot map becomes '\0' and is blocked, as are mapped characters
            // outside the alphabet, such as 'O' or '1'.
            char ch = KeyToChar(e.Key);
            if (ch == '\0' || !Alphabet.Contains(char.ToUpperInvariant(ch)))
                e.Handled = true;
        }

        private void UpdateSegBorder(int segIdx, string text)
        {
            // Only segments 1 to 3 have a border. Any other index leaves the colour unchanged.
            var border = segIdx switch
            {
                1 => Seg1Border,
                2 => Seg2Border,
                3 => Seg3Border,
                _ => null
            };
            if (border == null) return;

            // Grey when empty, amber for 1–3 characters, green for 4–8, red beyond 8.
            var colorStr = text.Length switch
            {
                0 => "#3A3A4A",
                < SegMinLen => "#F59E0B",
                <= SegMaxLen => "#4ADE80",
                _ => "#F87171"
            };

            // Any failure while parsing or applying the colour is ignored, leaving the previous
            // brush in place.
            try
            {
                border.BorderBrush = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(colorStr));
            }
            catch { }
        }

        private void RefreshActivateButton()
        {
            // The boxes are read through null-conditionals. A null Text makes IsSegmentValid
            // return false.
            bool seg1Valid = IsSegmentValid(SegInput1?.Text);
            bool seg2Valid = IsSegmentValid(SegInput2?.Text);
            bool seg3Valid = IsSegmentValid(SegInput3?.Text);
            bool allValid = seg1Valid && seg2Valid && seg3Valid;
            ActivateBtn.IsEnabled = allValid && _state == UiState.Idle;
        }

        private static bool IsSegmentValid(string? seg)
        {
            if (string.IsNullOrEmpty(seg)) return false;
            return seg.Length >= SegMinLen && seg.Length <= SegMaxLen;
        }

        private TextBox? NextSegBox(int current) => current switch
        {
            1 => SegInput2,
            2 => SegInput3,
            _ => null
        };

        private TextBox? PrevSegBox(int current) => current switch
        {
            2 => SegInput1,
            3 => SegInput2,
            _ => null
        };

        /// <summary>
        /// Maps letter keys, top-row digits and numpad digits to characters, ignoring Shift, so
        /// letters always come out uppercase. Every other key yields '\0'.
        /// </summary>
        private static char KeyToChar(Key key)
        {
            if (key >= Key.A && key <= Key.Z)
                return (char)('A' + (key - Key.A));
            if (key >= Key.D0 && key <= Key.D9)
                return (char)('0' + (key - Key.D0));
            if (key >= Key.NumPad0 && key <= Key.NumPad9)
                return (char)('0' + (key - Key.NumPad0));
            return '\0';
        }

        /// <summary>
        /// An async void event handler. Exceptions from ActivateAsync are caught below so they do
        /// not escape to the dispatcher.
        /// </summary>
        private async void OnActivate(object sender, RoutedEventArgs e)
        {
            if (_state == UiState.Activating) return;

            // The boxes already hold cleaned text, but the values are uppercased and trimmed again
            // before validation.
            var seg1 = SegInput1?.Text.ToUpperInvariant().Trim() ?? "";
            var seg2 = SegInput2?.Text.ToUpperInvariant().Trim() ?? "";
            var seg3 = SegInput3?.Text.ToUpperInvariant().Trim() ?? "";

            var deviceName = DeviceNameInput.Text.Trim();
            if (string.IsNullOrEmpty(deviceName)) deviceName = Environment.MachineName;

            if (!IsSegmentValid(seg1) || !IsSegmentValid(seg2) || !IsSegmentValid(seg3))
            {
                ShowError("CDKey 格式不正确，请检查每段输入（每段 4–8 位合法字符）");
                return;
            }

            // For example, segments ABCD, EFGH2 and 3456 produce "BRINOTRO-ABCD-EFGH2-3456".
            var fullKey = $"BRINOTRO-{seg1}-{seg2}-{seg3}";
            SetState(UiState.Activating);

            try
            {
                var (success, errorCode, errorMsg) = await AuthService.Instance.ActivateAsync(fullKey, deviceName);
                if (success)
                {
                    SetState(UiState.Success);
                    var lic = AuthService.Instance.CurrentLicense;
                    // "standard" gets the 进阶版 label. Any other edition, or none (which defaults to
                    // "promo"), gets 推广版.
                    var edition = lic?.Edition ?? "promo";
                    var editionLabel = edition == "standard" ? "进阶版" : "推广版";

                    SuccessDetailText.Text = $"版本：{editionLabel}  ·  角色 ID：{lic?.CharacterId ?? "-"}";
                    // The success panel stays visible for 3 seconds, then Close is queued on the
                    // dispatcher.
                    await System.Threading.Tasks.Task.Delay(3000);
                    Dispatcher.InvokeAsync(Close);
                }
                else
                {
                    SetState(UiState.Fail);
                    // A message from the service is preferred. Otherwise the error code is turned
                    // into text.
                    ShowError(errorMsg ?? MapErrorCode(errorCode));
                }
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "[ActivationWindow] 激活异常", nameof(OnActivate));
                SetState(UiState.Fail);
                ShowError("激活失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Known codes map to fixed messages. An unknown code is shown as-is, and a null code gives
        /// the generic message.
        /// </summary>
        private static string MapErrorCode(string? code) => code switch
        {
            "CDKEY_NOT_FOUND" => "CDKey 无效，请检查输入",
            "CDKEY_ALREADY_USED" => "该 CDKey 已被激活",
            "CDKEY_EXPIRED" => "该 CDKey 已过期",
            "DEVICE_LIMIT_REACHED" => "设备数量已达上限，请解绑旧设备后重试",
            "ACCOUNT_BANNED" => "账号已被封禁，请联系客服",
            "NETWORK_ERROR" => "网络连接失败，请检查网络后重试",
            "RATE_LIMIT_EXCEEDED" => "操作过于频繁，请稍后再试",
            _ => code ?? "激活失败，请稍后重试"
        };

        /// <summary>
        /// _state is updated at once on the calling thread so guards see it immediately. Control
        /// updates are queued to the dispatcher.
        /// </summary>
        private void SetState(UiState state)
        {
            _state = state;

            Dispatcher.InvokeAsync(() =>
            {
                switch (state)
                {
                    case UiState.Idle:
                        ActivateBtn.IsEnabled = false;
                        ActivatingIndicator.Visibility = Visibility.Collapsed;
                        SuccessPanel.Visibility = Visibility.Collapsed;
                        break;

                    case UiState.Activating:
                        ActivateBtn.IsEnabled = false;
                        ActivatingIndicator.Visibility = Visibility.Visible;
                        ActivatingText.Text = "正在激活…";
                        HideError();
                        break;

                    case UiState.Success:
                        ActivatingIndicator.Visibility = Visibility.Collapsed;
                        SuccessPanel.Visibility = Visibility.Visible;
                        break;

                    case UiState.Fail:
                        ActivatingIndicator.Visibility = Visibility.Collapsed;
                        RefreshActivateButton();
                        break;
                }
            });
        }

        /// <summary>
        /// The QrPanel is created and subscribed once, then reused. Each switch to it starts a new
        /// session.
        /// </summary>
        private void OnSwitchToQr(object sender, RoutedEventArgs e)
        {
            CdKeyPanel.Visibility = Visibility.Collapsed;
            CdKeyActions.Visibility = Visibility.Collapsed;

            QrPanelHost.Visibility = Visibility.Visible;
            QrActions.Visibility = Visibility.Visible;

            if (_qrPanel == null)
            {
                _qrPanel = new QrPanel();
                _qrPanel.OnConfirmed += OnQrConfirmed;
                QrPanelHost.Content = _qrPanel;
            }

            _qrPanel.StartSession();
        }

        private void OnBackToCdKey(object sender, RoutedEventArgs e)
        {
            // Polling is stopped so a hidden panel does not keep running.
            _qrPanel?.StopPolling();

            QrPanelHost.Visibility = Visibility.Collapsed;
            QrActions.Visibility = Visibility.Collapsed;

            CdKeyPanel.Visibility = Visibility.Visible;
            CdKeyActions.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Runs when the QR panel reports confirmation. It reveals the fallback button, then after
        /// 2 seconds closes the window unless a CD key activation is in progress.
        /// </summary>
        private async void OnQrConfirmed()
        {
            Dispatcher.InvokeAsync(() =>
            {
                if (BtnQrFallbackActivation != null)
                    BtnQrFallbackActivation.Visibility = Visibility.Visible;
            });

            await System.Threading.Tasks.Task.Delay(2000);
            Dispatcher.InvokeAsync(() =>
            {
                if (_state != UiState.Activating)
                    Close();
            });
        }

        /// <summary>
        /// Returns to the CD key form like OnBackToCdKey, and also shows the fallback hint text.
        /// </summary>
        private void OnQrFallbackActivation(object sender, RoutedEventArgs e)
        {
            Logger.Info("[ActivationWindow] 用户请求 QR 登录后备用激活");

            _qrPanel?.StopPolling();

            QrPanelHost.Visibility = Visibility.Collapsed;
            QrActions.Visibility = Visibility.Collapsed;

            CdKeyPanel.Visibility = Visibility.Visible;
            CdKeyActions.Visibility = Visibility.Visible;
            FallbackHintText.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Marshalled through the dispatcher so it can be called after awaits. HideError updates
        /// the text directly.
        /// </summary>
        private void ShowError(string msg)
        {
            Dispatcher.InvokeAsync(() =>
            {
                ErrorText.Text = msg;
                ErrorText.Visibility = Visibility.Visible;
            });
        }

        private void HideError()
        {
            ErrorText.Text = "";
            ErrorText.Visibility = Visibility.Collapsed;
        }

        private void OnTitleBarDrag(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only called while the button is held, and the event is marked handled
            // first.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                e.Handled = true;
                DragMove();
            }
        }

        private void OnClose(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Escape closes the window wherever focus is. The base handler still runs afterwards.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
            base.OnKeyDown(e);
        }
    }
}
