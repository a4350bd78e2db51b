/*
 * Defines the engine-neutral result types that STT engines return and builds the ordered engine
 * list used for recognition. Build maps a PreferredSttEngine value to an array of newly created
 * engines, with the preferred one first. SherpaParaformer and LocalModel share one order, any
 * unlisted value gets the default order, and SapiEngine ends every list. No engine instance is
 * shared between calls.
 */
namespace BRINOTRO.TrayTool.Voice;

/// <summary>
/// STT 识别结果（引擎无关）
/// </summary>
public sealed class SttResult
{
    public string Text       { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to 1.0 when an engine leaves it unset; BaiduSttEngine always reports 0.93.
    /// </summary>
    public float  Confidence { get; init; } = 1.0f;    // 0~1
    public string Language   { get; init; } = string.Empty;
    /// <summary>
    /// 实际使用的引擎名称，用于日志和故障排查。
    /// 例："baidu-cloud"
    /// </summary>
    public string EngineName { get; init; } = string.Empty;

    /// <summary>
    /// Whitespace-only text also counts as empty, and so does the empty result engines return on
    /// failure.
    /// </summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(Text);
}

/// <summary>
/// 流式 STT 中间结果（引擎无关）
/// </summary>
public sealed class SttInterimResult
{
    public string Partial    { get; init; } = string.Empty;
    public string EngineName { get; init; } = string.Empty;
}

/// <summary>
/// STT 引擎工厂：按首选引擎返回按优先级排列的引擎列表，每次调用创建独立实例。
/// </summary>
public static class SttEngineFactory
{
    // 默认优先级：百度 STT → Sherpa Paraformer → SAPI（降级兜底）
    public static ISttEngine[] Build(PreferredSttEngine preferred) => preferred switch
    {
        PreferredSttEngine.SherpaParaformer or PreferredSttEngine.LocalModel => [
            new SherpaParaformerEngine(),
            new BaiduSttEngine(),          // 百度云端
            new SapiEngine()
        ],
        PreferredSttEngine.BaiduCloud       => [
            new BaiduSttEngine(),
            new SapiEngine()                // 离线兜底
        ],
        PreferredSttEngine.Vosk => [
            new VoskEngine(),
            new BaiduSttEngine(),
            new SapiEngine()
        ],
        PreferredSttEngine.Sapi => [
            new SapiEngine()
        ],
        _ => [
            new BaiduSttEngine(),
            new SherpaParaformerEngine(),
            new SapiEngine()
        ]
    };
}
