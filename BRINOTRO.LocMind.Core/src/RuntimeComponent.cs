/*
 * Data types for installing a local inference engine: an upstream release and its downloadable
 * assets, and the install plan chosen from those assets. Further types describe the installed
 * engine, progress reports and download mirror prefixes. Sizes are kept in bytes and formatted for
 * display only when read.
 */
using System;
using System.Collections.Generic;

namespace BRINOTRO.LocMind.Core;

/// <summary>发布中的一个可下载文件。</summary>
public sealed class RuntimeAsset
{
    public string Name { get; init; } = string.Empty;
    public string DownloadUrl { get; init; } = string.Empty;
    public long SizeBytes { get; init; }

    /// <summary>
    /// Recomputed on every read from SizeBytes.
    /// </summary>
    public string SizeText => ModelMetrics.FormatBytes(SizeBytes);
}

/// <summary>一次上游发布。</summary>
public sealed class RuntimeRelease
{
    public string Tag { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string HtmlUrl { get; init; } = string.Empty;
    public DateTime PublishedAt { get; init; }
    /// <summary>
    /// Defaults to an empty, mutable list rather than null.
    /// </summary>
    public List<RuntimeAsset> Assets { get; init; } = new();
}

/// <summary>针对当前机型从发布资产里解析出的安装方案。</summary>
public sealed class RuntimePlan
{
    /// <summary>引擎变体，默认 cpu。</summary>
    public string Variant { get; init; } = "cpu";
    /// <summary>
    /// Defaults to an empty asset, so TotalBytes can always read Main.SizeBytes.
    /// </summary>
    public RuntimeAsset Main { get; init; } = new();
    /// <summary>独立的 CUDA 运行库包，可为 null。</summary>
    public RuntimeAsset? Cudart { get; init; }
    /// <summary>选型理由。</summary>
    public string Note { get; init; } = string.Empty;

    /// <summary>
    /// A null Cudart counts as 0. For example, a 100-byte Main with no Cudart totals 100, and
    /// adding a 40-byte Cudart totals 140.
    /// </summary>
    public long TotalBytes => Main.SizeBytes + (Cudart?.SizeBytes ?? 0);
}

/// <summary>本地已安装引擎的元信息。</summary>
public sealed class RuntimeInfo
{
    public string Home { get; init; } = string.Empty;
    public string ServerExe { get; init; } = string.Empty;
    public string Variant { get; init; } = "cpu";
    public string Version { get; init; } = string.Empty;
    /// <summary>downloaded 表示由本应用下载安装。</summary>
    public string Source { get; init; } = "downloaded";
    /// <summary>安装后的启动输出。</summary>
    public string ProbeOutput { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to local time when the object is created, not UTC.
    /// </summary>
    public DateTime InstalledAt { get; init; } = DateTime.Now;

    /// <summary>
    /// Stays false unless it is set explicitly at creation.
    /// </summary>
    public bool IsUsable { get; init; }
}

/// <summary>安装过程的进度报告。</summary>
public sealed record RuntimeProgress(double Percent, string Message);

/// <summary>一个下载镜像前缀。</summary>
public sealed record RuntimeMirror(string Id, string Name, string Prefix);
