/*
 * Acts as one process-wide facade over hardware probing, runtime install, the model library,
 * downloads and the local llama-server process, so UI code talks only to this object. Most public
 * async methods first pass through InitializeAsync, which loads the saved config, rebuilds the
 * network clients, reads the API key, probes hardware, detects the runtime and scans the library,
 * in that order. Shared state lives in Config, Hardware, Runtime and Library. Operations that
 * change it save the config and raise events such as StatusChanged or LibraryChanged for the UI.
 * Three semaphores serialize initialization, library scans and one-click provisioning.
 * HuggingFaceClient, DownloadManager and RuntimeManager are torn down and rebuilt together when
 * the mirror endpoint or proxy changes.
 */
using BRINOTRO.LocMind.Hardware;
using BRINOTRO.LocMind.Models;
using BRINOTRO.LocMind.Persona;
using BRINOTRO.LocMind.Recommend;
using BRINOTRO.LocMind.Runtime;
using BRINOTRO.LocMind.Security;
using BRINOTRO.LocMind.Server;
using System.IO;
using System.Text;

namespace BRINOTRO.LocMind.Core;

/// <summary>
/// 本地服务门面：初始化、探测、模型库、运行时、下载与一键配置（UI 线程只调用这里的异步方法）
/// </summary>
public sealed class LocMindService
{
    /// <summary>
    /// Lazy&lt;T&gt; built with only a factory uses thread-safe execution-and-publication mode, so
    /// concurrent first accesses to Instance still create a single service.
    /// </summary>
    private static readonly Lazy<LocMindService> LazyInstance = new(() => new LocMindService());
    public static LocMindService Instance => LazyInstance.Value;

    /// <summary>
    /// Guards InitializeAsync so concurrent callers run the initialization body once; callers that
    /// were waiting then find _initialized already set.
    /// </summary>
    private readonly SemaphoreSlim _initGate = new(1, 1);
    /// <summary>
    /// Serializes library scans so two refreshes never run ModelLibrary.ScanAsync at once, and
    /// Library is replaced by one finished result at a time.
    /// </summary>
    private readonly SemaphoreSlim _scanGate = new(1, 1);
    /// <summary>
    /// Held for a whole one-click provisioning run; it is tried with a zero timeout, so a second
    /// concurrent request fails at once instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim _provisionGate = new(1, 1);
    private readonly ModelLibrary _library = new();
    /// <summary>
    /// Read outside the locks by IsInitialized and by the fast path of InitializeAsync, hence
    /// volatile so a write on one thread is seen on others.
    /// </summary>
    private volatile bool _initialized;
    private volatile bool _shutdown;
    /// <summary>
    /// Last "BaseUrl|Model" key reported through EndpointChanged; empty means nothing has been
    /// reported yet or the server was last seen not running.
    /// </summary>
    private string _lastEndpointKey = string.Empty;
    /// <summary>
    /// HfEndpoint and Proxy values the current network clients were built with; SaveConfigAsync
    /// compares the config against these to decide whether a rebuild is needed.
    /// </summary>
    private string _lastHfEndpoint = string.Empty;
    private string _lastProxy = string.Empty;
    /// <summary>
    /// Assigned by BuildNetworkLayer, which the constructor calls, so these are non-null from
    /// construction on; the null-forgiving initializer only satisfies nullable analysis.
    /// </summary>
    private HuggingFaceClient _hf = null!;
    private DownloadManager _downloads = null!;
    private RuntimeManager _runtimeManager = null!;

    private LocMindService()
    {
        // Defaults are used until InitializeAsync replaces them with the stored config, so the
        // network layer can be built before any file is read.
        Config = LocMindConfigStore.CreateDefault();
        BuildNetworkLayer();
        // Subscribed once for the singleton's lifetime; Server is never replaced, unlike the
        // network clients.
        Server.StatusChanged += OnServerStatusChanged;
        // Re-raises each server log line with this service as sender, so the UI only subscribes
        // here.
        Server.LogLine += (_, line) => LogLine?.Invoke(this, line);
        _lastHfEndpoint = Config.HfEndpoint;
        _lastProxy = Config.Proxy;
    }

    public LocMindConfig Config { get; private set; }
    public HardwareProfile? Hardware { get; private set; }
    public RuntimeInfo? Runtime { get; private set; }
    public ModelScanResult? Library { get; private set; }
    public LlamaServerManager Server { get; } = new();
    public HuggingFaceClient Hf => _hf;
    public DownloadManager Downloads => _downloads;
    public RuntimeManager RuntimeManager => _runtimeManager;

    public bool IsInitialized => _initialized;
    public string? InitError { get; private set; }
    public string ApiKey { get; private set; } = string.Empty;
    public LocMindEndpoint? Endpoint => Server.Endpoint;

    #region 事件

    public event EventHandler? Initialized;
    public event EventHandler<ServerStatus>? StatusChanged;
    public event EventHandler<LocMindEndpoint?>? EndpointChanged;
    public event EventHandler? LibraryChanged;
    public event EventHandler? DownloadsChanged;
    public event EventHandler<string>? LogLine;
    public event EventHandler<LocMindToast>? Toast;
    public event EventHandler? ConfigSaved;

    #endregion

