/*
 * Backs the main LocalMind window: page navigation, one-click setup, the installed model library,
 * the HuggingFace search and download, the llama.cpp runtime, the trial chat, and settings. Almost
 * every action is a command that calls the shared LocMindService singleton. When the call
 * finishes, the matching Refresh* helper raises change notifications so the bindings read the
 * service state again. Busy flags such as IsProvisioning or IsServerBusy gate the commands'
 * can-execute predicates and ask the CommandManager to re-query them. Service events may be raised
 * on any thread, so they are marshalled onto the dispatcher captured at construction. Dispose
 * unsubscribes from those events and cancels any running operation.
 */
using System.Windows;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BRINOTRO.LocMind.Core;
using BRINOTRO.LocMind.Models;
using BRINOTRO.LocMind.Persona;
using BRINOTRO.LocMind.Recommend;
using System.Threading;

namespace BRINOTRO.LocMind.UI;

/// <summary>LocalMind 主窗口 ViewModel：一键配置、模型库、远程搜索与试聊。</summary>
public sealed class LocalMindViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// First assistant bubble in the chat. It is created with IncludeInContext = false, so
    /// SendChatAsync never sends it to the model as history.
    /// </summary>
    private const string ChatGreeting = "我在这里。想聊点什么，或者先试试我的本地大脑？";

    /// <summary>
    /// Dispatcher of the thread that built this view model. Service events are posted to it so that
    /// the observable collections and bound properties are only changed on that thread.
    /// </summary>
    private readonly Dispatcher _dispatcher;
    private readonly DispatcherTimer _toastTimer;
    private readonly DispatcherTimer _errorTimer;

    /// <summary>
    /// Each long operation has its own token source, replaced on every run. Provisioning, chat
    /// streaming and server start/restart can therefore be cancelled independently of each other.
    /// </summary>
    private CancellationTokenSource? _provisionCts;
    private CancellationTokenSource? _chatCts;
    private CancellationTokenSource? _serverCts;
    private bool _disposed;

    private bool _isInitializing;
    private bool _isProvisioning;
    private double _provisionPercent;
    private bool _toastVisible;
    private bool _toastIsError;
    private bool _isSearching;
    private bool _isServerBusy;
    private bool _isRuntimeInstalling;
    private double _runtimeInstallPercent;
    private bool _isRuntimeChecking;
    private bool _hasRuntimeUpdate;
    private bool _isLibraryBusy;
    private double _libraryBusyPercent;
    private bool _isInstallingModel;
    private bool _isChatStreaming;
    private PersonaPreset _selectedPersona;
    private GoalOption _selectedGoal;
    /// <summary>
    /// Last status snapshot from Service.GetStatus. It is only replaced in RefreshStatus, and it
    /// stays null until the first refresh, so every status property below has a fallback for null.
    /// </summary>
    private ServerStatus _status;
    /// <summary>
    /// A single transform instance whose ScaleX and ScaleY are changed in place by ApplyUiScale.
    /// Anything bound to UiLayoutTransform follows scale changes without the property ever being
    /// replaced.
    /// </summary>
    private readonly ScaleTransform _uiLayoutTransform = new(1, 1);

    /// <summary>
    /// Page key that drives the Is* page flags, PageTitle, PageSubtitle and the selected navigation
    /// item. It must match one of the NavItems Page values.
    /// </summary>
    private string _currentPage = "overview";
    private string _initError = string.Empty;
    private string _provisionStage = string.Empty;
    private string _provisionMessage = string.Empty;
    private string _toastText = string.Empty;
    private string _errorMessage = string.Empty;
    private string _searchQuery = "Qwen2.5";
    private string _searchStatus = "输入关键词，搜索 HuggingFace 上的 GGUF 文本模型。";
    private string _busyText = string.Empty;
    private string _runtimeInstallText = string.Empty;
    private string _runtimeUpdateText = string.Empty;
    private string _libraryBusyText = string.Empty;
    private string _installingModelText = string.Empty;
    private string _chatInput = string.Empty;

    public LocalMindViewModel()
    {
        // Captures the current thread's dispatcher, so the view model must be created on the UI
        // thread for the BeginInvoke calls in the service event handlers to reach it.
        _dispatcher = Dispatcher.CurrentDispatcher;
        Service = LocMindService.Instance;
        // The persona and UI scale are seeded from the stored config before any command exists.
        // SyncFromConfig corrects them again after the service finishes initializing.
        _selectedPersona = PersonaPresets.Get(Service.Config.Persona);
        _selectedGoal = GoalOptions[0];
        // notify: false skips the change events, since nothing can be bound to this object while
        // it is still being constructed.
        ApplyUiScale(Service.Config.UiScale, notify: false);

        // In every AsyncRelayCommand below, the second delegate is the can-execute predicate built
        // from the busy flags, and the third passes an exception's message to ShowError.
        NavigateCommand = new RelayCommand(p => Navigate(p as string));
        // One-click setup is disabled while it is already running, while the service is
        // initializing, or while a model is already running. Passing null lets
        // OneClickProvisionAsync choose the catalog entry itself.
        OneClickCommand = new AsyncRelayCommand(_ => ProvisionAsync(null),
            _ => !IsProvisioning && !IsInitializing && !IsRunning,
            ex => ShowError(ex.Message));
        // Installs a specific recommendation by handing its catalog entry id to the same
        // provisioning path. It is only enabled when the parameter really is a
        // CatalogRecommendation.
        InstallRecommendationCommand = new AsyncRelayCommand(p => ProvisionAsync((p as CatalogRecommendation)?.Entry.Id),
            p => p is CatalogRecommendation && !IsProvisioning && !IsRunning,
            ex => ShowError(ex.Message));
        // Only enabled during provisioning. Cancelling makes ProvisionAsync end in its
        // OperationCanceledException branch.
        CancelProvisionCommand = new RelayCommand(_ => CancelProvision(), _ => IsProvisioning);
        RefreshCommand = new AsyncRelayCommand(_ => RefreshAllAsync(force: true),
            _ => !IsInitializing,
            ex => ShowError(ex.Message));
        StartModelCommand = new AsyncRelayCommand(p => StartModelAsync(p as InstalledModel),
            p => p is InstalledModel m && m.CanStart && !IsServerBusy,
            ex => ShowError(ex.Message));
        StopServerCommand = new AsyncRelayCommand(_ => StopServerAsync(),
            _ => !IsProvisioning,
            ex => ShowError(ex.Message));
        RestartServerCommand = new AsyncRelayCommand(_ => RestartServerAsync(),
            _ => !IsServerBusy,
            ex => ShowError(ex.Message));
        // Cancels a pending start or restart through the shared _serverCts. The awaiting method
        // then reports the cancellation as a toast.
        CancelServerCommand = new RelayCommand(_ => _serverCts?.Cancel(), _ => IsServerBusy);
        DeleteModelCommand = new AsyncRelayCommand(p => DeleteModelAsync(p as InstalledModel),
            p => p is InstalledModel,
            ex => ShowError(ex.Message));
        OpenModelsFolderCommand = new RelayCommand(_ => Service.OpenModelsFolder());
        OpenModelFolderCommand = new RelayCommand(p =>
            {
                if (p is InstalledModel m) Service.OpenModelLocation(m);
            },
            p => p is InstalledModel);
        OpenRuntimeFolderCommand = new RelayCommand(_ => Service.OpenRuntimeFolder());
        OpenLogsFolderCommand = new RelayCommand(_ => Service.OpenLogsFolder());

        SearchCommand = new AsyncRelayCommand(_ => SearchAsync(),
            _ => !IsSearching,
            ex => ShowError(ex.Message));
        DownloadModelCommand = new AsyncRelayCommand(p => DownloadModelAsync(p as HfModelSummary),
            p => p is HfModelSummary && !IsInstallingModel,
            ex => ShowError(ex.Message));
        OpenRepoCommand = new RelayCommand(p => OpenRepo(p as HfModelSummary));
        PauseDownloadCommand = new RelayCommand(p =>
            {
                if (p is DownloadItem d) Service.Downloads.Pause(d);
            });
        ResumeDownloadCommand = new RelayCommand(p =>
            {
                if (p is DownloadItem d) Service.Downloads.Resume(d);
            });
        CancelDownloadCommand = new RelayCommand(p =>
            {
                if (p is DownloadItem d) Service.Downloads.Cancel(d);
            });
        // Finished items are removed in the download manager first. RefreshDownloads then drops
        // the entries that are no longer in its snapshot.
        ClearDownloadsCommand = new RelayCommand(_ =>
        {
            Service.Downloads.ClearFinished();
            RefreshDownloads();
        });

        SendChatCommand = new AsyncRelayCommand(_ => SendChatAsync(),
            _ => !IsChatStreaming,
            ex => ShowError(ex.Message));
        StopChatCommand = new RelayCommand(_ => _chatCts?.Cancel(), _ => IsChatStreaming);
        ClearChatCommand = new RelayCommand(_ => ResetChat());
        CopyDiagnosticsCommand = new RelayCommand(_ => CopyDiagnostics());
        CopyConnectionCommand = new RelayCommand(_ => CopyConnectionInfo(), _ => IsRunning);
        DismissErrorCommand = new RelayCommand(_ => DismissError());
        // InitializeAsync returns early once the service reports it is initialized, so a retry
        // after a success does nothing.
        RetryInitCommand = new AsyncRelayCommand(_ => InitializeAsync(),
            _ => !IsInitializing,
            ex => ShowError(ex.Message));
        InstallRuntimeCommand = new AsyncRelayCommand(_ => InstallRecommendedRuntimeAsync(),
            _ => !IsRuntimeInstalling && !IsInitializing,
            ex => ShowError(ex.Message));
        CheckRuntimeUpdateCommand = new AsyncRelayCommand(_ => CheckRuntimeUpdateAsync(),
            _ => !IsRuntimeChecking && !IsRuntimeInstalling && !IsInitializing,
            ex => ShowError(ex.Message));
        SaveSettingsCommand = new AsyncRelayCommand(_ => SaveSettingsAsync(),
            _ => !IsInitializing,
            ex => ShowError(ex.Message));

        // Each Page value here is a key understood by CurrentPage, and every item uses the same
        // NavigateCommand with its page key as the parameter.
        NavItems = new ObservableCollection<NavItem>
        {
            new() { Page = "overview", Label = "总览", Icon = "\uE80F", Command = NavigateCommand },
            new() { Page = "models", Label = "模型库", Icon = "\uE8F1", Command = NavigateCommand },
            new() { Page = "discover", Label = "发现模型", Icon = "\uE721", Command = NavigateCommand },
            new() { Page = "chat", Label = "试聊", Icon = "\uE8BD", Command = NavigateCommand },
            new() { Page = "settings", Label = "设置", Icon = "\uE713", Command = NavigateCommand },
        };
        // Marks the starting page as selected, because the CurrentPage setter, which normally
        // keeps IsSelected in sync, has not run yet.
        foreach (var nav in NavItems) nav.IsSelected = nav.Page == _currentPage;

        ChatMessages = new ObservableCollection<ChatMessageVm>
        {
            new() { IsUser = false, Text = ChatGreeting, IncludeInContext = false },
        };

        // Hides the toast once after its interval. ShowToast stops the timer, changes the interval
        // and restarts it, so a new toast always gets its full display time.
        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4.5) };
        _toastTimer.Tick += (_, _) =>
        {
            _toastTimer.Stop();
            ToastVisible = false;
        };
        // Clears the error banner 12 seconds after the last ShowError, because each call restarts
        // this timer.
        _errorTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(12) };
        _errorTimer.Tick += (_, _) => DismissError();

        // The service is a shared instance, so these subscriptions keep this object reachable
        // until Dispose removes them.
        Service.StatusChanged += OnServiceStatusChanged;
        Service.LibraryChanged += OnServiceLibraryChanged;
        Service.DownloadsChanged += OnServiceDownloadsChanged;
        Service.Toast += OnServiceToast;
    }

    public LocMindService Service { get; }
    public LocMindConfig Config => Service.Config;
    public ObservableCollection<NavItem> NavItems { get; }
    public ObservableCollection<CatalogRecommendation> Recommendations { get; } = new();
    public ObservableCollection<InstalledModel> Models { get; } = new();
    public ObservableCollection<HfModelSummary> SearchResults { get; } = new();
    public ObservableCollection<DownloadItem> Downloads { get; } = new();
    public ObservableCollection<ChatMessageVm> ChatMessages { get; }
    public ObservableCollection<PersonaPreset> Personas { get; } = new(PersonaPresets.All);
    /// <summary>
    /// The first entry, Companion, is the default goal set in the constructor. Changing
    /// SelectedGoal recomputes the recommendations for the chosen value.
    /// </summary>
    public IReadOnlyList<GoalOption> GoalOptions { get; } = new List<GoalOption>
    {
        new(RecommendationGoal.Companion, "玩偶陪伴"),
        new(RecommendationGoal.Balanced, "均衡"),
        new(RecommendationGoal.Light, "轻量低配"),
        new(RecommendationGoal.Quality, "质量优先"),
        new(RecommendationGoal.Reasoning, "推理优先"),
    };

    public ICommand NavigateCommand { get; }
    public ICommand OneClickCommand { get; }
    public ICommand InstallRecommendationCommand { get; }
    public ICommand CancelProvisionCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand StartModelCommand { get; }
    public ICommand StopServerCommand { get; }
    public ICommand RestartServerCommand { get; }
    public ICommand CancelServerCommand { get; }
    public ICommand DeleteModelCommand { get; }
    public ICommand OpenModelsFolderCommand { get; }
    public ICommand OpenModelFolderCommand { get; }
    public ICommand OpenRuntimeFolderCommand { get; }
    public ICommand OpenLogsFolderCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand DownloadModelCommand { get; }
    public ICommand OpenRepoCommand { get; }
    public ICommand PauseDownloadCommand { get; }
    public ICommand ResumeDownloadCommand { get; }
    public ICommand CancelDownloadCommand { get; }
    public ICommand ClearDownloadsCommand { get; }
    public ICommand SendChatCommand { get; }
    public ICommand StopChatCommand { get; }
    public ICommand ClearChatCommand { get; }
    public ICommand CopyDiagnosticsCommand { get; }
    public ICommand CopyConnectionCommand { get; }
    public ICommand DismissErrorCommand { get; }
    public ICommand RetryInitCommand { get; }
    public ICommand InstallRuntimeCommand { get; }
    public ICommand CheckRuntimeUpdateCommand { get; }
    public ICommand SaveSettingsCommand { get; }

    /// <summary>
    /// Raised after chat messages are added, cleared or grown. The view can use it to scroll the
    /// transcript; during streaming it fires at most once per 60 ms interval.
    /// </summary>
    public event EventHandler? ChatUpdated;

    // — 导航 —

    public string CurrentPage
    {
        get => _currentPage;
        private set
        {
            // Returns early when the page did not change. Otherwise it updates the navigation
            // selection and notifies every property derived from the page key.
            if (!SetProperty(ref _currentPage, value)) return;
            foreach (var nav in NavItems) nav.IsSelected = nav.Page == value;
            OnPropertyChanged(nameof(IsOverview));
            OnPropertyChanged(nameof(IsModels));
            OnPropertyChanged(nameof(IsDiscover));
            OnPropertyChanged(nameof(IsChat));
            OnPropertyChanged(nameof(IsSettings));
            OnPropertyChanged(nameof(PageTitle));
            OnPropertyChanged(nameof(PageSubtitle));
        }
    }

    public bool IsOverview => CurrentPage == "overview";
    public bool IsModels => CurrentPage == "models";
    public bool IsDiscover => CurrentPage == "discover";
    public bool IsChat => CurrentPage == "chat";
    public bool IsSettings => CurrentPage == "settings";

    public string PageTitle => CurrentPage switch
    {
        "models" => "模型库",
        "discover" => "发现模型",
        "chat" => "试聊",
        "settings" => "设置",
        _ => "总览",
    };

    public string PageSubtitle => CurrentPage switch
    {
        "models" => "管理已安装模型，切换菲娅的本地大脑。",
        "discover" => "从 HuggingFace 搜索并下载 GGUF 文本模型。",
        "chat" => "先用本地模型试聊，确认语气后再交给菲娅。",
        "settings" => "运行时、性能、网络与路由策略。",
        _ => "把推理留在本机，让菲娅离线也能说话。",
    };

    // — 初始化与配置 —

    public bool IsInitializing
    {
        get => _isInitializing;
        private set
        {
            // Busy flags that appear in command predicates call InvalidateRequerySuggested
            // whenever they change, so buttons enable and disable immediately instead of waiting
            // for the next input event.
            if (SetProperty(ref _isInitializing, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public string InitError
    {
        get => _initError;
        private set
        {
            if (SetProperty(ref _initError, value))
                OnPropertyChanged(nameof(HasInitError));
        }
    }

    /// <summary>
    /// Whitespace-only messages count as no error. The same rule applies to HasError.
    /// </summary>
    public bool HasInitError => !string.IsNullOrWhiteSpace(InitError);

    // — 一键配置进度 —

    public bool IsProvisioning
    {
        get => _isProvisioning;
        private set
        {
            if (SetProperty(ref _isProvisioning, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public double ProvisionPercent
    {
        get => _provisionPercent;
        private set => SetProperty(ref _provisionPercent, value);
    }

    public string ProvisionStage
    {
        get => _provisionStage;
        private set => SetProperty(ref _provisionStage, value);
    }

    public string ProvisionMessage
    {
        get => _provisionMessage;
        private set => SetProperty(ref _provisionMessage, value);
    }

    // — 轻提示 —

    public string ToastText
    {
        get => _toastText;
        private set => SetProperty(ref _toastText, value);
    }

    public bool ToastVisible
    {
        get => _toastVisible;
        private set => SetProperty(ref _toastVisible, value);
    }

    public bool ToastIsError
    {
        get => _toastIsError;
        private set => SetProperty(ref _toastIsError, value);
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            if (SetProperty(ref _errorMessage, value))
                OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

    // — 服务状态 —

    public string StatusLabel => _status?.StateLabel ?? "待配置";
    public string StatusColor => _status?.StateColor ?? "#74748A";
    /// <summary>
    /// Is false while _status is null. EndpointText, ModelStatusTitle, StatusDetail and
    /// ModelInfoText only dereference _status with ! after this check has passed.
    /// </summary>
    public bool IsRunning => _status?.IsRunning == true;
    public bool CanStop => IsRunning || IsServerBusy;
    public string EndpointText => IsRunning ? _status!.EndpointUrl : "—";
    /// <summary>
    /// Uses the running server's port when the status reports a positive one, and otherwise the
    /// configured port. With no status yet, or a Port of 0, Config.Port fills in the connection
    /// URLs.
    /// </summary>
    private int ExternalPort => (_status is { Port: > 0 } ? _status.Port : Config.Port);
    public string ExternalBaseUrl => $"http://127.0.0.1:{ExternalPort}/v1";
    public string ExternalHealthUrl => $"http://127.0.0.1:{ExternalPort}/health";
    /// <summary>
    /// A fixed model id that is put into the copied connection info. It does not depend on which
    /// model is loaded.
    /// </summary>
    public string ExternalModelId => "localmind";
    public string ExternalStateText => IsRunning ? "运行中 · 可被其他项目调用" : "未启动 · 启动模型后可接入";

    public string ModelStatusTitle
    {
        get
        {
            if (!IsRunning) return "本地模型未启动";
            return _status!.ModelName;
        }
    }

    public string StatusDetail
    {
        get
        {
            // The variant is shown in upper case, for example "CPU". If the service reports no
            // runtime, "CPU" is used as the label.
            if (IsRunning) return $"{_status!.EndpointUrl} · {Service.Runtime?.Variant.ToUpperInvariant() ?? "CPU"}";
            if (Service.Runtime is null) return "尚未安装 llama.cpp 运行时";
            if (string.IsNullOrWhiteSpace(Config.LastModelPath)) return "选择一个模型即可启动";
            return "服务已停止，可随时启动";
        }
    }

    public string ModelInfoText
    {
        get
        {
            if (IsRunning) return _status!.ModelName;
            // Only the file name without its extension is shown, so "models/qwen.gguf" is
            // displayed as "qwen".
            if (!string.IsNullOrWhiteSpace(Config.LastModelPath))
                return Path.GetFileNameWithoutExtension(Config.LastModelPath) ?? "尚未选择模型";
            return "尚未选择模型";
        }
    }

    public bool HasRuntime => Service.Runtime?.IsUsable == true;

    public string RuntimeTitle
    {
        get
        {
            if (Service.Runtime is not { } rt) return "未安装运行时";
            return $"llama.cpp · {rt.Variant.ToUpperInvariant()}";
        }
    }

    public string RuntimeDetail
    {
        get
        {
            if (Service.Runtime is not { } rt) return "下载官方运行时后即可加载本地模型";
            return $"{rt.Version} · {rt.Source}";
        }
    }

    public string RuntimeColor => Service.Runtime is not null ? "#3DD68C" : "#E08A40";

    /// <summary>
    /// Unknown or unset preferences fall through to the local-first wording.
    /// </summary>
    public string RouterSummary => Config.RouterPreference switch
    {
        "cloud-first" => "云端优先 · 本地兜底",
        "manual" => "仅手动启用",
        _ => "本地优先 · 离线可用",
    };

    // — 硬件 —

    public string HardwareTierKey => Service.Hardware?.TierKey ?? "—";
    /// <summary>
    /// Each hardware property falls back to a placeholder while Service.Hardware is still null,
    /// that is, before detection has finished.
    /// </summary>
    public string HardwareTierLabel => Service.Hardware?.TierLabel ?? "探测中";
    public string HardwareTierColor => Service.Hardware?.TierColor ?? "#74748A";
    public string HardwareTierSummary => Service.Hardware?.TierSummary ?? "正在读取本机硬件…";
    public string CpuText => Service.Hardware?.CpuDisplay ?? "—";
    public string GpuText => Service.Hardware?.GpuDisplay ?? "—";
    public string RamText => Service.Hardware?.RamDisplay ?? "—";
    public string DiskText => Service.Hardware?.DiskDisplay ?? "—";
    public string OsText => Service.Hardware?.OsDescription ?? "—";
    public double RamUsedPercent => Service.Hardware?.RamUsedPercent ?? 0;

    // — 推荐 —

    public string RecommendationHint => Recommendations.Count == 0
        ? "正在根据硬件筛选适合的模型…"
        : "按适配度、速度与玩偶对话能力排序。";

    // — 模型库 —

    public string ModelsRootPath => Config.EffectiveModelsRoot;

    public string ModelsFreeSpaceText
    {
        get
        {
            // Free space is queried every time the binding reads this property. A result of 0 or
            // less is reported as unknown.
            var free = LocMindPaths.GetFreeBytes(Config.EffectiveModelsRoot);
            return free > 0 ? "可用 " + ModelMetrics.FormatBytes(free) : "可用空间未知";
        }
    }

    public string ExternalRootsText => Config.ExternalRoots.Count == 0
        ? "未登记外部目录"
        : $"{Config.ExternalRoots.Count} 个外部目录";

    public string ModelCountText => $"已安装 {Models.Count} 个模型";

    public string ModelTotalSizeText
    {
        get
        {
            // Sums the sizes of the bound Models collection. An empty library, or one whose sizes
            // are all zero, shows the literal "0 GB".
            var total = Models.Sum(m => m.SizeBytes);
            return total > 0 ? ModelMetrics.FormatBytes(total) : "0 GB";
        }
    }

    public bool HasModels => Models.Count > 0;
    public bool IsLibraryEmpty => Models.Count == 0;
    public bool HasRecommendations => Recommendations.Count > 0;
    public bool HasDownloads => Downloads.Count > 0;
    /// <summary>
    /// Is evaluated again on every read. RefreshDownloads raises its change notification, but the
    /// DownloadItem states themselves are not observed here.
    /// </summary>
    public bool HasActiveDownloads => Downloads.Any(d => d.IsActive);
    public string DownloadSummary => HasActiveDownloads ? "正在下载" : HasDownloads ? "下载记录" : "暂无下载";

    // — 发现 —

    public string SearchQuery
    {
        get => _searchQuery;
        set => SetProperty(ref _searchQuery, value);
    }

    public bool IsSearching
    {
        get => _isSearching;
        private set
        {
            if (SetProperty(ref _isSearching, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public string SearchStatus
    {
        get => _searchStatus;
        private set => SetProperty(ref _searchStatus, value);
    }

    public bool HasSearchResults => SearchResults.Count > 0;
    /// <summary>
    /// Depends on IsSearching, whose setter does not notify this property. SearchAsync therefore
    /// raises it explicitly, including in its finally block.
    /// </summary>
    public bool SearchEmpty => !IsSearching && SearchResults.Count == 0;

    // — 忙碌 —

    public bool IsServerBusy
    {
        get => _isServerBusy;
        private set
        {
            if (SetProperty(ref _isServerBusy, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public string BusyText
    {
        get => _busyText;
        private set => SetProperty(ref _busyText, value);
    }

    public bool IsRuntimeInstalling
    {
        get => _isRuntimeInstalling;
        private set
        {
            if (SetProperty(ref _isRuntimeInstalling, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public double RuntimeInstallPercent
    {
        get => _runtimeInstallPercent;
        private set => SetProperty(ref _runtimeInstallPercent, value);
    }

    public string RuntimeInstallText
    {
        get => _runtimeInstallText;
        private set => SetProperty(ref _runtimeInstallText, value);
    }

    public bool IsRuntimeChecking
    {
        get => _isRuntimeChecking;
        private set
        {
            if (SetProperty(ref _isRuntimeChecking, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool HasRuntimeUpdate
    {
        get => _hasRuntimeUpdate;
        private set
        {
            if (SetProperty(ref _hasRuntimeUpdate, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public string RuntimeUpdateText
    {
        get => _runtimeUpdateText;
        private set => SetProperty(ref _runtimeUpdateText, value);
    }

    public bool IsLibraryBusy
    {
        get => _isLibraryBusy;
        private set => SetProperty(ref _isLibraryBusy, value);
    }

    public double LibraryBusyPercent
    {
        get => _libraryBusyPercent;
        private set => SetProperty(ref _libraryBusyPercent, value);
    }

    public string LibraryBusyText
    {
        get => _libraryBusyText;
        private set => SetProperty(ref _libraryBusyText, value);
    }

    public bool IsInstallingModel
    {
        get => _isInstallingModel;
        private set
        {
            if (SetProperty(ref _isInstallingModel, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public string InstallingModelText
    {
        get => _installingModelText;
        private set => SetProperty(ref _installingModelText, value);
    }

    // — 试聊 —

    public string ChatInput
    {
        get => _chatInput;
        set
        {
            if (SetProperty(ref _chatInput, value))
                OnPropertyChanged(nameof(CanSendChat));
        }
    }

    /// <summary>
    /// Is notified both from the ChatInput setter and from the IsChatStreaming setter, because it
    /// depends on both values.
    /// </summary>
    public bool CanSendChat => !IsChatStreaming && !string.IsNullOrWhiteSpace(ChatInput);

    public bool IsChatStreaming
    {
        get => _isChatStreaming;
        private set
        {
            if (!SetProperty(ref _isChatStreaming, value)) return;
            OnPropertyChanged(nameof(CanSendChat));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool HasChatMessages => ChatMessages.Count > 0;

    // — 设置 —

    public PersonaPreset SelectedPersona
    {
        get => _selectedPersona;
        set
        {
            // Null selections and re-selecting the same preset are ignored. Any real change
            // overwrites Temperature, TopP and MaxTokens with the preset values, replacing any
            // values tuned earlier.
            if (value is null || !SetProperty(ref _selectedPersona, value)) return;
            Config.Persona = value.Id;
            Config.Temperature = value.Temperature;
            Config.TopP = value.TopP;
            Config.MaxTokens = value.MaxTokens;
            OnPropertyChanged(nameof(PersonaDescription));
            OnPropertyChanged(nameof(IsCustomPersona));
        }
    }

    public string PersonaDescription => SelectedPersona.Description;
    public bool IsCustomPersona => SelectedPersona.Id == "custom";

    /// <summary>
    /// Reads and writes straight through to Config. Nothing here saves the value; persisting it
    /// happens in SaveSettingsAsync.
    /// </summary>
    public string CustomSystemPrompt
    {
        get => Config.CustomSystemPrompt;
        set
        {
            Config.CustomSystemPrompt = value;
            OnPropertyChanged(nameof(CustomSystemPrompt));
        }
    }

    public GoalOption SelectedGoal
    {
        get => _selectedGoal;
        set
        {
            // Ignores null and unchanged selections. Otherwise the three recommendations are
            // rebuilt for the new goal.
            if (value == null || !SetProperty(ref _selectedGoal, value)) return;
            RefreshRecommendations();
        }
    }

    public string HfTokenState => Service.HasHfToken ? "Token 已配置" : "未配置 Token";
    public string HfTokenColor => Service.HasHfToken ? "#3DD68C" : "#74748A";
    public string HfEndpointText => Config.HfEndpoint;
    public System.Windows.Media.Transform UiLayoutTransform => _uiLayoutTransform;

    public double UiScale
    {
        get => Config.UiScale;
        set
        {
            // Rounds to two decimals and clamps to the range 0.85–1.40, and a non-finite input
            // becomes 1. For example, 1.234 becomes 1.23 and 2.0 becomes 1.40.
            var normalized = double.IsFinite(value) ? Math.Clamp(Math.Round(value, 2), 0.85, 1.40) : 1;
            // Changes of less than 0.001 are ignored, so sliders that re-send the same value cause
            // no notifications.
            if (Math.Abs(normalized - Config.UiScale) < 0.001) return;
            ApplyUiScale(normalized);
        }
    }

    public string UiScaleText => $"{Config.UiScale * 100:0}%";

    private void ApplyUiScale(double scale, bool notify = true)
    {
        // Clamps again, because the constructor and SyncFromConfig pass Config.UiScale here
        // without going through the UiScale setter.
        Config.UiScale = double.IsFinite(scale) ? Math.Clamp(scale, 0.85, 1.40) : 1;
        _uiLayoutTransform.ScaleX = Config.UiScale;
        _uiLayoutTransform.ScaleY = Config.UiScale;
        // ScaleX and ScaleY are updated even when notify is false. Only the change events are
        // skipped.
        if (!notify) return;
        OnPropertyChanged(nameof(UiScale));
        OnPropertyChanged(nameof(UiScaleText));
    }

    // — 初始化 —

    public async Task InitializeAsync()
    {
        // Returns early while a run is already in progress, and also once the service is
        // initialized, which makes repeated calls cheap.
        if (IsInitializing || Service.IsInitialized) return;
        IsInitializing = true;
        // The previous error is cleared before the attempt, so HasInitError only reflects the
        // outcome of this run.
        InitError = string.Empty;
        try
        {
            // Service initialization has to finish first. Every Refresh* call below reads state
            // such as Hardware, Runtime and Library that it fills in.
            await Service.InitializeAsync();
            SyncFromConfig();
            RefreshStatus();
            RefreshHardware();
            RefreshRuntime();
            RefreshModels();
            RefreshRecommendations();
            RefreshDownloads();
            OnPropertyChanged(nameof(HfTokenState));
            OnPropertyChanged(nameof(HfTokenColor));
            OnPropertyChanged(nameof(HfEndpointText));
        }
        catch (Exception ex)
        {
            InitError = ex.Message;
            LmLog.Error("LocalMind UI 初始化失败", ex);
        }
        finally
        {
            IsInitializing = false;
        }
    }

    /// <summary>
    /// Re-reads settings that may have been loaded or saved by the service. It also pushes the
    /// stored UI scale back into the transform.
    /// </summary>
    private void SyncFromConfig()
    {
        OnPropertyChanged(nameof(Config));
        OnPropertyChanged(nameof(CustomSystemPrompt));
        ApplyUiScale(Config.UiScale);
        var persona = PersonaPresets.Get(Config.Persona);
        // Only the backing field is set, not SelectedPersona itself. The setter would overwrite
        // Temperature, TopP and MaxTokens with preset defaults and lose any values stored in the
        // config.
        if (persona.Id != SelectedPersona.Id)
        {
            _selectedPersona = persona;
            OnPropertyChanged(nameof(SelectedPersona));
            OnPropertyChanged(nameof(PersonaDescription));
            OnPropertyChanged(nameof(IsCustomPersona));
        }
        OnPropertyChanged(nameof(RouterSummary));
    }

    public async Task RefreshAllAsync(bool force, bool notify = true)
    {
        // Lets a refresh work even if initialization never ran or failed. RefreshCommand can run
        // whenever IsInitializing is false.
        if (!Service.IsInitialized) await Service.InitializeAsync();
        // A forced refresh probes the hardware and rescans the library again. A non-forced one
        // only re-reads the state the service already has.
        if (force)
        {
            await Service.RefreshHardwareAsync(force: true);
            await Service.RefreshLibraryAsync(force: true);
        }
        SyncFromConfig();
        RefreshStatus();
        RefreshHardware();
        RefreshRuntime();
        RefreshModels();
        RefreshRecommendations();
        RefreshDownloads();
        OnPropertyChanged(nameof(HfTokenState));
        OnPropertyChanged(nameof(HfTokenColor));
        OnPropertyChanged(nameof(HfEndpointText));
        if (notify) ShowToast("已刷新硬件与模型库");
    }

    private void Navigate(string? page)
    {
        if (string.IsNullOrWhiteSpace(page)) return;
        CurrentPage = page;
        // The first visit to the discover page runs a search with the default query. The returned
        // task is discarded, and SearchAsync catches and shows its own errors.
        if (page == "discover" && SearchResults.Count == 0 && !IsSearching)
            _ = SearchAsync();
        // The models page rebuilds its list from Service.Library on every visit, which picks up
        // changes that arrived without a LibraryChanged event.
        if (page == "models")
            RefreshModels();
    }

    // — 刷新 —

    private void RefreshStatus()
    {
        // Takes a fresh status snapshot and notifies every property that reads _status. It also
        // notifies the runtime properties, because StatusDetail depends on the runtime as well.
        _status = Service.GetStatus();
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(StatusColor));
        OnPropertyChanged(nameof(IsRunning));
        OnPropertyChanged(nameof(CanStop));
        OnPropertyChanged(nameof(EndpointText));
        OnPropertyChanged(nameof(ExternalBaseUrl));
        OnPropertyChanged(nameof(ExternalHealthUrl));
        OnPropertyChanged(nameof(ExternalStateText));
        OnPropertyChanged(nameof(ModelStatusTitle));
        OnPropertyChanged(nameof(StatusDetail));
        OnPropertyChanged(nameof(ModelInfoText));
        OnPropertyChanged(nameof(HasRuntime));
        OnPropertyChanged(nameof(RuntimeTitle));
        OnPropertyChanged(nameof(RuntimeDetail));
        OnPropertyChanged(nameof(RuntimeColor));
        OnPropertyChanged(nameof(RouterSummary));
    }

    private void RefreshHardware()
    {
        OnPropertyChanged(nameof(HardwareTierKey));
        OnPropertyChanged(nameof(HardwareTierLabel));
        OnPropertyChanged(nameof(HardwareTierColor));
        OnPropertyChanged(nameof(HardwareTierSummary));
        OnPropertyChanged(nameof(CpuText));
        OnPropertyChanged(nameof(GpuText));
        OnPropertyChanged(nameof(RamText));
        OnPropertyChanged(nameof(DiskText));
        OnPropertyChanged(nameof(OsText));
        OnPropertyChanged(nameof(RamUsedPercent));
    }

    private void RefreshRuntime()
    {
        OnPropertyChanged(nameof(HasRuntime));
        OnPropertyChanged(nameof(RuntimeTitle));
        OnPropertyChanged(nameof(RuntimeDetail));
        OnPropertyChanged(nameof(RuntimeColor));
        OnPropertyChanged(nameof(StatusDetail));
        // The version text is only reset when no check is in progress and no update is pending.
        // Otherwise the message written by CheckRuntimeUpdateAsync would be overwritten on the
        // next refresh.
        if (!IsRuntimeChecking && !HasRuntimeUpdate)
            RuntimeUpdateText = Service.Runtime is null ? "尚未安装 llama.cpp 运行时" : $"当前版本 {Service.Runtime.Version}";
    }

    private void RefreshModels()
    {
        // The list is cleared and refilled from the service library rather than diffed. A null
        // library leaves the list empty.
        Models.Clear();
        if (Service.Library is not null)
        {
            foreach (var m in Service.Library.Models) Models.Add(m);
        }
        OnPropertyChanged(nameof(ModelCountText));
        OnPropertyChanged(nameof(ModelTotalSizeText));
        OnPropertyChanged(nameof(ModelsRootPath));
        OnPropertyChanged(nameof(ModelsFreeSpaceText));
        OnPropertyChanged(nameof(ExternalRootsText));
        OnPropertyChanged(nameof(HasModels));
        OnPropertyChanged(nameof(IsLibraryEmpty));
    }

    /// <summary>修改模型库根目录，保存设置并刷新模型库。</summary>
    public async Task<bool> ChangeModelsRootAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // The directory is created before anything is changed, so a path that cannot be used fails
        // early, is shown as an error, and leaves the config untouched.
        try { Directory.CreateDirectory(path); }
        catch (Exception ex) { ShowError("无法使用该目录：" + ex.Message); return false; }

        // The old root is kept so it can be restored if saving fails. SaveSettingsAsync has
        // already shown that error by then.
        var previous = Config.ModelsRoot;
        Config.ModelsRoot = path.Trim();
        if (!await SaveSettingsAsync())
        {
            Config.ModelsRoot = previous;
            return false;
        }
        // Runs a forced refresh so the library is rescanned under the new root. The toast shown
        // afterwards replaces the "settings saved" toast from SaveSettingsAsync.
        await RefreshAllAsync(force: true, notify: false);
        ShowToast("模型库目录已更新");
        return true;
    }

    public void RefreshRecommendations()
    {
        Recommendations.Clear();
        // Asks the service for at most three recommendations for the current goal.
        foreach (var r in Service.GetRecommendations(SelectedGoal.Value, 3))
            Recommendations.Add(r);
        OnPropertyChanged(nameof(HasRecommendations));
        OnPropertyChanged(nameof(RecommendationHint));
    }

    private void RefreshDownloads()
    {
        // Reconciles the bound list with the service snapshot by Id, using ordinal comparison.
        // Existing item instances are kept, so their bindings stay attached.
        var snapshot = Service.Downloads.Snapshot();
        var ids = snapshot.Select(d => d.Id).ToHashSet(StringComparer.Ordinal);
        // Iterates backwards so that RemoveAt does not shift the indices that are still to be
        // visited.
        for (var i = Downloads.Count - 1; i >= 0; i--)
        {
            if (!ids.Contains(Downloads[i].Id)) Downloads.RemoveAt(i);
        }
        // Items not yet present are appended at the end. Entries that already exist keep their
        // position, even if the order in the snapshot has changed.
        foreach (var item in snapshot)
        {
            if (Downloads.All(d => d.Id != item.Id)) Downloads.Add(item);
        }
        OnPropertyChanged(nameof(HasDownloads));
        OnPropertyChanged(nameof(HasActiveDownloads));
        OnPropertyChanged(nameof(DownloadSummary));
    }

    // — 一键配置 —

    private async Task ProvisionAsync(string? catalogId)
    {
        // Guards against re-entry in addition to the command predicate. The provisioning page is
        // shown before any progress is reported.
        if (IsProvisioning) return;
        Navigate("overview");
        IsProvisioning = true;
        ProvisionPercent = 0;
        ProvisionStage = "准备";
        ProvisionMessage = "正在检查硬件与运行时…";
        // The previous source is disposed before a new one is made, so CancelProvision always
        // targets the current run.
        _provisionCts?.Dispose();
        _provisionCts = new CancellationTokenSource();
        try
        {
            // A Progress<T> created here on the UI thread posts its callbacks back to that thread.
            // The bound percent, stage and message can therefore be set directly in the callback.
            var progress = new Progress<ProvisionProgress>(p =>
            {
                ProvisionPercent = p.Percent;
                ProvisionStage = p.Stage;
                ProvisionMessage = p.Message;
            });
            // The service reports failure in two ways: a result with Success false, or an
            // exception. Each way has its own branch that sets the stage text.
            var result = await Service.OneClickProvisionAsync(catalogId, progress, _provisionCts.Token);
            if (result.Success)
            {
                ProvisionPercent = 100;
                ProvisionStage = "完成";
                ProvisionMessage = result.Message;
                ShowToast(result.Message);
                RefreshStatus();
                RefreshModels();
                RefreshRecommendations();
                // After the immediate refreshes, a non-forced full refresh is started and not
                // awaited, and it shows no toast.
                _ = RefreshAllAsync(force: false, notify: false);
            }
            else
            {
                ShowError(result.Message);
                ProvisionStage = "未完成";
                ProvisionMessage = result.Message;
            }
        }
        catch (OperationCanceledException)
        {
            ProvisionStage = "已取消";
            ProvisionMessage = "已停止一键配置，可稍后重试。";
            ShowToast("已取消一键配置");
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
            ProvisionStage = "失败";
            ProvisionMessage = ex.Message;
        }
        finally
        {
            // Runs on success, failure and cancellation alike, clearing the busy flag and picking
            // up whatever server state provisioning left behind.
            IsProvisioning = false;
            RefreshStatus();
        }
    }

    /// <summary>
    /// Has no effect when no provisioning run has created a token source yet.
    /// </summary>
    private void CancelProvision() => _provisionCts?.Cancel();

    // — 模型 —

    private async Task StartModelAsync(InstalledModel? model)
    {
        // The server token source is replaced for each start, so CancelServerCommand and
        // StopServerAsync cancel only this attempt.
        if (model is null) return;
        IsServerBusy = true;
        BusyText = $"正在加载 {model.DisplayName}…";
        _serverCts?.Dispose();
        _serverCts = new CancellationTokenSource();
        try
        {
            await Service.StartModelAsync(model, _serverCts.Token);
            ShowToast($"{model.DisplayName} 已启动");
        }
        catch (OperationCanceledException)
        {
            ShowToast("已取消启动");
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            // Both the status and the model list are refreshed on every outcome, because a partial
            // start can still change either of them.
            IsServerBusy = false;
            BusyText = string.Empty;
            RefreshStatus();
            RefreshModels();
        }
    }

    private async Task StopServerAsync()
    {
        // Any start or restart in progress is cancelled first, so it stops waiting before the stop
        // request is issued. No new token source is created for the stop itself.
        _serverCts?.Cancel();
        IsServerBusy = true;
        BusyText = "正在停止本地服务…";
        try
        {
            await Service.StopServerAsync();
            ShowToast("本地服务已停止");
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            IsServerBusy = false;
            BusyText = string.Empty;
            RefreshStatus();
        }
    }

    private async Task RestartServerAsync()
    {
        // Refuses to restart while another server operation is running. This repeats the command's
        // can-execute check for direct callers.
        if (IsServerBusy) return;
        IsServerBusy = true;
        BusyText = "正在重启本地服务…";
        _serverCts?.Dispose();
        _serverCts = new CancellationTokenSource();
        try
        {
            await Service.RestartServerAsync(_serverCts.Token);
            ShowToast("本地服务已重启");
        }
        catch (OperationCanceledException)
        {
            ShowToast("已取消重启");
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            IsServerBusy = false;
            BusyText = string.Empty;
            RefreshStatus();
        }
    }

    private async Task DeleteModelAsync(InstalledModel? model)
    {
        if (model is null) return;
        // Models found in external folders are never deleted from here. Only models stored in the
        // library itself go through the deletion confirmation.
        if (model.IsExternal)
        {
            ShowError("外部目录中的模型请直接在资源管理器中删除");
            return;
        }
        // The confirmation shows the model's name and path. Any answer other than OK leaves the
        // file in place.
        var confirm = MessageBox.Show(
            $"确定删除模型？\n\n{model.DisplayName}\n{model.Path}\n\n此操作会删除模型文件，无法撤销。",
            "删除本地模型",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.OK) return;
        try
        {
            await Service.DeleteModelAsync(model);
            ShowToast("模型已删除");
            RefreshModels();
            RefreshStatus();
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    /// <summary>
    /// When copyIntoLibrary is true, the files are copied into the library; otherwise only the
    /// external folder is registered. The flag changes the starting message, and the service
    /// decides the rest.
    /// </summary>
    public async Task ImportModelsAsync(string folder, bool copyIntoLibrary)
    {
        IsLibraryBusy = true;
        LibraryBusyPercent = 0;
        LibraryBusyText = copyIntoLibrary ? "正在复制模型到本地库…" : "正在登记外部模型目录…";
        try
        {
            var progress = new Progress<ImportProgress>(p =>
            {
                LibraryBusyPercent = p.Percent;
                LibraryBusyText = p.Message;
            });
            // The toast reports the number of entries in the returned list.
            var imported = await Service.ImportModelFolderAsync(folder, copyIntoLibrary, progress);
            ShowToast($"已导入 {imported.Count} 个模型");
            RefreshModels();
            RefreshRecommendations();
            // Switches to the models page, which rebuilds the list once more as part of
            // navigation.
            Navigate("models");
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            IsLibraryBusy = false;
            LibraryBusyText = string.Empty;
        }
    }

    // — 搜索与下载 —

    private async Task SearchAsync()
    {
        if (IsSearching) return;
        IsSearching = true;
        SearchStatus = "正在连接 HuggingFace…";
        try
        {
            // Searches can start from the discover page before the initial load has finished, so
            // the service is initialized here when needed.
            if (!Service.IsInitialized) await Service.InitializeAsync();
            // Asks for at most 24 results. The results are cleared and refilled only after the
            // call succeeds, so a failed search keeps the previous list.
            var results = await Service.Hf.SearchAsync(SearchQuery, 24);
            SearchResults.Clear();
            foreach (var r in results) SearchResults.Add(r);
            OnPropertyChanged(nameof(HasSearchResults));
            OnPropertyChanged(nameof(SearchEmpty));
            // If any result is flagged as a fallback, the status says that the results are local
            // picks rather than live search results.
            var fallback = results.Any(r => r.IsFallback);
            SearchStatus = fallback
                ? $"{results.Count} 个本地精选结果 · 网络不可用时可先从推荐页安装"
                : $"{results.Count} 个结果 · 下载时优先选择 Q4_K_M 量化";
        }
        catch (Exception ex)
        {
            SearchStatus = ex.Message;
            ShowError(ex.Message);
        }
        finally
        {
            IsSearching = false;
            OnPropertyChanged(nameof(SearchEmpty));
        }
    }

    private async Task DownloadModelAsync(HfModelSummary? item)
    {
        if (item is null) return;
        IsInstallingModel = true;
        InstallingModelText = $"正在准备 {item.Name}…";
        try
        {
            // The progress value is formatted with no decimals, so 42.7 is shown as "43%".
            var progress = new Progress<double>(p =>
                InstallingModelText = $"正在下载 {item.Name} · {p:0}%");
            // Always asks for the Q4_K_M quantization of the chosen repository.
            var model = await Service.InstallModelAsync(item.Id, "Q4_K_M", progress);
            InstallingModelText = $"已加入模型库：{model.DisplayName}";
            ShowToast($"{item.Name} 已加入模型库");
            RefreshModels();
            RefreshRecommendations();
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            IsInstallingModel = false;
            InstallingModelText = string.Empty;
        }
    }

    private void OpenRepo(HfModelSummary? item)
    {
        // The repository id is only appended to the site URL after SafeHttp.IsValidRepoId accepts
        // it. A null item gets the same error message.
        if (item is null || !SafeHttp.IsValidRepoId(item.Id))
        {
            ShowError("仓库地址无效");
            return;
        }
        try
        {
            var url = "https://huggingface.co/" + item.Id;
            // UseShellExecute hands the URL to the operating system, which opens it in the default
            // browser.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ShowError("无法打开浏览器：" + ex.Message);
        }
    }

    // — 运行时 —

    private async Task InstallRecommendedRuntimeAsync()
    {
        if (IsRuntimeInstalling) return;
        try
        {
            // The busy flag is set inside the try block, so the finally block clears it even when
            // the user declines the dialog and the method returns early.
            IsRuntimeInstalling = true;
            RuntimeInstallPercent = 0;
            RuntimeInstallText = "正在获取 llama.cpp 最新版本…";
            // Fetches the release and the asset plan for the configured variant before asking the
            // user. This lets the dialog show the tag, file name, size and note.
            var (release, plan) = await Service.GetRuntimePlanAsync(null, true);
            if (MessageBox.Show(
                $"将下载 llama.cpp 运行时 {release.Tag}：\n\n{plan.Main.Name}\n约 {plan.Main.SizeText}\n\n{plan.Note}\n\n" +
                $"下载线路：{SourceLabel(Config.RuntimeSource)}（官方不可达时自动切换国内镜像）\n\n继续？",
                "安装推理运行时",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Information) != MessageBoxResult.OK)
            {
                RuntimeInstallText = "已取消";
                return;
            }
            // Progress is created after the dialog, on the UI thread, so updates from the download
            // reach the bound percent and message on that thread.
            var progress = new Progress<RuntimeProgress>(p =>
            {
                RuntimeInstallPercent = p.Percent;
                RuntimeInstallText = p.Message;
            });
            var runtime = await Service.InstallRuntimeAsync(release, plan, progress);
            RuntimeInstallPercent = 100;
            RuntimeInstallText = "已安装 " + runtime.Variant.ToUpperInvariant() + " · " + runtime.Version;
            RuntimeUpdateText = "已就绪 " + runtime.Version;
            // A fresh install clears any pending update notice, which also lets RefreshRuntime
            // manage the version text again.
            HasRuntimeUpdate = false;
            ShowToast("推理运行时已安装");
            RefreshRuntime();
            RefreshStatus();
            RefreshRecommendations();
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
            RuntimeInstallText = ex.Message;
        }
        finally
        {
            IsRuntimeInstalling = false;
        }
    }

    /// <summary>
    /// Maps the stored source setting to a label for the dialog. Any value other than "github" or
    /// "mirror" is shown as automatic.
    /// </summary>
    private static string SourceLabel(string source) => source switch
    {
        "github" => "仅 GitHub 官方",
        "mirror" => "国内加速镜像",
        _ => "自动",
    };

    private async Task CheckRuntimeUpdateAsync()
    {
        if (IsRuntimeChecking) return;
        IsRuntimeChecking = true;
        RuntimeUpdateText = "正在检查最新版本…";
        try
        {
            var check = await Service.CheckRuntimeUpdateAsync();
            // While this is true, RefreshRuntime leaves RuntimeUpdateText alone, so the "new
            // version" message stays visible until an install or import clears it.
            HasRuntimeUpdate = check.HasUpdate;
            // The text depends on the result: an update shows both versions, no runtime installed
            // says so, and otherwise the latest tag is confirmed.
            RuntimeUpdateText = check.HasUpdate
                ? $"发现新版本 {check.LatestTag}（当前 {check.CurrentVersion}）"
                : Service.Runtime is null
                    ? "尚未安装 llama.cpp 运行时"
                    : $"已是最新版本 {check.LatestTag}";
        }
        catch (Exception ex)
        {
            RuntimeUpdateText = ex.Message;
            ShowError(ex.Message);
        }
        finally
        {
            IsRuntimeChecking = false;
        }
    }

    public async Task ImportRuntimeExeAsync(string exePath)
    {
        // Points the service at an existing llama-server executable instead of downloading one.
        // The same busy flag gates the runtime commands during validation.
        IsRuntimeInstalling = true;
        RuntimeInstallText = "正在验证 llama-server.exe…";
        try
        {
            var runtime = await Service.ImportRuntimeExeAsync(exePath);
            RuntimeInstallText = "已定位 " + runtime.Variant.ToUpperInvariant() + " · " + runtime.Version;
            RuntimeUpdateText = "当前版本 " + runtime.Version;
            HasRuntimeUpdate = false;
            ShowToast("已使用外部 llama.cpp 运行时");
            RefreshRuntime();
            RefreshStatus();
            RefreshRecommendations();
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
            RuntimeInstallText = ex.Message;
        }
        finally
        {
            IsRuntimeInstalling = false;
        }
    }

    public async Task ImportRuntimeZipAsync(string path)
    {
        IsRuntimeInstalling = true;
        RuntimeInstallPercent = 0;
        RuntimeInstallText = "正在解压运行时…";
        try
        {
            // The zip import reports extraction progress through the same percent and text
            // properties as a download install.
            var progress = new Progress<RuntimeProgress>(p =>
            {
                RuntimeInstallPercent = p.Percent;
                RuntimeInstallText = p.Message;
            });
            var runtime = await Service.ImportRuntimeZipAsync(path, progress);
            RuntimeInstallText = "已导入 " + runtime.Variant.ToUpperInvariant() + " · " + runtime.Version;
            ShowToast("运行时已导入");
            RefreshRuntime();
            RefreshStatus();
            RefreshRecommendations();
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
            RuntimeInstallText = ex.Message;
        }
        finally
        {
            IsRuntimeInstalling = false;
        }
    }

    public async Task ImportRuntimeFolderAsync(string folder)
    {
        IsRuntimeInstalling = true;
        RuntimeInstallText = "正在验证运行时…";
        try
        {
            // Unlike the zip import, the folder import reports no progress. Only the variant is
            // shown once the import succeeds.
            var runtime = await Service.ImportRuntimeFolderAsync(folder);
            RuntimeInstallText = "已导入 " + runtime.Variant.ToUpperInvariant();
            ShowToast("运行时已导入");
            RefreshRuntime();
            RefreshStatus();
            RefreshRecommendations();
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
            RuntimeInstallText = ex.Message;
        }
        finally
        {
            IsRuntimeInstalling = false;
        }
    }

    // — 设置 —

    public async Task<bool> SaveSettingsAsync()
    {
        try
        {
            // The service writes the config first. The UI is then re-synced from it, so values
            // normalized during saving are what the user sees.
            await Service.SaveConfigAsync();
            SyncFromConfig();
            RefreshStatus();
            RefreshHardware();
            OnPropertyChanged(nameof(HfTokenState));
            OnPropertyChanged(nameof(HfTokenColor));
            OnPropertyChanged(nameof(HfEndpointText));
            ShowToast("设置已保存");
            // The boolean result lets callers such as ChangeModelsRootAsync roll back a changed
            // setting when saving throws.
            return true;
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
            return false;
        }
    }

    public bool SetHfToken(string? token)
    {
        // Returns the service's result. The token indicator is refreshed whether or not the token
        // was accepted.
        var ok = Service.SetHfToken(token);
        OnPropertyChanged(nameof(HfTokenState));
        OnPropertyChanged(nameof(HfTokenColor));
        return ok;
    }

    public void SetRuntimeVariant(string variant)
    {
        // Only changes the in-memory config. The new variant is used by later runtime plans and is
        // persisted by SaveSettingsAsync.
        Config.RuntimeVariant = variant;
        OnPropertyChanged(nameof(Config));
    }

    public void SetRuntimeSource(string source)
    {
        // The source is applied through the service. Raising Config lets bindings on config values
        // re-read the current setting.
        Service.SetRuntimeSource(source);
        OnPropertyChanged(nameof(Config));
    }

    public void NotifyExternalRootsChanged()
    {
        OnPropertyChanged(nameof(Config));
        OnPropertyChanged(nameof(ExternalRootsText));
        // Starts a forced library rescan without awaiting it. RefreshLibrarySafeAsync catches and
        // shows its own errors.
        _ = RefreshLibrarySafeAsync();
    }

    public async Task RemoveExternalRootAsync(string folder)
    {
        try
        {
            // Once the service has removed the folder, the model list and the recommendations are
            // rebuilt, because models from that folder drop out of both.
            await Service.RemoveExternalRootAsync(folder);
            OnPropertyChanged(nameof(Config));
            RefreshModels();
            RefreshRecommendations();
            ShowToast("已移除外接模型目录");
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    /// <summary>
    /// Wraps a forced rescan so it can be started without awaiting it. Failures become an error
    /// banner instead of being lost with the discarded task.
    /// </summary>
    private async Task RefreshLibrarySafeAsync()
    {
        try
        {
            await Service.RefreshLibraryAsync(force: true);
            RefreshModels();
            RefreshRecommendations();
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    // — 试聊 —

    private void ResetChat()
    {
        // A running reply is cancelled before the transcript is cleared. Its SendChatAsync still
        // finishes on its own assistant message, which is no longer in the list.
        _chatCts?.Cancel();
        ChatMessages.Clear();
        // Adds the greeting again, excluded from the context like the one created at construction.
        ChatMessages.Add(new ChatMessageVm { IsUser = false, Text = ChatGreeting, IncludeInContext = false });
        OnPropertyChanged(nameof(HasChatMessages));
        ChatUpdated?.Invoke(this, EventArgs.Empty);
    }

    private async Task SendChatAsync()
    {
        // The input is trimmed, so whitespace-only input sends nothing. The streaming check here
        // repeats the command predicate.
        var text = ChatInput.Trim();
        if (text.Length == 0 || IsChatStreaming) return;
        // If the server is not running, an error is shown and the input is kept, so the user can
        // start a model and send again.
        if (!Service.Server.IsRunning)
        {
            ShowError("本地模型尚未启动。请先在总览一键配置，或在模型库启动一个模型。");
            return;
        }

        // The input box is cleared before any message is added. Both bubbles then appear at once,
        // with the empty assistant bubble marked as streaming.
        ChatInput = string.Empty;
        var user = new ChatMessageVm { IsUser = true, Text = text };
        var assistant = new ChatMessageVm { IsUser = false, IsStreaming = true };
        ChatMessages.Add(user);
        ChatMessages.Add(assistant);
        OnPropertyChanged(nameof(HasChatMessages));
        ChatUpdated?.Invoke(this, EventArgs.Empty);

        // Builds the prompt from earlier context messages only. The greeting and the two new
        // bubbles are excluded, at most the last 16 remain, and the new user text is appended.
        // With 20 earlier context messages, the model receives 16 plus 1 turns.
        var history = ChatMessages
            .Where(m => m.IncludeInContext && !ReferenceEquals(m, assistant) && !ReferenceEquals(m, user))
            .TakeLast(16)
            .Select(m => new ChatTurn(m.IsUser ? "user" : "assistant", m.Text))
            .Append(new ChatTurn("user", text))
            .ToList();

        // Sets the streaming flag before the request starts, which disables sending and enables
        // the stop command.
        IsChatStreaming = true;
        _chatCts?.Dispose();
        _chatCts = new CancellationTokenSource();
        var started = Stopwatch.StartNew();
        try
        {
            var buffer = new StringBuilder();
            long lastNotify = 0;
            // Each chunk is appended to the buffer, and the assistant text is replaced with the
            // whole buffer, so the bubble always shows the complete reply so far.
            await foreach (var piece in Service.ChatStreamAsync(history, ct: _chatCts.Token))
            {
                buffer.Append(piece);
                assistant.Text = buffer.ToString();
                // Limits ChatUpdated to about one event per 60 ms of elapsed time. The text itself
                // is updated on every chunk, and the finally block sends one last event.
                if (started.ElapsedMilliseconds - lastNotify > 60)
                {
                    lastNotify = started.ElapsedMilliseconds;
                    ChatUpdated?.Invoke(this, EventArgs.Empty);
                }
            }
            // An empty stream that ends normally gets a placeholder instead of a blank bubble.
            if (buffer.Length == 0) assistant.Text = "（模型没有返回内容）";
        }
        catch (OperationCanceledException)
        {
            // Partial text received before stopping is kept. Only an empty reply gets the
            // "stopped" marker.
            if (assistant.Text.Length == 0) assistant.Text = "（已停止）";
        }
        catch (Exception ex)
        {
            // On any other failure, the partial text is replaced by an apology and the actual
            // message goes to the error banner.
            assistant.Text = "抱歉，本地模型暂时没有回应。";
            ShowError(ex.Message);
        }
        finally
        {
            // Always ends the streaming state and raises a final update, so the view shows the
            // finished text even when the last chunks fell inside the throttle window.
            assistant.IsStreaming = false;
            IsChatStreaming = false;
            ChatUpdated?.Invoke(this, EventArgs.Empty);
            // The source is disposed and cleared once the stream ends, so StopChatCommand and
            // ResetChat have nothing to cancel until the next send.
            _chatCts?.Dispose();
            _chatCts = null;
        }
    }

    // — 诊断与剪贴板 —

    private void CopyDiagnostics()
    {
        try
        {
            // Copies the service's diagnostics report. Clipboard errors are shown with a "copy
            // failed" prefix instead of being thrown to the caller.
            Clipboard.SetText(Service.BuildDiagnostics());
            ShowToast("诊断信息已复制");
        }
        catch (Exception ex)
        {
            ShowError("复制失败：" + ex.Message);
        }
    }

    private void CopyConnectionInfo()
    {
        try
        {
            // Serializes the loopback base URL, the fixed model id, the health URL and a note into
            // indented JSON. The API key comes from the endpoint when one exists and from
            // Service.ApiKey otherwise.
            var json = JsonSerializer.Serialize(new
            {
                baseUrl = ExternalBaseUrl,
                model = ExternalModelId,
                apiKey = Service.Endpoint?.ApiKey ?? Service.ApiKey,
                healthUrl = ExternalHealthUrl,
                remark = "仅本机回环地址可用；凭据请勿外传。",
            }, new JsonSerializerOptions { WriteIndented = true });
            Clipboard.SetText(json);
            ShowToast("连接信息已复制");
        }
        catch (Exception ex)
        {
            ShowError("复制失败：" + ex.Message);
        }
    }

    // — 通知 —

    public void ShowToast(string message, bool isError = false)
    {
        // A new toast always replaces the current one.
        ToastText = message;
        ToastIsError = isError;
        ToastVisible = true;
        _toastTimer.Stop();
        // Error toasts stay visible for 6 seconds and others for 4.5 seconds. The timer is stopped
        // before its interval changes, so the countdown restarts from zero.
        _toastTimer.Interval = TimeSpan.FromSeconds(isError ? 6 : 4.5);
        _toastTimer.Start();
    }

    public void ShowError(string message)
    {
        // A new error replaces the previous one and restarts the 12-second auto-dismiss timer.
        ErrorMessage = message;
        _errorTimer.Stop();
        _errorTimer.Start();
    }

    private void DismissError()
    {
        _errorTimer.Stop();
        ErrorMessage = string.Empty;
    }

    // — 服务事件 —

    private void OnServiceStatusChanged(object? sender, ServerStatus status)
    {
        // Posts the refresh to the UI dispatcher, whatever thread raised the event. The status
        // argument is ignored, because RefreshStatus reads a new snapshot, and commands are
        // re-queried because IsRunning appears in their predicates.
        _dispatcher.BeginInvoke(new Action(() =>
        {
            RefreshStatus();
            CommandManager.InvalidateRequerySuggested();
        }));
    }

    private void OnServiceLibraryChanged(object? sender, EventArgs e)
    {
        // Library changes affect both the model list and the recommendations, since
        // recommendations depend on what is installed.
        _dispatcher.BeginInvoke(new Action(() =>
        {
            RefreshModels();
            RefreshRecommendations();
        }));
    }

    /// <summary>
    /// Download changes are reconciled through RefreshDownloads on the UI thread.
    /// </summary>
    private void OnServiceDownloadsChanged(object? sender, EventArgs e) =>
        _dispatcher.BeginInvoke(new Action(RefreshDownloads));

    /// <summary>
    /// Toasts raised by the service keep their error flag, so service errors get the longer display
    /// time.
    /// </summary>
    private void OnServiceToast(object? sender, LocMindToast toast) =>
        _dispatcher.BeginInvoke(new Action(() => ShowToast(toast.Message, toast.IsError)));

    public void Dispose()
    {
        // Repeated calls do nothing after the first one.
        if (_disposed) return;
        _disposed = true;
        _toastTimer.Stop();
        _errorTimer.Stop();
        // Running operations are cancelled before the event handlers are removed. The token
        // sources are disposed only at the end.
        _provisionCts?.Cancel();
        _chatCts?.Cancel();
        _serverCts?.Cancel();
        // Removing the handlers releases this view model from the shared service, and no further
        // refreshes are posted to the dispatcher.
        Service.StatusChanged -= OnServiceStatusChanged;
        Service.LibraryChanged -= OnServiceLibraryChanged;
        Service.DownloadsChanged -= OnServiceDownloadsChanged;
        Service.Toast -= OnServiceToast;
        _provisionCts?.Dispose();
        _chatCts?.Dispose();
        _serverCts?.Dispose();
    }
}
