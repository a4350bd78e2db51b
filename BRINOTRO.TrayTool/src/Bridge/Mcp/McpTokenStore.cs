using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BRINOTRO.TrayTool.Core;

namespace BRINOTRO.TrayTool.Bridge.Mcp;

/// <summary>One issued access token; only the SHA-256 hash of the secret is kept.</summary>
public sealed record McpTokenEntry
{
    public string Name { get; init; } = "";
    public string Hash { get; init; } = "";
    public string IssuedAt { get; init; } = "";
    public string? ExpiresAt { get; init; }
    public bool Revoked { get; set; }
    public string? LastUsedAt { get; set; }
}

/// <summary>Access tokens for the MCP HTTP channel (mcp.token.list/issue/revoke), one JSON file.</summary>
public static class McpTokenStore
{
    public static string StorePath { get; set; } = Path.Combine(Constants.AppDataDir, "mcp_tokens.json");

    private static readonly object _lock = new();
    private static readonly Regex NameRule = new("^[a-z0-9][a-z0-9-]{2,31}$", RegexOptions.Compiled);
    private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

    public static bool IsValidName(string? name) => name != null && NameRule.IsMatch(name);

    public static List<McpTokenEntry> List() { lock (_lock) using (FileLock()) return Read(); }

    /// <summary>Issues a token (days 0 = no expiry); a name already active is refused, a revoked one is replaced.</summary>
    public static (McpTokenEntry? Entry, string? Secret, string? Error) Issue(string name, int days)
    {
        if (!IsValidName(name)) return (null, null, $"令牌名非法：{name}");
        if (days < 0) return (null, null, "有效期天数不能为负");
        lock (_lock)
        {
            using var held = FileLock();
            var all = Read();
            if (all.Any(t => t.Name == name && !t.Revoked)) return (null, null, $"令牌 {name} 已存在（先 revoke 再签发）");
            var secret = "ttk_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            var entry = new McpTokenEntry
            {
                Name = name,
                Hash = HashOf(secret),
                IssuedAt = DateTime.Now.ToString(TimeFormat),
                ExpiresAt = days > 0 ? DateTime.Now.AddDays(days).ToString(TimeFormat) : null,
            };
            all.RemoveAll(t => t.Name == name);
            all.Add(entry);
            Write(all);
            return (entry, secret, null);
        }
    }

    /// <summary>Null on success (revoking twice is fine); an error text for an unknown name.</summary>
    public static string? Revoke(string name)
    {
        lock (_lock)
        {
            using var held = FileLock();
            var all = Read();
            var e = all.FirstOrDefault(t => t.Name == name);
            if (e == null) return $"未找到令牌：{name}";
            e.Revoked = true;
            Write(all);
            return null;
        }
    }

    /// <summary>The active, unexpired entry whose hash matches the secret (its last use is recorded), else null.</summary>
    public static McpTokenEntry? Validate(string? secret)
    {
        if (string.IsNullOrEmpty(secret)) return null;
        var hash = HashOf(secret);
        lock (_lock)
        {
            using var held = FileLock();
            var all = Read();
            var e = all.FirstOrDefault(t => CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(t.Hash), Encoding.ASCII.GetBytes(hash)));
            if (e == null || e.Revoked) return null;
            if (e.ExpiresAt != null && DateTime.TryParse(e.ExpiresAt, out var exp) && DateTime.Now > exp) return null;
            e.LastUsedAt = DateTime.Now.ToString(TimeFormat);
            Write(all);
            return e;
        }
    }

    private static string HashOf(string secret) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));

    private static List<McpTokenEntry> Read()
    {
        if (!File.Exists(StorePath)) return [];
        return JsonSerializer.Deserialize<List<McpTokenEntry>>(File.ReadAllText(StorePath), JsonOptions.Default) ?? [];
    }

    private static void Write(List<McpTokenEntry> all)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        File.WriteAllText(StorePath + ".tmp", JsonSerializer.Serialize(all, JsonOptions.Pretty));
        File.Move(StorePath + ".tmp", StorePath, overwrite: true);
    }

    /// <summary>Held while the file is read and changed: the HTTP server and the CLI that issues tokens are separate processes.</summary>
    private static FileStream FileLock()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        for (var i = 0; ; i++)
            try { return new FileStream(StorePath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (i < 500) { Thread.Sleep(10); }
    }
}
