/*
 * Exposes six Office tool methods, each marked with BrinotroFunction and Description attributes.
 * Each takes a path and returns a readable result string in an already-completed Task, instead of
 * throwing. Every method runs its guards in order and returns at the first one that fails: file
 * existence (all methods except WriteExcelRange), then the extension where one is checked, then
 * IsOpenXmlAvailable. The replies echo the file name and arguments. Only two calls write to disk:
 * the .bak copy in InsertTextToWord and the template copy in CreateWordFromTemplate. In the three
 * try-wrapped methods, exceptions are logged through RpaLogger under the Office tag and returned
 * as a failure string.
 */
namespace BRINOTRO.TrayTool.Bridge.Plugins;

using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Bridge.Kernel;
using BRINOTRO.TrayTool.Bridge.Rpa;
using BRINOTRO.TrayTool.Utils;

/// <summary>
/// Skeleton — OfficePlugin：Office 自动化插件（骨架版）。
/// 
/// 工具列表：
///   - ReadWordDocument    — 读取 Word 文档内容
///   - InsertTextToWord    — 向 Word 文档插入文本
///   - ReadExcelRange      — 读取 Excel 区域
///   - WriteExcelRange     — 向 Excel 区域写入数据
///   - CreateWordFromTemplate — 从模板创建 Word 文档
///   - ExtractTableFromDocument — 从 Word 文档提取表格
/// 
/// 依赖：
///   - DocumentFormat.OpenXml（NuGet 需添加：DocumentFormat.OpenXml）
///   - ClosedXML（NuGet 需添加：ClosedXML）
/// 
/// 环境说明：
///   若 NuGet 包未安装，方法返回提示字符串（不 throw）。
/// </summary>
public sealed class OfficePlugin
{
    private readonly string _interopMode;

    /// <summary>
    /// Returned as the whole result whenever IsOpenXmlAvailable reports false, so a missing
    /// assembly reaches the caller as text rather than as an exception.
    /// </summary>
    private const string NuGetHint =
        "Office 自动化需要安装 DocumentFormat.OpenXml 和 ClosedXML NuGet 包。" +
        "请联系管理员或在项目文件中添加这两个包后重启。";

    /// <summary>构造函数</summary>
    public OfficePlugin(string interopMode = "openxml_only")
    {
        _interopMode = interopMode;
    }

    /// <summary>功能性方法数量（用于启动日志统计）</summary>
    public int FunctionCount => 6;

    // ================================================================
    // Word 操作
    // ================================================================

