/*
 * Describes per-field validation results and a report that aggregates them. ValidationReport scans
 * its diagnostics once in the constructor to fix its error and warning flags and its overall
 * level, where Error outranks Warning and Warning outranks OK. Field lookup and the summary text
 * then read those flags and the list.
 */
using System;
using System.Collections.Generic;
using BRINOTRO.TrayTool.SpryClaw.Protocol;

namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

/// <summary>
/// 校验合规等级。
/// </summary>
public enum ComplianceLevel
{
    /// <summary>完美，无任何诊断项。</summary>
    OK = 0,
    /// <summary>功能正常但可优化。</summary>
    Warning = 1,
    /// <summary>功能异常，可能导致连接失败。</summary>
    Error = 2,
}

/// <summary>
/// 单字段诊断结果。
/// </summary>
public sealed class FieldDiagnostic
{
    /// <summary>字段名称。</summary>
    public string Field { get; init; } = string.Empty;

    /// <summary>合规等级（OK/Warning/Error）。</summary>
    public ComplianceLevel Level { get; init; } = ComplianceLevel.OK;

    /// <summary>等价于 Level == OK。</summary>
    public bool IsOk => Level == ComplianceLevel.OK;

    /// <summary>等价于 Level == Warning。</summary>
    public bool IsWarn => Level == ComplianceLevel.Warning;

    /// <summary>等价于 Level == Error。</summary>
    public bool IsError => Level == ComplianceLevel.Error;

    /// <summary>人类可读的诊断信息。</summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>操作建议。</summary>
    public string Suggestion { get; init; } = string.Empty;
}
/// <summary>
/// 多字段校验报告。
/// </summary>
public sealed class ValidationReport
{
    /// <summary>是否存在错误。</summary>
    public bool HasBlockingErrors => _hasErrors;

    /// <summary>是否存在警告。</summary>
    public bool HasWarnings => _hasWarnings;

    /// <summary>最严重的等级。</summary>
    public ComplianceLevel OverallLevel { get; init; }

    /// <summary>诊断列表。</summary>
    public IReadOnlyList<FieldDiagnostic> Fields { get; init; } = Array.Empty<FieldDiagnostic>();

    /// <summary>
    /// Computed only from the list passed to the constructor; an object initializer runs afterwards
    /// and can replace Fields or OverallLevel without updating these flags.
    /// </summary>
    private readonly bool _hasErrors;
    private readonly bool _hasWarnings;

    /// <summary>
    /// For example, one Warning plus one OK diagnostic gives HasWarnings true, HasBlockingErrors
    /// false, and OverallLevel Warning.
    /// </summary>
    public ValidationReport(IReadOnlyList<FieldDiagnostic> fields)
    {
        Fields = fields;
        foreach (var f in fields)
        {
            if (f.IsError) _hasErrors = true;
            if (f.IsWarn)  _hasWarnings = true;
        }
        OverallLevel = _hasErrors ? ComplianceLevel.Error
                     : _hasWarnings ? ComplianceLevel.Warning
                     : ComplianceLevel.OK;
    }

    /// <summary>按字段名查找诊断结果；未找到时返回该字段的 OK 诊断。</summary>
    public FieldDiagnostic GetField(string fieldName)
    {
        // The first match wins, ignoring case, so "wsurl" finds "WsUrl"; a name that is not found
        // gets a fresh OK entry that is not added to Fields.
        foreach (var d in Fields)
            if (string.Equals(d.Field, fieldName, StringComparison.OrdinalIgnoreCase))
                return d;
        return new FieldDiagnostic { Field = fieldName, Level = ComplianceLevel.OK };
    }

    /// <summary>生成可展示给用户的多行摘要文本。</summary>
    public string BuildSummaryText()
    {
        if (!_hasErrors && !_hasWarnings)
            return "✓ 配置完整，可直接连接";

        var sb = new System.Text.StringBuilder();

        // 先输出 Error，再输出 Warning
        var errs = 0;
        // Errors are listed before warnings, each on its own indented line.
        foreach (var d in Fields)
            if (d.IsError)
            {
                errs++;
                sb.AppendLine($"  ✗ {d.Message}");
            }

        var warns = 0;
        foreach (var d in Fields)
            if (d.IsWarn)
            {
                warns++;
                sb.AppendLine($"  ⚠ {d.Message}");
            }

        // When there are errors, the header counts only errors, yet warnings are still listed; for
        // example, 2 errors and 1 warning give a header of 2 with three lines below it, and
        // TrimEnd drops the trailing newline.
        return (_hasErrors ? $"⛔ 发现 {errs} 项必填字段缺失（连接将失败）：" : $"⚠ 发现 {warns} 项建议补充：")
               + "\n" + sb.ToString().TrimEnd();
    }
}
