namespace BRINOTRO.TrayTool.CLI.Contracts;

/// <summary>参数类型系统：参数校验基础。</summary>
public enum CliParamType { String, Int, Float, Bool, Enum }
