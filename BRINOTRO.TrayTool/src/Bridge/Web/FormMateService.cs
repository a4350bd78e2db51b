using System.Text.RegularExpressions;
using BRINOTRO.TrayTool.Utils;
using HtmlAgilityPack;
using Microsoft.Data.Sqlite;

namespace BRINOTRO.TrayTool.Bridge.Web;

/// <summary>
/// FormMate: finds the fields of a web form (HtmlAgilityPack), classifies the form, matches the fields
/// to a profile card (learned history first, then keyword rules), fills them through FormMateExecutor,
/// and records what was filled so that a mapping seen often enough is learned (SQLite).
/// </summary>
public sealed class FormMateService
{
    private static readonly Lazy<FormMateService> _lazy = new(() => new FormMateService());
    public static FormMateService Instance => _lazy.Value;

    /// <summary>
    /// Order matters. The first rule whose keyword occurs in the field text and whose profile field
    /// has a value wins. firstName and lastName must stay above fullName, because "name" also
    /// occurs in "firstname".
    /// </summary>
    private static readonly (string Field, string[] Keys)[] Rules =
    {
        ("email", new[] { "email", "e-mail", "mail", "邮箱", "电子邮件" }),
        ("phoneNumber", new[] { "phone", "mobile", "tel", "手机", "电话" }),
        ("firstName", new[] { "firstname", "first_name", "given", "名字" }),
        ("lastName", new[] { "lastname", "last_name", "surname", "family", "姓氏" }),
        ("fullName", new[] { "fullname", "realname", "name", "姓名", "名称" }),
        ("gender", new[] { "gender", "sex", "性别" }),
        ("nationality", new[] { "nationality", "国籍" }),
        ("wechat", new[] { "wechat", "weixin", "微信" }),
        ("qq", new[] { "qq" }),
        ("website", new[] { "website", "homepage", "url", "网站", "主页" }),
        ("postalCode", new[] { "zip", "postal", "postcode", "邮编" }),
        ("province", new[] { "province", "state", "省" }),
        ("city", new[] { "city", "城市" }),
        ("district", new[] { "district", "区县" }),
        ("street", new[] { "street", "address", "地址", "街道" }),
        ("country", new[] { "country", "国家" }),
        ("company", new[] { "company", "organization", "employer", "公司", "单位" }),
        ("jobTitle", new[] { "jobtitle", "title", "position", "职位", "职务" }),
        ("department", new[] { "department", "部门" }),
        ("school", new[] { "school", "university", "college", "学校", "院校" }),
        ("major", new[] { "major", "专业" }),
        ("education", new[] { "education", "degree", "学历" }),
    };

    /// <summary>
    /// Matched as substrings of the lower-cased key, label and placeholder. A hit marks the field
    /// sensitive, and a sensitive field is never filled.
    /// </summary>
    private static readonly string[] SensitiveKeys = { "password", "passwd", "pwd", "cvv", "card", "bank", "idcard", "ssn", "密码", "银行卡", "身份证", "验证码", "captcha" };
    private static readonly string[] SkippedTypes = { "hidden", "submit", "button", "reset", "image", "file" };

    private string _connectionString = string.Empty;
    private bool _learning = true;
    private int _learnMinCount = 3;

    private FormMateService() { }

