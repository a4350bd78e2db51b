namespace BRINOTRO.TrayTool.Voice;

/// <summary>百度语音凭证（AppId / ApiKey / SecretKey）及其来源。</summary>
public sealed class BaiduCredential
{
    public string AppId { get; init; } = string.Empty;
    public string ApiKey { get; init; } = string.Empty;
    public string SecretKey { get; init; } = string.Empty;
    public bool IsUserProvided { get; init; }
    public bool IsValid => ApiKey.Length > 0 && SecretKey.Length > 0;
}

/// <summary>
/// 百度凭证来源：用户在设置中填写的 Key（VoiceConfig）优先，其次项目官方 Key。
/// 本构建不附带官方 Key：用户未填写时凭证无效，百度 STT/TTS 引擎报告不可用。
/// </summary>
public static class BaiduCredentialStore
{
    public static bool HasOfficialKey() => false;

    public static BaiduCredential GetEffective()
    {
        var cfg = VoiceConfig.Load();
        return new BaiduCredential
        {
            AppId = cfg.BaiduAppId.Trim(),
            ApiKey = cfg.BaiduApiKey.Trim(),
            SecretKey = cfg.BaiduSecretKey.Trim(),
            IsUserProvided = true,
        };
    }
}
