using System.Runtime.CompilerServices;
namespace BRINOTRO.LocMind.Core;

/// <summary>导入 / 下载进度快照。</summary>
public sealed record ImportProgress(double Percent, string Message);
