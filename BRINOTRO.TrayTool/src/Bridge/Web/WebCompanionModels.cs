namespace BRINOTRO.TrayTool.Bridge.Web;

// ── Cron 监控（WebCronScheduler 的任务、结果与摘要行）──

public sealed class CronTaskDefinition
{
    public string TaskName { get; set; } = string.Empty;
    public string TargetUrl { get; set; } = string.Empty;
    public List<string> Keywords { get; set; } = new();
    public string CronExpression { get; set; } = "0 8 * * *";
    /// <summary>quiet / normal / urgent</summary>
    public string NotifyLevel { get; set; } = "normal";
    public string? SkillId { get; set; }
    public Dictionary<string, string> ExtraParams { get; set; } = new();
}

public sealed class CronTaskEntry
{
    public string TaskId { get; set; } = Guid.NewGuid().ToString("N");
    public CronTaskDefinition Definition { get; set; } = new();
    public CronTaskStatus Status { get; set; }
    public int RetryCount { get; set; }
    /// <summary>UTC。</summary>
    public DateTime? LastRunAt { get; set; }
    /// <summary>UTC。</summary>
    public DateTime? NextRunAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

public sealed class CronTaskResult
{
    public string ResultId { get; set; } = Guid.NewGuid().ToString("N");
    public string TaskId { get; set; } = string.Empty;
    public bool Success { get; set; }
    public int ItemCount { get; set; }
    public string? SummaryJson { get; set; }
    public string? ContentHash { get; set; }
    public string? ErrorMessage { get; set; }
    public long DurationMs { get; set; }
    public DateTime ExecutedAt { get; set; } = DateTime.UtcNow;
}

public sealed class CronSummaryItem
{
    public string Title { get; set; } = string.Empty;
    public string SourceDomain { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string[] HitKeywords { get; set; } = Array.Empty<string>();
    public int Importance { get; set; }
    public string ArchiveRef { get; set; } = string.Empty;
    public string SourceUrl { get; set; } = string.Empty;
}

/// <summary>监控面板行（WebMonitorDashboard）。</summary>
public sealed class WebMonitorSummaryItem
{
    public string TaskId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string CronExpr { get; set; } = string.Empty;
    /// <summary>active / paused / error</summary>
    public string Status { get; set; } = string.Empty;
    public long LastRunAt { get; set; }
    public bool LastResultOk { get; set; }
    public int RunCount { get; set; }
    public int FailCount { get; set; }
}

/// <summary>web_form_executed 事件里的单字段结果。</summary>
public sealed class WebFormFieldExecutedItem
{
    public string FieldKey { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string Layer { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
}

// ── 个人信息档案（ProfileCardStore / ProfileExporter）──

public sealed class ProfileCard
{
    public string ProfileId { get; set; } = Guid.NewGuid().ToString("N");
    public string ProfileName { get; set; } = string.Empty;
    public int SchemaVersion { get; set; } = 4;
    public ProfileBasic Basic { get; set; } = new();
    public ProfileContact Contact { get; set; } = new();
    public ProfileAddress Address { get; set; } = new();
    public ProfileProfessional Professional { get; set; } = new();
    public Dictionary<string, string> CustomFields { get; set; } = new();
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

public sealed class ProfileBasic
{
    public string? FullName { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Gender { get; set; }
    public string? Nationality { get; set; }
    public string? IdNumber { get; set; }
}

public sealed class ProfileContact
{
    public string? Email { get; set; }
    public string? Email2 { get; set; }
    public string? PhoneNumber { get; set; }
    public string? Wechat { get; set; }
    public string? Qq { get; set; }
    public string? Website { get; set; }
}

public sealed class ProfileAddress
{
    public string? Country { get; set; }
    public string? Province { get; set; }
    public string? City { get; set; }
    public string? District { get; set; }
    public string? Street { get; set; }
    public string? Detail { get; set; }
    public string? PostalCode { get; set; }
}

public sealed class ProfileProfessional
{
    public string? Company { get; set; }
    public string? JobTitle { get; set; }
    public string? Department { get; set; }
    public string? Industry { get; set; }
    public string? Education { get; set; }
    public string? School { get; set; }
    public string? Major { get; set; }
}

public sealed record ProfileExportResult(bool Success, int ExportedCount, string FilePath, string? ErrorMessage = null);

public sealed record ProfileImportResult(bool Success, int ImportedCount, int SkippedCount, int OverwrittenCount, string? ErrorMessage = null);