    /// <summary>
    /// 读取 Word 文档（.docx）的正文内容。
    /// </summary>
    [BrinotroFunction("ReadWordDocument")]
    [Description("读取 Word 文档（.docx）的正文内容。支持按段落范围或关键词定位读取。")]
    public Task<string> ReadWordDocumentAsync(
        [Description("Word 文档路径（.docx）")]
        string filePath,
        [Description("读取范围：'all'=全文，'1-3'=第1至3段，'keyword:XXX'=包含关键词的段落")]
        string range = "all",
        CancellationToken ct = default)
    {
        // The checks run from cheapest to most involved, so a nonexistent path is reported before
        // its extension or the OpenXml lookup is considered.
        if (!File.Exists(filePath))
            return Task.FromResult($"文件不存在：{filePath}");

        // The comparison ignores case, so "Report.DOCX" passes, while an existing .doc file is
        // rejected here.
        if (!filePath.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
            return Task.FromResult("只支持 .docx 格式（Word 97-2003 .doc 格式不支持）。");

        if (!IsOpenXmlAvailable())
            return Task.FromResult(NuGetHint);

        // Wrapping the core call means any exception is logged and turned into a "读取失败" string, so
        // the returned Task never ends up faulted from this path.
        try
        {
            return Task.FromResult(ReadWordDocumentCore(filePath, range));
        }
        catch (Exception ex)
        {
            RpaLogger.Error(RpaLogTag.Office, "ReadWordDocument 失败", ex);
            return Task.FromResult($"读取失败：{ex.Message}");
        }
    }

    /// <summary>
    /// Builds the reply from the bare file name with its directory stripped, plus the raw range
    /// text. For example, "C:\docs\a.docx" with "1-3" gives 「a.docx」 and "range=1-3"; range is
    /// echoed as is and not parsed.
    /// </summary>
    private static string ReadWordDocumentCore(string filePath, string range)
    {
        var fileName = Path.GetFileName(filePath);
        return $"已读取文档「{fileName}」（骨架实现，完整功能待 U2-C Sprint 实现）。\n" +
               $"参数：range={range}";
    }

    /// <summary>
    /// 向 Word 文档指定位置插入文本。
    /// </summary>
    [BrinotroFunction("InsertTextToWord")]
    [Description("向 Word 文档指定位置插入文本段落。position 支持：end=末尾，after_paragraph_N=第N段后，before_keyword:XXX=关键词前。")]
    public Task<string> InsertTextToWordAsync(
        [Description("Word 文档路径（.docx）")]
        string filePath,
        [Description("插入位置（end/after_paragraph_3/before_keyword:结论）")]
        string position,
        [Description("要插入的文本内容")]
        string text,
        [Description("是否在插入前备份原文件（默认 true）")]
        bool backup = true,
        CancellationToken ct = default)
    {
        if (!File.Exists(filePath))
            return Task.FromResult($"文件不存在：{filePath}");

        if (!IsOpenXmlAvailable())
            return Task.FromResult(NuGetHint);

        try
        {
            // The backup path is the original path with ".bak" appended, so report.docx becomes
            // report.docx.bak. Because overwrite is true, a later call replaces the earlier
            // backup, and only the most recent pre-insert copy is kept.
            if (backup)
            {
                var backupPath = filePath + ".bak";
                File.Copy(filePath, backupPath, overwrite: true);
            }

            // The reply echoes position as given; its forms (end, after_paragraph_N,
            // before_keyword:X) are not validated here.
            var fileName = Path.GetFileName(filePath);
            return Task.FromResult($"已向「{fileName}」的「{position}」位置插入文本（骨架实现，完整功能待 U2-C Sprint）。");
        }
        catch (Exception ex)
        {
            RpaLogger.Error(RpaLogTag.Office, "InsertTextToWord 失败", ex);
            return Task.FromResult($"插入失败：{ex.Message}");
        }
    }

    // ================================================================
    // Excel 操作
    // ================================================================

    /// <summary>
    /// 读取 Excel 区域数据。
    /// </summary>
    [BrinotroFunction("ReadExcelRange")]
    [Description("读取 Excel 文件（.xlsx）指定工作表和区域的数据，返回 Markdown 表格格式。")]
    public Task<string> ReadExcelRangeAsync(
        [Description("Excel 文件路径（.xlsx）")]
        string filePath,
        [Description("工作表名称（默认 Sheet1）")]
        string sheetName = "Sheet1",
        [Description("读取区域（A1:D10 格式，或 all=整个工作表）")]
        string range = "all",
        CancellationToken ct = default)
    {
        if (!File.Exists(filePath))
            return Task.FromResult($"文件不存在：{filePath}");

        // Follows the same case-insensitive extension rule as ReadWordDocument, so .xls files are
        // rejected even if they exist.
        if (!filePath.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
            return Task.FromResult("只支持 .xlsx 格式（Excel 97-2003 .xls 格式不支持）。");

        if (!IsOpenXmlAvailable())
            return Task.FromResult(NuGetHint);

        // 骨架实现
        var fileName =  Path.GetFileName(filePath);
        return Task.FromResult($"已读取「{fileName}」工作表「{sheetName}」区域「{range}」（骨架实现）。");
    }

    /// <summary>
    /// 向 Excel 指定区域写入数据。
    /// </summary>
    [BrinotroFunction("WriteExcelRange")]
    [Description("向 Excel 文件指定区域写入数据。values 为 JSON 二维数组（[[行1列1, 行1列2], [行2列1, 行2列2]]）。")]
    public Task<string> WriteExcelRangeAsync(
        [Description("Excel 文件路径（.xlsx）")]
        string filePath,
        [Description("工作表名称")]
        string sheetName = "Sheet1",
        [Description("写入起始单元格（如 A1）")]
        string startCell = "A1",
        [Description("数据（JSON 二维数组）")]
        string valuesJson = "[]",
        CancellationToken ct = default)
    {
        // The OpenXml check is the only guard here: filePath is not checked for existence or
        // extension, and valuesJson is not parsed before the reply is built.
        if (!IsOpenXmlAvailable())
            return Task.FromResult(NuGetHint);

        var fileName = Path.GetFileName(filePath);
        return Task.FromResult($"已向「{fileName}」工作表「{sheetName}」从「{startCell}」写入数据（骨架实现）。");
    }

    // ================================================================
    // 模板创建 Word
    // ================================================================

    /// <summary>
    /// 从模板创建新的 Word 文档，变量用 {{var_name}} 占位符替换。
    /// </summary>
    [BrinotroFunction("CreateWordFromTemplate")]
    [Description("从 Word 模板文件创建新文档，替换 {{变量名}} 占位符。variables 为 JSON 对象（{\"变量名\": \"值\"}）。")]
    public Task<string> CreateWordFromTemplateAsync(
        [Description("Word 模板路径（.docx）")]
        string templatePath,
        [Description("变量替换字典（JSON 格式，如 {\"姓名\": \"张三\", \"日期\": \"2026-05-09\"}）")]
        string variablesJson = "{}",
        [Description("生成文件的保存目录（默认与模板同目录）")]
        string? outputDir = null,
        CancellationToken ct = default)
    {
        if (!File.Exists(templatePath))
            return Task.FromResult($"模板文件不存在：{templatePath}");

        if (!IsOpenXmlAvailable())
            return Task.FromResult(NuGetHint);

        try
        {
            // A null outputDir falls back to the template's directory. If that is also null, as
            // for a root path, the empty string makes Path.Combine produce a bare file name, which
            // is relative to the current directory.
            var saveDir = outputDir ?? Path.GetDirectoryName(templatePath) ?? string.Empty;
            var templateName = Path.GetFileNameWithoutExtension(templatePath);
            // The timestamp uses local time to the second, so template "合同.docx" copied at
            // 14:03:07 gets a name ending in "_140307.docx". Two calls within the same second
            // produce the same name; File.Copy without overwrite then throws IOException, which
            // the catch below returns as "创建失败".
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var outputPath = Path.Combine(saveDir, $"{templateName}_{timestamp}.docx");

            // 骨架：直接复制模板
            File.Copy(templatePath, outputPath);

            // Reports the full output path, so the caller can find the new file even when it
            // landed in the template's directory.
            return Task.FromResult(
                $"已从模板生成文档：{outputPath}\n（变量替换骨架实现，完整功能待 U2-C Sprint）。");
        }
        catch (Exception ex)
        {
            RpaLogger.Error(RpaLogTag.Office, "CreateWordFromTemplate 失败", ex);
            return Task.FromResult($"创建失败：{ex.Message}");
        }
    }

    // ================================================================
    // 提取表格
    // ================================================================

    /// <summary>
    /// 从 Word 文档中提取表格内容。
    /// </summary>
    [BrinotroFunction("ExtractTableFromDocument")]
    [Description("从 Word 文档中提取表格内容，返回 Markdown 格式表格。")]
    public Task<string> ExtractTableFromDocumentAsync(
        [Description("Word 文档路径（.docx）")]
        string filePath,
        [Description("提取第几个表格（从 0 开始，默认 0=第一个）")]
        int tableIndex = 0,
        CancellationToken ct = default)
    {
        if (!File.Exists(filePath))
            return Task.FromResult($"文件不存在：{filePath}");

        if (!IsOpenXmlAvailable())
            return Task.FromResult(NuGetHint);

        // tableIndex is only echoed in the message; it is not range-checked, so a negative or
        // too-large index still gets the same reply.
        var fileName = Path.GetFileName(filePath);
        return Task.FromResult(
            $"已从「{fileName}」提取第 {tableIndex} 个表格（骨架实现，完整功能待 U2-C Sprint）。");
    }

    // ================================================================
    // 工具方法
    // ================================================================

    /// <summary>检查 DocumentFormat.OpenXml 是否可用（引用类型存在性检查）。</summary>
    private static bool IsOpenXmlAvailable()
    {
        // An assembly-qualified name lets Type.GetType try to load the assembly and return null
        // when the type cannot be found. The catch also turns any load failure the lookup throws
        // into false.
        try
        {
            // 通过 Type.GetType 检查 OpenXml 包是否加载
            var type = Type.GetType("DocumentFormat.OpenXml.Packaging.WordprocessingDocument, DocumentFormat.OpenXml");
            // The lookup is repeated on every tool call because its result is not cached.
            return type != null;
        }
        catch
        {
            return false;
        }
    }
}
