/*
 * Event handlers for the settings window. The first checks an entered token, passes it to the auth
 * manager to save, clears the input and refreshes the token status. The second takes a remote
 * instance from a dialog, adds it to the saved configuration, asks the multi-instance manager for
 * a connection and refreshes the instance summary. Errors are logged.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.SpryClaw.Auth;
using BRINOTRO.TrayTool.SpryClaw.Config;
using BRINOTRO.TrayTool.SpryClaw.MultiOc;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.UI
{
    public partial class SettingsWindow
    {
        // ============================================================
        // SpryClawX Token 保存
        // ============================================================

        private async void OnSprySaveToken(object sender, System.Windows.RoutedEventArgs e)
        {
            var token = SpryTokenBox.Password?.Trim();
            // The token is trimmed first, so a null password or one shorter than 16 characters is
            // rejected before any save is tried.
            if (string.IsNullOrEmpty(token) || token.Length < 16)
            {
                SetSpryTokenSaveStatus("Token 过短或为空，请检查后重试。", error: true);
                return;
            }

            try
            {
                await OCAuthManager.Instance.SaveTokenAsync(token);
                Logger.Info("[Settings] SpryClawX Token 已保存（DPAPI 加密）。", "OnSprySaveToken");

                await Dispatcher.InvokeAsync(() =>
                {
                    // The box is cleared only after a successful save, so a failed save keeps the
                    // entered token for a retry.
                    SpryTokenBox.Password = string.Empty;
                    SprySaveTokenBtn.IsEnabled = false;
                }, DispatcherPriority.Background);

                await RefreshSpryTokenStatusAsync();
            }
            catch (Exception ex)
            {
                Logger.Error($"[Settings] SpryClawX Token 保存失败: {ex.Message}", "OnSprySaveToken");
                // The button is turned back on here after a failure.
                await Dispatcher.InvokeAsync(() => SprySaveTokenBtn.IsEnabled = true, DispatcherPriority.Background);
            }
        }

        // ============================================================
        // 远程 OC 实例管理
        // ============================================================

        /// <summary>添加远程 OC 实例：弹出输入对话框。</summary>
        private async void OnSpryAddRemoteOc(object sender, System.Windows.RoutedEventArgs e)
        {
            var dialog = new OcRemoteInstanceDialog();
            // If the dialog is cancelled or closed, the method returns and the configuration is
            // left unchanged.
            if (dialog.ShowDialog() != true) return;

            try
            {
                var addedInstance = dialog.Result;
                await ConfigurationManager.Instance.UpdateAsync(cfg =>
                {
                    // The config section and list are created if missing, so the first instance
                    // can be added to an empty config.
                    cfg.SpryClawX ??= new SpryClawXConfig();
                    cfg.SpryClawX.OcInstances ??= [];
                    cfg.SpryClawX.OcInstances.Add(addedInstance);
                });

                // 尝试连接
                await MultiOcManager.Instance.GetOrCreateAsync(addedInstance).ConfigureAwait(false);
                // The await before this uses ConfigureAwait(false), so this code may run off the
                // UI thread. The refresh therefore goes through the Dispatcher.
                await Dispatcher.InvokeAsync(() => RefreshOcInstancesSummary(), DispatcherPriority.Background);
                Logger.Info($"[Settings] 远程 OC 实例已添加: {addedInstance.Label}", "OnSpryAddRemoteOc");
            }
            catch (Exception ex)
            {
                // The instance is saved to the configuration before the connection is tried, so a
                // failure here only logs the error and the instance stays saved.
                Logger.Error($"[Settings] 添加远程 OC 实例失败: {ex.Message}", "OnSpryAddRemoteOc");
            }
        }
    }
}