    public async Task InitializeAsync(string dbPath, CancellationToken ct = default)
    {
        // Without a path the connection string stays empty. RecordFillAsync and LoadLearnedAsync
        // then do nothing, so matching uses the keyword rules only.
        if (string.IsNullOrWhiteSpace(dbPath)) { Logger.Warning("[FormMate] 未配置数据库路径，表单学习不保存", "InitializeAsync"); return; }
        // GetFullPath gives a bare file name a directory, so GetDirectoryName is not null here.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dbPath))!);
        _connectionString = new SqliteConnectionStringBuilder { DataSource = dbPath }.ToString();
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);
        var cmd = conn.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS form_field_learning (domain TEXT NOT NULL, field_key TEXT NOT NULL, profile_field TEXT NOT NULL, hits INTEGER NOT NULL, PRIMARY KEY (domain, field_key, profile_field));
            CREATE TABLE IF NOT EXISTS form_fill_history (profile_id TEXT, page_url TEXT, form_type TEXT, matched INTEGER, elapsed_ms INTEGER, filled_at TEXT);
            """;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public void ConfigureLearning(bool enabled, int minCount)
    {
        _learning = enabled;
        // At least one hit is always required before a learned mapping is used.
        _learnMinCount = Math.Max(1, minCount);
    }

    public Task<FormDetectResult> DetectFormAsync(string html, CancellationToken ct = default)
    {
        var doc = new HtmlDocument();
        doc.LoadHtml(html ?? string.Empty);
        // When several labels share a for value, only the first one's text is kept.
        var labels = (doc.DocumentNode.SelectNodes("//label[@for]") ?? Enumerable.Empty<HtmlNode>())
            .GroupBy(l => l.GetAttributeValue("for", "")).ToDictionary(g => g.Key, g => Clean(g.First().InnerText));
        var fields = new List<FormField>();
        foreach (var node in doc.DocumentNode.SelectNodes("//input|//select|//textarea") ?? Enumerable.Empty<HtmlNode>())
        {
            var type = node.Name == "input" ? node.GetAttributeValue("type", "text").ToLowerInvariant() : node.Name;
            if (SkippedTypes.Contains(type)) continue;
            var id = node.GetAttributeValue("id", "");
            // The name attribute is the field key, with id as the fallback. Learning records this
            // same key.
            var key = node.GetAttributeValue("name", "") is { Length: > 0 } n ? n : id;
            // Label lookup order is label[for=id] (only for a non-empty id), then aria-label, then
            // an enclosing label element.
            var label = labels.TryGetValue(id, out var l) && id.Length > 0 ? l
                : node.GetAttributeValue("aria-label", "") is { Length: > 0 } a ? a
                : node.ParentNode?.Name == "label" ? Clean(node.ParentNode.InnerText) : string.Empty;
            var placeholder = node.GetAttributeValue("placeholder", "");
            // A field with no key, label or placeholder gives nothing to match on, so it is
            // dropped.
            if (key.Length == 0 && label.Length == 0 && placeholder.Length == 0) continue;
            var text = $"{key} {label} {placeholder}".ToLowerInvariant();
            fields.Add(new FormField(key, label, placeholder, type, node.Attributes.Contains("required"),
                type == "password" || SensitiveKeys.Any(text.Contains)));
        }
        var formType = Classify(fields);
        var fillable = fields.Count(f => !f.IsSensitive);
        // Offers to fill only when at least two non-sensitive fields exist and the form is not
        // Search, Comment or Payment. The prompt's count still includes sensitive fields.
        var trigger = fillable >= 2 && formType is not (FormType.Search or FormType.Comment or FormType.Payment);
        var prompt = trigger
            ? $"检测到{fields.Count}个字段的表单，要我用你的档案帮你填吗？"
            : fields.Count == 0 ? "页面里没有可填写的表单。" : "这个表单不需要自动填写，你可以自己完成。";
        return Task.FromResult(new FormDetectResult(formType, fields, trigger, prompt));
    }

    public async Task<FormFillPreview> BuildFillPreviewAsync(FormDetectResult detect, string? profileId, string pageUrl, CancellationToken ct = default)
    {
        // An unknown or null profileId falls back to the active profile. With no profile at all,
        // every field ends up unmatched.
        var profile = ProfileCardStore.Instance.GetProfile(profileId) ?? ProfileCardStore.Instance.ActiveProfile;
        var values = profile == null ? new Dictionary<string, string>() : ProfileCardStore.Flatten(profile);
        var learned = await LoadLearnedAsync(Domain(pageUrl), ct);
        var matches = new List<FormFieldMatch>();
        foreach (var f in detect.Fields)
        {
            if (f.IsSensitive) { matches.Add(new FormFieldMatch(f, null, null, 0f, MatchMethod.NotMatched)); continue; }
            // A learned mapping is used only if this profile has a value for it. Otherwise the
            // keyword rules get their turn.
            if (learned.TryGetValue(f.FieldKey, out var lf) && values.TryGetValue(lf, out var lv))
            { matches.Add(new FormFieldMatch(f, lf, lv, 0.95f, MatchMethod.HistoryLearning)); continue; }
            var text = $"{f.FieldKey} {f.Label} {f.Placeholder}".ToLowerInvariant();
            var rule = Rules.FirstOrDefault(r => values.ContainsKey(r.Field) && r.Keys.Any(text.Contains));
            matches.Add(rule.Field == null
                ? new FormFieldMatch(f, null, null, 0f, MatchMethod.NotMatched)
                : new FormFieldMatch(f, rule.Field, values[rule.Field], 0.8f, MatchMethod.Rule));
        }
        var matched = matches.Count(m => m.FillValue != null);
        return new FormFillPreview(profile?.ProfileId, profile?.ProfileName, pageUrl, matched,
            matches.Count - matched, detect.Fields.Count(f => f.IsSensitive), matches);
    }

    public Task<FormFillExecutionResult> ExecuteFillAsync(FormFillPreview preview, string pageUrl, bool takeScreenshot = true, CancellationToken ct = default)
        => FormMateExecutor.Instance.ExecuteAsync(preview, pageUrl, takeScreenshot, FormMateExecutor.Instance.EnableRollbackDefault, ct);

    public async Task RecordFillAsync(string? profileId, string pageUrl, string formType, List<FormFieldMatch> matches, long elapsedMs, CancellationToken ct = default)
    {
        if (_connectionString.Length == 0) return;
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);
        // One transaction, so the history row and the hit counters are committed together or not
        // at all.
        await using var tx = conn.BeginTransaction();
        var hist = conn.CreateCommand();
        hist.CommandText = "INSERT INTO form_fill_history VALUES ($p, $u, $t, $m, $e, $at)";
        hist.Parameters.AddWithValue("$p", (object?)profileId ?? DBNull.Value);
        hist.Parameters.AddWithValue("$u", pageUrl ?? string.Empty);
        hist.Parameters.AddWithValue("$t", formType);
        hist.Parameters.AddWithValue("$m", matches.Count(m => m.FillValue != null));
        hist.Parameters.AddWithValue("$e", elapsedMs);
        hist.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        await hist.ExecuteNonQueryAsync(ct);
        if (_learning)
            foreach (var m in matches.Where(m => m.ProfileFieldName != null && m.Field.FieldKey.Length > 0))
            {
                var up = conn.CreateCommand();
                up.CommandText = "INSERT INTO form_field_learning VALUES ($d, $k, $f, 1) ON CONFLICT(domain, field_key, profile_field) DO UPDATE SET hits = hits + 1";
                up.Parameters.AddWithValue("$d", Domain(pageUrl));
                up.Parameters.AddWithValue("$k", m.Field.FieldKey);
                up.Parameters.AddWithValue("$f", m.ProfileFieldName!);
                await up.ExecuteNonQueryAsync(ct);
            }
        await tx.CommitAsync(ct);
    }

    private async Task<Dictionary<string, string>> LoadLearnedAsync(string domain, CancellationToken ct)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!_learning || _connectionString.Length == 0) return map;
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);
        var cmd = conn.CreateCommand();
        // Rows come in ascending order of hits. When one field key maps to several profile fields,
        // the mapping with the most hits is read last and overwrites the others.
        cmd.CommandText = "SELECT field_key, profile_field FROM form_field_learning WHERE domain = $d AND hits >= $n ORDER BY hits";
        cmd.Parameters.AddWithValue("$d", domain);
        cmd.Parameters.AddWithValue("$n", _learnMinCount);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) map[r.GetString(0)] = r.GetString(1);
        return map;
    }

    /// <summary>
    /// Checks run in order and the first hit decides. A form mentioning a card or payment is
    /// therefore Payment even if it also has name and email fields.
    /// </summary>
    private static FormType Classify(List<FormField> fields)
    {
        var text = string.Join(" ", fields.Select(f => $"{f.FieldKey} {f.Label} {f.Placeholder}")).ToLowerInvariant();
        bool Has(params string[] keys) => keys.Any(text.Contains);
        if (Has("card", "cvv", "银行卡", "支付")) return FormType.Payment;
        if (fields.Count <= 2 && Has("search", "query", "keyword", "搜索")) return FormType.Search;
        if (fields.Any(f => f.InputType == "password") && Has("email", "phone", "user", "邮箱", "手机", "用户")) return FormType.Registration;
        if (Has("comment", "message", "评论", "留言")) return FormType.Comment;
        if (Has("survey", "question", "问卷", "满意")) return FormType.Survey;
        if (Has("resume", "apply", "申请", "简历")) return FormType.Application;
        if (Has("name", "phone", "email", "address", "姓名", "电话", "地址")) return FormType.PersonalInfo;
        return FormType.Unknown;
    }

    /// <summary>
    /// Decodes entities, collapses whitespace and strips trailing colons and asterisks. For
    /// example, "Email *:" becomes "Email".
    /// </summary>
    private static string Clean(string s) => Regex.Replace(HtmlEntity.DeEntitize(s), @"\s+", " ").Trim().TrimEnd(':', '：', '*').Trim();

    /// <summary>
    /// Learning is keyed by host. A string that is not an absolute URL is used as it is, and null
    /// becomes empty.
    /// </summary>
    private static string Domain(string? url) => Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : url ?? string.Empty;
}
