using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;
using BRINOTRO.LocMind.Core;

namespace BRINOTRO.LocMind.Runtime;

/// <summary>llama.cpp 推理运行时：查询上游发布、按硬件选包、下载解压，以及识别本地已有的运行时。</summary>
public sealed class RuntimeManager : IDisposable
{
    private const string ServerExeName = "llama-server.exe";
    private const string MarkerFile = "runtime.json";
    private static readonly RuntimeMirror[] Mirrors =
    [
        new("ghfast", "ghfast.top", "https://ghfast.top/"),
        new("gh-proxy", "gh-proxy.com", "https://gh-proxy.com/"),
    ];

    private readonly HttpClient _http;
    private readonly DownloadManager _downloads;
    private string _source;
    private RuntimeRelease? _latest;

    public RuntimeManager(string? proxy, DownloadManager downloads, string source)
    {
        _http = SafeHttp.CreateClient(proxy, TimeSpan.FromSeconds(30));
        _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("BRINOTRO-LocalMind", "1.0"));
        _downloads = downloads;
        _source = source;
    }

    /// <summary>上游发布查询地址（GitHub Releases API 格式）。</summary>
    public string ReleaseApiUrl { get; set; } = "https://api.github.com/repos/ggml-org/llama.cpp/releases/latest";

    public void UpdateSource(string source) => _source = source;

    /// <summary>在 runtimeHome（为空时在 RuntimeRoot 下最近安装的子目录）中查找 llama-server.exe。</summary>
    public static RuntimeInfo? DetectInstalled(string? runtimeHome)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(runtimeHome))
                return Detect(runtimeHome, LocMindPaths.IsUnder(runtimeHome, LocMindPaths.RuntimeRoot) ? "downloaded" : "external");
            if (!Directory.Exists(LocMindPaths.RuntimeRoot)) return null;
            return new DirectoryInfo(LocMindPaths.RuntimeRoot).EnumerateDirectories()
                .OrderByDescending(d => d.LastWriteTimeUtc)
                .Select(d => Detect(d.FullName, "downloaded"))
                .FirstOrDefault(r => r != null);
        }
        catch (Exception ex)
        {
            LmLog.Warn("检测运行时失败", ex);
            return null;
        }
    }

    private static RuntimeInfo? Detect(string home, string source)
    {
        if (!Directory.Exists(home)) return null;
        var exe = Directory.EnumerateFiles(home, ServerExeName, new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 2, MatchCasing = MatchCasing.CaseInsensitive }).FirstOrDefault();
        if (exe is null) return null;
        var dir = Path.GetDirectoryName(exe)!;
        string? variant = null, version = null;
        try
        {
            var marker = Path.Combine(home, MarkerFile);
            if (File.Exists(marker))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(marker));
                variant = doc.RootElement.TryGetProperty("variant", out var v) ? v.GetString() : null;
                version = doc.RootElement.TryGetProperty("version", out var t) ? t.GetString() : null;
                source = doc.RootElement.TryGetProperty("source", out var s) ? s.GetString() ?? source : source;
            }
        }
        catch { }
        variant ??= File.Exists(Path.Combine(dir, "ggml-cuda.dll")) ? "cuda" : File.Exists(Path.Combine(dir, "ggml-vulkan.dll")) ? "vulkan" : "cpu";
        return new RuntimeInfo
        {
            Home = home, ServerExe = exe, Variant = variant, Version = version ?? Path.GetFileName(home.TrimEnd('/', '\\')),
            Source = source, InstalledAt = File.GetLastWriteTime(exe), IsUsable = true,
        };
    }

    /// <summary>读取最新发布（缓存到 force 为止）。</summary>
    public async Task<RuntimeRelease> GetLatestReleaseAsync(bool force, CancellationToken ct = default)
    {
        if (!force && _latest is { } cached) return cached;
        using var resp = await _http.GetAsync(ReleaseApiUrl, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) throw new HttpRequestException($"获取运行时版本失败（HTTP {(int)resp.StatusCode}）", null, resp.StatusCode);
        await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
        var r = doc.RootElement;
        string Str(JsonElement e, string name) => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString()! : string.Empty;
        var rel = new RuntimeRelease
        {
            Tag = Str(r, "tag_name"), Name = Str(r, "name"), HtmlUrl = Str(r, "html_url"),
            PublishedAt = r.TryGetProperty("published_at", out var pa) && pa.TryGetDateTime(out var d) ? d : default,
            Assets = r.TryGetProperty("assets", out var assets)
                ? assets.EnumerateArray().Select(a => new RuntimeAsset
                {
                    Name = Str(a, "name"), DownloadUrl = Str(a, "browser_download_url"),
                    SizeBytes = a.TryGetProperty("size", out var s) && s.TryGetInt64(out var l) ? l : 0,
                }).ToList()
                : [],
        };
        return _latest = rel;
    }

    /// <summary>按偏好变体（auto 时取硬件推荐）选 Windows 包；所需变体不在发布中时退回 CPU 包。</summary>
    public RuntimePlan ChoosePlan(RuntimeRelease release, HardwareProfile hw, string preferredVariant)
    {
        var arch = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64";
        var variant = preferredVariant is "cpu" or "cuda" or "vulkan" ? preferredVariant : hw.RecommendedRuntime;
        var zips = release.Assets.Where(a => a.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                                             && a.Name.Contains("-bin-win-", StringComparison.OrdinalIgnoreCase)
                                             && a.Name.Contains(arch, StringComparison.OrdinalIgnoreCase)).ToList();
        RuntimeAsset? Pick(string v) => zips
            .Where(a => a.Name.StartsWith("llama-", StringComparison.OrdinalIgnoreCase)
                        && (v == "cpu" ? a.Name.Contains("-cpu-") || a.Name.Contains("-avx2-") : a.Name.Contains($"-{v}", StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(a => a.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
        var main = Pick(variant);
        var note = $"按本机硬件选择 {variant.ToUpperInvariant()} 版本";
        if (main is null && variant != "cpu")
        {
            note = $"发布中没有 {variant.ToUpperInvariant()} 包，改用 CPU 版本";
            variant = "cpu";
            main = Pick("cpu");
        }
        if (main is null) throw new InvalidOperationException("该发布中没有适用于本机的运行时包");
        RuntimeAsset? cudart = null;
        if (variant == "cuda")
        {
            // cudart 包与主包的 CUDA 版本号一致，例如 …-cuda-12.4-x64.zip。
            var cuda = System.Text.RegularExpressions.Regex.Match(main.Name, @"cuda-[\d.]+").Value;
            cudart = zips.FirstOrDefault(a => a.Name.StartsWith("cudart-", StringComparison.OrdinalIgnoreCase) && cuda.Length > 0 && a.Name.Contains(cuda));
        }
        return new RuntimePlan { Variant = variant, Main = main, Cudart = cudart, Note = note };
    }

    /// <summary>下载方案中的包（GitHub 不可达时按下载源设置换镜像）并解压到 RuntimeRoot。</summary>
    public async Task<RuntimeInfo> DownloadAndInstallAsync(RuntimeRelease release, RuntimePlan plan,
        IProgress<RuntimeProgress>? progress, CancellationToken ct = default)
    {
        var home = Path.Combine(LocMindPaths.RuntimeRoot, LocMindPaths.SafeFileName($"{release.Tag}-{plan.Variant}"));
        var parts = new[] { plan.Main, plan.Cudart }.Where(a => a is not null && a.DownloadUrl.Length > 0).Cast<RuntimeAsset>().ToList();
        for (var i = 0; i < parts.Count; i++)
        {
            var asset = parts[i];
            var zip = Path.Combine(LocMindPaths.DownloadsDir, LocMindPaths.SafeFileName(asset.Name));
            double Scale(double p) => (i + p / 100.0) * 90.0 / parts.Count;
            await DownloadWithFallbackAsync(asset, zip, p => progress?.Report(new RuntimeProgress(Scale(p), $"下载 {asset.Name} {p:0}%")), ct).ConfigureAwait(false);
            progress?.Report(new RuntimeProgress(Scale(100), $"解压 {asset.Name}…"));
            await Task.Run(() => ZipFile.ExtractToDirectory(zip, home, overwriteFiles: true), ct).ConfigureAwait(false);
            try { File.Delete(zip); } catch { }
        }
        await File.WriteAllTextAsync(Path.Combine(home, MarkerFile),
            JsonSerializer.Serialize(new { variant = plan.Variant, version = release.Tag, source = "downloaded" }), ct).ConfigureAwait(false);
        var info = Detect(home, "downloaded") ?? throw new InvalidOperationException("运行时包中没有找到 llama-server.exe");
        progress?.Report(new RuntimeProgress(100, "运行时已就绪"));
        LmLog.Info($"运行时已安装：{info.Variant} {info.Version} → {home}");
        return info;
    }

    private async Task DownloadWithFallbackAsync(RuntimeAsset asset, string target, Action<double> report, CancellationToken ct)
    {
        var urls = _source switch
        {
            "github" => new List<string> { asset.DownloadUrl },
            "mirror" => Mirrors.Select(m => m.Prefix + asset.DownloadUrl).ToList(),
            _ => Mirrors.Select(m => m.Prefix + asset.DownloadUrl).Prepend(asset.DownloadUrl).ToList(),
        };
        Exception? last = null;
        foreach (var url in urls)
        {
            var item = _downloads.EnqueueUrl(url, target, asset.Name, asset.SizeBytes, null, DownloadKind.Runtime);
            while (item.IsActive)
            {
                if (ct.IsCancellationRequested) { _downloads.Cancel(item); ct.ThrowIfCancellationRequested(); }
                report(item.Progress);
                await Task.Delay(250, ct).ConfigureAwait(false);
            }
            if (item.Status == DownloadStatus.Completed) return;
            last = new IOException(item.Error ?? "运行时下载未完成");
            LmLog.Warn($"运行时下载失败：{url}", last);
        }
        throw last ?? new IOException("运行时下载失败");
    }

    /// <summary>导入运行时 zip：解压到 RuntimeRoot 下的新目录。</summary>
    public async Task<RuntimeInfo> ImportZipAsync(string zipPath, IProgress<RuntimeProgress>? progress, CancellationToken ct = default)
    {
        if (!File.Exists(zipPath)) throw new FileNotFoundException("找不到运行时压缩包", zipPath);
        var home = Path.Combine(LocMindPaths.RuntimeRoot, "imported-" + DateTime.Now.ToString("yyyyMMddHHmmss"));
        progress?.Report(new RuntimeProgress(10, "正在解压运行时…"));
        await Task.Run(() => ZipFile.ExtractToDirectory(zipPath, home, overwriteFiles: true), ct).ConfigureAwait(false);
        var info = Detect(home, "imported");
        if (info is null)
        {
            try { Directory.Delete(home, true); } catch { }
            throw new InvalidOperationException("压缩包中没有找到 llama-server.exe");
        }
        progress?.Report(new RuntimeProgress(100, "运行时已导入"));
        return info;
    }

    /// <summary>使用已解压的外部运行时目录（不复制）。</summary>
    public Task<RuntimeInfo> ImportFolderAsync(string folder, CancellationToken ct = default)
        => Task.FromResult(Detect(LocMindPaths.Expand(folder), "external") ?? throw new InvalidOperationException("该文件夹中没有找到 llama-server.exe"));

    public void Dispose() => _http.Dispose();
}
