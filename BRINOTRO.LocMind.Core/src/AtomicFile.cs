using System.IO;
using System.Text;
using System.Text.Json;

namespace BRINOTRO.LocMind.Security;

/// <summary>原子文件读写：先写临时文件再整体替换，断电或崩溃时不会留下半截的配置 / 索引。</summary>
public static class AtomicFile
{
    /// <summary>配置、索引与 sidecar 共用的 JSON 选项。</summary>
    public static JsonSerializerOptions JsonOptions { get; } = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>读取全文；文件不存在时返回 null。</summary>
    public static async Task<string?> ReadAllTextOrNullAsync(string path, CancellationToken ct = default)
        => File.Exists(path) ? await File.ReadAllTextAsync(path, Encoding.UTF8, ct).ConfigureAwait(false) : null;

    /// <summary>写入 path.tmp 后替换 path。</summary>
    public static async Task WriteAllTextAsync(string path, string text, CancellationToken ct = default)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var tmp = path + ".tmp";
        try
        {
            await File.WriteAllTextAsync(tmp, text, new UTF8Encoding(false), ct).ConfigureAwait(false);
            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
            try { File.Delete(tmp); } catch { }
            throw;
        }
    }
}
