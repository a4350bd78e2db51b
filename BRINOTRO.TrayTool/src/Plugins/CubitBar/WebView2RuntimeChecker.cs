using System;
using Microsoft.Win32;

namespace BRINOTRO.TrayTool.Plugins.CubitBar
{
    // ═══════════════════════════════════════════════════
    // WebView2 Runtime 安装检测
    // 通过注册表 HKLM/WOW6432Node/Microsoft/EdgeUpdate/Clients/{GUID}
    // ═══════════════════════════════════════════════════
    internal static class WebView2RuntimeChecker
    {
        // 微软官方 WebView2 Runtime Evergreen GUID
        // https://developer.microsoft.com/en-us/microsoft-edge/webview2
        private const string RuntimeGuid = "{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

        // Edge 浏览器自身 GUID
        private const string EdgeGuid = "{56EB18F8-B008-4CBD-B6D2-8C97FE7E9062}";

        // WebView2 Runtime 下载页
        public const string DownloadUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

        // 最低支持版本
        public const string MinRequiredVersion = "86.0.0.0";

        // ═══════════════════════════════════════════════════
        // 检测 WebView2 Runtime 是否已安装
        // 返回: (isInstalled, version, source)
        // ═══════════════════════════════════════════════════
        public static WebView2CheckResult Check()
        {
            // 优先级 1: Standalone WebView2 Runtime — System-x86
            var ver = ReadVersion(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\" + RuntimeGuid);
            // Runtime keys accept any usable version without a minimum check; only the Edge
            // fallback compares versions.
            if (ver != null) return WebView2CheckResult.Ok(ver, "System-x86");

            // 优先级 2: Standalone WebView2 Runtime — System-x64
            ver = ReadVersion(Registry.LocalMachine, @"SOFTWARE\Microsoft\EdgeUpdate\Clients\" + RuntimeGuid);
            if (ver != null) return WebView2CheckResult.Ok(ver, "System-x64");

            // 优先级 3: Standalone WebView2 Runtime — User install
            ver = ReadVersion(Registry.CurrentUser, @"Software\Microsoft\EdgeUpdate\Clients\" + RuntimeGuid);
            if (ver != null) return WebView2CheckResult.Ok(ver, "User");

            // 优先级 4: Edge 浏览器（WebView2 可复用其 Runtime，≥ 83）
            ver = ReadVersion(Registry.LocalMachine, @"SOFTWARE\Microsoft\EdgeUpdate\Clients\" + EdgeGuid);
            if (ver != null && IsAtLeast(ver, "83.0.0.0"))
                return WebView2CheckResult.Ok(ver, "Edge");

            return WebView2CheckResult.Missing();
        }

        // ═══════════════════════════════════════════════════
        // 打开官方下载页
        // ═══════════════════════════════════════════════════
        public static void OpenDownloadPage()
        {
            try
            {
                // UseShellExecute lets the shell open the address with its default handler;
                // without it the string would be started as a program file and fail.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(DownloadUrl) { UseShellExecute = true });
                CubitBarLogger.WebView.Info("已打开 WebView2 Runtime 下载页");
            }
            catch (Exception ex)
            {
                // Failure is logged and not thrown, so the caller carries on.
                CubitBarLogger.WebView.Warning("打开下载页失败: " + ex.Message);
            }
        }

        // ═══════════════════════════════════════════════════
        // 内部工具
        // ═══════════════════════════════════════════════════
        private static string? ReadVersion(RegistryKey root, string path)
        {
            try
            {
                // A missing key or a non-string value reads as null. Registry errors such as
                // denied access also return null, so the next location is tried.
                using var key = root.OpenSubKey(path);
                var pv = key?.GetValue("pv") as string;
                return string.IsNullOrEmpty(pv) || pv == "0.0.0.0" ? null : pv;
            }
            catch { return null; }
        }

        private static bool IsAtLeast(string version, string minVersion)
        {
            return Version.TryParse(version, out var v)
                && Version.TryParse(minVersion, out var min)
                && v >= min;
        }
    }

    // ═══════════════════════════════════════════════════
    // 检测结果
    // ═══════════════════════════════════════════════════
    internal sealed class WebView2CheckResult
    {
        public bool IsInstalled { get; }
        public string? Version { get; }
        public string? Source { get; }

        /// <summary>
        /// Private, so results come only from Ok and Missing, and Missing always carries null
        /// Version and Source.
        /// </summary>
        private WebView2CheckResult(bool installed, string? version, string? source)
        {
            IsInstalled = installed;
            Version = version;
            Source = source;
        }

        internal static WebView2CheckResult Ok(string version, string source)
            => new(true, version, source);

        internal static WebView2CheckResult Missing()
            => new(false, null, null);

        public override string ToString()
            => IsInstalled ? $"WebView2 Runtime {Version} [{Source}]" : "WebView2 Runtime 未安装";
    }
}
