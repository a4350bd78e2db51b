namespace BRINOTRO.TrayTool.Gateway;

/// <summary>
/// The official relay fallback behind the "official-relay" router slot: a health check of the relay
/// endpoint and its token pool. No token ships with the program, so the pool is empty: the slot's
/// probe reports "no tokens" and the endpoint is offline.
/// </summary>
public sealed class OfficialRelayService
{
    public static OfficialRelayService Instance { get; } = new();

    /// <summary>Relay endpoint, the URL the router slot names.</summary>
    public string RelayUrl { get; } = "http://127.0.0.1:3001/v1/chat/completions";

    public bool IsEnabled { get; set; }

    public sealed record RelayHealth(bool IsHealthy, string LastError, int AvailableTokens, int TotalTokens);

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(8) };
    private System.Threading.Timer? _monitor;

    private OfficialRelayService() { }

    /// <summary>Checks the relay once a minute while enabled; a second call keeps the running monitor.</summary>
    public void StartHealthMonitor()
        => _monitor ??= new System.Threading.Timer(async _ => { if (IsEnabled) await CheckHealthAsync(); },
            null, TimeSpan.Zero, TimeSpan.FromMinutes(1));

    public async Task<RelayHealth> CheckHealthAsync()
    {
        string error = string.Empty;
        bool healthy = false;
        try
        {
            var models = new Uri(new Uri(RelayUrl), "/v1/models");
            using var resp = await _http.GetAsync(models);
            healthy = (int)resp.StatusCode < 500;
            if (!healthy) error = $"HTTP {(int)resp.StatusCode}";
        }
        catch (Exception ex) { error = ex.Message; }
        return new RelayHealth(healthy, error, 0, 0);
    }

    /// <summary>The relay endpoint with the next pool token: offline, as the pool is empty.</summary>
    public EndpointInfo GetNextEndpoint() => EndpointInfo.Offline;
}
