/*
 * Provides LocalMind's logging, its settings object and settings store, and the plain data types
 * for endpoints, server status, chat turns, provisioning and toasts. LmLog keeps the most recent
 * formatted lines in memory and appends each line to a log file named by the local date, keeping
 * one rotated backup once the file passes a size threshold. LocalMindConfigStore reads the
 * settings JSON, deserializes it and runs Normalize so every value is in range. If the read is
 * cancelled or hits an I/O error, it returns defaults and leaves the file alone. If parsing fails,
 * it copies the bad file aside and writes fresh defaults. SaveAsync also normalizes before
 * serializing, so saved settings go through the same rules as loaded ones.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace BRINOTRO.LocalMind.Core;

/// <summary>LocalMind 内部日志：缓存最近记录并按日写入文件。</summary>
public static class LmLog
{
    /// <summary>
    /// Held while trimming the queue and appending to the file, so concurrent writers cannot
    /// interleave lines or race on rotation.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Lines land here before the file write is attempted, so they stay visible through GetRecent
    /// even when disk logging fails.
    /// </summary>
    private static readonly ConcurrentQueue<string> Recent = new();
    private const int RecentLimit = 600;
    private const long MaxFileBytes = 2 * 1024 * 1024;

    /// <summary>
    /// Recomputed on every call, so the first write after local midnight starts a new day's file.
    /// </summary>
    public static string CurrentFile => Path.Combine(LocalMindPaths.LogsDir, $"localmind-{DateTime.Now:yyyyMMdd}.log");

    public static void Info(string message) => Write("INFO", message, null);
    public static void Warn(string message, Exception? ex = null) => Write("WARN", message, ex);
    public static void Error(string message, Exception? ex = null) => Write("ERROR", message, ex);

    private static void Write(string level, string message, Exception? ex)
    {
        // Produces lines such as "[14:03:07.125] [WARN] message".
        var line = $"[{DateTime.Now:HH:mm:ss.fff}] [{level}] {message}";
        if (ex is not null)
        {
            // Only the exception type name and message are logged; no stack trace or inner
            // exceptions.
            line += " | " + ex.GetType().Name + ": " + ex.Message;
        }
        lock (Sync)
        {
            Recent.Enqueue(line);
            // Oldest lines are dequeued first, so after each write the queue holds at most 600
            // entries.
            while (Recent.Count > RecentLimit)
            {
                Recent.TryDequeue(out _);
            }
            try
            {
                Directory.CreateDirectory(LocalMindPaths.LogsDir);
                var file = CurrentFile;
                // The size check runs before appending, so a file can grow one line past the
                // limit. Only one backup, ".1", is kept, and any older backup is deleted first.
                if (File.Exists(file) && new FileInfo(file).Length > MaxFileBytes)
                {
                    var rotated = file + ".1";
                    try
                    {
                        if (File.Exists(rotated))
                        {
                            File.Delete(rotated);
                        }
                        File.Move(file, rotated);
                    }
                    catch
                    {
                        // 轮转失败则继续追加，不能因此丢日志。
                    }
                }
                File.AppendAllText(file, line + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
                // 日志写入失败不能反过来影响服务状态。
            }
        }
    }

    /// <summary>
    /// Reverse, Take and Reverse again return the newest lines in chronological order: with A..E
    /// queued and count 3 the result is C, D, E. A negative count gives an empty list, and anything
    /// above 600 is capped.
    /// </summary>
    public static IReadOnlyList<string> GetRecent(int count = 200)
        => Recent.Reverse().Take(Math.Clamp(count, 0, RecentLimit)).Reverse().ToList();
}

public sealed class LocalMindConfig
{
    public int Schema { get; set; } = 1;
    public bool Enabled { get; set; } = true;
    /// <summary>models 根；空则使用 LocalMindPaths.ModelsDir。</summary>
    public string ModelsRoot { get; set; } = string.Empty;
    /// <summary>
    /// Normalize drops blank entries, expands the rest and removes case-insensitive duplicates.
    /// </summary>
    public List<string> ExternalRoots { get; set; } = new();
    public string? RuntimeHome { get; set; }
    public string? LastModelPath { get; set; }
    /// <summary>auto / cpu / vulkan / cuda。</summary>
    public string RuntimeVariant { get; set; } = "auto";
    /// <summary>auto / github / mirror — 运行时下载源。</summary>
    public string RuntimeSource { get; set; } = "auto";
    public int Port { get; set; } = 18231;
    public int ContextSize { get; set; } = 4096;
    /// <summary>
    /// Normalize keeps this between -1 and 999.
    /// </summary>
    public int GpuLayers { get; set; } = -1;
    /// <summary>
    /// Normalize keeps this between 0 and 128.
    /// </summary>
    public int Threads { get; set; }
    public bool FlashAttention { get; set; }
    public int StartupTimeoutSec { get; set; } = 180;
    public bool AutoStartServer { get; set; } = true;
    public bool IntegrateWithRouter { get; set; } = true;
    public double UiScale { get; set; } = 1.0;

    /// <summary>local-first / cloud-first / manual — Router 托管模式与权重。</summary>
    public string RouterPreference { get; set; } = "local-first";
    public string HfEndpoint { get; set; } = "https://huggingface.co";
    public string Proxy { get; set; } = string.Empty;
    public string CustomArgs { get; set; } = string.Empty;

    /// <summary>本机模型 Persona；为空时恢复默认。</summary>
    public string Persona { get; set; } = "brinotro-doll";
    public string CustomSystemPrompt { get; set; } = string.Empty;

    public double Temperature { get; set; } = 0.8;
    public double TopP { get; set; } = 0.9;
    public int MaxTokens { get; set; } = 512;

    /// <summary>LAN 已下线；保留字段仅为兼容旧 JSON 解析。</summary>
    public bool EnableLan { get; set; }
    /// <summary>退出时是否保持模型进程，默认 false。</summary>
    public bool KeepLoadedOnExit { get; set; }

    [JsonIgnore]
    public string EffectiveModelsRoot => LocalMindPaths.Expand(string.IsNullOrWhiteSpace(ModelsRoot) ? LocalMindPaths.ModelsDir : ModelsRoot);

    /// <summary>Router 槽位优先级：cloud-first / manual 为 35，其余为 15。</summary>
    [JsonIgnore]
    public int RouterPriority => RouterPreference switch { "cloud-first" => 35, "manual" => 35, _ => 15 };

    /// <summary>
    /// All three conditions must hold, so "manual" turns the slot off even when router integration
    /// is on.
    /// </summary>
    [JsonIgnore]
    public bool RouterSlotEnabled => Enabled && IntegrateWithRouter && RouterPreference != "manual";

    /// <summary>
    /// Can be run any number of times with the same result. Out-of-range numbers are clamped rather
    /// than rejected: Port 80 becomes 1024, and ContextSize 300000 becomes 262144.
    /// </summary>
    public void Normalize()
    {
        if (Schema < 1)
        {
            Schema = 1;
        }
        if (string.IsNullOrWhiteSpace(ModelsRoot))
        {
            ModelsRoot = LocalMindPaths.ModelsDir;
        }
        ModelsRoot = LocalMindPaths.Expand(ModelsRoot);
        ExternalRoots = (ExternalRoots ?? new List<string>()).Where(p => !string.IsNullOrWhiteSpace(p)).Select(LocalMindPaths.Expand).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // After trimming and lowercasing, the value must be one of the four names, so " CUDA "
        // becomes "cuda" and null or unknown text becomes "auto".
        RuntimeVariant = RuntimeVariant?.Trim().ToLowerInvariant() is "cpu" or "cuda" or "vulkan" or "auto" ? RuntimeVariant.Trim().ToLowerInvariant() : "auto";
        // Only "github" and "mirror" are kept as given; everything else, including null, becomes
        // "auto".
        RuntimeSource = RuntimeSource?.Trim().ToLowerInvariant() is "github" or "mirror" ? RuntimeSource.Trim().ToLowerInvariant() : "auto";
        Port = Math.Clamp(Port, 1024, 65535);
        ContextSize = Math.Clamp(ContextSize, 512, 262144);
        GpuLayers = Math.Clamp(GpuLayers, -1, 999);
        Threads = Math.Clamp(Threads, 0, 128);
        StartupTimeoutSec = Math.Clamp(StartupTimeoutSec, 30, 900);
        MaxTokens = Math.Clamp(MaxTokens, 16, 8192);
        Temperature = Math.Clamp(Temperature, 0.0, 2.0);
        TopP = Math.Clamp(TopP, 0.05, 1.0);
        // NaN and infinities reset to 1.0 instead of being clamped.
        UiScale = double.IsFinite(UiScale) ? Math.Clamp(UiScale, 0.85, 1.4) : 1.0;
        RouterPreference = RouterPreference?.Trim().ToLowerInvariant() is "local-first" or "cloud-first" or "manual" ? RouterPreference.Trim().ToLowerInvariant() : "local-first";
        if (string.IsNullOrWhiteSpace(HfEndpoint))
        {
            HfEndpoint = "https://huggingface.co";
        }
        HfEndpoint = HfEndpoint.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(Persona))
        {
            Persona = "brinotro-doll";
        }
        // Always forced off, so every save writes false.
        if (EnableLan)
        {
            EnableLan = false;
        }
        // JSON null can set these properties to null; this puts the empty string back.
        CustomArgs ??= string.Empty;
        CustomSystemPrompt ??= string.Empty;
        Proxy ??= string.Empty;
    }
}

public static class LocalMindConfigStore
{
    public static async Task<LocalMindConfig> LoadOrCreateAsync(CancellationToken ct = default)
    {
        LocalMindPaths.Ensure();
        try
        {
            // A missing file or a blank result skips parsing and falls through to creating and
            // saving defaults.
            var raw = await AtomicFile.ReadAllTextOrNullAsync(LocalMindPaths.ConfigFile, ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(raw))
            {
                // A literal JSON "null" gives a null result, which also falls through and ends
                // with the file being overwritten by defaults.
                var parsed = JsonSerializer.Deserialize<LocalMindConfig>(raw, AtomicFile.JsonOptions);
                if (parsed is not null)
                {
                    parsed.Normalize();
                    return parsed;
                }
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException)
        {
            // 读取被取消或暂时无法访问时保留原文件，仅返回内存中的默认配置。
            LmLog.Warn("配置读取失败，暂用默认配置且不覆盖原文件", ex);
            // Nothing is saved on this path, so a file that is briefly locked is not replaced by
            // defaults.
            var transient = CreateDefault();
            transient.Normalize();
            return transient;
        }
        catch (Exception ex)
        {
            // Any other failure, such as malformed JSON, lands here before defaults are written.
            LmLog.Warn("配置解析失败，使用默认配置并备份原文件", ex);
            try
            {
                if (File.Exists(LocalMindPaths.ConfigFile))
                {
                    // The copy name carries a timestamp to the second; overwrite is allowed, so
                    // two failures in the same second keep only the latest copy.
                    File.Copy(LocalMindPaths.ConfigFile, LocalMindPaths.ConfigFile + $".corrupt-{DateTime.Now:yyyyMMddHHmmss}", true);
                }
            }
            catch
            {
                // 损坏备份失败不阻塞加载。
            }
        }
        // Reached when the file is missing, blank, "null" or unparseable.
        var fresh = CreateDefault();
        fresh.Normalize();
        try
        {
            // Save failures, including cancellation, are swallowed, so the caller still gets
            // usable defaults.
            await SaveAsync(fresh, ct).ConfigureAwait(false);
        }
        catch
        {
            // 磁盘只读等环境仍返回可用配置。
        }
        return fresh;
    }

    public static LocalMindConfig CreateDefault()
    {
        return new LocalMindConfig
        {
            ModelsRoot = LocalMindPaths.ModelsDir
        };
    }

    public static async Task SaveAsync(LocalMindConfig cfg, CancellationToken ct = default)
    {
        // Normalizes the caller's own object, so the caller sees the clamped values after saving.
        cfg.Normalize();
        var json = JsonSerializer.Serialize(cfg, AtomicFile.JsonOptions);
        await AtomicFile.WriteAllTextAsync(LocalMindPaths.ConfigFile, json, ct).ConfigureAwait(false);
    }
}

public sealed class LocalMindEndpoint
{
    public string BaseUrl { get; init; } = string.Empty;
    public string Model { get; init; } = "localmind";
    public int Port { get; init; }
    public string ApiKey { get; init; } = string.Empty;
    public string ModelDisplayName { get; init; } = string.Empty;
    /// <summary>
    /// A trailing slash on BaseUrl is dropped first, so ".../v1/" and ".../v1" both give
    /// ".../v1/chat/completions".
    /// </summary>
    public string ChatCompletionsUrl => BaseUrl.TrimEnd('/') + "/chat/completions";
    public string ModelsUrl => BaseUrl.TrimEnd('/') + "/models";
    /// <summary>
    /// Built from Port alone, independent of BaseUrl.
    /// </summary>
    public string HostUrl => $"http://127.0.0.1:{Port}";
}

public sealed class ServerStatus
{
    public LocalMindState State { get; init; }
    public int Port { get; init; }
    public int Pid { get; init; }
    public DateTime? StartedAt { get; init; }
    public string ModelPath { get; init; } = string.Empty;
    public string ModelName { get; init; } = string.Empty;
    public string? ErrorCode { get; init; }
    public string? ErrorMessage { get; init; }
    public string? RuntimeVersion { get; init; }
    public string? RuntimeVariant { get; init; }
    public IReadOnlyList<string> RecentLogs { get; init; } = Array.Empty<string>();

    public bool IsRunning => State == LocalMindState.Running;
    /// <summary>
    /// Busy covers only the two transition states.
    /// </summary>
    public bool IsBusy => State is LocalMindState.Starting or LocalMindState.Stopping;
    public string StateLabel => State switch
    {
        LocalMindState.Running => "运行中",
        LocalMindState.Starting => "启动中",
        LocalMindState.Stopping => "停止中",
        LocalMindState.Stopped => "未启动",
        LocalMindState.RuntimeMissing => "缺少运行时",
        LocalMindState.NotConfigured => "待配置",
        LocalMindState.Error => "异常",
        _ => "未知"
    };
    public string StateColor => State switch
    {
        LocalMindState.Running => "#3DD68C",
        LocalMindState.Starting or LocalMindState.Stopping => "#F0A020",
        LocalMindState.Error => "#E05252",
        LocalMindState.RuntimeMissing => "#E08A40",
        _ => "#7C7C90"
    };
    /// <summary>
    /// Shows a dash when Port is zero or negative.
    /// </summary>
    public string EndpointUrl => Port > 0 ? $"http://127.0.0.1:{Port}/v1" : "—";
    public string UptimeText
    {
        get
        {
            if (StartedAt is null || !IsRunning)
            {
                return "—";
            }
            // Measured against DateTime.Now. 3725 seconds shows as "1h 2m" and 125 seconds as "2m
            // 5s".
            var span = DateTime.Now - StartedAt.Value;
            return span.TotalHours >= 1 ? $"{(int)span.TotalHours}h {span.Minutes}m" : $"{span.Minutes}m {span.Seconds}s";
        }
    }
}

public sealed record ChatTurn(string Role, string Content);

public sealed record ProvisionResult(
    bool Success,
    string Message,
    string? ModelPath = null,
    LocalMindEndpoint? Endpoint = null,
    string? ErrorCode = null);

public sealed record ProvisionProgress(double Percent, string Stage, string Message);

public sealed record LocalMindToast(string Message, bool IsError = false);