    #region 初始化与刷新

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // Fast path without the semaphore; the repeated check after WaitAsync covers callers that
        // were waiting while another thread finished initializing.
        if (_initialized) return;
        await _initGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_initialized) return;
            LocMindPaths.Ensure();
            // The clients built in the constructor used default settings, so after loading the
            // real config the last-applied endpoint and proxy are updated and the clients rebuilt.
            Config = await LocMindConfigStore.LoadOrCreateAsync(ct).ConfigureAwait(false);
            _lastHfEndpoint = Config.HfEndpoint;
            _lastProxy = Config.Proxy;
            BuildNetworkLayer();
            ApiKey = SecretStore.GetOrCreateApiKey();
            // A probe failure does not abort initialization; a conservative profile is
            // substituted, so Hardware is assigned on both paths.
            try { Hardware = await HardwareProbe.ProbeAsync(false, Config.EffectiveModelsRoot, ct).ConfigureAwait(false); }
            catch (Exception hwEx)
            {
                LmLog.Warn("硬件探测失败，使用保守配置", hwEx);
                // Fallback example: with 16 logical processors this reports 8 cores, 16 threads, 8
                // GiB RAM total and 4 GiB available; the disk root comes from the models root, or
                // "C:\" when it has none.
                Hardware = new HardwareProfile { CpuName = "未知 CPU", Cores = Math.Max(1, Environment.ProcessorCount / 2), Threads = Environment.ProcessorCount, RamTotalBytes = 8L * 1024 * 1024 * 1024, RamAvailableBytes = 4L * 1024 * 1024 * 1024, DiskRoot = Path.GetPathRoot(Config.EffectiveModelsRoot) ?? "C:\\" };
            }
            // Only detects a runtime already under RuntimeHome; nothing is downloaded here, and a
            // null Runtime is a valid result.
            Runtime = RuntimeManager.DetectInstalled(Config.RuntimeHome);
            await RefreshLibraryCoreAsync(false, ct).ConfigureAwait(false);
            // Set only after the library scan succeeded; if any earlier step throws, _initialized
            // stays false and the next EnsureInitializedAsync call runs the whole sequence again.
            _initialized = true;
            InitError = null;
            LmLog.Info($"LocalMind 初始化完成 | Runtime={(Runtime == null ? "未安装" : Runtime.Variant + " " + Runtime.Version)} | Models={Library?.Models.Count ?? 0}");
            RaiseStatus();
            // Subscriber exceptions are swallowed so a failing handler cannot turn a completed
            // initialization into a failure.
            try { Initialized?.Invoke(this, EventArgs.Empty); } catch { }
        }
        catch (Exception ex)
        {
            // InitError keeps the message for the UI while the exception is still rethrown to the
            // caller.
            InitError = ex.Message;
            LmLog.Error("LocalMind 初始化失败", ex);
            throw;
        }
        finally { _initGate.Release(); }
    }

    private async Task EnsureInitializedAsync(CancellationToken ct)
    {
        // Lets public operations run before explicit initialization; an initialization exception
        // propagates to that operation's caller.
        if (!_initialized) await InitializeAsync(ct).ConfigureAwait(false);
    }

    /// <summary>按当前配置重建网络组件（代理/镜像变更时调用；会先清理旧实例）</summary>
    private void BuildNetworkLayer()
    {
        try
        {
            // The old DownloadManager's handlers are detached before disposal, so it cannot raise
            // DownloadsChanged or toasts through this service afterward. Everything here is
            // null-checked because the first call, from the constructor, finds no previous
            // instances.
            if (_downloads != null)
            {
                _downloads.ItemAdded -= OnDownloadEvent;
                _downloads.ItemChanged -= OnDownloadEvent;
                _downloads.ItemCompleted -= OnDownloadCompleted;
                _downloads.Dispose();
            }
            _hf?.Dispose();
            _runtimeManager?.Dispose();
        }
        catch (Exception ex) { LmLog.Warn("重建网络层时清理旧资源失败", ex); }

        // The token is not read here; the client receives the SecretStore.GetHfToken method itself
        // instead of a captured value.
        _hf = new HuggingFaceClient(Config.HfEndpoint, Config.Proxy, SecretStore.GetHfToken);
        // The download manager gets a lambda that reads Config.HfEndpoint on each call, while the
        // proxy is a value captured now, so a proxy change needs this rebuild.
        _downloads = new DownloadManager(() => Config.HfEndpoint, Config.Proxy, SecretStore.GetHfToken);
        _downloads.ItemAdded += OnDownloadEvent;
        _downloads.ItemChanged += OnDownloadEvent;
        _downloads.ItemCompleted += OnDownloadCompleted;
        // RuntimeManager receives the new DownloadManager instance, so it has to be rebuilt
        // together with it.
        _runtimeManager = new RuntimeManager(Config.Proxy, _downloads, Config.RuntimeSource);
    }

    private void OnDownloadEvent(object? sender, DownloadItem item)
    {
        try { DownloadsChanged?.Invoke(this, EventArgs.Empty); } catch { }
    }

    private void OnDownloadCompleted(object? sender, DownloadItem item)
    {
        try { DownloadsChanged?.Invoke(this, EventArgs.Empty); } catch { }
        // A toast appears only for model downloads that completed; runtime downloads and failures
        // only trigger DownloadsChanged.
        if (item.Kind == DownloadKind.Model && item.Status == DownloadStatus.Completed)
            Toast?.Invoke(this, new LocMindToast($"{item.DisplayName} 下载完成，可在模型库中启动", false));
    }

    private void OnServerStatusChanged(object? sender, ServerStatus status)
    {
        // Status is recomputed through GetStatus rather than forwarding the server's raw value, so
        // RuntimeMissing and Stopped are reported the same way everywhere.
        var st = GetStatus();
        try { StatusChanged?.Invoke(this, st); } catch { }
        var ep = st.IsRunning ? Server.Endpoint : null;
        // Example: a running server serving model "m" gives "<BaseUrl>|m". Stopping gives an empty
        // key, so EndpointChanged fires once with null and not again on later stopped statuses.
        var key = ep == null ? string.Empty : ep.BaseUrl + "|" + ep.Model;
        if (key != _lastEndpointKey)
        {
            _lastEndpointKey = key;
            try { EndpointChanged?.Invoke(this, ep); } catch { }
        }
    }

    public ServerStatus GetStatus()
    {
        var raw = Server.GetStatus();
        // The server only knows it has no model loaded. In that case the state is refined: no
        // runtime gives RuntimeMissing, a remembered last model gives Stopped, and otherwise
        // ModelMissing stands. Every other raw state is returned unchanged.
        if (raw.State != LocMindState.ModelMissing) return raw;
        // In the returned copy, runtime version and variant come from the detected runtime when
        // one exists, otherwise from what the server reported.
        var state = Runtime == null ? LocMindState.RuntimeMissing
            : string.IsNullOrWhiteSpace(Config.LastModelPath) ? LocMindState.ModelMissing : LocMindState.Stopped;
        return new ServerStatus
        {
            State = state,
            Port = raw.Port,
            ModelPath = raw.ModelPath,
            ModelName = raw.ModelName,
            Pid = raw.Pid,
            StartedAt = raw.StartedAt,
            ErrorCode = raw.ErrorCode,
            ErrorMessage = raw.ErrorMessage,
            RuntimeVersion = Runtime?.Version ?? raw.RuntimeVersion,
            RuntimeVariant = Runtime?.Variant ?? raw.RuntimeVariant,
            RecentLogs = raw.RecentLogs
        };
    }

    private void RaiseStatus()
    {
        try { StatusChanged?.Invoke(this, GetStatus()); } catch { }
    }

    public async Task<HardwareProfile> RefreshHardwareAsync(bool force = true, CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        // The force flag goes straight to the probe; it defaults to true for this explicit
        // refresh, while initialization passes false.
        Hardware = await HardwareProbe.ProbeAsync(force, Config.EffectiveModelsRoot, ct).ConfigureAwait(false);
        RaiseStatus();
        return Hardware;
    }

    public async Task<ModelScanResult> RefreshLibraryAsync(bool force = false, CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        return await RefreshLibraryCoreAsync(force, ct).ConfigureAwait(false);
    }

    private async Task<ModelScanResult> RefreshLibraryCoreAsync(bool force, CancellationToken ct)
    {
        await _scanGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Scans the managed models root and every configured external root; force is passed
            // through to ModelLibrary.
            var result = await _library.ScanAsync(Config.EffectiveModelsRoot, Config.ExternalRoots, force, ct).ConfigureAwait(false);
            // Library is replaced and LibraryChanged raised only on success; a failed scan keeps
            // the previous result, and the semaphore is still released.
            Library = result;
            try { LibraryChanged?.Invoke(this, EventArgs.Empty); } catch { }
            return result;
        }
        finally { _scanGate.Release(); }
    }

    #endregion

    #region 推荐

    public IReadOnlyList<CatalogRecommendation> GetRecommendations(RecommendationGoal goal, int top = 3)
    {
        // Without a hardware profile nothing can be scored, so an empty list is returned rather
        // than null.
        if (Hardware == null) return Array.Empty<CatalogRecommendation>();
        // With an installed runtime, only the "cuda" and "vulkan" variants count as GPU. Without
        // one, the probe's recommendation decides. Example: no runtime and a recommendation of
        // "vulkan" gives true.
        var gpuRuntime = Runtime != null
            ? Runtime.Variant is "cuda" or "vulkan"
            : Hardware.RecommendedRuntime != "cpu";
        // Only the paths of startable models are passed as the installed set.
        var installed = Library?.Models.Where(m => m.CanStart).Select(m => m.Path) ?? Enumerable.Empty<string>();
        return RecommendationEngine.Recommend(Hardware, goal, gpuRuntime, Config.ContextSize, installed, top);
    }

    /// <summary>已安装模型中最适合当前配置的一个</summary>
    public InstalledModel? GetBestInstalledModel()
    {
        if (Hardware == null) return null;
        var candidates = Library?.Models.Where(m => m.CanStart).ToList();
        if (candidates == null || candidates.Count == 0) return null;
        var gpuRuntime = Runtime != null
            ? Runtime.Variant is "cuda" or "vulkan"
            : Hardware.RecommendedRuntime != "cpu";
        // Each candidate is scored 78% on hardware fit and 22% on size. Models whose fit level is
        // Balanced or better rank ahead of all others whatever their score, and within each group
        // the highest score wins.
        return candidates
            .Select(m =>
            {
                var q = ModelMetrics.DetectQuant(m.FileName);
                // The context used for the fit check is the configured size, capped by the model's
                // own context, with a floor of 1024. Config 8192 with a 4096 model gives 4096;
                // config 8192 with a model reporting 0 gives 1024.
                var fit = ModelMetrics.AssessFit(Hardware, m.SizeBytes, m.ParamsB, q,
                    Math.Min(Config.ContextSize, Math.Max(1024, m.ContextLength)), m.BlockCount, gpuRuntime);
                // Worked score: fit score 0.9 on a 4B model gives 0.9×0.78 + 0.5×0.22 = 0.812; any
                // model of 8B or more earns the full 0.22 size bonus.
                var score = fit.Score * 0.78 + Math.Min(1.0, m.ParamsB / 8.0) * 0.22;
                return (Model: m, Fit: fit, Score: score);
            })
            .OrderByDescending(x => x.Fit.Level >= FitLevel.Balanced)
            .ThenByDescending(x => x.Score)
            .Select(x => x.Model)
            .FirstOrDefault();
    }

    /// <summary>
    /// Case-insensitive path match; returns null both when no model matches and when no scan has
    /// completed yet.
    /// </summary>
    public InstalledModel? FindInstalled(string path)
        => Library?.Models.FirstOrDefault(m => m.Path.Equals(path, StringComparison.OrdinalIgnoreCase));

    #endregion

    #region 一键配置

    /// <summary>
    /// 一键配置：探测 → 下载并安装适配运行时 → 选推荐模型（下载或用已安装）→ 启动本地服务
    /// </summary>
    public async Task<ProvisionResult> OneClickProvisionAsync(string? catalogModelId,
        IProgress<ProvisionProgress>? progress = null, CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        // WaitAsync(0) returns false at once if provisioning is already running, giving a failed
        // result with code LM-B001 instead of an exception. No release happens on that path
        // because the finally block is only entered after the semaphore is acquired.
        if (!await _provisionGate.WaitAsync(0, ct).ConfigureAwait(false))
            return new ProvisionResult(false, "已有一键配置任务正在进行", null, null, "LM-B001");
        try
        {
            // Enabled is set in memory here and persisted only when a later step saves the config,
            // such as after the model starts.
            Config.Enabled = true;
            // 1) 硬件
            progress?.Report(new ProvisionProgress(2, "硬件", "正在读取本机硬件配置…"));
            // 2) 运行时
            if (Runtime == null || !Runtime.IsUsable)
            {
                progress?.Report(new ProvisionProgress(5, "运行时", "选择匹配的推理运行时…"));
                // Only entered when no usable runtime exists. Hardware is non-null here because
                // initialization assigns it on both probe outcomes.
                var rel = await RuntimeManager.GetLatestReleaseAsync(false, ct).ConfigureAwait(false);
                var plan = RuntimeManager.ChoosePlan(rel, Hardware!, Config.RuntimeVariant);
                // Runtime progress fills the 5–35 band: a Percent of 50 reports 5 + 15 = 20, and
                // 100 reports 35, matching the next fixed step.
                var rp = new Progress<RuntimeProgress>(p =>
                    progress?.Report(new ProvisionProgress(5 + p.Percent * 0.30, "运行时", p.Message)));
                // Only the in-memory Runtime is updated here; InstallRuntimeAsync is the path that
                // also records variant and home in the config.
                Runtime = await RuntimeManager.DownloadAndInstallAsync(rel, plan, rp, ct).ConfigureAwait(false);
                progress?.Report(new ProvisionProgress(35, "运行时", $"运行时已就绪（{Runtime!.Variant.ToUpperInvariant()}）"));
            }
            else progress?.Report(new ProvisionProgress(35, "运行时", $"运行时已就绪（{Runtime.Variant.ToUpperInvariant()}）"));
            // 3) 模型：优先已安装的推荐模型，否则下载推荐模型
            CatalogEntry? entry = catalogModelId == null ? null : ModelCatalog.Find(catalogModelId);
            // With a catalog entry, an installed model counts only if it is startable and its
            // SourceRepo equals the entry's repo, ignoring case. With no id, or an id the catalog
            // does not know, the best startable installed model is used.
            var installed = entry == null ? GetBestInstalledModel() : Library?.Models.FirstOrDefault(m => m.CanStart && string.Equals(m.SourceRepo, entry.Repo, StringComparison.OrdinalIgnoreCase));
            if (installed == null && entry == null && catalogModelId == "installed")
                installed = GetBestInstalledModel();
            if (installed == null)
            {
                if (entry == null)
                {
                    // Nothing installed and no catalog entry, so the top Companion recommendation
                    // is taken. With no hardware profile or no suitable entry this stays null, and
                    // provisioning ends with a failed result rather than an exception.
                    var best = GetRecommendations(RecommendationGoal.Companion, 1).FirstOrDefault();
                    entry = best?.Entry;
                }
                if (entry == null)
                    return new ProvisionResult(false, "没有找到适合当前设备的模型，请改用云端对话或手动导入模型", null, null, "LM-Q001");
                progress?.Report(new ProvisionProgress(38, "模型", $"解析 {entry.DisplayName}…"));
                // Picks the GGUF file in the repository that matches the entry's preferred
                // quantization; an HfApiException here is caught below and mapped to an error
                // code.
                var file = await Hf.ResolveGgufAsync(entry.Repo, entry.PreferredQuant, ct).ConfigureAwait(false);
                // Model download progress fills the 40–88 band: 50% reports 40 + 24 = 64.
                var dlProg = new Progress<double>(p =>
                    progress?.Report(new ProvisionProgress(40 + p * 0.48, "模型", $"下载 {entry.DisplayName}（{file.SizeText}）")));
                installed = await DownloadAndRegisterAsync(file, entry, dlProg, ct).ConfigureAwait(false);
            }
            // 4) 启动
            progress?.Report(new ProvisionProgress(92, "启动", "正在加载模型，这一步可能需要几十秒…"));
            // Only reached with a model in hand, either found installed or just downloaded and
            // registered.
            await StartModelCoreAsync(installed, ct).ConfigureAwait(false);
            progress?.Report(new ProvisionProgress(100, "完成", "本地模型已就绪"));
            return new ProvisionResult(true, $"本地模型已就绪：{installed.DisplayName}", installed.Path, Endpoint);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            LmLog.Error("一键配置失败", ex);
            // Cancellation requested through ct is rethrown by the filter above. Any other
            // failure, including a cancellation not caused by ct, is logged and returned as a
            // failed result whose code comes from ClassifyError.
            return new ProvisionResult(false, ex.Message, null, null, ClassifyError(ex));
        }
        finally { _provisionGate.Release(); }
    }

    /// <summary>探测 → 获取最新运行时版本 → 推荐打包版本（不安装）</summary>
    public async Task<(RuntimeRelease Release, RuntimePlan Plan)> GetRuntimePlanAsync(
        string? preferredVariant = null, bool force = false, CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        var rel = await RuntimeManager.GetLatestReleaseAsync(force, ct).ConfigureAwait(false);
        // Uses the same plan selection as provisioning, but an explicit variant overrides the
        // configured one, and nothing is installed.
        var plan = RuntimeManager.ChoosePlan(rel, Hardware!, preferredVariant ?? Config.RuntimeVariant);
        return (rel, plan);
    }

    /// <summary>安装指定版本的运行时包（仅运行时，不加载模型）</summary>
    public async Task<RuntimeInfo> InstallRuntimeAsync(RuntimeRelease release, RuntimePlan plan,
        IProgress<RuntimeProgress>? progress = null, CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        Runtime = await RuntimeManager.DownloadAndInstallAsync(release, plan, progress, ct).ConfigureAwait(false);
        // The chosen variant and install location are saved, so the next InitializeAsync detects
        // this runtime under RuntimeHome.
        Config.RuntimeVariant = plan.Variant;
        Config.RuntimeHome = Runtime.Home;
        await SaveConfigAsync(ct).ConfigureAwait(false);
        RaiseStatus();
        return Runtime;
    }

    /// <summary>导入运行时 zip，并刷新当前运行时状态</summary>
    public async Task<RuntimeInfo> ImportRuntimeZipAsync(string zipPath,
        IProgress<RuntimeProgress>? progress = null, CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        var info = await RuntimeManager.ImportZipAsync(zipPath, progress, ct).ConfigureAwait(false);
        Runtime = info;
        // The import location becomes RuntimeHome and is saved, so later starts detect the
        // imported runtime; status is raised because a RuntimeMissing state may now change.
        Config.RuntimeHome = info.Home;
        await SaveConfigAsync(ct).ConfigureAwait(false);
        RaiseStatus();
        return info;
    }

    /// <summary>导入已解压的运行时文件夹（可不是安装包）</summary>
    public async Task<RuntimeInfo> ImportRuntimeFolderAsync(string folder, CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        var info = await RuntimeManager.ImportFolderAsync(folder, ct).ConfigureAwait(false);
        Runtime = info;
        // Same persistence as the zip import: the folder becomes RuntimeHome before status is
        // raised.
        Config.RuntimeHome = info.Home;
        await SaveConfigAsync(ct).ConfigureAwait(false);
        RaiseStatus();
        return info;
    }

    public async Task<RuntimeInfo?> RefreshRuntimeAsync(CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        // Re-detects only under the configured RuntimeHome; a null result clears Runtime, which
        // GetStatus reports as RuntimeMissing when the server has no model.
        Runtime = RuntimeManager.DetectInstalled(Config.RuntimeHome);
        RaiseStatus();
        return Runtime;
    }

    /// <summary>检测运行时是否有新版本</summary>
    public async Task<RuntimeUpdateCheck> CheckRuntimeUpdateAsync(CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        // Passes force as true so the latest release is fetched anew. With no installed runtime,
        // isNewer is false even though a tag is returned.
        var rel = await RuntimeManager.GetLatestReleaseAsync(true, ct).ConfigureAwait(false);
        var current = Runtime?.Version ?? string.Empty;
        var isNewer = Runtime != null && IsNewerTag(rel.Tag, current);
        return new RuntimeUpdateCheck(isNewer, rel.Tag, current, rel.Name);
    }

    private static bool IsNewerTag(string latest, string current)
    {
        static int BuildNumber(string tag)
        {
            // Takes the first run of digits after any leading non-digits: "b4120" gives 4120,
            // "v12.3" gives 12, and a tag without digits gives "", which parses to 0. A digit run
            // too long for int also gives 0.
            var digits = new string(tag.SkipWhile(c => !char.IsDigit(c)).TakeWhile(char.IsDigit).ToArray());
            return int.TryParse(digits, out var n) ? n : 0;
        }
        var l = BuildNumber(latest);
        var c = BuildNumber(current);
        // If either tag has no usable number, any non-blank latest tag that differs from the
        // current one, ignoring case, counts as newer. Example: latest "b4120" and current ""
        // gives true.
        if (l == 0 || c == 0) return !string.IsNullOrWhiteSpace(latest) && !latest.Equals(current, StringComparison.OrdinalIgnoreCase);
        // Example: "b4120" against "b4099" compares 4120 > 4099 and reports an update.
        return l > c;
    }

    public async Task<RuntimeInfo> ImportRuntimeExeAsync(string exePath, CancellationToken ct = default)
    {
        // Checked before initialization and import, so a wrong selection fails with a specific
        // message; the import then takes the whole containing folder, not just the exe.
        if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
            throw new FileNotFoundException("找不到 llama-server.exe", exePath);
        if (!string.Equals(Path.GetFileName(exePath), "llama-server.exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("请选择 llama-server.exe 文件");
        return await ImportRuntimeFolderAsync(Path.GetDirectoryName(exePath)!, ct).ConfigureAwait(false);
    }

    #endregion

    #region 模型安装 / 导入 / 管理

    public async Task<InstalledModel> InstallModelAsync(string repo, string preferredQuant = "Q4_K_M",
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        // The repo id is validated before any network call. The catalog entry, if found, only
        // supplies display name, license and parameter count for the sidecar.
        if (!SafeHttp.IsValidRepoId(repo)) throw new HfApiException("仓库格式应为 作者/仓库", 0, null);
        var entry = ModelCatalog.All.FirstOrDefault(e => e.Repo.Equals(repo, StringComparison.OrdinalIgnoreCase));
        var file = await Hf.ResolveGgufAsync(repo, preferredQuant, ct).ConfigureAwait(false);
        // If the resolved file already exists in the models root and the library lists it, that
        // model is returned without downloading. Otherwise DownloadAndRegisterAsync still skips
        // the transfer for an existing file but writes its sidecar again.
        var existingPath = Path.Combine(Config.EffectiveModelsRoot, LocMindPaths.SafeFileName(file.FileName));
        if (File.Exists(existingPath))
        {
            var scan = await RefreshLibraryAsync(false, ct).ConfigureAwait(false);
            var found = scan.Models.FirstOrDefault(m => m.Path.Equals(existingPath, StringComparison.OrdinalIgnoreCase));
            if (found != null) return found;
        }
        return await DownloadAndRegisterAsync(file, entry, progress, ct).ConfigureAwait(false);
    }

    private async Task<InstalledModel> DownloadAndRegisterAsync(HfGgufFile file, CatalogEntry? entry,
        IProgress<double>? progress, CancellationToken ct)
    {
        // The destination is built from a sanitized file name and must still lie under the models
        // root, otherwise nothing is downloaded.
        Directory.CreateDirectory(Config.EffectiveModelsRoot);
        var destPath = Path.Combine(Config.EffectiveModelsRoot, LocMindPaths.SafeFileName(file.FileName));
        if (!LocMindPaths.IsUnder(destPath, Config.EffectiveModelsRoot))
            throw new InvalidOperationException("模型目标路径非法");
        // Downloads only when the file is absent; the second existence check covers a download
        // that finished without producing the expected file name.
        if (!File.Exists(destPath))
        {
            var item = Downloads.EnqueueModel(file, Config.EffectiveModelsRoot);
            await WaitDownloadAsync(item, progress, ct).ConfigureAwait(false);
        }
        if (!File.Exists(destPath)) throw new IOException("下载完成后未找到模型文件");
        // Sidecar metadata prefers the catalog's display name and parameter count, and prefers the
        // file's license over the catalog's when it is non-blank.
        ModelLibrary.WriteSidecar(destPath, new ModelLibrary.Sidecar
        {
            DisplayName = entry?.DisplayName ?? file.DisplayName,
            SourceRepo = file.Repo,
            License = string.IsNullOrWhiteSpace(file.License) ? entry?.License : file.License,
            DownloadedAt = DateTime.Now,
            Quant = file.Quant,
            ParamsB = entry?.ParamsB
        });
        progress?.Report(100);
        // A fresh scan picks up the new file and its sidecar; if the scan still does not list it,
        // a model is built directly from the file.
        var scanned = await RefreshLibraryAsync(false, ct).ConfigureAwait(false);
        return scanned.Models.FirstOrDefault(m => m.Path.Equals(destPath, StringComparison.OrdinalIgnoreCase))
               ?? BuildFallbackModel(destPath, file, entry);
    }

    /// <summary>
    /// Polls the item's Status every 250 ms instead of awaiting an event; progress uses the same
    /// 0–100 scale that callers map into their own bands.
    /// </summary>
    private static async Task WaitDownloadAsync(DownloadItem item, IProgress<double>? progress, CancellationToken ct)
    {
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            switch (item.Status)
            {
                case DownloadStatus.Completed:
                    progress?.Report(100);
                    return;
                case DownloadStatus.Failed:
                    throw new IOException(item.Error ?? "模型下载失败");
                case DownloadStatus.Canceled:
                    throw new InvalidOperationException("下载已取消");
                // A paused download ends this wait as well: the caller gets an exception and must
                // retry after resuming it on the downloads page.
                case DownloadStatus.Paused:
                    throw new InvalidOperationException("下载已暂停，可在下载页继续后重试");
            }
            progress?.Report(item.Progress);
            // Task.Delay with ct ends the wait with a cancellation exception as soon as
            // cancellation is requested, without waiting for the next poll.
            await Task.Delay(250, ct).ConfigureAwait(false);
        }
    }

    private static InstalledModel BuildFallbackModel(string path, HfGgufFile file, CatalogEntry? entry)
    {
        var fi = new FileInfo(path);
        // Reads GGUF metadata from the file itself; a missing context length or block count falls
        // back to 4096 and 32.
        var meta = GgufReader.Read(path);
        var quant = ModelMetrics.DetectQuant(fi.Name, meta.FileType);
        // The parameter count comes from the catalog entry, then from the file name, and is 0 when
        // neither has it; a 0 earns no size bonus in GetBestInstalledModel.
        var paramsB = entry?.ParamsB ?? (ModelMetrics.ParseParamsB(fi.Name) ?? 0);
        // The Id is the first 16 hex digits of a new GUID, so each call gives a fallback model a
        // different Id.
        return new InstalledModel
        {
            Id = Guid.NewGuid().ToString("N")[..16],
            Path = path,
            FileName = fi.Name,
            DisplayName = entry?.DisplayName ?? file.DisplayName,
            SizeBytes = fi.Length,
            Quant = quant.Key,
            ParamsB = paramsB,
            ContextLength = meta.ContextLength ?? 4096,
            BlockCount = meta.BlockCount ?? 32,
            Architecture = meta.Architecture ?? string.Empty,
            SourceRepo = file.Repo,
            License = file.License,
            ModifiedUtc = fi.LastWriteTimeUtc
        };
    }

    public async Task<IReadOnlyList<InstalledModel>> ImportModelFolderAsync(string folder, bool copyIntoLibrary,
        IProgress<ImportProgress>? progress = null, CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        var models = await _library.ImportFolderAsync(folder, copyIntoLibrary, Config.EffectiveModelsRoot, progress, ct).ConfigureAwait(false);
        // When files stay in place, the source folder is added once, ignoring case, as an external
        // root so later scans keep finding them; the forced rescan then includes them.
        if (!copyIntoLibrary && !Config.ExternalRoots.Any(r => r.Equals(folder, StringComparison.OrdinalIgnoreCase)))
        {
            Config.ExternalRoots.Add(folder);
            await SaveConfigAsync(ct).ConfigureAwait(false);
        }
        await RefreshLibraryAsync(true, ct).ConfigureAwait(false);
        return models;
    }

    public async Task AddExternalRootAsync(string folder, CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        // The path is expanded before checking and storing, so the stored root is the expanded
        // form. An existing entry means no save and no rescan.
        var full = LocMindPaths.Expand(folder);
        if (!Directory.Exists(full)) throw new DirectoryNotFoundException("文件夹不存在");
        if (!Config.ExternalRoots.Any(r => r.Equals(full, StringComparison.OrdinalIgnoreCase)))
        {
            Config.ExternalRoots.Add(full);
            await SaveConfigAsync(ct).ConfigureAwait(false);
            await RefreshLibraryAsync(true, ct).ConfigureAwait(false);
        }
    }

    public async Task RemoveExternalRootAsync(string folder, CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        // Removes every entry equal to the given text ignoring case, then saves and rescans even
        // when nothing matched.
        Config.ExternalRoots.RemoveAll(r => r.Equals(folder, StringComparison.OrdinalIgnoreCase));
        await SaveConfigAsync(ct).ConfigureAwait(false);
        await RefreshLibraryAsync(true, ct).ConfigureAwait(false);
    }

    public async Task DeleteModelAsync(InstalledModel model, CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        // Models from external roots are rejected; only files inside the managed library are
        // deleted here.
        if (model.IsExternal) throw new InvalidOperationException("外部目录中的模型请直接在资源管理器中删除");
        // The running server is stopped first when it was last started with this model, before its
        // file is deleted.
        if (Server.IsRunning && string.Equals(Config.LastModelPath, model.Path, StringComparison.OrdinalIgnoreCase))
            await Server.StopAsync(ct).ConfigureAwait(false);
        await _library.DeleteModelAsync(model, Config.EffectiveModelsRoot, ct).ConfigureAwait(false);
        // Clearing LastModelPath keeps TryAutoStartAsync and RestartServerAsync from targeting the
        // deleted file.
        if (string.Equals(Config.LastModelPath, model.Path, StringComparison.OrdinalIgnoreCase))
        {
            Config.LastModelPath = null;
            await SaveConfigAsync(ct).ConfigureAwait(false);
        }
        await RefreshLibraryAsync(true, ct).ConfigureAwait(false);
    }

    #endregion

    #region 服务控制

    public async Task<LocMindEndpoint> StartModelAsync(InstalledModel model, CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        // AvailabilityText becomes the error message, so the UI can show why the model cannot
        // start.
        if (!model.CanStart) throw new InvalidOperationException(model.AvailabilityText);
        await StartModelCoreAsync(model, ct).ConfigureAwait(false);
        return Endpoint ?? throw new InvalidOperationException("本地服务未返回端点");
    }

    private async Task StartModelCoreAsync(InstalledModel model, CancellationToken ct)
    {
        if (Runtime == null || !Runtime.IsUsable) throw new InvalidOperationException("尚未安装推理运行时，请先下载或导入 llama.cpp");
        if (Hardware == null) throw new InvalidOperationException("尚未完成硬件探测");
        // Reuses the key loaded at initialization and reads SecretStore again only if that key is
        // blank.
        var key = string.IsNullOrWhiteSpace(ApiKey) ? SecretStore.GetOrCreateApiKey() : ApiKey;
        ApiKey = key;
        Config.Enabled = true;
        await Server.StartAsync(model.Path, Runtime, Hardware, Config, key, model.DisplayName, ct).ConfigureAwait(false);
        // LastModelPath and Enabled are saved only after StartAsync returns; a failed start leaves
        // the previously saved model in place.
        Config.LastModelPath = model.Path;
        await SaveConfigAsync(ct).ConfigureAwait(false);
    }

    public async Task StopServerAsync(CancellationToken ct = default)
    {
        // Does not wait for initialization and keeps LastModelPath, so a later restart or auto
        // start can bring the same model back.
        await Server.StopAsync(ct).ConfigureAwait(false);
    }

    public async Task<LocMindEndpoint> RestartServerAsync(CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        if (Runtime == null || !Runtime.IsUsable) throw new InvalidOperationException("推理运行时不可用");
        if (Hardware == null) throw new InvalidOperationException("尚未完成硬件探测");
        // Prefers the last started model. If that path is set but no longer in the library, the
        // restart fails rather than picking another model. With no remembered path, the best
        // installed model is used.
        InstalledModel? model = string.IsNullOrWhiteSpace(Config.LastModelPath)
            ? GetBestInstalledModel()
            : FindInstalled(Config.LastModelPath);
        if (model == null || !model.CanStart) throw new InvalidOperationException("请先在模型库中选择并启动一个模型");
        await Server.RestartAsync(model.Path, Runtime, Hardware, Config, ApiKey, model.DisplayName, ct).ConfigureAwait(false);
        return Endpoint ?? throw new InvalidOperationException("本地服务未返回端点");
    }

    /// <summary>应用启动时：运行时与模型就绪则后台拉起（不下载任何东西）</summary>
    public async Task<ProvisionResult> TryAutoStartAsync(CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);
        // Checks run in a fixed order, and each returns a reason instead of throwing: disabled,
        // already running, no model chosen, no runtime, file gone.
        if (!Config.Enabled || !Config.AutoStartServer) return new ProvisionResult(false, "自动启动已关闭");
        if (Server.IsRunning) return new ProvisionResult(true, "本地模型已在运行", Config.LastModelPath, Endpoint);
        if (string.IsNullOrWhiteSpace(Config.LastModelPath)) return new ProvisionResult(false, "尚未选择模型");
        if (Runtime == null || !Runtime.IsUsable) return new ProvisionResult(false, "尚未安装推理运行时");
        if (!File.Exists(Config.LastModelPath)) return new ProvisionResult(false, "上次使用的模型文件已不存在");
        // A remembered file that the library does not list is still started, using a model built
        // from the file with its name as display name.
        var model = FindInstalled(Config.LastModelPath) ?? BuildFallbackModel(Config.LastModelPath,
            new HfGgufFile { FileName = Path.GetFileName(Config.LastModelPath), DisplayName = Path.GetFileNameWithoutExtension(Config.LastModelPath) }, null);
        try
        {
            await StartModelCoreAsync(model, ct).ConfigureAwait(false);
            return new ProvisionResult(true, "本地模型已在后台恢复", model.Path, Endpoint);
        }
        catch (Exception ex)
        {
            LmLog.Warn("自动启动本地模型失败", ex);
            return new ProvisionResult(false, ex.Message, null, null, ClassifyError(ex));
        }
    }

    #endregion

    #region 本地推理对话（给 UI 的流式能力）

    /// <summary>用当前本地服务流式问答（基于正在运行的 llama-server）</summary>
    public async IAsyncEnumerable<string> ChatStreamAsync(IReadOnlyList<ChatTurn> messages, string? systemPrompt = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        var ep = Endpoint ?? throw new InvalidOperationException("本地模型尚未启动");
        var full = new List<ChatTurn>();
        // A non-blank systemPrompt wins; otherwise the prompt is built from the configured persona
        // and custom prompt, and a blank result adds no system turn.
        var sys = string.IsNullOrWhiteSpace(systemPrompt)
            ? PersonaPresets.BuildSystemPrompt(Config.Persona, Config.CustomSystemPrompt)
            : systemPrompt;
        if (!string.IsNullOrWhiteSpace(sys)) full.Add(new ChatTurn("system", sys));
        full.AddRange(messages);
        // Sampling settings are read from Config at call time, so ApplyPersonaAsync changes apply
        // to the next request.
        await foreach (var token in Server.ChatStreamAsync(ep, full, Config.Temperature, Config.TopP, Config.MaxTokens, ct).ConfigureAwait(false))
            yield return token;
    }

    /// <summary>本地推理一次性回复（组装全部 token）</summary>
    public async Task<string> ChatCompleteAsync(IReadOnlyList<ChatTurn> messages, string? systemPrompt = null,
        CancellationToken ct = default)
    {
        var sb = new StringBuilder();
        // Collects the whole stream; cancellation or an error mid-stream throws and discards the
        // partial text.
        await foreach (var t in ChatStreamAsync(messages, systemPrompt, ct).ConfigureAwait(false)) sb.Append(t);
        return sb.ToString();
    }

    #endregion

    #region 配置 / 诊断 / 生命周期

    /// <summary>运行时下载来源切换</summary>
    public void SetRuntimeSource(string source)
    {
        // A blank source becomes "auto". The runtime manager uses it at once, but it is persisted
        // only on the next SaveConfigAsync.
        Config.RuntimeSource = string.IsNullOrWhiteSpace(source) ? "auto" : source;
        Config.Normalize();
        _runtimeManager?.UpdateSource(Config.RuntimeSource);
    }

    public async Task SaveConfigAsync(CancellationToken ct = default)
    {
        Config.Normalize();
        _runtimeManager?.UpdateSource(Config.RuntimeSource);
        // Compares against the values the clients were last built with, ignoring case, not against
        // the previously saved file.
        var networkChanged = !Config.HfEndpoint.Equals(_lastHfEndpoint, StringComparison.OrdinalIgnoreCase)
                             || !Config.Proxy.Equals(_lastProxy, StringComparison.OrdinalIgnoreCase);
        await LocMindConfigStore.SaveAsync(Config, ct).ConfigureAwait(false);
        try { ConfigSaved?.Invoke(this, EventArgs.Empty); } catch { }
        if (!networkChanged) return;
        // Rebuilding disposes the DownloadManager, so the rebuild is postponed while downloads are
        // active. The last-applied values stay unchanged, so a later save still sees the
        // difference and rebuilds then.
        if (_downloads.HasActiveWork)
        {
            Toast?.Invoke(this, new LocMindToast("网络设置已保存，将在当前下载结束后生效", false));
            return;
        }
        _lastHfEndpoint = Config.HfEndpoint;
        _lastProxy = Config.Proxy;
        // Example: changing only the proxy while nothing downloads rebuilds all three clients at
        // once with the new proxy.
        BuildNetworkLayer();
        Toast?.Invoke(this, new LocMindToast("网络设置已生效", false));
    }

    public bool SetHfToken(string? token)
    {
        // A non-blank token longer than 512 characters after trimming is rejected without touching
        // the store; a blank token is passed on, and the toast reports it as cleared.
        if (!string.IsNullOrWhiteSpace(token) && token.Trim().Length > 512) return false;
        var ok = SecretStore.SaveHfToken(token);
        if (ok) Toast?.Invoke(this, new LocMindToast(string.IsNullOrWhiteSpace(token) ? "已清除 HuggingFace Token" : "HuggingFace Token 已加密保存", false));
        return ok;
    }

    public bool HasHfToken => !string.IsNullOrWhiteSpace(SecretStore.GetHfToken());

    public async Task ApplyPersonaAsync(string personaId, CancellationToken ct = default)
    {
        Config.Persona = personaId;
        var p = PersonaPresets.Get(personaId);
        // Applying a persona overwrites temperature, top-p and max tokens with the preset's
        // values, replacing earlier manual settings.
        Config.Temperature = p.Temperature;
        Config.TopP = p.TopP;
        Config.MaxTokens = p.MaxTokens;
        await SaveConfigAsync(ct).ConfigureAwait(false);
    }

    public void OpenModelsFolder() => LocMindPaths.OpenFolder(Config.EffectiveModelsRoot);
    public void OpenModelLocation(InstalledModel model)
    {
        // Reveals the file when a path is known, otherwise opens the model's folder; with neither,
        // nothing happens.
        if (!string.IsNullOrWhiteSpace(model.Path)) LocMindPaths.RevealFile(model.Path);
        else if (!string.IsNullOrWhiteSpace(model.Folder)) LocMindPaths.OpenFolder(model.Folder);
    }
    public void OpenRuntimeFolder() => LocMindPaths.OpenFolder(Runtime?.Home ?? LocMindPaths.RuntimeRoot);
    public void OpenLogsFolder() => LocMindPaths.OpenFolder(LocMindPaths.LogsDir);

    /// <summary>生成脱敏诊断报告（不含对话正文与 Token）</summary>
    public string BuildDiagnostics()
    {
        var sb = new StringBuilder();
        sb.AppendLine("BRINOTRO LocalMind 诊断");
        sb.AppendLine($"时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"模块版本: 1.0.0  {Hardware?.OsDescription}");
        sb.AppendLine($"配置: {LocMindPaths.ConfigFile}");
        sb.AppendLine($"模型库: {Config.EffectiveModelsRoot}");
        sb.AppendLine($"外部目录: {(Config.ExternalRoots.Count == 0 ? "无" : string.Join("; ", Config.ExternalRoots))}");
        // Only whether a token exists is written, never its value.
        sb.AppendLine($"HuggingFace: {Config.HfEndpoint}  Token={(HasHfToken ? "已配置" : "未配置")}");
        sb.AppendLine($"代理: {(string.IsNullOrWhiteSpace(Config.Proxy) ? "无" : Config.Proxy)}");
        sb.AppendLine();
        sb.AppendLine(Hardware?.ToDiagnosticText() ?? "硬件: 尚未探测");
        sb.AppendLine($"运行时: {(Runtime == null ? "未安装" : $"{Runtime.Variant} {Runtime.Version} @ {Runtime.ServerExe}")}");
        var st = GetStatus();
        sb.AppendLine($"服务: {st.StateLabel} 端口={st.Port} 模型={st.ModelName}");
        if (!string.IsNullOrWhiteSpace(st.ErrorCode)) sb.AppendLine($"错误: {st.ErrorCode} {st.ErrorMessage}");
        sb.AppendLine();
        sb.AppendLine("最近日志:");
        // The report ends with the 40 most recent log lines.
        foreach (var line in LmLog.GetRecent(40)) sb.AppendLine(line);
        return sb.ToString();
    }

    public async Task ShutdownAsync()
    {
        // The flag makes a second shutdown call a no-op; it is set before any awaited work.
        if (_shutdown) return;
        _shutdown = true;
        try
        {
            // With KeepLoadedOnExit set, the server is neither stopped nor disposed here.
            if (!Config.KeepLoadedOnExit)
            {
                await Server.StopAsync().ConfigureAwait(false);
                Server.Dispose();
            }
        }
        catch (Exception ex) { LmLog.Warn("关闭本地服务失败", ex); }
        // Each dispose is guarded separately so one failure does not skip the others.
        try { _downloads.Dispose(); } catch { }
        try { _hf.Dispose(); } catch { }
        try { _runtimeManager.Dispose(); } catch { }
    }

    /// <summary>
    /// The first match wins, so subclasses take their base type's code: a FileNotFoundException
    /// gets the IOException code and a TaskCanceledException the OperationCanceledException code.
    /// Anything unmatched gets LM-U001.
    /// </summary>
    private static string ClassifyError(Exception ex)
        => ex is HfApiException ? "LM-H001"
        : ex is OperationCanceledException ? "LM-C001"
        : ex is IOException ? "LM-D001"
        : ex is UnauthorizedAccessException ? "LM-P001"
        : ex is TimeoutException ? "LM-S002"
        : "LM-U001";

    #endregion
}
