using System.Security.Cryptography;
using System.Text;
using BRINOTRO.Stubs;
using BRINOTRO.TrayTool.Auth;
using BRINOTRO.TrayTool.Auth.Lfv;
using BRINOTRO.TrayTool.Config;
using Xunit;

namespace BRINOTRO.Tests.Gateway;

public class AuthTests
{
    /// <summary>
    /// Encodes as unpadded base64url, the form JWT segments use: '+' becomes '-', '/' becomes '_',
    /// and trailing '=' is dropped. For example, "ab" gives "YWI=" and then "YWI".
    /// </summary>
    private static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    // The auth profile points at the refusing licence stand-in before AuthService is first touched.
    [Fact]
    public async Task Startup_check_ends_unlicensed_and_activation_is_refused()
    {
        using var server = new LicenseServer();
        var auth = ConfigurationManager.Instance.Current.Auth;
        auth.ActiveProfile = "custom";
        auth.ApiBaseUrl = server.BaseUrl;

        await AuthService.Instance.InitializeAsync();
        Assert.Equal(LicenseStatus.NotActivated, AuthService.Instance.Status);

        var (ok, code, _) = await AuthService.Instance.ActivateAsync("BRINOTRO-ABCD-EFGH-JKMN", "test-pc");
        Assert.False(ok);
        Assert.Equal("LICENSE_REFUSED", code);
        // The server counts every request it receives. Startup and the refused activation together
        // make exactly one.
        Assert.Equal(1, server.Requests);
        Assert.Equal(LicenseStatus.NotActivated, AuthService.Instance.Status);
    }

    [Theory]
    [InlineData("")]
    [InlineData("BRINOTRO-ABCD-EFGH")]
    [InlineData("ABCD-EFGH-IJKL")]
    [InlineData("AB-CDEF-GHJK")]
    public void Malformed_cd_keys_fail_the_format_check(string key)
        => Assert.False(LfvCdKeyVerifier.IsValidFormat(key));

    [Fact]
    public void Cd_key_format_accepts_prefix_and_case()
        => Assert.True(LfvCdKeyVerifier.IsValidFormat("brinotro-abcd-efgh-jkmn"));

    [Fact]
    public void Tampered_licence_token_is_rejected()
    {
        using var rsa = RSA.Create(2048);
        var auth = ConfigurationManager.Instance.Current.Auth;
        auth.UseRs256 = true;
        auth.RsaPublicKeyPem = rsa.ExportSubjectPublicKeyInfoPem();
        var header = B64("{\"alg\":\"RS256\",\"typ\":\"JWT\"}");
        var payload = B64("{\"type\":\"license\",\"sub\":\"u1\",\"edition\":\"pro\",\"exp\":" + DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds() + "}");
        var forged = B64("not-a-signature-of-this-payload");

        // The Auth section is process-wide configuration, so the finally block turns RS256 off and
        // clears the key for the tests that follow.
        try
        {
            var result = LicenseVerifier.Verify($"{header}.{payload}.{forged}");
            Assert.False(result.IsValid);
            Assert.Equal("SIGNATURE_INVALID", result.Error);
            // A token with only two segments is reported as malformed before any signature check.
            Assert.Equal("MALFORMED_TOKEN", LicenseVerifier.Verify("abc.def").Error);
        }
        finally { auth.UseRs256 = false; auth.RsaPublicKeyPem = string.Empty; }
    }
}
