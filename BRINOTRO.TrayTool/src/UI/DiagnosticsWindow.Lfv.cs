/*
 * Fills the diagnostics window's Phase J tab from the Lfv authority, time anchor, device
 * fingerprint and CD-Key rate-limit state, and lets the user run quick or full verification.
 * InitLfvTab sets the localized captions and then calls RefreshLfvDiagnostics, which reads the
 * four snapshots, writes each value field and logs the diagnostics. The fingerprint is collected
 * off the UI thread and drawn later by RenderLfvFingerprintPanel through the Dispatcher. The
 * verify buttons disable themselves while running and re-enable in finally. Refresh All
 * invalidates the fingerprint cache before re-running the refresh. Every control is null-checked,
 * so a control absent from the markup is simply skipped.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace BRINOTRO.TrayTool.UI
{
    public partial class DiagnosticsWindow : Window
    {
        /// <summary>Phase J diagnostics tab initialization.</summary>
        private void InitLfvTab()
        {
            // Localization
            if (TxtJ_Title != null) TxtJ_Title.Text = TrayTool.I18n.L10n.T("diag.j.title");
            if (TxtJ_Desc != null) TxtJ_Desc.Text = TrayTool.I18n.L10n.T("diag.j.desc");
            if (TxtJ_SectionStatus != null) TxtJ_SectionStatus.Text = TrayTool.I18n.L10n.T("diag.j.section.status");
            if (TxtJ_SectionKey != null) TxtJ_SectionKey.Text = TrayTool.I18n.L10n.T("diag.j.section.key");
            if (TxtJ_SectionChain != null) TxtJ_SectionChain.Text = TrayTool.I18n.L10n.T("diag.j.section.chain");
            if (TxtJ_SectionFp != null) TxtJ_SectionFp.Text = TrayTool.I18n.L10n.T("diag.j.section.fp");
            if (TxtJ_SectionAnchor != null) TxtJ_SectionAnchor.Text = TrayTool.I18n.L10n.T("diag.j.section.anchor");
            if (TxtJ_SectionFullVerify != null) TxtJ_SectionFullVerify.Text = TrayTool.I18n.L10n.T("diag.j.section.full_verify");
            if (TxtJ_StatusKey != null) TxtJ_StatusKey.Text = TrayTool.I18n.L10n.T("diag.j.status.key");
            if (TxtJ_ConfKey != null) TxtJ_ConfKey.Text = TrayTool.I18n.L10n.T("diag.j.confidence.key");
            if (TxtJ_GraceKey != null) TxtJ_GraceKey.Text = TrayTool.I18n.L10n.T("diag.j.grace.key");
            if (TxtJ_EvalTimeKey != null) TxtJ_EvalTimeKey.Text = TrayTool.I18n.L10n.T("diag.j.eval_time.key");
            if (TxtJ_KeyStateKey != null) TxtJ_KeyStateKey.Text = TrayTool.I18n.L10n.T("diag.j.key_state.key");
            if (TxtJ_KeyPathKey != null) TxtJ_KeyPathKey.Text = TrayTool.I18n.L10n.T("diag.j.key_path.key");
            if (TxtJ_ChainBlocksKey != null) TxtJ_ChainBlocksKey.Text = TrayTool.I18n.L10n.T("diag.j.chain_blocks.key");
            if (TxtJ_ChainLatestSeqKey != null) TxtJ_ChainLatestSeqKey.Text = TrayTool.I18n.L10n.T("diag.j.chain_latest_seq.key");
            if (TxtJ_ChainLatestTimeKey != null) TxtJ_ChainLatestTimeKey.Text = TrayTool.I18n.L10n.T("diag.j.chain_latest_time.key");
            if (TxtJ_ChainAnchorKey != null) TxtJ_ChainAnchorKey.Text = TrayTool.I18n.L10n.T("diag.j.chain_anchor.key");
            if (TxtJ_AnchorUtcKey != null) TxtJ_AnchorUtcKey.Text = TrayTool.I18n.L10n.T("diag.j.anchor_utc.key");
            if (TxtJ_AnchorElapsedKey != null) TxtJ_AnchorElapsedKey.Text = TrayTool.I18n.L10n.T("diag.j.anchor_elapsed.key");
            if (TxtJ_AnchorRollbackKey != null) TxtJ_AnchorRollbackKey.Text = TrayTool.I18n.L10n.T("diag.j.anchor_rollback.key");
            if (TxtJ_FullVerifyHint != null) TxtJ_FullVerifyHint.Text = TrayTool.I18n.L10n.T("diag.j.full_verify.hint");
            if (BtnJ_Verify != null) BtnJ_Verify.Content = TrayTool.I18n.L10n.T("diag.j.btn.verify");
            if (BtnJ_FullVerify != null) BtnJ_FullVerify.Content = TrayTool.I18n.L10n.T("diag.j.btn.full_verify");
            if (BtnJ_RefreshAll != null) BtnJ_RefreshAll.Content = TrayTool.I18n.L10n.T("diag.j.btn.refresh");

            // CD-Key section
            if (TxtJ_SectionCdKey != null) TxtJ_SectionCdKey.Text = TrayTool.I18n.L10n.T("diag.j.section.cdkey");
            if (TxtJ_CdKeyBindingKey != null) TxtJ_CdKeyBindingKey.Text = TrayTool.I18n.L10n.T("diag.j.cdkey.binding.key");
            if (TxtJ_CdKeyRateLimitKey != null) TxtJ_CdKeyRateLimitKey.Text = TrayTool.I18n.L10n.T("diag.j.cdkey.rate_limit.key");
            if (BtnJ_CdKeyVerify != null) BtnJ_CdKeyVerify.Content = TrayTool.I18n.L10n.T("diag.j.btn.cdkey_verify");

            // Captions are set before the first refresh, so the value fields fill in beside labels
            // that already show localized text.
            RefreshLfvDiagnostics();
        }

        private void RefreshLfvDiagnostics()
        {
            // All four snapshots are taken once at the start, so every field below reflects the
            // same moment, not values re-read control by control.
            var diag = Auth.Lfv.LfvAuthority.Instance.GetDiagnostics();
            var last = Auth.Lfv.LfvAuthority.Instance.GetLastResult();
            var anchorState = Auth.Lfv.LfvTimeAnchor.GetState();
            var eval = Auth.Lfv.LfvTimeAnchor.Evaluate();

            // Each status maps to a hex color string and a localized label; any status not listed,
            // including LfvUnsigned, falls to the default pair.
            var (color, label) = last.Status switch
            {
                Auth.Lfv.LfvAuthStatus.LfvActive => ("#4ADE80", TrayTool.I18n.L10n.T("diag.j.status.active")),
                Auth.Lfv.LfvAuthStatus.LfvWarning => ("#FBBF24", TrayTool.I18n.L10n.T("diag.j.status.warning")),
                Auth.Lfv.LfvAuthStatus.LfvExpired => ("#F87171", TrayTool.I18n.L10n.T("diag.j.status.expired")),
                Auth.Lfv.LfvAuthStatus.LfvDeviceDrift => ("#F59E0B", TrayTool.I18n.L10n.T("diag.j.status.device_drift")),
                Auth.Lfv.LfvAuthStatus.LfvDeviceMismatch => ("#EF4444", TrayTool.I18n.L10n.T("diag.j.status.device_mismatch")),
                Auth.Lfv.LfvAuthStatus.LfvKeyMissing => ("#9CA3AF", TrayTool.I18n.L10n.T("diag.j.status.key_missing")),
                Auth.Lfv.LfvAuthStatus.LfvRevoked => ("#DC2626", TrayTool.I18n.L10n.T("diag.j.status.revoked")),
                Auth.Lfv.LfvAuthStatus.LfvChainCorrupted => ("#EF4444", TrayTool.I18n.L10n.T("diag.j.status.chain_corrupted")),
                _ => ("#6B7280", TrayTool.I18n.L10n.T("diag.j.status.unknown"))
            };

            if (TxtJ_StatusVal != null) TxtJ_StatusVal.Text = label;
            // ConvertFromString parses the hex string from the switch; if parsing or brush
            // creation throws, the catch keeps the dot's previous fill.
            if (DotJ_Status != null) try { DotJ_Status.Fill = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color)); } catch { }
            // P1 formats the score as a percentage with one decimal, so 0.873 shows as 87.3 %
            // (spacing depends on culture); unsigned results show a dash.
            if (TxtJ_ConfVal != null) TxtJ_ConfVal.Text = last.Status == Auth.Lfv.LfvAuthStatus.LfvUnsigned ? "—" : $"{last.ConfidenceScore:P1}";

            // The promo-unlimited check comes first, so an unlimited promo shows the unlimited
            // text even when the status is LfvUnsigned; otherwise unsigned shows a dash and the
            // rest show the remaining-days text.
            if (TxtJ_GraceVal != null) TxtJ_GraceVal.Text = last.IsPromoUnlimited
                ? TrayTool.I18n.L10n.T("diag.j.grace.unlimited")
                : last.Status == Auth.Lfv.LfvAuthStatus.LfvUnsigned ? "—"
                : TrayTool.I18n.L10n.T("diag.j.grace.days", last.RemainingGraceDays);

            // A default EvaluatedAt means no evaluation has been stored yet and shows a dash;
            // otherwise the value is converted to local time.
            if (TxtJ_EvalTimeVal != null)
                TxtJ_EvalTimeVal.Text = last.EvaluatedAt == default ? "—" : last.EvaluatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");

            if (TxtJ_KeyStateVal != null)
            {
                TxtJ_KeyStateVal.Text = diag.KeyState switch
                {
                    Auth.Lfv.LfvKeyState.Present => TrayTool.I18n.L10n.T("diag.j.key_state.present"),
                    Auth.Lfv.LfvKeyState.Missing => TrayTool.I18n.L10n.T("diag.j.key_state.missing"),
                    Auth.Lfv.LfvKeyState.Revoked => TrayTool.I18n.L10n.T("diag.j.key_state.revoked"),
                    Auth.Lfv.LfvKeyState.Corrupted => TrayTool.I18n.L10n.T("diag.j.key_state.corrupted"),
                    _ => "—"
                };
                // The text color has three outcomes: one for Present, one for Missing, and a third
                // shared by Revoked, Corrupted and any other state.
                try
                {
                    TxtJ_KeyStateVal.Foreground = new System.Windows.Media.SolidColorBrush(
                        diag.KeyState == Auth.Lfv.LfvKeyState.Present ? System.Windows.Media.Color.FromRgb(0x4A, 0xDE, 0x80)
                        : diag.KeyState == Auth.Lfv.LfvKeyState.Missing ? System.Windows.Media.Color.FromRgb(0x9C, 0xA3, 0xAF)
                        : System.Windows.Media.Color.FromRgb(0xF8, 0x71, 0x71));
                }
                catch { }
            }

            // The key path is built from the roaming AppData folder for display only; nothing here
            // checks that the file exists.
            if (TxtJ_KeyPathVal != null)
                TxtJ_KeyPathVal.Text = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "BRINOTRO", "lfv", "lfv_key.bin");

            if (TxtJ_ChainBlocksVal != null) TxtJ_ChainBlocksVal.Text = diag.TotalBlocks.ToString();
            // A sequence of zero or less is shown as a dash rather than as a block number.
            if (TxtJ_ChainLatestSeqVal != null) TxtJ_ChainLatestSeqVal.Text = diag.LatestBlockSeq > 0 ? diag.LatestBlockSeq.ToString() : "—";
            // Like the evaluation time, a default block time shows a dash and any other value is
            // converted to local time.
            if (TxtJ_ChainLatestTimeVal != null) TxtJ_ChainLatestTimeVal.Text = diag.LatestBlockTime == default ? "—" : diag.LatestBlockTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
            if (TxtJ_ChainAnchorVal != null) TxtJ_ChainAnchorVal.Text = diag.AnchorInitialized ? TrayTool.I18n.L10n.T("diag.j.chain_anchor.initialized") : TrayTool.I18n.L10n.T("diag.j.chain_anchor.not_initialized");

            // Fingerprint loads asynchronously; the panel is filled when collection completes
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                // forceRefresh is false, so a cached fingerprint can be returned unless
                // InvalidateCache was called first, as Refresh All does.
                var fp = await Auth.Lfv.LfvDeviceFingerprint7D.CollectAsync(forceRefresh: false);
                // The render is marshalled back to the UI thread because the panel's children can
                // only be changed on the thread that owns them.
                await Dispatcher.InvokeAsync(() => RenderLfvFingerprintPanel(fp), System.Windows.Threading.DispatcherPriority.Background);
            });

            // The anchor is stored as Unix milliseconds and shown as UTC ISO text; for example 0
            // would print 1970-01-01T00:00:00Z. Uninitialized anchors show a dash.
            if (TxtJ_AnchorUtcVal != null) TxtJ_AnchorUtcVal.Text = anchorState.IsInitialized
                ? DateTimeOffset.FromUnixTimeMilliseconds(anchorState.LastNvsAnchorUtcMs).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ")
                : "—";
            if (TxtJ_AnchorElapsedVal != null) TxtJ_AnchorElapsedVal.Text = anchorState.IsInitialized
                ? TrayTool.I18n.L10n.T("diag.j.anchor_elapsed.days", $"{eval.ElapsedDays:F1}")
                : "—";
            if (TxtJ_AnchorRollbackVal != null)
            {
                // Clock rollback takes precedence over monotonic drift. Drift uses a signed
                // one-decimal format, so 2.34 shows +2.3s, -4.06 shows -4.1s, and 0 uses the
                // positive section and shows +0.0s.
                TxtJ_AnchorRollbackVal.Text = eval.ClockRollbackDetected
                    ? TrayTool.I18n.L10n.T("diag.j.anchor_rollback.detected")
                    : eval.MonoDriftDetected
                        ? TrayTool.I18n.L10n.T("diag.j.anchor_rollback.drift", $"{eval.DriftSeconds:+0.0;-0.0}s")
                        : TrayTool.I18n.L10n.T("diag.j.anchor_rollback.normal");
                try
                {
                    TxtJ_AnchorRollbackVal.Foreground = new System.Windows.Media.SolidColorBrush(
                        eval.ClockRollbackDetected ? System.Windows.Media.Color.FromRgb(0xF8, 0x71, 0x71)
                        : eval.MonoDriftDetected ? System.Windows.Media.Color.FromRgb(0xFB, 0xBF, 0x24)
                        : System.Windows.Media.Color.FromRgb(0x4A, 0xDE, 0x80));
                }
                catch { }
            }

            // CD-Key binding and rate-limit info
            var hasKeyForBinding = diag.KeyState == Auth.Lfv.LfvKeyState.Present;
            // A CD-Key binding counts only when the key is Present; with a missing, revoked or
            // corrupted key, HasCdKeyBinding is ignored.
            var hasCdKeyBinding = hasKeyForBinding && diag.HasCdKeyBinding;
            try
            {
                // Only the case of a present key with no binding gets the second color; both the
                // bound case and the no-key case use the first.
                if (DotJ_CdKeyBinding != null)
                    DotJ_CdKeyBinding.Fill = new System.Windows.Media.SolidColorBrush(
                        hasKeyForBinding && !hasCdKeyBinding
                            ? System.Windows.Media.Color.FromRgb(0x6B, 0x72, 0x80)
                            : System.Windows.Media.Color.FromRgb(0x4A, 0xDE, 0x80));
            }
            catch { }

            if (TxtJ_CdKeyBindingVal != null)
            {
                // Without a usable key, the binding row shows a settings-page status string
                // instead of bound or not bound.
                if (hasKeyForBinding)
                {
                    TxtJ_CdKeyBindingVal.Text = hasCdKeyBinding
                        ? TrayTool.I18n.L10n.T("diag.j.cdkey.binding.bound")
                        : TrayTool.I18n.L10n.T("diag.j.cdkey.binding.not_bound");
                }
                else
                {
                    TxtJ_CdKeyBindingVal.Text = TrayTool.I18n.L10n.T("settings.lfv.cdkey.status.ready");
                }
            }

            // The comparison uses the UTC calendar date, so the day rolls over at UTC midnight,
            // not at local midnight.
            var todayUtc = DateOnly.FromDateTime(DateTime.UtcNow);
            var state = diag.RateLimitState;
            // Attempts recorded on an earlier date are not carried over; a state dated yesterday
            // with 3 attempts shows 0, and a null state also shows 0.
            var attempts = state != null && state.Date == todayUtc ? state.AttemptsToday : 0;
            // The displayed limit is Pro11HistoryMax, formatted into the localized value next to
            // today's attempt count.
            if (TxtJ_CdKeyRateLimitVal != null)
                TxtJ_CdKeyRateLimitVal.Text = TrayTool.I18n.L10n.T("diag.j.cdkey.rate_limit.val", attempts, Pro11HistoryMax);

            // Write diagnostics snapshot to the log
            Auth.Lfv.LfvDiagnosticLogger.LogSnapshot(diag);
        }

        private void RenderLfvFingerprintPanel(Auth.Lfv.LfvFingerprintResult fp)
        {
            // The panel may be gone by the time the background collection finishes, so a null
            // panel just drops the result.
            if (LfvDiagFpPanel == null) return;
            // Clearing first keeps repeated refreshes from stacking duplicate rows.
            LfvDiagFpPanel.Children.Clear();

            // Names, weights and DimensionValues are matched by index, so the order of the seven
            // entries must stay aligned across all three.
            var dimNames = new[]
            {
                TrayTool.I18n.L10n.T("diag.j.fp.dim.machine_guid"),
                TrayTool.I18n.L10n.T("diag.j.fp.dim.mobo_serial"),
                TrayTool.I18n.L10n.T("diag.j.fp.dim.cpu_id"),
                TrayTool.I18n.L10n.T("diag.j.fp.dim.os_version"),
                TrayTool.I18n.L10n.T("diag.j.fp.dim.username"),
                TrayTool.I18n.L10n.T("diag.j.fp.dim.disk_serial"),
                TrayTool.I18n.L10n.T("diag.j.fp.dim.network_mac"),
            };
            // The weights sum to 1.0 and are only displayed here; with P0, 0.25 shows as 25 % and
            // 0.05 as 5 % (culture-dependent).
            var weights = new[] { 0.25, 0.2, 0.2, 0.1, 0.05, 0.15, 0.05 };

            // The loop count is fixed at seven, so DimensionValues must hold at least seven
            // entries or indexing throws.
            for (int i = 0; i < 7; i++)
            {
                // Three columns: a fixed 140-unit name column, a star column for the value that
                // takes the remaining width, and a fixed 50-unit weight column.
                var row = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 0, 0, 5) };
                row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(140) });
                row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
                row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(50) });

                // Only the exact string "UNKNOWN" switches the value to the alternate foreground
                // color; other placeholder text is shown normally.
                bool unknown = fp.DimensionValues[i] == "UNKNOWN";

                var lbl = new System.Windows.Controls.TextBlock
                {
                    Text = dimNames[i],
                    FontSize = 11,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x6B, 0x72, 0x80)),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                };
                System.Windows.Controls.Grid.SetColumn(lbl, 0);

                var val = new System.Windows.Controls.TextBlock
                {
                    Text = fp.DimensionValues[i],
                    FontSize = 11,
                    FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                    Foreground = new System.Windows.Media.SolidColorBrush(unknown
                        ? System.Windows.Media.Color.FromRgb(0x4B, 0x55, 0x63)
                        : System.Windows.Media.Color.FromRgb(0xD0, 0xD0, 0xE0)),
                    TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                };
                System.Windows.Controls.Grid.SetColumn(val, 1);

                var weight = new System.Windows.Controls.TextBlock
                {
                    Text = $"{weights[i]:P0}",
                    FontSize = 10,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x4B, 0x55, 0x63)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                };
                System.Windows.Controls.Grid.SetColumn(weight, 2);

                row.Children.Add(lbl);
                row.Children.Add(val);
                row.Children.Add(weight);
                LfvDiagFpPanel.Children.Add(row);
            }

            // The virtual-machine warning is added after the seven rows, so it always appears at
            // the bottom of the panel.
            if (fp.IsVm)
            {
                var vmWarn = new System.Windows.Controls.TextBlock
                {
                    Text = TrayTool.I18n.L10n.T("diag.j.fp.vm_warning"),
                    FontSize = 11,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFB, 0xBF, 0x24)),
                    Margin = new System.Windows.Thickness(0, 6, 0, 0),
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                };
                LfvDiagFpPanel.Children.Add(vmWarn);
            }
        }

        /// <summary>
        /// As an async void handler, this method catches every exception itself; unhandled ones
        /// would reach the dispatcher.
        /// </summary>
        private async void BtnJ_Verify_Click(object sender, RoutedEventArgs e)
        {
            // Disabling the button stops a second verification from starting while one is awaited;
            // the finally block re-enables it on success and on failure.
            if (BtnJ_Verify != null) BtnJ_Verify.IsEnabled = false;
            var key = "diag.j.log.verify_start";
            AppendLog(TrayTool.I18n.L10n.T(key), "INFO");
            try
            {
                var result = await Auth.Lfv.LfvAuthority.Instance.VerifyAsync();
                key = "diag.j.log.verify_done";
                // The log level comes from IsHardFailure, not from the status, so soft statuses
                // such as warnings log as PASS. The score is printed with four decimals.
                AppendLog(TrayTool.I18n.L10n.T(key, result.Status, $"{result.ConfidenceScore:F4}"), result.IsHardFailure ? "FAIL" : "PASS");
                // The tab is refreshed only after a successful VerifyAsync, so the status fields
                // show the new last result. When an exception occurs, the previous values stay on
                // screen.
                await Dispatcher.InvokeAsync(RefreshLfvDiagnostics, DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                key = "diag.j.log.verify_fail";
                AppendLog(TrayTool.I18n.L10n.T(key, ex.Message), "FAIL");
            }
            finally
            {
                if (BtnJ_Verify != null) BtnJ_Verify.IsEnabled = true;
            }
        }

        private async void BtnJ_FullVerify_Click(object sender, RoutedEventArgs e)
        {
            if (BtnJ_FullVerify != null) BtnJ_FullVerify.IsEnabled = false;
            // The old full-verify result is hidden while the new run is in progress, so a stale
            // verdict is not shown beside the running one.
            if (TxtJ_FullVerifyResult != null) TxtJ_FullVerifyResult.Visibility = Visibility.Collapsed;

            var key = "diag.j.log.full_verify_start";
            AppendLog(TrayTool.I18n.L10n.T(key), "INFO");
            try
            {
                // Loading the key and verifying the chain run on the thread pool, keeping the
                // window responsive.
                var report = await System.Threading.Tasks.Task.Run(() =>
                {
                    // The using declaration disposes the bundle when the lambda returns, which is
                    // after VerifyAll has finished with KLfv.
                    using var bundle = Auth.Lfv.LfvKeyManager.TryLoad();
                    // With no key, a report is built directly with IsValid false, zero total and
                    // valid block counts, and a localized summary. The UI path below then treats
                    // it like any failed verification.
                    if (bundle == null) return new Auth.Lfv.LfvChainVerifyReport(false, 0, 0, -1, TrayTool.I18n.L10n.T("diag.j.full_verify.no_key"));
                    return Auth.Lfv.LfvChainStore.VerifyAll(bundle.KLfv);
                });

                key = "diag.j.log.full_verify_done";
                AppendLog(TrayTool.I18n.L10n.T(key, report.IsValid, report.TotalBlocks, report.ValidBlocks), report.IsValid ? "PASS" : "FAIL");

                // The result is written through the Dispatcher at Background priority, after the
                // await has resumed.
                await Dispatcher.InvokeAsync(() =>
                {
                    if (TxtJ_FullVerifyResult != null)
                    {
                        TxtJ_FullVerifyResult.Text = report.Summary;
                        TxtJ_FullVerifyResult.Visibility = Visibility.Visible;
                        try
                        {
                            TxtJ_FullVerifyResult.Foreground = new System.Windows.Media.SolidColorBrush(
                                report.IsValid ? System.Windows.Media.Color.FromRgb(0x4A, 0xDE, 0x80)
                                               : System.Windows.Media.Color.FromRgb(0xF8, 0x71, 0x71));
                        }
                        catch { }
                    }
                }, DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                key = "diag.j.log.full_verify_fail";
                AppendLog(TrayTool.I18n.L10n.T(key, ex.Message), "FAIL");
            }
            finally
            {
                if (BtnJ_FullVerify != null) BtnJ_FullVerify.IsEnabled = true;
            }
        }

        private void BtnJ_RefreshAll_Click(object sender, RoutedEventArgs e)
        {
            var key = "diag.j.log.refresh";
            AppendLog(TrayTool.I18n.L10n.T(key), "INFO");
            // Invalidating before the refresh means the CollectAsync call inside it, which passes
            // forceRefresh false, cannot reuse the fingerprint cached before the click.
            Auth.Lfv.LfvDeviceFingerprint7D.InvalidateCache();
            RefreshLfvDiagnostics();
            // The done entry is logged as soon as the synchronous fields are filled, while the
            // fingerprint panel may still be loading.
            key = "diag.j.log.refresh_done";
            AppendLog(TrayTool.I18n.L10n.T(key), "PASS");
        }

        // ─── CD-Key input events ────────────────────────────────────

        private void BtnJ_CdKey_InputChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The handler needs both the input and the button; without either it does nothing, and
            // the placeholder and result are left as they were.
            if (BtnJ_CdKeyVerify == null || TxtJ_CdKeyInput == null) return;
            var hasText = TxtJ_CdKeyInput.Text.Length > 0;
            var isValidFormat = Auth.Lfv.LfvCdKeyVerifier.IsValidFormat(TxtJ_CdKeyInput.Text);
            // The button is enabled only for input that passes the format check, so an empty or
            // malformed key cannot be submitted.
            BtnJ_CdKeyVerify.IsEnabled = isValidFormat;
            if (TxtJ_CdKeyPlaceholder != null)
                TxtJ_CdKeyPlaceholder.Visibility = hasText ? Visibility.Collapsed : Visibility.Visible;
            // Any edit hides the previous verification result, so it is never shown next to text
            // it was not produced for.
            if (TxtJ_CdKeyResult != null)
                TxtJ_CdKeyResult.Visibility = Visibility.Collapsed;
        }
    }
}
