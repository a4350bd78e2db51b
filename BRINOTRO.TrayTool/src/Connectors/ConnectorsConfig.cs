/*
 * Maps the JSON keys "sap" and "airi" to their sub-configurations. Default() fills both from each
 * sub-configuration's own Default().
 */
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.Connectors.Airi;
using BRINOTRO.TrayTool.Connectors.Sap;

namespace BRINOTRO.TrayTool.Connectors;

/// <summary>
/// 外部连接器配置根节点（对应配置文件 <c>connectors</c> 节点）。
/// </summary>
public sealed class ConnectorsConfig
{
    /// <summary>SAP 连接器配置。</summary>
    [JsonPropertyName("sap")]
    public SapConfig Sap { get; set; }

    [JsonPropertyName("airi")]
    public AiriConfig Airi { get; set; }

    /// <summary>工厂方法：返回默认配置。</summary>
    public static ConnectorsConfig Default() => new()
    {
        Sap = SapConfig.Default(),
        Airi = AiriConfig.Default(),
    };
}
