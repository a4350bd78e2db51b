// Namespaces that ClawXApiClient.cs, ClawXLaunchOptions.cs and Rpa/RpaAuditStats.cs import; nothing in
// them is used by those files, so the namespaces are only declared.
namespace BRINOTRO.TrayTool.Services { }
namespace BRINOTRO.TrayTool.Bridge.OpenClaw { }
