/*
 * Holds the AIRI connector settings that are read and written as JSON under the camel-case names
 * given by the attributes, with defaults for a local backend. Secrets are kept as text produced by
 * EncryptSecret and turned back by DecryptSecret, which use Windows DPAPI tied to the current user
 * and accept plain text as a fallback in both directions. ResolvedWsUrl is computed on each read
 * from the override, base URL and backend mode, and it is left out of the JSON.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Connectors.Airi;

/// <summary>
/// Persisted AIRI config. Passwords and tokens are encrypted via DPAPI at rest.
/// </summary>
public sealed class AiriConfig
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = false;

    [JsonPropertyName("authMode")]
    public AiriAuthMode AuthMode { get; set; }

    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("encryptedPassword")]
    public string? EncryptedPassword { get; set; }

    [JsonPropertyName("encryptedToken")]
    public string? EncryptedToken { get; set; }

    /// <summary>WebSocket URL override (e.g. custom AIRI backend address).</summary>
    [JsonPropertyName("wsEndpointOverride")]
    public string? WsEndpointOverride { get; set; }

    /// <summary>Backend or full server mode (FullServer uses the chat endpoint).</summary>
    [JsonPropertyName("backendMode")]
    public AiriBackendMode BackendMode { get; set; }

    /// <summary>Last-used chat ID.</summary>
    [JsonPropertyName("preferredChatId")]
    public string? PreferredChatId { get; set; }

    /// <summary>Enable audio output.</summary>
    [JsonPropertyName("enableAudioOutput")]
    public bool EnableAudioOutput { get; set; } = false;

    /// <summary>Sync multi-device state.</summary>
    [JsonPropertyName("enableMultiDeviceSync")]
    public bool EnableMultiDeviceSync { get; set; } = false;

    /// <summary>Emotion annotation mode.</summary>
    [JsonPropertyName("emotionMode")]
    public AiriEmotionMode EmotionMode { get; set; }

    [JsonPropertyName("baseUrl")]
    public string BaseUrl { get; set; } = "http://localhost:6121";

    [JsonPropertyName("pluginId")]
    public string PluginId { get; set; } = "brinotro-windows-avatar";

    [JsonPropertyName("pluginName")]
    public string PluginName { get; set; } = "BRINOTRO Windows Avatar";

    [JsonPropertyName("heartbeatIntervalSec")]
    public int HeartbeatIntervalSec { get; set; } = 15;

    [JsonPropertyName("connectTimeoutMs")]
    public int ConnectTimeoutMs { get; set; } = 10_000;

    [JsonPropertyName("reconnectMaxDelaySec")]
    public int ReconnectMaxDelaySec { get; set; } = 60;

    [JsonPropertyName("useAiriAsAiBackend")]
    public bool UseAiriAsAiBackend { get; set; } = true;

    [JsonPropertyName("enableAvatarControl")]
    public bool EnableAvatarControl { get; set; } = true;

    [JsonPropertyName("enableTaskEvents")]
    public bool EnableTaskEvents { get; set; } = true;

    /// <summary>Derived from BaseUrl or WsEndpointOverride.</summary>
    [JsonIgnore]
    public string ResolvedWsUrl
    {
        // An override is returned as given, so it must already hold the full socket address
        // including any path.
        get
        {
            if (!string.IsNullOrWhiteSpace(WsEndpointOverride))
                return WsEndpointOverride!;

            var baseRaw = BaseUrl.TrimEnd('/');
            var wsBase = baseRaw.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                ? baseRaw.Replace("https://", "wss://")
                : baseRaw.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    ? baseRaw.Replace("http://", "ws://")
                    : "ws://localhost:6121";
            // Backend mode: /ws — FullServer mode: /ws/chat
            var wsPath = BackendMode == AiriBackendMode.FullServer ? "/ws/chat" : "/ws";
            return wsBase + wsPath;
        }
    }

    /// <summary>
    /// Produces Base64 of DPAPI output scoped to the current Windows user, so only that user on
    /// that machine can read the value back. Null or empty input gives null.
    /// </summary>
    internal static string? EncryptSecret(string? plainText)
    {
        if (string.IsNullOrEmpty(plainText)) return null;
        try
        {
            byte[] bytes = Encoding.UTF8.GetBytes(plainText);
            byte[] protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(protectedBytes);
        }
        catch (Exception ex)
        {
            // When protection throws, the secret is returned unencrypted rather than lost, so the
            // stored value may be plain text.
            Logger.Warning("[AiriConfig] DPAPI 加密失败（回退明文存储）: " + ex.Message, "EncryptSecret");
            return plainText;
        }
    }

    /// <summary>
    /// Reverses EncryptSecret. Null or empty input gives null.
    /// </summary>
    internal static string? DecryptSecret(string? cipherBase64)
    {
        if (string.IsNullOrEmpty(cipherBase64)) return null;
        try
        {
            byte[] protectedBytes = Convert.FromBase64String(cipherBase64);
            byte[] bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            // Any failure, whether bad Base64 or data that cannot be unprotected, returns the
            // input unchanged. This lets plain-text values written by the fallback above read back
            // as themselves.
            return cipherBase64; // legacy plain text fallback
        }
    }

    public static AiriConfig Default() => new();
}
