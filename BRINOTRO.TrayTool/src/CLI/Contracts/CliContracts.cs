/*
 * CLI contract values: build requirement, numeric result codes, execution kind, parameter types,
 * risk levels and the source of an invocation.
 */
namespace BRINOTRO.TrayTool.CLI.Contracts;

public enum CliBuildRequirement
{
    Any = 0,
    Full = 1,
}

/// <summary>
/// Codes are grouped by hundreds: 1xx for syntax and parameters, 2xx for permission, confirmation,
/// auth and rate limits, 3xx for target, connection and build support, and 4xx and 500 for failures
/// while running; Timeout is 408, inside the 4xx group.
/// </summary>
public static class CliCode
{
    public const int Ok = 0;
    public const int SyntaxError = 100;
    public const int UnknownCommand = 101;
    public const int MissingParam = 102;
    public const int InvalidParam = 103;
    public const int PermissionDenied = 200;
    public const int ConfirmRequired = 201;
    public const int ConfirmRejected = 202;
    public const int AuthRequired = 203;
    public const int RateLimited = 204;
    public const int TargetUnavailable = 300;
    public const int NotConnected = 301;
    public const int BuildUnsupported = 302;
    public const int ExecutionFailed = 400;
    public const int Timeout = 408;
    public const int InternalError = 500;
}

public enum CliExecutionKind
{
    Sync = 0,
    Async = 1,
}

public enum CliParamType
{
    String = 0,
    Bool = 1,
    Int = 2,
    Float = 3,
    Enum = 4,
}

public enum CliRiskLevel
{
    Low = 0,
    Mid = 1,
    High = 2,
}

public enum CliSource
{
    Unknown = 0,
    Pipe = 1,
    Internal = 2,
    Wt = 3,
    Agent = 4,
    McpExternal = 5,
    AutoPr = 6,
    Apply = 7,
    Verify = 8,
}
