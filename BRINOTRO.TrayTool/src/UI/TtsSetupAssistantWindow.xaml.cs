/*
 * Runs a five-step WPF wizard that picks a text-to-speech engine, collects its settings and
 * credentials, checks connectivity, plays a test sentence and saves the result to the shared TTS
 * configuration. ShowStep is the single switch point: it shows one panel, updates the step dots
 * and buttons, and starts the entry work for steps 2 to 5. Fields and controls carry state from
 * earlier steps to later ones. The verify handlers for the cloud engines store their results in
 * flags that ValidateCurrentStep checks before step 2 can be left. Test playback freezes the
 * inputs into a WizardSnapshot, builds a temporary engine from it on the thread pool and passes it
 * to the shared local player; Finish encrypts secrets with DPAPI, saves everything through
 * TtsConfigStore.UpdateAsync and reconfigures the running output service and voice-control router.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Speech.Synthesis;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Utils;
using BRINOTRO.TrayTool.Voice.Tts;

#pragma warning disable CA1416 // 平台兼容性：Windows 专属 API（SpeechSynthesizer / ProtectedData 等）

namespace BRINOTRO.TrayTool.UI
{
    // ============================================================
    // TTS 配置向导窗口 — OpenSpec: tts-setup-wizard
    // 5步流程：引擎 → 声线 → 参数 → 连接检测 → 完成
    // 所有文字均为中文，无术语依赖
    // ============================================================

    public partial class TtsSetupAssistantWindow : Window
    {
        /// <summary>
        /// Holds the single wizard window. OpenOrFocus sets it and Window_Closed clears it, both
        /// under _lock, so a second open request brings the visible window to the front instead of
        /// creating another one.
        /// </summary>
        private static TtsSetupAssistantWindow? _instance;
        private static readonly object _lock = new();
        /// <summary>
        /// Shared by the OpenAI key check and the VITS reachability test. The client's 8-second
        /// timeout caps every request made through it; the VITS test adds its own 6-second token,
        /// so the shorter limit ends that request first.
        /// </summary>
        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(8) };

        /// <summary>打开或激活配置向导窗口（单例）</summary>
        public static void OpenOrFocus(Window? owner = null)
        {
            // The check and the assignment happen inside one lock, so two callers cannot both see
            // no visible window and each create one. A window that still exists but is not visible
            // is replaced, not reused. When an owner is given, the new window is centred on it.
            lock (_lock)
            {
                if (_instance is not null && _instance.IsVisible)
                {
                    _instance.Activate();
                    _instance.Focus();
                    return;
                }
                _instance = new TtsSetupAssistantWindow();
                if (owner is not null)
                {
                    _instance.Owner = owner;
                    _instance.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }
                _instance.Show();
            }
        }

        // ── 步骤管理 ──────────────────────────────────────────────────────────
        private int _currentStep = 1;
        /// <summary>
        /// Bounds navigation: Next shows only below this step, Finish only on it, and the counter
        /// text uses it. Panels PanelStep1–5 and dots Dot1–5 are wired by hand, so changing this
        /// value also needs matching panels, dots and ShowStep cases.
        /// </summary>
        private const int TotalSteps = 5;

        // ── 引擎选择状态 ──────────────────────────────────────────────────────
        private enum EngineChoice { Auto, Edge, Sapi, OpenAI, Vits, Baidu, Xfyun, ElevenLabs }
        /// <summary>
        /// This choice drives nearly every branch below: which step-2 panel appears, the
        /// diagnostics verdict, the summary text, which test engine is built and which engine tag
        /// is saved. Auto is the default, and any saved engine name that LoadConfigIntoWizard does
        /// not recognise also maps to Auto.
        /// </summary>
        private EngineChoice _engineChoice = EngineChoice.Auto;

        // ── 语音选择 ──────────────────────────────────────────────────────────
        private string _selectedVoiceId = "zh-CN-XiaoxiaoNeural";
        /// <summary>
        /// These are initial voices only. LoadConfigIntoWizard overwrites both from the saved
        /// configuration on load. After that, VoiceCombo_SelectionChanged changes _selectedVoiceId,
        /// and EnterStep5 refreshes _selectedOpenAIVoice from its combo.
        /// </summary>
        private string _selectedOpenAIVoice = "nova";

        // ── 参数 ──────────────────────────────────────────────────────────────
        private float _rate    = 1.0f;
        /// <summary>
        /// _rate and _volume follow the sliders through their change handlers, and these values are
        /// what the snapshot captures and ApplyConfigAsync saves. _streaming and _phonemes are
        /// refreshed from their checkboxes only when step 5 is entered.
        /// </summary>
        private float _volume  = 0.85f;
        private bool  _streaming = true;
        private bool  _phonemes  = true;

        // ── 诊断结果 ──────────────────────────────────────────────────────────
        private bool _diagNetOk;
        /// <summary>
        /// RunDiagnosticsAsync writes these during step 4 and ShowDiagSummary reads them. They keep
        /// their last values when the user goes back, and every new visit to step 4 overwrites all
        /// four.
        /// </summary>
        private bool _diagEdgeOk;
        private bool _diagSapiOk;
        private bool _diagConfigOk;

        // ── 测试中状态 ────────────────────────────────────────────────────────
        private CancellationTokenSource? _testCts;

        // ── VITS 连接状态 ─────────────────────────────────────────────────────
        private bool _vitsConnOk;

        // ── OpenAI Key 验证状态 ───────────────────────────────────────────────
        private bool _openAIKeyValid;

        // ── 讯飞验证状态 ──────────────────────────────────────────────────────
        private bool _xfyunKeyValid;

        // ── ElevenLabs 验证状态 ───────────────────────────────────────────────
        private bool _elevenLabsKeyValid;

        // ── SAPI 语音包列表 ───────────────────────────────────────────────────
        private readonly List<string> _sapiVoiceNames = new();

        // ============================================================
        // 构造 / 加载
        // ============================================================

        public TtsSetupAssistantWindow()
        {
            // Builds the XAML-declared controls. Loading settings is left to Window_Loaded, so
            // every named control exists before any of them is written.
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // 从当前配置初始化
            var cfg = TtsConfigStore.Instance.Current;
            // Order matters here. Saved settings go into fields and controls before step 1 is
            // shown. The SAPI probe starts without being awaited, so the window appears at once
            // and the badge updates later.
            LoadConfigIntoWizard(cfg);
            DetectSapiQuickAsync();
            ShowStep(1);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Cancels any test playback still in flight. The singleton slot is cleared only if it
            // still points at this window, so a newer wizard opened in the meantime keeps its
            // registration.
            _testCts?.Cancel();
            _testCts?.Dispose();
            lock (_lock)
            {
                if (_instance == this) _instance = null;
            }
        }

        private void LoadConfigIntoWizard(TtsConfig cfg)
        {
            // Maps saved engine names back to the card enum, and any unrecognised value falls to
            // Auto. ApplyConfigAsync holds the reverse mapping, so an engine added to one list
            // must be added to the other or it will not survive a save and reload.
            _engineChoice = cfg.PrimaryEngine switch
            {
                "edge"        => EngineChoice.Edge,
                "sapi"        => EngineChoice.Sapi,
                "openai"      => EngineChoice.OpenAI,
                "vits"        => EngineChoice.Vits,
                "baidu"       => EngineChoice.Baidu,
                "xfyun"        => EngineChoice.Xfyun,
                "elevenlabs"   => EngineChoice.ElevenLabs,
                _             => EngineChoice.Auto
            };
            _selectedVoiceId    = cfg.DefaultVoiceId;
            _rate               = cfg.Rate;
            _volume             = cfg.Volume;
            _streaming          = cfg.EnableStreaming;
            _phonemes           = cfg.EnablePhonemes;
            _selectedOpenAIVoice = cfg.OpenaiVoice;

            // 恢复 VITS 端点
            if (VitsEndpointBox is not null)
                VitsEndpointBox.Text = string.IsNullOrWhiteSpace(cfg.LocalTtsEndpoint)
                    ? "http://127.0.0.1:7860"
                    : cfg.LocalTtsEndpoint;

            // The null checks cover controls that might not have been created yet. A blank saved
            // endpoint falls back to the local default above. Setting the slider values can raise
            // RateSlider_Changed and VolumeSlider_Changed, which write the same values back into
            // _rate and _volume.
            if (RateSlider   is not null) RateSlider.Value     = _rate;
            if (VolumeSlider is not null) VolumeSlider.Value   = _volume;
            if (StreamingCheck is not null) StreamingCheck.IsChecked = _streaming;
            if (PhonemeCheck   is not null) PhonemeCheck.IsChecked   = _phonemes;
        }

        // ============================================================
        // 步骤切换
        // ============================================================

        private void ShowStep(int step)
        {
            // Re-entering a step reruns its entry work: going back to step 4 repeats every
            // diagnostic, and going back to step 2 collapses and rebuilds that step's panels.
            // Entry methods therefore have to cope with being called many times.
            _currentStep = step;

            // 切换面板
            PanelStep1.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
            PanelStep2.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
            PanelStep3.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;
            PanelStep4.Visibility = step == 4 ? Visibility.Visible : Visibility.Collapsed;
            PanelStep5.Visibility = step == 5 ? Visibility.Visible : Visibility.Collapsed;

            // 更新步骤导航点
            UpdateStepDots(step);

            // 按钮状态
            BtnPrev.IsEnabled      = step > 1;
            // Prev is disabled only on step 1. Next and Finish never show together: with five
            // steps, steps 1–4 show Next and step 5 shows Finish.
            BtnNext.Visibility     = step < TotalSteps ? Visibility.Visible : Visibility.Collapsed;
            BtnFinish.Visibility   = step == TotalSteps ? Visibility.Visible : Visibility.Collapsed;
            StepCounter.Text       = $"第 {step} 步 / 共 {TotalSteps} 步";

            // 进入各步骤时的初始化
            switch (step)
            {
                // Step 1 has no entry work. RunDiagnosticsAsync is started without being awaited,
                // so ShowStep returns while the checks continue and the user can move on before
                // they finish.
                case 2: EnterStep2(); break;
                case 3: EnterStep3(); break;
                case 4: RunDiagnosticsAsync(); break;
                case 5: EnterStep5(); break;
            }
        }

        private void UpdateStepDots(int active)
        {
            // Every dot up to and including the active step is lit. On step 3, for example, dots
            // 1–3 get the active colour and a SemiBold label while dots 4 and 5 stay dim. New
            // brushes are built on every call.
            var activeColor   = (Color)ColorConverter.ConvertFromString("#7B68EE")!;
            var inactiveColor = (Color)ColorConverter.ConvertFromString("#404060")!;
            var activeText    = new SolidColorBrush(activeColor);
            var inactiveText  = new SolidColorBrush(inactiveColor);

            SetDot(Dot1, LblStep1, active >= 1, activeColor, inactiveColor, activeText, inactiveText);
            SetDot(Dot2, LblStep2, active >= 2, activeColor, inactiveColor, activeText, inactiveText);
            SetDot(Dot3, LblStep3, active >= 3, activeColor, inactiveColor, activeText, inactiveText);
            SetDot(Dot4, LblStep4, active >= 4, activeColor, inactiveColor, activeText, inactiveText);
            SetDot(Dot5, LblStep5, active >= 5, activeColor, inactiveColor, activeText, inactiveText);
        }

        private static void SetDot(System.Windows.Shapes.Ellipse dot, System.Windows.Controls.TextBlock label,
            bool on, Color activeColor, Color inactiveColor, SolidColorBrush activeText, SolidColorBrush inactiveText)
        {
            // Each dot gets a fresh brush of its own. Labels share the two brushes passed in,
            // because UpdateStepDots builds them once per call.
            dot.Fill  = new SolidColorBrush(on ? activeColor : inactiveColor);
            label.Foreground  = on ? activeText : inactiveText;
            label.FontWeight  = on ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal;
        }

        // ============================================================
        // 导航按钮
        // ============================================================

        private void BtnPrev_Click(object sender, RoutedEventArgs e)
        {
            // Going back skips validation, so the user can always leave step 2 backwards even
            // while its required fields are empty.
            if (_currentStep > 1) ShowStep(_currentStep - 1);
        }

        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            // Validation can only block the move from step 2 to step 3; ValidateCurrentStep
            // returns true at once for every other step.
            if (!ValidateCurrentStep()) return;
            if (_currentStep < TotalSteps) ShowStep(_currentStep + 1);
        }

        private async void BtnFinish_Click(object sender, RoutedEventArgs e)
        {
            // Finish is disabled first so a second click cannot start a second save. After saving,
            // the success banner shows for 1.2 seconds and then the window closes. If
            // ApplyConfigAsync throws, the exception leaves this handler before the banner and
            // Close run.
            BtnFinish.IsEnabled = false;
            await ApplyConfigAsync();
            FinalSuccessBanner.Visibility = Visibility.Visible;
            await Task.Delay(1200);
            Close();
        }

        /// <summary>
        /// 步骤校验：Step2 引擎专属字段必填项检查；
        /// 验证失败则仅显示红色横幅，不弹对话框，返回 false。
        /// </summary>
        private bool ValidateCurrentStep()
        {
            // Only engines with required credentials are checked. Auto, Edge, SAPI, VITS and Baidu
            // fall through to true, and VITS can advance without a successful connection test.
            if (_currentStep != 2) return true;

            // OpenAI：API Key 必填（长度检查）
            if (_engineChoice == EngineChoice.OpenAI)
            {
                var key = OpenAIKeyBox.Password;
                // The OpenAI key passes with at least 10 characters, or after a successful verify.
                // A 5-character key, for example, passes only if BtnVerifyOpenAIKey_Click has set
                // _openAIKeyValid. Only the length and the flag are checked.
                if (key.Length < 10 && !_openAIKeyValid)
                {
                    OpenAIVerifyBanner.Visibility = Visibility.Visible;
                    OpenAIVerifyDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E05252")!);
                    OpenAIVerifyLabel.Text = "请填写有效的 API Key（以 sk- 开头）";
                    return false;
                }
            }

            // 讯飞：三项凭证必填
            if (_engineChoice == EngineChoice.Xfyun)
            {
                // All three Xfyun fields must be non-empty. Unlike the OpenAI and ElevenLabs
                // checks, a successful verify does not bypass this, and only presence is tested,
                // not validity.
                if (string.IsNullOrWhiteSpace(XfyunAppIdBox.Text) ||
                    XfyunApiKeyBox.Password.Length == 0 ||
                    XfyunApiSecretBox.Password.Length == 0)
                {
                    ShowXfyunVerify(false, "请填写全部三项凭证（APPID / API Key / API Secret）");
                    XfyunVerifyBanner.Visibility = Visibility.Visible;
                    return false;
                }
            }

            // ElevenLabs：API Key 必填
            if (_engineChoice == EngineChoice.ElevenLabs)
            {
                // Same rule as OpenAI: at least 10 characters, or a key already accepted by
                // BtnVerifyElevenLabs_Click.
                if (ElevenLabsKeyBox.Password.Length < 10 && !_elevenLabsKeyValid)
                {
                    ShowElevenLabsVerify(false, "请填写有效的 ElevenLabs API Key");
                    ElevenLabsVerifyBanner.Visibility = Visibility.Visible;
                    return false;
                }
            }

            return true;
        }

        // ============================================================
        // Step 1: 引擎选择
        // ============================================================

        private void SelectEngine(EngineChoice choice)
        {
            // Selecting a card only sets the field and the visuals; step 2 is prepared later, when
            // Next reaches EnterStep2. Every card and radio is reset first, and then one pair is
            // highlighted, so only the chosen card looks selected.
            _engineChoice = choice;

            // 重置所有卡片样式
            ResetCardStyle(CardAuto);
            ResetCardStyle(CardEdge);
            ResetCardStyle(CardSapi);
            ResetCardStyle(CardOpenAI);
            ResetCardStyle(CardVits);
            ResetCardStyle(CardBaidu);
            ResetCardStyle(CardXfyun);
            ResetCardStyle(CardElevenLabs);
            ResetRadio(RadioAuto);
            ResetRadio(RadioEdge);
            ResetRadio(RadioSapi);
            ResetRadio(RadioOpenAI);
            ResetRadio(RadioVits);
            ResetRadio(RadioBaidu);
            ResetRadio(RadioXfyun);
            ResetRadio(RadioElevenLabs);

            switch (choice)
            {
                case EngineChoice.Auto:
                    SetCardSelected(CardAuto, RadioAuto); break;
                case EngineChoice.Edge:
                    SetCardSelected(CardEdge, RadioEdge); break;
                case EngineChoice.Sapi:
                    SetCardSelected(CardSapi, RadioSapi); break;
                case EngineChoice.OpenAI:
                    SetCardSelected(CardOpenAI, RadioOpenAI); break;
                case EngineChoice.Vits:
                    SetCardSelected(CardVits, RadioVits); break;
                case EngineChoice.Baidu:
                    SetCardSelected(CardBaidu, RadioBaidu); break;
                case EngineChoice.Xfyun:
                    SetCardSelected(CardXfyun, RadioXfyun); break;
                case EngineChoice.ElevenLabs:
                    SetCardSelected(CardElevenLabs, RadioElevenLabs); break;
            }
        }

        private static void ResetCardStyle(System.Windows.Controls.Border card)
        {
            // The unselected card look. SetCardSelected below is its counterpart, and ResetRadio
            // clears the radio dot separately, because this method does not touch it.
            card.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2C2C40")!);
            card.Background  = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1A1A28")!);
        }

        private static void SetCardSelected(System.Windows.Controls.Border card, System.Windows.Shapes.Ellipse radio)
        {
            card.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7B68EE")!);
            card.Background  = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E1A36")!);
            radio.Fill       = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7B68EE")!);
            radio.Stroke     = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7B68EE")!);
        }

        private static void ResetRadio(System.Windows.Shapes.Ellipse radio)
        {
            radio.Fill   = new SolidColorBrush(Colors.Transparent);
            radio.Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#40405A")!);
        }

        /// <summary>
        /// Each card's mouse handler maps to exactly one enum value. Adding an engine needs a card,
        /// a radio, a handler, a SelectEngine case, a step-2 panel and entries in every engine
        /// switch in this class.
        /// </summary>
        private void CardAuto_Click(object sender, MouseButtonEventArgs e) => SelectEngine(EngineChoice.Auto);
        private void CardEdge_Click(object sender, MouseButtonEventArgs e) => SelectEngine(EngineChoice.Edge);
        private void CardSapi_Click(object sender, MouseButtonEventArgs e) => SelectEngine(EngineChoice.Sapi);
        private void CardOpenAI_Click(object sender, MouseButtonEventArgs e) => SelectEngine(EngineChoice.OpenAI);
        private void CardVits_Click(object sender, MouseButtonEventArgs e) => SelectEngine(EngineChoice.Vits);
        private void CardBaidu_Click(object sender, MouseButtonEventArgs e) => SelectEngine(EngineChoice.Baidu);
        private void CardXfyun_Click(object sender, MouseButtonEventArgs e) => SelectEngine(EngineChoice.Xfyun);
        private void CardElevenLabs_Click(object sender, MouseButtonEventArgs e) => SelectEngine(EngineChoice.ElevenLabs);

        private async Task DetectSapiQuickAsync()
        {
            // 在后台快速检测 SAPI 是否可用
            await Task.Run(() =>
            {
                // Enumerating installed voices runs on the thread pool so the window stays
                // responsive. Only enabled voices whose culture's two-letter language is zh count,
                // so a machine with only non-Chinese voices shows the warning badge.
                try
                {
                    using var synth = new SpeechSynthesizer();
                    var voices = synth.GetInstalledVoices();
                    bool hasChinese = voices.Any(v =>
                        v.Enabled && v.VoiceInfo.Culture.TwoLetterISOLanguageName == "zh");

                    // The badge controls belong to the UI thread, so results reach them through
                    // Dispatcher.InvokeAsync. That call is not awaited: the pool task ends and the
                    // badge changes whenever the dispatcher runs the queued work.
                    Dispatcher.InvokeAsync(() =>
                    {
                        if (hasChinese)
                        {
                            SapiStatusDot.Fill = new SolidColorBrush(
                                (Color)ColorConverter.ConvertFromString("#4DCA65")!);
                            SapiBadge.Background = new SolidColorBrush(
                                (Color)ColorConverter.ConvertFromString("#0A1A08")!);
                            SapiBadgeText.Text       = "✓ 已安装中文声线";
                            SapiBadgeText.Foreground = new SolidColorBrush(
                                (Color)ColorConverter.ConvertFromString("#5DB84A")!);
                        }
                        else
                        {
                            SapiStatusDot.Fill = new SolidColorBrush(
                                (Color)ColorConverter.ConvertFromString("#E0A020")!);
                            SapiBadge.Background = new SolidColorBrush(
                                (Color)ColorConverter.ConvertFromString("#1A1208")!);
                            SapiBadgeText.Text       = "⚠ 未安装中文声线";
                            SapiBadgeText.Foreground = new SolidColorBrush(
                                (Color)ColorConverter.ConvertFromString("#E0A020")!);
                        }
                    });
                }
                catch
                {
                    // Any exception, such as the speech API failing to start, lands here. Only the
                    // dot and the text change; the badge background and text colour keep their
                    // earlier values.
                    Dispatcher.InvokeAsync(() =>
                    {
                        SapiStatusDot.Fill = new SolidColorBrush(
                            (Color)ColorConverter.ConvertFromString("#E05252")!);
                        SapiBadgeText.Text = "× SAPI 不可用";
                    });
                }
            });
        }

        // ============================================================
        // Step 2: 引擎专属配置
        // ============================================================

        private void EnterStep2()
        {
            // 先全部隐藏
            PanelStep2Auto.Visibility     = Visibility.Collapsed;
            // Every engine panel is collapsed first, so switching engines between visits never
            // leaves an old panel visible; the switch below then shows exactly one.
            PanelStep2Edge.Visibility     = Visibility.Collapsed;
            PanelStep2Sapi.Visibility     = Visibility.Collapsed;
            PanelStep2OpenAI.Visibility   = Visibility.Collapsed;
            PanelStep2Vits.Visibility     = Visibility.Collapsed;
            PanelStep2Baidu.Visibility    = Visibility.Collapsed;
            PanelStep2Xfyun.Visibility    = Visibility.Collapsed;
            PanelStep2ElevenLabs.Visibility = Visibility.Collapsed;

            switch (_engineChoice)
            {
                case EngineChoice.Auto:
                    Step2Title.Text    = "自动模式 — 无需配置";
                    Step2Subtitle.Text = "BRINOTRO 将在启动时自动选择最佳可用引擎。";
                    PanelStep2Auto.Visibility = Visibility.Visible;
                    break;

                case EngineChoice.Edge:
                    Step2Title.Text    = "EdgeTTS — 无需 API Key";
                    Step2Subtitle.Text = "Microsoft Edge 语音服务免费使用，无需注册或 Key。";
                    PanelStep2Edge.Visibility = Visibility.Visible;
                    break;

                case EngineChoice.Sapi:
                    Step2Title.Text    = "Windows SAPI — 检测语音包";
                    Step2Subtitle.Text = "SAPI 使用系统已安装的语音包，无需互联网连接。";
                    PanelStep2Sapi.Visibility = Visibility.Visible;
                    // The voice-pack check runs without being awaited, so step 2 appears right
                    // away and the SAPI panel fills in when the check completes.
                    CheckSapiVoicesAsync();
                    break;

                case EngineChoice.OpenAI:
                    Step2Title.Text    = "OpenAI TTS — 填写 API Key";
                    Step2Subtitle.Text = "请按照下方说明获取 OpenAI API Key，并填入配置框。";
                    PanelStep2OpenAI.Visibility = Visibility.Visible;
                    // OpenAI TTS 的语音在 Step3 选择，Step2 只显示模型选择
                    break;

                case EngineChoice.Vits:
                    Step2Title.Text    = "本地 VITS — 填写服务端点";
                    Step2Subtitle.Text = "填写本地 VITS 服务的 HTTP 端点地址，然后测试连接。";
                    PanelStep2Vits.Visibility = Visibility.Visible;
                    break;

                case EngineChoice.Baidu:
                    Step2Title.Text    = "百度语音合成 — 内置密钥配置";
                    Step2Subtitle.Text = "BRINOTRO 内置百度账号，无需手动申请。选择发音人即可。";
                    PanelStep2Baidu.Visibility = Visibility.Visible;
                    // 预选当前已保存的发音人
                    var baiduCurrentSpeaker = TtsConfigStore.Instance.Current.BaiduTtsSpeaker.ToString();
                    // The config stores the Baidu speaker as a number, while combo tags are
                    // strings, so it is converted before matching. If no item matches, the combo
                    // keeps whatever it had selected.
                    SelectComboByTag(BaiduSpeakerCombo, baiduCurrentSpeaker);
                    break;

                case EngineChoice.Xfyun:
                    Step2Title.Text    = "科大讯飞 TTS — 填写凭证";
                    Step2Subtitle.Text = "填写讯飞开放平台的 APPID / API Key / API Secret，然后验证。";
                    PanelStep2Xfyun.Visibility = Visibility.Visible;
                    // 回填已保存凭证（API Key/Secret 已 DPAPI 加密，不回填）
                    var xfyunCfg = TtsConfigStore.Instance.Current;
                    // Only the APPID is restored, so the two password boxes start empty on every
                    // run. ValidateCurrentStep will then block Next until the key and secret are
                    // typed again, even when encrypted copies are already saved.
                    if (!string.IsNullOrEmpty(xfyunCfg.XfyunAppId))
                        XfyunAppIdBox.Text = xfyunCfg.XfyunAppId;
                    SelectComboByTag(XfyunVcnCombo, xfyunCfg.XfyunVoiceName);
                    break;

                case EngineChoice.ElevenLabs:
                    Step2Title.Text    = "ElevenLabs — 填写 API Key";
                    Step2Subtitle.Text = "请在 ElevenLabs 控制台获取 API Key，并填写声线 ID。";
                    PanelStep2ElevenLabs.Visibility = Visibility.Visible;
                    // 回填已保存的设置
                    var elCfg = TtsConfigStore.Instance.Current;
                    // The voice ID and model are restored, but the key box stays empty and
                    // _elevenLabsKeyValid starts false. Leaving step 2 therefore needs a newly
                    // typed key of 10 or more characters, or a successful verify.
                    if (!string.IsNullOrEmpty(elCfg.ElevenLabsVoiceId))
                        ElevenLabsVoiceIdBox.Text = elCfg.ElevenLabsVoiceId;
                    SelectComboByTag(ElevenLabsModelCombo, elCfg.ElevenLabsModelId);
                    break;
            }
        }

        private async Task CheckSapiVoicesAsync()
        {
            // Resets the panel to the pending look and clears the cached names before probing, so
            // every recheck starts blank and never shows a stale list.
            SapiCheckDot.Fill    = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFA500")!);
            SapiCheckLabel.Text  = "正在检测系统语音包…";
            SapiCheckLabel.Foreground = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString("#E0A020")!);
            SapiVoiceListCard.Visibility = Visibility.Collapsed;
            SapiInstallGuide.Visibility  = Visibility.Collapsed;
            _sapiVoiceNames.Clear();

            await Task.Run(() =>
            {
                try
                {
                    using var synth = new SpeechSynthesizer();
                    var voices = synth.GetInstalledVoices();
                    // Each enabled Chinese voice is formatted as its name, two spaces, then its
                    // culture in parentheses; a voice named V with culture zh-CN is listed as "V
                    // (zh-CN)". The count in the label below is the length of this list.
                    var zhVoices = voices
                        .Where(v => v.Enabled && v.VoiceInfo.Culture.TwoLetterISOLanguageName == "zh")
                        .Select(v => $"{v.VoiceInfo.Name}  ({v.VoiceInfo.Culture})")
                        .ToList();

                    // The cached name list and the list box are both filled on the UI thread. When
                    // the list is empty the install guide replaces the voice list, so the two
                    // cards never show together.
                    Dispatcher.InvokeAsync(() =>
                    {
                        if (zhVoices.Count > 0)
                        {
                            _sapiVoiceNames.AddRange(zhVoices);
                            SapiCheckDot.Fill = new SolidColorBrush(
                                (Color)ColorConverter.ConvertFromString("#4DCA65")!);
                            SapiCheckLabel.Foreground = new SolidColorBrush(
                                (Color)ColorConverter.ConvertFromString("#4DCA65")!);
                            SapiCheckLabel.Text = $"✓ 已找到 {zhVoices.Count} 个中文语音包";
                            SapiCheckDetail.Text = "SAPI 离线引擎可用，无需进一步操作。";
                            SapiCheckCard.BorderBrush = new SolidColorBrush(
                                (Color)ColorConverter.ConvertFromString("#1A5030")!);
                            SapiCheckCard.Background  = new SolidColorBrush(
                                (Color)ColorConverter.ConvertFromString("#081A10")!);
                            SapiVoiceList.ItemsSource    = zhVoices;
                            SapiVoiceListCard.Visibility = Visibility.Visible;
                            SapiInstallGuide.Visibility  = Visibility.Collapsed;
                        }
                        else
                        {
                            SapiCheckDot.Fill = new SolidColorBrush(
                                (Color)ColorConverter.ConvertFromString("#E05252")!);
                            SapiCheckLabel.Foreground = new SolidColorBrush(
                                (Color)ColorConverter.ConvertFromString("#E05252")!);
                            SapiCheckLabel.Text   = "× 未找到中文语音包";
                            SapiCheckDetail.Text  = "请按下方说明安装 Windows 中文语音包，安装后点击「重新检测」。";
                            SapiCheckCard.BorderBrush = new SolidColorBrush(
                                (Color)ColorConverter.ConvertFromString("#602020")!);
                            SapiCheckCard.Background  = new SolidColorBrush(
                                (Color)ColorConverter.ConvertFromString("#1A0808")!);
                            SapiVoiceListCard.Visibility = Visibility.Collapsed;
                            SapiInstallGuide.Visibility  = Visibility.Visible;
                        }
                    });
                }
                catch (Exception ex)
                {
                    // The exception's message is shown as is, and the install guide is opened so
                    // the user still has a way forward.
                    Dispatcher.InvokeAsync(() =>
                    {
                        SapiCheckDot.Fill = new SolidColorBrush(
                            (Color)ColorConverter.ConvertFromString("#E05252")!);
                        SapiCheckLabel.Text   = "× 检测失败: " + ex.Message;
                        SapiCheckDetail.Text  = "System.Speech 不可用，请确认 .NET Speech 组件已安装。";
                        SapiInstallGuide.Visibility = Visibility.Visible;
                    });
                }
            });
        }

        private void BtnOpenSpeechSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The Settings URI is tried first. If starting it throws, the control-panel speech
                // applet is launched instead, and a failure there is not caught.
                Process.Start(new ProcessStartInfo("ms-settings:speech") { UseShellExecute = true });
            }
            catch
            {
                Process.Start(new ProcessStartInfo("control") { Arguments = "speech", UseShellExecute = true });
            }
        }

        private void BtnCopySapiCmd_Click(object sender, RoutedEventArgs e)
        {
            // Only copies the command to the clipboard; nothing is executed here. The user runs it
            // themselves, then uses the recheck button.
            const string cmd = "DISM /Online /Add-Capability /CapabilityName:Language.Speech~~~zh-CN~0.0.1.0";
            Clipboard.SetText(cmd);
            BtnCopySapiCmd.Content = "✅ 已复制";
            // The continuation runs off the UI thread, so restoring the button label after two
            // seconds goes through Dispatcher.InvokeAsync.
            Task.Delay(2000).ContinueWith(_ =>
                Dispatcher.InvokeAsync(() => BtnCopySapiCmd.Content = "📋 复制命令"));
        }

        private void BtnRecheckSapi_Click(object sender, RoutedEventArgs e)
        {
            // The returned task is discarded. CheckSapiVoicesAsync catches its own failures and
            // reports them in the panel.
            _ = CheckSapiVoicesAsync();
        }

        private void BtnOpenOpenAIPortal_Click(object sender, RoutedEventArgs e)
        {
            // The portal buttons open their page through the shell. UseShellExecute must be true
            // for a URL to open in the default browser on .NET Core and later.
            Process.Start(new ProcessStartInfo("https://platform.openai.com/api-keys") { UseShellExecute = true });
        }

        private async void BtnVerifyOpenAIKey_Click(object sender, RoutedEventArgs e)
        {
            // The key counts as valid when an authenticated GET of the models list returns a 2xx
            // status. Any exception, including the client's 8-second timeout, counts as invalid.
            var key = OpenAIKeyBox.Password.Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                ShowOpenAIVerify(false, "请先填写 API Key");
                return;
            }
            // The button stays disabled until the check ends, so overlapping checks cannot race to
            // set _openAIKeyValid.
            BtnVerifyOpenAIKey.IsEnabled = false;
            OpenAIVerifyBanner.Visibility = Visibility.Visible;
            ShowOpenAIVerify(null, "正在验证 API Key，请稍候…");
            bool ok = await Task.Run(async () =>
            {
                try
                {
                    using var req = new HttpRequestMessage(
                        HttpMethod.Get, "https://api.openai.com/v1/models");
                    req.Headers.Add("Authorization", $"Bearer {key}");
                    using var res = await _http.SendAsync(req);
                    return res.IsSuccessStatusCode;
                }
                catch { return false; }
            });
            BtnVerifyOpenAIKey.IsEnabled = true;
            // The flag keeps this result until the next verify; editing the key box alone does not
            // change it.
            _openAIKeyValid = ok;
            ShowOpenAIVerify(ok, ok ? "✓ API Key 有效，验证通过" : "× Key 无效或网络错误，请检查后重试");
        }

        private void ShowOpenAIVerify(bool? success, string text)
        {
            // Three states share one banner: true gets the success colour, false the failure
            // colour, and null (in progress) the pending colour on the dot with a neutral label
            // colour. The Xfyun and ElevenLabs helpers below use the same scheme.
            OpenAIVerifyBanner.Visibility = Visibility.Visible;
            OpenAIVerifyLabel.Text = text;
            var color = success == true
                ? (Color)ColorConverter.ConvertFromString("#4DCA65")!
                : success == false
                    ? (Color)ColorConverter.ConvertFromString("#E05252")!
                    : (Color)ColorConverter.ConvertFromString("#E0A020")!;
            OpenAIVerifyDot.Fill = new SolidColorBrush(color);
            OpenAIVerifyLabel.Foreground = success.HasValue
                ? new SolidColorBrush(color)
                : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#ADADBC")!);
        }

        private void BtnOpenVitsGuide_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo("https://fish.audio/") { UseShellExecute = true });
        }

        private void BtnOpenXfyunPortal_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo("https://console.xfyun.cn/services/tts") { UseShellExecute = true });
        }

        private async void BtnVerifyXfyun_Click(object sender, RoutedEventArgs e)
        {
            // Values are trimmed here before testing, while ValidateCurrentStep checks only that
            // the fields are non-empty.
            var appId     = XfyunAppIdBox.Text.Trim();
            var apiKey    = XfyunApiKeyBox.Password.Trim();
            var apiSecret = XfyunApiSecretBox.Password.Trim();

            if (string.IsNullOrWhiteSpace(appId) || string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(apiSecret))
            {
                ShowXfyunVerify(false, "请填写全部三项凭证（APPID / API Key / API Secret）");
                return;
            }

            BtnVerifyXfyun.IsEnabled     = false;
            XfyunVerifyBanner.Visibility = Visibility.Visible;
            ShowXfyunVerify(null, "正在验证凭证，发起测试合成请求…");

            bool ok = await Task.Run(async () =>
            {
                try
                {
                    // Verification runs a real synthesis of a one-character text with a fixed
                    // voice at 16 kHz, after WarmupAsync reports the engine available. Success
                    // means the synthesis result reports IsSuccess, and any exception counts as
                    // failure.
                    var engine = new XfyunTtsEngine
                    {
                        AppId = appId, ApiKey = apiKey, ApiSecret = apiSecret,
                        VoiceName = "aisjiuxu", SampleRate = 16000
                    };
                    await engine.WarmupAsync();
                    if (!engine.IsAvailable) return false;
                    // The 15-second limit covers only the synthesis call; WarmupAsync above runs
                    // with no token.
                    using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
                    var result = await engine.SynthesizeAsync("好", new TtsSynthesisOptions
                    {
                        VoiceName = "aisjiuxu", Language = "zh-CN"
                    }, cts.Token);
                    await engine.DisposeAsync();
                    return result.IsSuccess;
                }
                catch { return false; }
            });

            BtnVerifyXfyun.IsEnabled = true;
            _xfyunKeyValid = ok;
            ShowXfyunVerify(ok, ok ? "✓ 凭证验证通过，讯飞 TTS 可用" : "× 验证失败：请检查凭证是否正确，或确认已开通在线语音合成服务");
        }

        private void ShowXfyunVerify(bool? success, string text)
        {
            XfyunVerifyBanner.Visibility = Visibility.Visible;
            XfyunVerifyLabel.Text        = text;
            var color = success == true
                ? (Color)ColorConverter.ConvertFromString("#4DCA65")!
                : success == false
                    ? (Color)ColorConverter.ConvertFromString("#E05252")!
                    : (Color)ColorConverter.ConvertFromString("#E0A020")!;
            XfyunVerifyDot.Fill        = new SolidColorBrush(color);
            XfyunVerifyLabel.Foreground = success.HasValue
                ? new SolidColorBrush(color)
                : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#ADADBC")!);
        }

        // ── ElevenLabs ────────────────────────────────────────────────────────

        private void BtnOpenElevenLabsPortal_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo("https://elevenlabs.io/app/speech-synthesis") { UseShellExecute = true });
        }

        private async void BtnVerifyElevenLabs_Click(object sender, RoutedEventArgs e)
        {
            // A blank key fails at once without showing the pending state. Otherwise the button is
            // locked while the check runs.
            var key = ElevenLabsKeyBox.Password.Trim();
            if (string.IsNullOrWhiteSpace(key)) { ShowElevenLabsVerify(false, "请先填写 API Key"); return; }

            BtnVerifyElevenLabs.IsEnabled     = false;
            ElevenLabsVerifyBanner.Visibility = Visibility.Visible;
            ShowElevenLabsVerify(null, "正在验证 API Key，请稍候…");

            bool ok = await Task.Run(async () =>
            {
                try
                {
                    // The whole test is whether the engine reports IsAvailable after WarmupAsync;
                    // unlike the Xfyun check, no audio is synthesised.
                    var engine = new ElevenLabsTtsEngine { ApiKey = key };
                    await engine.WarmupAsync();
                    bool isOk = engine.IsAvailable;
                    await engine.DisposeAsync();
                    return isOk;
                }
                catch { return false; }
            });

            BtnVerifyElevenLabs.IsEnabled = true;
            _elevenLabsKeyValid = ok;
            ShowElevenLabsVerify(ok, ok ? "✓ API Key 有效，ElevenLabs 账号可用" : "× Key 无效或网络错误，请检查后重试");
        }

        private void ShowElevenLabsVerify(bool? success, string text)
        {
            ElevenLabsVerifyBanner.Visibility = Visibility.Visible;
            ElevenLabsVerifyLabel.Text        = text;
            var color = success == true
                ? (Color)ColorConverter.ConvertFromString("#4DCA65")!
                : success == false
                    ? (Color)ColorConverter.ConvertFromString("#E05252")!
                    : (Color)ColorConverter.ConvertFromString("#E0A020")!;
            ElevenLabsVerifyDot.Fill        = new SolidColorBrush(color);
            ElevenLabsVerifyLabel.Foreground = success.HasValue
                ? new SolidColorBrush(color)
                : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#ADADBC")!);
        }

        private async void BtnTestVitsConn_Click(object sender, RoutedEventArgs e)
        {
            // The endpoint is tested as typed, apart from trimming. A blank box only sets the
            // status text and leaves the button and progress indicator untouched.
            var url = VitsEndpointBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(url))
            {
                VitsConnStatus.Text = "请填写端点地址";
                return;
            }

            BtnTestVitsConn.IsEnabled     = false;
            VitsConnProgress.Visibility   = Visibility.Visible;
            VitsConnStatus.Text           = "连接中…";
            VitsConnStatus.Foreground     = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#ADADBC")!);

            bool ok = await Task.Run(async () =>
            {
                try
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                    // Any HTTP response, including an error status, counts as reachable. Only
                    // connection failures, an endpoint that is no http(s) URL and the 6 second
                    // timeout count as failure; other exceptions propagate.
                    using var res = await _http.GetAsync(url, cts.Token);
                    return true;
                }
                catch (Exception ex) when (ex is HttpRequestException
                                           or System.Net.Sockets.SocketException
                                           or TaskCanceledException
                                           or InvalidOperationException
                                           or NotSupportedException
                                           or UriFormatException)
                {
                    return false;
                }
            });

            // Once the test task returns, the button and progress indicator are restored, and the
            // status text and colour reflect the result.
            BtnTestVitsConn.IsEnabled   = true;
            VitsConnProgress.Visibility = Visibility.Collapsed;
            _vitsConnOk = ok;

            VitsConnStatus.Text = ok
                ? "✓ 连接成功"
                : "× 连接失败，请检查服务是否已启动";
            VitsConnStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
                ok ? "#4DCA65" : "#E05252")!);
        }

        // ============================================================
        // Step 3: 语音与参数
        // ============================================================

        private void EnterStep3()
        {
            // OpenAI Voice 面板：仅 OpenAI 引擎显示
            OpenAIVoicePanel.Visibility = _engineChoice == EngineChoice.OpenAI
                ? Visibility.Visible
                : Visibility.Collapsed;

            // 恢复当前选择
            SelectComboByTag(VoiceCombo, _selectedVoiceId);
            // The controls are reloaded from the fields on every visit, so values survive going
            // back and forth. The labels format rate with one decimal and volume as a truncated
            // percent: a volume of 0.857 shows as 85%.
            SelectComboByTag(OpenAIVoiceCombo, _selectedOpenAIVoice);
            RateSlider.Value     = _rate;
            VolumeSlider.Value   = _volume;
            StreamingCheck.IsChecked = _streaming;
            PhonemeCheck.IsChecked   = _phonemes;
            RateLabel.Text   = $"{_rate:F1}×";
            VolumeLabel.Text = $"{(int)(_volume * 100)}%";
        }

        private void VoiceCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Items without a string Tag are ignored, so the previous voice stays selected. After
            // load, this is the only place _selectedVoiceId changes.
            if (VoiceCombo.SelectedItem is System.Windows.Controls.ComboBoxItem item)
            {
                var tag = item.Tag as string;
                if (!string.IsNullOrEmpty(tag)) _selectedVoiceId = tag;
            }
        }

        private void RateSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Slider events can fire during InitializeComponent, before the label exists, hence
            // the null check. The double value is narrowed to float for storage.
            _rate = (float)e.NewValue;
            if (RateLabel is not null) RateLabel.Text = $"{_rate:F1}×";
        }

        private void VolumeSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Same pattern as rate. Volume comes from the slider as a fraction, and the label
            // multiplies by 100 and truncates, so 0.5 shows as 50%.
            _volume = (float)e.NewValue;
            if (VolumeLabel is not null) VolumeLabel.Text = $"{(int)(_volume * 100)}%";
        }

        // ============================================================
        // Step 4: 连接检测
        // ============================================================

        private async Task RunDiagnosticsAsync()
        {
            // 重置所有检查项
            ResetDiagItem(ChkNetwork, ChkNetworkDetail, ChkNetworkResult);
            // All four rows return to the pending look and the progress bar to zero. The checks
            // then run one after another, each adding one to progress as it reports.
            ResetDiagItem(ChkEdge,    ChkEdgeDetail,    ChkEdgeResult);
            ResetDiagItem(ChkSapi,    ChkSapiDetail,    ChkSapiResult);
            ResetDiagItem(ChkConfig,  ChkConfigDetail,  ChkConfigResult);
            DiagProgress.Value = 0;
            DiagSummary.Text   = "正在运行检测…";
            DiagSuggestBanner.Visibility = Visibility.Collapsed;

            // The UI callbacks capture this counter and increment it once per finished check, so
            // it goes 1, 2, 3, 4 as rows complete.
            int progress = 0;

            // 1. 网络连通
            bool netOk = await Task.Run(async () =>
            {
                try
                {
                    // Internet reachability is a single ICMP echo to a fixed public host with a
                    // 3-second timeout. Any exception, as well as any reply status other than
                    // Success, counts as unreachable.
                    using var ping = new System.Net.NetworkInformation.Ping();
                    var reply = await ping.SendPingAsync("8.8.8.8", 3000);
                    return reply.Status == System.Net.NetworkInformation.IPStatus.Success;
                }
                catch { return false; }
            });
            _diagNetOk = netOk;
            await Dispatcher.InvokeAsync(() =>
            {
                SetDiagResult(ChkNetwork, ChkNetworkDetail, ChkNetworkResult,
                    _diagNetOk, _diagNetOk ? "互联网可达" : "无法访问外网",
                    _diagNetOk ? "延迟正常" : "检查网络设置");
                DiagProgress.Value = ++progress;
            });

            // 2. EdgeTTS 端口
            bool edgeOk = await Task.Run(async () =>
            {
                try
                {
                    using var tcp = new System.Net.Sockets.TcpClient();
                    // EdgeTTS reachability is a TCP connect to the service host on port 443,
                    // cancelled after 5 seconds. A completed connect counts as success; no TLS or
                    // HTTP exchange is made.
                    var cts = new CancellationTokenSource(5000);
                    await tcp.ConnectAsync("speech.platform.bing.com", 443, cts.Token);
                    return tcp.Connected;
                }
                catch { return false; }
            });
            _diagEdgeOk = edgeOk;
            await Dispatcher.InvokeAsync(() =>
            {
                SetDiagResult(ChkEdge, ChkEdgeDetail, ChkEdgeResult,
                    _diagEdgeOk, _diagEdgeOk ? "speech.platform.bing.com:443 可达" : "EdgeTTS 服务不可达",
                    _diagEdgeOk ? "EdgeTTS 可用" : "可能被防火墙阻止");
                DiagProgress.Value = ++progress;
            });

            // 3. SAPI
            await Task.Run(() =>
            {
                try
                {
                    // Here the flag is written on the pool thread and the row update is queued
                    // without awaiting. The detail names the first Chinese voice found, for
                    // example "found 2 … : <first voice name>".
                    using var synth = new SpeechSynthesizer();
                    var voices = synth.GetInstalledVoices();
                    var zhVoices = voices.Where(v => v.Enabled &&
                        v.VoiceInfo.Culture.TwoLetterISOLanguageName == "zh").ToList();
                    _diagSapiOk = zhVoices.Count > 0;
                    var detail = _diagSapiOk
                        ? $"已找到 {zhVoices.Count} 个中文声线: {zhVoices[0].VoiceInfo.Name}"
                        : "未找到中文声线，建议安装";
                    Dispatcher.InvokeAsync(() =>
                    {
                        SetDiagResult(ChkSapi, ChkSapiDetail, ChkSapiResult,
                            _diagSapiOk, detail,
                            _diagSapiOk ? "离线 TTS 可用" : "可在设置中安装");
                        DiagProgress.Value = ++progress;
                    });
                }
                catch
                {
                    _diagSapiOk = false;
                    Dispatcher.InvokeAsync(() =>
                    {
                        SetDiagResult(ChkSapi, ChkSapiDetail, ChkSapiResult,
                            false, "System.Speech 不可用", "检查 .NET 组件");
                        DiagProgress.Value = ++progress;
                    });
                }
            });

            // 4. 配置文件
            var cfgPath = System.IO.Path.Combine(Constants.AppDataDir, "tts_config.json");
            // Only the file's presence is tested. A missing file still shows the warning look, but
            // that is expected before the first Finish, and this result never affects the summary
            // verdict.
            _diagConfigOk = File.Exists(cfgPath);
            await Dispatcher.InvokeAsync(() =>
            {
                SetDiagResult(ChkConfig, ChkConfigDetail, ChkConfigResult,
                    _diagConfigOk,
                    _diagConfigOk ? "配置文件已存在" : "配置文件将在完成向导后生成",
                    _diagConfigOk ? "tts_config.json ✓" : "将在步骤 5 创建");
                DiagProgress.Value = ++progress;
            });

            // 综合摘要
            await Dispatcher.InvokeAsync(() =>
            {
                ShowDiagSummary();
            });
        }

        private static void ResetDiagItem(System.Windows.Shapes.Ellipse dot,
            System.Windows.Controls.TextBlock detail, System.Windows.Controls.TextBlock result)
        {
            // The neutral pending look; SetDiagResult replaces it when the check reports.
            dot.Fill    = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#56566A")!);
            detail.Text = "检测中…";
            result.Text = "—";
            result.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#ADADBC")!);
        }

        private static void SetDiagResult(System.Windows.Shapes.Ellipse dot,
            System.Windows.Controls.TextBlock detail, System.Windows.Controls.TextBlock result,
            bool ok, string detailText, string resultText)
        {
            var okColor   = (Color)ColorConverter.ConvertFromString("#4DCA65")!;
            _             = (Color)ColorConverter.ConvertFromString("#E05252")!;
            var warnColor = (Color)ColorConverter.ConvertFromString("#E0A020")!;

            // A failed check uses the warning colour, not the failure colour, for both the dot and
            // the result text, so diagnostics never show the failure colour.
            dot.Fill    = new SolidColorBrush(ok ? okColor : warnColor);
            detail.Text = detailText;
            result.Text = resultText;
            result.Foreground = new SolidColorBrush(ok ? okColor : warnColor);
        }

        private void ShowDiagSummary()
        {
            // 根据用户选择的引擎综合建议
            bool primaryEngineOk = _engineChoice switch
            {
                EngineChoice.Auto    => _diagNetOk || _diagSapiOk,
                EngineChoice.Edge    => _diagEdgeOk,
                EngineChoice.Sapi    => _diagSapiOk,
                EngineChoice.OpenAI  => _diagNetOk,
                EngineChoice.Vits    => true, // 本地服务，网络无关
                EngineChoice.Baidu   => _diagNetOk,
                EngineChoice.Xfyun   => _diagNetOk,
                EngineChoice.ElevenLabs => _diagNetOk,
                _                    => true,
            };

            // The verdict depends only on the chosen engine. Edge needs the TCP check, SAPI needs
            // a Chinese voice, and OpenAI, Baidu, Xfyun and ElevenLabs need the ping. Auto passes
            // with either the ping or SAPI, and VITS always passes because its endpoint is not
            // tested here.
            if (primaryEngineOk)
            {
                DiagSummary.Text = "✅ 检测完成 — 所选引擎可以正常工作";
                DiagSummary.Foreground = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#4DCA65")!);
                DiagSuggestBanner.Visibility = Visibility.Collapsed;
            }
            else
            {
                DiagSummary.Text = "⚠ 检测发现问题 — 建议处理后继续";
                DiagSummary.Foreground = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#E0A020")!);

                // Suggestions are built only for a failed verdict. A failed ping adds two lines
                // whatever the engine, then at most one engine-specific line follows. With Edge
                // chosen, the ping fine and port 443 blocked, only the Edge line appears.
                var sb = new System.Text.StringBuilder();
                if (!_diagNetOk)
                {
                    sb.AppendLine("· 无法访问互联网：请检查网络连接和防火墙设置。");
                    sb.AppendLine("  离线环境建议切换为「Windows SAPI」引擎。");
                }
                switch (_engineChoice)
                {
                    case EngineChoice.Edge when !_diagEdgeOk:
                        sb.AppendLine("· EdgeTTS 服务端口 443 不可达：检查防火墙是否拦截 speech.platform.bing.com。");
                        break;
                    case EngineChoice.Sapi when !_diagSapiOk:
                        sb.AppendLine("· Windows SAPI 中文包缺失：前往 Windows 设置 → 时间和语言 → 语音 → 添加语音 安装。");
                        break;
                    case EngineChoice.Baidu when !_diagNetOk:
                        sb.AppendLine("· 百度语音合成需要网络连接。网络恢复后可在步骤 5 点击「播放测试」验证。");
                        break;
                    case EngineChoice.Xfyun when !_diagNetOk:
                        sb.AppendLine("· 科大讯飞 TTS 需要 WebSocket 出网（wss://tts-api.xfyun.cn:443），请检查防火墙。");
                        break;
                    case EngineChoice.ElevenLabs when !_diagNetOk:
                        sb.AppendLine("· ElevenLabs 需要 HTTPS 出网（api.elevenlabs.io:443），请检查防火墙或代理设置。");
                        break;
                }
                // The banner appears only when at least one line was added. Trim drops the
                // trailing newline that AppendLine leaves.
                if (sb.Length > 0)
                {
                    DiagSuggestBanner.Visibility = Visibility.Visible;
                    DiagSuggestText.Text = sb.ToString().Trim();
                }
            }
        }

        // ============================================================
        // Step 5: 完成 & 测试播放
        // ============================================================

        private void EnterStep5()
        {
            // The checkboxes and the OpenAI voice combo are copied into their fields here, and the
            // summary below reads those fields.
            _streaming = StreamingCheck.IsChecked == true;
            _phonemes  = PhonemeCheck.IsChecked   == true;
            if (OpenAIVoiceCombo.SelectedItem is System.Windows.Controls.ComboBoxItem openAiSel &&
                openAiSel.Tag is string oaiTag)
                _selectedOpenAIVoice = oaiTag;

            // Where a combo has no tagged selection, the model and voice names fall back to the
            // same defaults that SnapshotWizardState and ApplyConfigAsync use, so the summary
            // matches what gets tested and saved.
            SumEngine.Text = _engineChoice switch
            {
                EngineChoice.Auto        => "自动（EdgeTTS → SAPI）",
                EngineChoice.Edge        => "EdgeTTS（云端免费）",
                EngineChoice.Sapi        => "Windows SAPI（离线）",
                EngineChoice.OpenAI      => $"OpenAI TTS（{GetComboTag(OpenAIModelCombo) ?? "tts-1"}）",
                EngineChoice.Vits        => $"本地 VITS（{VitsEndpointBox.Text}）",
                EngineChoice.Baidu       => "百度语音合成（云端 · 内置密钥）",
                EngineChoice.Xfyun       => $"科大讯飞 TTS（{GetComboTag(XfyunVcnCombo) ?? "aisjiuxu"}）",
                EngineChoice.ElevenLabs  => $"ElevenLabs（{GetComboTag(ElevenLabsModelCombo) ?? "eleven_multilingual_v2"}）",
                _                => "—"
            };
            // An ElevenLabs voice ID longer than 8 characters is cut to its first 8 plus an
            // ellipsis, so a 20-character ID shows 8 characters then "…". IDs of 8 characters or
            // fewer show in full.
            SumVoice.Text = _engineChoice switch
            {
                EngineChoice.OpenAI     => _selectedOpenAIVoice,
                EngineChoice.Sapi       => "系统默认中文声线",
                EngineChoice.Baidu      => GetBaiduSpeakerSummary(),
                EngineChoice.Xfyun      => GetComboTag(XfyunVcnCombo) ?? "aisjiuxu",
                EngineChoice.ElevenLabs => ElevenLabsVoiceIdBox.Text.Trim().Length > 8
                                            ? ElevenLabsVoiceIdBox.Text.Trim()[..8] + "…"
                                            : ElevenLabsVoiceIdBox.Text.Trim(),
                _                       => _selectedVoiceId
            };
            SumRate.Text      = $"{_rate:F1}×";
            SumStreaming.Text = _streaming ? "开启（低延迟）" : "关闭（完整包）";

            // Clearing the banner and the test status means a revisit of step 5 starts clean.
            FinalSuccessBanner.Visibility = Visibility.Collapsed;
            TestStatusLabel.Text = string.Empty;
            TestProgress.Visibility = Visibility.Collapsed;
        }

        private async void BtnTestPlay_Click(object sender, RoutedEventArgs e)
        {
            // Empty text does nothing. Any earlier test's token is cancelled and replaced, so the
            // Stop button and the status events apply only to the newest run.
            var text = TestTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(text)) return;

            // 取消之前的
            _testCts?.Cancel();
            _testCts?.Dispose();
            _testCts = new CancellationTokenSource();
            var ct = _testCts.Token;

            BtnTestPlay.IsEnabled   = false;
            BtnTestStop.IsEnabled   = true;
            TestProgress.Visibility = Visibility.Visible;
            TestStatusLabel.Text    = "准备中…";

            // 订阅播放器状态
            TtsLocalPlayer.Instance.StatusChanged += OnTestStatusChanged;

            // 测试播放使用临时引擎上下文：
            // 不依赖当前已保存配置，直接基于 Step2/Step3 的向导输入构建测试引擎。
            // 构建到的引擎必须在测试结束后立即释放，避免与主链路引擎并存。
            ITtsEngine? engine = null;
            try
            {
                // The snapshot is taken on the UI thread, because it reads password boxes and
                // combos. The engine is then built on the pool from that unchanging copy, so edits
                // made during the test cannot reach it.
                var snapshot = SnapshotWizardState();
                TestStatusLabel.Text = "初始化引擎…";
                engine = await Task.Run(
                    () => BuildTestEngineAsync(snapshot, ct), ct);
                // A null engine is not an error; it is passed to PlayAsync as is, and the label
                // announces SAPI playback. Player status events can overwrite that text
                // afterwards.
                if (engine is null && !ct.IsCancellationRequested)
                    TestStatusLabel.Text = "⚠ 引擎不可用，已降级为 SAPI 播放";

                var options = BuildTestOptions(snapshot);

                // A false result is reported only when the run was not cancelled. A Stop during
                // the build or playback surfaces here as OperationCanceledException, or through
                // the label that BtnTestStop_Click sets.
                bool played = await TtsLocalPlayer.Instance.PlayAsync(text, engine, options, ct);

                if (!played && !ct.IsCancellationRequested)
                    TestStatusLabel.Text = "⚠ 播放失败，请检查引擎配置或网络连接";
            }
            catch (OperationCanceledException)
            {
                TestStatusLabel.Text = "已停止";
            }
            catch (Exception ex)
            {
                // The message is logged and shown, and the finally block still restores the
                // buttons and releases the engine.
                Logger.Warning("[TtsWizard] 测试播放异常: " + ex.Message, nameof(BtnTestPlay_Click));
                TestStatusLabel.Text = "错误: " + ex.Message;
            }
            finally
            {
                // The status handler is always unsubscribed. Without this, every later test would
                // add another subscription to the player singleton, and old handlers would keep
                // writing to this window. The temporary engine is disposed fire-and-forget on the
                // default scheduler, with a debug line once that finishes.
                TtsLocalPlayer.Instance.StatusChanged -= OnTestStatusChanged;
                BtnTestPlay.IsEnabled   = true;
                BtnTestStop.IsEnabled   = false;
                TestProgress.Visibility = Visibility.Collapsed;
                // 测试播放结束后释放临时引擎
                if (engine is not null)
                {
                    _ = engine.DisposeAsync().AsTask().ContinueWith(
                        _ => Logger.Debug($"[TtsWizard] 临时引擎已释放: {engine.Name}", nameof(BtnTestPlay_Click)),
                        TaskScheduler.Default);
                }
            }

            // Player status may arrive on any thread, so updates are sent to the UI thread.
            // Delegates from the same local function compare equal by target and method, so the -=
            // above removes exactly the handler that += added.
            void OnTestStatusChanged(string s) => Dispatcher.InvokeAsync(() =>
            {
                if (TestStatusLabel is not null)
                    TestStatusLabel.Text = s;
            });
        }

        /// <summary>
        /// 测试播放的会话快照 — OpenSpec: tts-setup-wizard（步骤快照架构）
        /// 
        /// 将向导多步骤产生的零散状态字段收敛为一个不可变快照，
        /// 由 BuildTestEngineAsync(snapshot) 创建引擎并通过 TtsLocalPlayer.PlayAsync 本地出声。
        /// 
        /// 快照一次性捕获：Engine / VoiceId / OpenAi 音色 / BaiduSpeaker / XfyunVcn /
        ///   Rate / Volume / 密钥 —— 测试期间状态不变，便于诊断。
        /// </summary>
        private sealed record WizardSnapshot(
            EngineChoice Choice,
            int          BaiduSpeaker,
            string       XfyunAppId,
            string       XfyunApiKey,
            string       XfyunApiSecret,
            string       XfyunVcn,
            string       ElApiKey,
            string       ElVoiceId,
            string       ElModelId,
            string       SelectedVoiceId,
            string       SelectedOpenAIVoice,
            float        Rate,
            float        Volume);

        /// <summary>
        /// 从当前 Step3 控件与 Step2 字段读取快照。
        /// 必须在 UI 线程调用（访问 WPF 控件与 PasswordBox.Password）。
        /// </summary>
        private WizardSnapshot SnapshotWizardState()
        {
            // A missing Baidu selection falls back to "0", and a non-numeric tag makes TryParse
            // yield 0, so the snapshot always holds a usable speaker number.
            int.TryParse(GetComboTag(BaiduSpeakerCombo) ?? "0", out int bau);
            return new WizardSnapshot(
                Choice:             _engineChoice,
                BaiduSpeaker:       bau,
                XfyunAppId:         XfyunAppIdBox.Text.Trim(),
                XfyunApiKey:        XfyunApiKeyBox.Password.Trim(),
                XfyunApiSecret:     XfyunApiSecretBox.Password.Trim(),
                XfyunVcn:           GetComboTag(XfyunVcnCombo) ?? "aisjiuxu",
                ElApiKey:           ElevenLabsKeyBox.Password.Trim(),
                ElVoiceId:          ElevenLabsVoiceIdBox.Text.Trim(),
                ElModelId:          GetComboTag(ElevenLabsModelCombo) ?? "eleven_multilingual_v2",
                SelectedVoiceId:    _selectedVoiceId,
                SelectedOpenAIVoice: _selectedOpenAIVoice,
                Rate:               _rate,
                Volume:             _volume);
        }

        /// <summary>
        /// 基于快照在线程池构建测试引擎
        /// </summary>
        private static async Task<ITtsEngine?> BuildTestEngineAsync(
            WizardSnapshot snap, CancellationToken ct)
        {
            // Auto and Edge both get a new EdgeTTS engine with no warm-up. The other supported
            // engines are warmed up with the caller's token and returned only when IsAvailable is
            // true; otherwise the result is null.
            switch (snap.Choice)
            {
                case EngineChoice.Auto:
                case EngineChoice.Edge:
                    // EdgeTTS 无需预热
                    return new EdgeTtsEngineV2();

                case EngineChoice.Sapi:
                    var sapi = new WindowsSapiEngine();
                    await sapi.WarmupAsync(ct).ConfigureAwait(false);
                    return sapi.IsAvailable ? sapi : null;

                case EngineChoice.Baidu:
                    var baidu = new BaiduTtsEngine { Speaker = snap.BaiduSpeaker };
                    await baidu.WarmupAsync(ct).ConfigureAwait(false);
                    return baidu.IsAvailable ? baidu : null;

                case EngineChoice.Xfyun:
                    // Incomplete credentials return null rather than throwing; the caller reports
                    // this as SAPI playback.
                    if (string.IsNullOrWhiteSpace(snap.XfyunAppId) ||
                        string.IsNullOrWhiteSpace(snap.XfyunApiKey) ||
                        string.IsNullOrWhiteSpace(snap.XfyunApiSecret))
                    {
                        Logger.Warning("[TtsWizard] 讯飞凭证不完整，无法创建测试引擎",
                            nameof(BuildTestEngineAsync));
                        return null;
                    }
                    var xf = new XfyunTtsEngine
                    {
                        AppId     = snap.XfyunAppId,
                        ApiKey    = snap.XfyunApiKey,
                        ApiSecret = snap.XfyunApiSecret,
                        VoiceName = snap.XfyunVcn,
                        SampleRate = 16000
                    };
                    await xf.WarmupAsync(ct).ConfigureAwait(false);
                    return xf.IsAvailable ? xf : null;

                case EngineChoice.ElevenLabs:
                    if (string.IsNullOrWhiteSpace(snap.ElApiKey))
                    {
                        Logger.Warning("[TtsWizard] ElevenLabs API Key 为空，无法创建测试引擎",
                            nameof(BuildTestEngineAsync));
                        return null;
                    }
                    // A voice ID shorter than 20 characters is treated as unset and replaced by a
                    // fixed default, so a blank box or a 10-character entry both use it.
                    // BuildTestOptions applies the same rule, so the engine and the options agree.
                    var voiceId = snap.ElVoiceId.Length >= 20
                                   ? snap.ElVoiceId
                                   : "21m00Tcm4TlvDq8ikWAM";
                    var el = new ElevenLabsTtsEngine
                    {
                        ApiKey  = snap.ElApiKey,
                        VoiceId = voiceId,
                        ModelId = snap.ElModelId
                    };
                    await el.WarmupAsync(ct).ConfigureAwait(false);
                    return el.IsAvailable ? el : null;

                default:
                    // 其余引擎（OpenAI/VITS）测试时不创建引擎，由播放器降级
                    Logger.Info($"[TtsWizard] 引擎 {snap.Choice} 测试模式不支持直接合成，将使用 SAPI 降级播放",
                        nameof(BuildTestEngineAsync));
                    return null;
            }
        }

        /// <summary>
        /// 基于快照构建合成选项，VoiceName 随引擎变化
        /// </summary>
        private static TtsSynthesisOptions BuildTestOptions(WizardSnapshot snap)
        {
            // SAPI and Baidu get an empty name here, which becomes the default neural voice in the
            // options. DetectLanguage still receives the empty name and returns zh-CN. For Edge, a
            // voice name starting with ja-JP gives the language ja-JP.
            string voiceName = snap.Choice switch
            {
                EngineChoice.Sapi       => string.Empty,
                EngineChoice.Baidu      => string.Empty, // 百度发音人由引擎自身管理
                EngineChoice.OpenAI     => snap.SelectedOpenAIVoice,
                EngineChoice.Xfyun      => snap.XfyunVcn,
                EngineChoice.ElevenLabs => snap.ElVoiceId.Length >= 20
                                            ? snap.ElVoiceId
                                            : "21m00Tcm4TlvDq8ikWAM",
                _                       => snap.SelectedVoiceId
            };

            // Emotion style, style degree and phonemes are fixed for the test, so only voice,
            // rate, volume and language come from the wizard.
            return new TtsSynthesisOptions
            {
                VoiceName     = string.IsNullOrEmpty(voiceName) ? "zh-CN-XiaoxiaoNeural" : voiceName,
                Rate          = snap.Rate,
                Volume        = snap.Volume,
                EmotionStyle  = "general",
                StyleDegree   = 1f,
                RequestPhonemes = false,
                Language      = DetectLanguage(voiceName)
            };
        }

        /// <summary>从 Voice 名称推断语言代码</summary>
        private static string DetectLanguage(string voiceName)
        {
            // Prefix match, ignoring case, with only four possible results. Anything else, such as
            // an Xfyun voice name or the OpenAI voice "nova", maps to zh-CN.
            if (string.IsNullOrEmpty(voiceName)) return "zh-CN";
            if (voiceName.StartsWith("zh-TW", StringComparison.OrdinalIgnoreCase)) return "zh-TW";
            if (voiceName.StartsWith("ja-JP", StringComparison.OrdinalIgnoreCase)) return "ja-JP";
            if (voiceName.StartsWith("en-US", StringComparison.OrdinalIgnoreCase)) return "en-US";
            return "zh-CN";
        }

        private void BtnTestStop_Click(object sender, RoutedEventArgs e)
        {
            // Both the token and the player are stopped. The label is set here because the test
            // handler's finally block leaves the status text as it was.
            _testCts?.Cancel();
            TtsLocalPlayer.Instance.StopCurrent();
            TestStatusLabel.Text    = "已停止";
            TestProgress.Visibility = Visibility.Collapsed;
        }

        private void BtnOpenConfigFile_Click(object sender, RoutedEventArgs e)
        {
            // Opens the file with its associated program when it exists, and otherwise opens the
            // data folder, so the button also works before the first save.
            var path = System.IO.Path.Combine(Constants.AppDataDir, "tts_config.json");
            if (File.Exists(path))
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            else
                Process.Start(new ProcessStartInfo(Constants.AppDataDir) { UseShellExecute = true });
        }

        // ============================================================
        // 保存配置
        // ============================================================

        private async Task ApplyConfigAsync()
        {
            // Every value is read from the controls on the UI thread before UpdateAsync, so the
            // update lambda only assigns captured values. The checkboxes are read again here
            // instead of through the fields, so their state at the moment of Finish is what gets
            // saved.
            bool streaming = StreamingCheck.IsChecked == true;
            bool phonemes  = PhonemeCheck.IsChecked   == true;

            // The reverse of the mapping in LoadConfigIntoWizard; each tag here must be recognised
            // there to load back as the same engine.
            var engineTag = _engineChoice switch
            {
                EngineChoice.Auto        => "auto",
                EngineChoice.Edge        => "edge",
                EngineChoice.Sapi        => "sapi",
                EngineChoice.OpenAI      => "openai",
                EngineChoice.Vits        => "vits",
                EngineChoice.Baidu       => "baidu",
                EngineChoice.Xfyun       => "xfyun",
                EngineChoice.ElevenLabs  => "elevenlabs",
                _                        => "auto"
            };
            // SAPI 使用系统默认声线，不保存声线 ID
            var voiceId = _engineChoice == EngineChoice.Sapi ? "" : _selectedVoiceId;
            // Saved whatever engine is chosen, as are the OpenAI model and voice below, so
            // settings for other engines are kept across a switch.
            var vitsEndpoint = VitsEndpointBox.Text.Trim();
            var openaiModel = GetComboTag(OpenAIModelCombo) ?? "tts-1";

            // 读取 OpenAI 声线下拉值
            string openaiVoice = GetComboTag(OpenAIVoiceCombo) ?? "nova";

            // ── 敏感字段 DPAPI 加密（禁止明文落盘 / 日志输出） ──────────
            string openaiKey  = OpenAIKeyBox.Password.Trim();
            // The same DPAPI call that DpapiEncrypt wraps, with CurrentUser scope, so only the
            // same Windows user can decrypt it; Base64 makes the bytes storable as text. On
            // failure only a warning is logged, the value stays empty, and the stored key is left
            // unchanged.
            string openaiKeyEncrypted = string.Empty;
            if (!string.IsNullOrWhiteSpace(openaiKey))
            {
                try
                {
                    openaiKeyEncrypted = Convert.ToBase64String(
                        System.Security.Cryptography.ProtectedData.Protect(
                            Encoding.UTF8.GetBytes(openaiKey), null,
                            System.Security.Cryptography.DataProtectionScope.CurrentUser));
                }
                catch (Exception ex)
                {
                    Logger.Warning("[TtsWizard] DPAPI 加密 OpenAI Key 失败: " + ex.Message,
                        nameof(ApplyConfigAsync));
                }
            }

            var xfyunAppId     = (XfyunAppIdBox.Text ?? string.Empty).Trim();
            var xfyunApiKey    = XfyunApiKeyBox.Password.Trim();
            var xfyunApiSecret = XfyunApiSecretBox.Password.Trim();
            // Blank secrets encrypt to an empty string, which the update below treats as "keep the
            // stored value", so an empty box never erases a saved secret.
            var xfyunApiKeyEnc    = DpapiEncrypt(xfyunApiKey);
            var xfyunApiSecretEnc = DpapiEncrypt(xfyunApiSecret);
            var xfyunVoiceName    = GetComboTag(XfyunVcnCombo) ?? "aisjiuxu";

            var elApiKey    = ElevenLabsKeyBox.Password.Trim();
            var elKeyEnc    = DpapiEncrypt(elApiKey);
            var elVoiceId   = (ElevenLabsVoiceIdBox.Text ?? string.Empty).Trim();
            var elModelId   = GetComboTag(ElevenLabsModelCombo) ?? "eleven_multilingual_v2";

            // Unlike the snapshot there is no "0" default, but TryParse of a missing tag still
            // yields 0, so both paths give the same speaker.
            int.TryParse(GetComboTag(BaiduSpeakerCombo), out int baiduSpeaker);

            await TtsConfigStore.Instance.UpdateAsync(cfg =>
            {
                // These fields are overwritten on every Finish. Secrets and the Xfyun/ElevenLabs
                // IDs further down are written only when non-empty.
                cfg.PrimaryEngine     = engineTag;
                cfg.DefaultVoiceId    = voiceId;
                cfg.Rate              = _rate;
                cfg.Volume            = _volume;
                cfg.EnableStreaming    = streaming;
                cfg.EnablePhonemes     = phonemes;
                cfg.LocalTtsEndpoint  = vitsEndpoint;
                cfg.OpenaiModel       = openaiModel;
                cfg.OpenaiVoice       = openaiVoice;
                if (!string.IsNullOrEmpty(openaiKeyEncrypted)) cfg.OpenaiApiKeyEncrypted = openaiKeyEncrypted;

                // 百度
                cfg.BaiduTtsSpeaker   = baiduSpeaker;

                // 讯飞
                if (!string.IsNullOrEmpty(xfyunAppId))     cfg.XfyunAppId               = xfyunAppId;
                if (!string.IsNullOrEmpty(xfyunApiKeyEnc)) cfg.XfyunApiKey              = xfyunApiKeyEnc;
                if (!string.IsNullOrEmpty(xfyunApiSecretEnc)) cfg.XfyunApiSecretEncrypted = xfyunApiSecretEnc;
                cfg.XfyunVoiceName    = xfyunVoiceName;

                // ElevenLabs
                if (!string.IsNullOrEmpty(elKeyEnc))  cfg.ElevenLabsApiKeyEncrypted = elKeyEnc;
                if (!string.IsNullOrEmpty(elVoiceId)) cfg.ElevenLabsVoiceId         = elVoiceId;
                if (!string.IsNullOrEmpty(elModelId)) cfg.ElevenLabsModelId         = elModelId;

                // The fallback chain is derived from the engine tag: most engines fall back to
                // edge and then sapi, sapi has only itself, and auto saves the same chain as edge.
                // Choosing xfyun, for example, saves "xfyun,edge,sapi".
                cfg.FallbackChain = engineTag switch
                {
                    "auto"       => "edge,sapi",
                    "edge"       => "edge,sapi",
                    "sapi"       => "sapi",
                    "openai"     => "openai,edge,sapi",
                    "vits"       => "vits,edge,sapi",
                    "baidu"      => "baidu,edge,sapi",
                    "xfyun"      => "xfyun,edge,sapi",
                    "elevenlabs" => "elevenlabs,edge,sapi",
                    _            => "edge,sapi"
                };
            });

            // 重建运行时引擎
            if (AppState.Instance.TtsOutputServiceRef is TtsOutputService svc)
                svc.Reconfigure(TtsConfigStore.Instance.Current);
            // UpdateAsync raises no ConfigReloaded, so the voice-control router's TTS engine is rebuilt here, as a reload does.
            var trayCfg = Config.ConfigurationManager.Instance.Current;
            AppState.Instance.VcRouter?.Reconfigure(trayCfg.VcRouter, trayCfg.Gateway);

            // The log line records only the engine tag, voice ID and rate; no key or secret values
            // go into it.
            Logger.Info($"[TtsWizard] 配置已应用  engine={engineTag}  voice={voiceId}  rate={_rate:F1}", nameof(ApplyConfigAsync));
        }

        /// <summary>生成百度发音人摘要字符串用于Step5显示</summary>
        private string GetBaiduSpeakerSummary()
        {
            // With nothing selected the summary shows speaker 0, matching what the snapshot and
            // save parse. An unlisted tag shows its raw value, so tag 7 reads as a generic speaker
            // label with 7.
            var tag = GetComboTag(BaiduSpeakerCombo) ?? "0";
            return tag switch
            {
                "0"   => "度小美（标准女声）",
                "1"   => "度小宇（标准男声）",
                "3"   => "度逍遥（情感男声）",
                "4"   => "度丫丫（童声）",
                "5"   => "度小娇（情感女声）",
                "106" => "度博文（情感男声 Pro）",
                "110" => "度小童（童声 Pro）",
                "111" => "度小萌（萌系女声）",
                _     => $"发音人 {tag}"
            };
        }

        /// <summary>DPAPI 加密辅助</summary>
        private static string DpapiEncrypt(string plainText)
        {
            // Blank input and an encryption failure both return an empty string, so callers cannot
            // tell them apart; in either case ApplyConfigAsync leaves the stored value as it was.
            if (string.IsNullOrWhiteSpace(plainText)) return string.Empty;
            try
            {
                var enc = System.Security.Cryptography.ProtectedData.Protect(
                    System.Text.Encoding.UTF8.GetBytes(plainText), null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(enc);
            }
            catch (Exception ex)
            {
                Logger.Warning($"[TtsWizard] DPAPI 加密失败: {ex.Message}", nameof(DpapiEncrypt));
                return string.Empty;
            }
        }

        // ============================================================
        // 辅助方法
        // ============================================================

        /// <summary>根据 Tag 字符串在 ComboBox 中选中对应项</summary>
        private static void SelectComboByTag(System.Windows.Controls.ComboBox combo, string tag)
        {
            // An empty tag leaves the selection unchanged. The foreach cast requires every item to
            // be a ComboBoxItem, otherwise it throws InvalidCastException. The first item whose
            // string Tag matches is selected, and an unmatched tag changes nothing.
            if (string.IsNullOrEmpty(tag)) return;
            foreach (System.Windows.Controls.ComboBoxItem item in combo.Items)
            {
                if (item.Tag as string == tag)
                {
                    combo.SelectedItem = item;
                    break;
                }
            }
        }

        /// <summary>获取 ComboBox 当前选中项的 Tag 字符串</summary>
        private static string? GetComboTag(System.Windows.Controls.ComboBox combo)
            => (combo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string;
    }
}
