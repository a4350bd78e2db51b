/*
 * Six engine choices numbered 0 to 5; an unset value reads as Auto.
 */
namespace BRINOTRO.TrayTool.Voice;

public enum PreferredSttEngine
{
    Auto,
    SherpaParaformer,
    BaiduCloud,
    Vosk,
    Sapi,
    LocalModel
}
