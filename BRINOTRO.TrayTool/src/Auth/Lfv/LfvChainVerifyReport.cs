using System.Security.Cryptography;
using System.Text.Json;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Auth.Lfv;

/// <summary>
/// LFV 链完整性校验报告
/// </summary>
public sealed record LfvChainVerifyReport(
    bool IsValid,
    int TotalBlocks,
    int ValidBlocks,
    int FirstCorruptedSequence,
    string Summary);
