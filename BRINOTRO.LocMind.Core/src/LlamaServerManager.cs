using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using BRINOTRO.LocMind.Core;

namespace BRINOTRO.LocMind.Server;

/// <summary>
/// llama-server 进程管理：以 127.0.0.1 上的 OpenAI 兼容端点加载一个 GGUF 模型，
/// 等待 /health 就绪，转发日志，并提供流式对话。
/// </summary>
public sealed class LlamaServerManager : IDisposable
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly HttpClient _http = new(new SocketsHttpHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };
    private readonly Queue<string> _logs = new();
    private Process? _process;
    private bool _stopping;
    private LocMindState _state = LocMindState.ModelMissing;
    private int _port;
    private string _modelPath = string.Empty;
    private string _modelName = string.Empty;
    private string? _errorCode;
    private string? _errorMessage;
    private DateTime? _startedAt;
    private RuntimeInfo? _runtime;

    public event EventHandler<ServerStatus>? StatusChanged;
    public event EventHandler<string>? LogLine;

    public LocMindEndpoint? Endpoint { get; private set; }
    public bool IsRunning => _state == LocMindState.Running && _process is { HasExited: false };

    public ServerStatus GetStatus()
    {
        lock (_logs)
        {
            return new ServerStatus
            {
                State = _state, Port = _port, Pid = _process is { HasExited: false } p ? p.Id : 0, StartedAt = _startedAt,
                ModelPath = _modelPath, ModelName = _modelName, ErrorCode = _errorCode, ErrorMessage = _errorMessage,
                RuntimeVersion = _runtime?.Version, RuntimeVariant = _runtime?.Variant, RecentLogs = _logs.ToList(),
            };
        }
    }

    public async Task StartAsync(string modelPath, RuntimeInfo runtime, HardwareProfile hw, LocMindConfig cfg,
        string apiKey, string displayName, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await StopCoreAsync().ConfigureAwait(false);
            _runtime = runtime;
            _modelPath = modelPath;
            _modelName = displayName;
            _port = cfg.Port;
            if (!File.Exists(runtime.ServerExe)) Fail("LM-R001", $"找不到推理运行时：{runtime.ServerExe}", new FileNotFoundException("找不到 llama-server.exe", runtime.ServerExe));
            if (!File.Exists(modelPath)) Fail("LM-M001", $"模型文件不存在：{modelPath}", new FileNotFoundException("模型文件不存在", modelPath));
            SetState(LocMindState.Starting, null, null);

            var psi = new ProcessStartInfo(runtime.ServerExe)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = Path.GetDirectoryName(runtime.ServerExe)!,
            };
            foreach (var a in BuildArgs(modelPath, runtime, hw, cfg, apiKey)) psi.ArgumentList.Add(a);
            var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
            proc.OutputDataReceived += (_, e) => AddLog(e.Data);
            proc.ErrorDataReceived += (_, e) => AddLog(e.Data);
            proc.Exited += (_, _) => OnExited(proc);
            try { proc.Start(); }
            catch (Exception ex) { Fail("LM-S001", "无法启动 llama-server：" + ex.Message, ex); }
            _process = proc;
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();
            LmLog.Info($"llama-server 启动中 pid={proc.Id} port={_port} model={displayName}");

            // 轮询 /health 直到就绪、进程退出或超时。
            var deadline = DateTime.UtcNow.AddSeconds(cfg.StartupTimeoutSec);
            while (true)
            {
                if (ct.IsCancellationRequested) { await StopCoreAsync().ConfigureAwait(false); ct.ThrowIfCancellationRequested(); }
                if (proc.HasExited) await proc.WaitForExitAsync(ct).ConfigureAwait(false);   // 等重定向输出读完再取日志
                if (proc.HasExited) Fail("LM-S001", $"llama-server 启动失败（退出码 {proc.ExitCode}）：{LastLog()}", new InvalidOperationException("llama-server 已退出：" + LastLog()));
                if (DateTime.UtcNow > deadline)
                {
                    await StopCoreAsync().ConfigureAwait(false);
                    Fail("LM-S002", "加载模型超时", new TimeoutException($"模型在 {cfg.StartupTimeoutSec} 秒内未就绪"));
                }
                try
                {
                    using var resp = await _http.GetAsync($"http://127.0.0.1:{_port}/health", ct).ConfigureAwait(false);
                    if (resp.IsSuccessStatusCode) break;
                }
                catch (HttpRequestException) { }
                await Task.Delay(500, ct).ConfigureAwait(false);
            }

            Endpoint = new LocMindEndpoint { Port = _port, BaseUrl = $"http://127.0.0.1:{_port}/v1", ApiKey = apiKey, ModelDisplayName = displayName };
            _startedAt = DateTime.Now;
            SetState(LocMindState.Running, null, null);
            LmLog.Info($"llama-server 已就绪 {Endpoint.BaseUrl}");
        }
        finally { _gate.Release(); }
    }

    public async Task RestartAsync(string modelPath, RuntimeInfo runtime, HardwareProfile hw, LocMindConfig cfg,
        string apiKey, string displayName, CancellationToken ct = default)
        => await StartAsync(modelPath, runtime, hw, cfg, apiKey, displayName, ct).ConfigureAwait(false);

    public async Task StopAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try { await StopCoreAsync().ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    private async Task StopCoreAsync()
    {
        var proc = _process;
        if (proc is null) return;
        _stopping = true;
        SetState(LocMindState.Stopping, null, null);
        try
        {
            if (!proc.HasExited)
            {
                proc.Kill(entireProcessTree: true);
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                await proc.WaitForExitAsync(cts.Token).ConfigureAwait(false);
            }
        }
        catch (Exception ex) { LmLog.Warn("停止 llama-server 失败", ex); }
        finally
        {
            proc.Dispose();
            _process = null;
            _stopping = false;
            Endpoint = null;
            _startedAt = null;
            SetState(LocMindState.Stopped, null, null);
        }
    }

    private static List<string> BuildArgs(string modelPath, RuntimeInfo rt, HardwareProfile hw, LocMindConfig cfg, string apiKey)
    {
        var args = new List<string>
        {
            "-m", modelPath, "--host", "127.0.0.1", "--port", cfg.Port.ToString(), "-c", cfg.ContextSize.ToString(),
            "--alias", "locmind", "--api-key", apiKey,
            "-t", (cfg.Threads > 0 ? cfg.Threads : Math.Max(1, hw.Cores)).ToString(),
            // CPU 运行时不卸载；-1 表示全部层都尝试放进显存。
            "-ngl", (rt.Variant == "cpu" ? 0 : cfg.GpuLayers < 0 ? 999 : cfg.GpuLayers).ToString(),
        };
        if (cfg.FlashAttention) args.Add("-fa");
        args.AddRange(cfg.CustomArgs.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        return args;
    }

    /// <summary>OpenAI 兼容的流式对话（SSE），逐段返回增量文本。</summary>
    public async IAsyncEnumerable<string> ChatStreamAsync(LocMindEndpoint ep, IReadOnlyList<ChatTurn> messages,
        double temperature, double topP, int maxTokens, [EnumeratorCancellation] CancellationToken ct = default)
    {
        var body = JsonSerializer.Serialize(new
        {
            model = ep.Model, stream = true, temperature, top_p = topP, max_tokens = maxTokens,
            messages = messages.Select(m => new { role = m.Role, content = m.Content }),
        });
        using var req = new HttpRequestMessage(HttpMethod.Post, ep.ChatCompletionsUrl) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        if (!string.IsNullOrEmpty(ep.ApiKey)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ep.ApiKey);
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) throw new HttpRequestException($"本地模型请求失败（HTTP {(int)resp.StatusCode}）", null, resp.StatusCode);
        using var reader = new StreamReader(await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false), Encoding.UTF8);
        while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
        {
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
            var data = line[5..].Trim();
            if (data == "[DONE]") yield break;
            string? piece = null;
            using (var doc = JsonDocument.Parse(data))
            {
                if (doc.RootElement.TryGetProperty("choices", out var ch) && ch.GetArrayLength() > 0
                    && ch[0].TryGetProperty("delta", out var delta) && delta.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.String)
                    piece = c.GetString();
            }
            if (!string.IsNullOrEmpty(piece)) yield return piece;
        }
    }

    private void OnExited(Process proc)
    {
        // 主动停止不算异常；运行中或启动中意外退出则进入 Error。
        if (_stopping || !ReferenceEquals(proc, _process)) return;
        Endpoint = null;
        _startedAt = null;
        var code = 0;
        try { code = proc.ExitCode; } catch { }
        SetState(LocMindState.Error, "LM-S003", $"llama-server 意外退出（退出码 {code}）");
        LmLog.Warn($"llama-server 意外退出 code={code}");
    }

    private void AddLog(string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        lock (_logs)
        {
            _logs.Enqueue(line);
            while (_logs.Count > 200) _logs.Dequeue();
        }
        try { LogLine?.Invoke(this, line); } catch { }
    }

    private string LastLog()
    {
        lock (_logs) return _logs.LastOrDefault() ?? string.Empty;
    }

    [System.Diagnostics.CodeAnalysis.DoesNotReturn]
    private void Fail(string code, string message, Exception ex)
    {
        SetState(LocMindState.Error, code, message);
        LmLog.Error(message, ex);
        throw ex;
    }

    private void SetState(LocMindState state, string? code, string? message)
    {
        _state = state;
        _errorCode = code;
        _errorMessage = message;
        try { StatusChanged?.Invoke(this, GetStatus()); } catch { }
    }

    public void Dispose()
    {
        try { if (_process is { HasExited: false } p) p.Kill(entireProcessTree: true); } catch { }
        _process?.Dispose();
        _http.Dispose();
    }
}
