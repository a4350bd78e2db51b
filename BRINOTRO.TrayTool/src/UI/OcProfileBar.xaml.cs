/*
 * Presents the stored connection profiles in a combo box and turns button clicks into events for
 * the host, which supplies the current configuration. The list is read from the shared profile
 * store, sorted, and rebound on the UI thread whenever the store reports a change. Loading hands
 * the selected profile to LoadRequested subscribers. Save-as and update hand out a SetConfig
 * callback that turns a configuration into a profile and writes it to the store. Deleting goes
 * straight to the store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BRINOTRO.TrayTool.SpryClaw.Hub;
using BRINOTRO.TrayTool.SpryClaw.MultiOc;

namespace BRINOTRO.TrayTool.UI;

/// <summary>
/// OC 配置卡工具栏：下拉选择 + 加载 / 另存为 / 更新 / 删除
/// 加载触发 LoadRequested，另存/更新由外部填充配置后写入。
/// </summary>
public partial class OcProfileBar : UserControl
{
    public event EventHandler<ProfileLoadEventArgs>? LoadRequested;
    public event EventHandler<ProfileSaveEventArgs>? SaveAsRequested;
    public event EventHandler<ProfileSaveEventArgs>? UpdateRequested;

    /// <summary>
    /// True only while ItemsSource and SelectedItem are being replaced, so the combo's
    /// SelectionChanged handler ignores that churn.
    /// </summary>
    private bool _loading;

    public OcProfileBar()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Subscribes on each Loaded and unsubscribes on Unloaded, so the store singleton's event does
    /// not keep a removed bar referenced.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        OcProfileStore.Instance.ProfilesChanged += OnStoreChanged;
        _ = RefreshListAsync();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        OcProfileStore.Instance.ProfilesChanged -= OnStoreChanged;
    }

    private void OnStoreChanged(object? sender, EventArgs e)
    {
        // 切回 UI 线程刷新
        Dispatcher.InvokeAsync(() => RefreshListAsync());
    }

    /// <summary>
    /// The store read resumes off the UI thread because of ConfigureAwait(false), so all combo
    /// access is marshalled back through the Dispatcher.
    /// </summary>
    private async Task RefreshListAsync()
    {
        var list = await OcProfileStore.Instance.GetAllAsync().ConfigureAwait(false);
        // Ascending SortOrder, then most recently used first: with two profiles at SortOrder 0,
        // the one used later is listed first.
        var sorted = list.OrderBy(p => p.SortOrder).ThenByDescending(p => p.LastUsedAt).ToList();

        await Dispatcher.InvokeAsync(() =>
        {
            var prevId = (ProfileCombo.SelectedItem as OcConnectionProfile)?.Id;
            _loading = true;
            ProfileCombo.ItemsSource = sorted;
            // Keeps the previous selection by Id; if that Id is gone or nothing was selected, the
            // selection becomes null and UpdateButtons disables the buttons.
            var prevOrFirst = sorted.FirstOrDefault(p => p.Id == prevId);
            ProfileCombo.SelectedItem = prevOrFirst;
            _loading = false;
            // Called directly because _loading made the SelectionChanged handler skip its own
            // call.
            UpdateButtons();
        });
    }

    private void OnProfileComboChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        var has = ProfileCombo.SelectedItem is OcConnectionProfile;
        BtnLoad.IsEnabled = has;
        BtnUpdate.IsEnabled = has;
        BtnDelete.IsEnabled = has;
    }

    private void OnLoad(object sender, RoutedEventArgs e)
    {
        if (ProfileCombo.SelectedItem is not OcConnectionProfile profile) return;
        // The use count is recorded in the background and not awaited, so LoadRequested is raised
        // immediately.
        _ = Task.Run(() => OcProfileStore.Instance.RecordUseAsync(profile.Id));
        LoadRequested?.Invoke(this, new ProfileLoadEventArgs { Profile = profile });
    }

    private void OnSaveAs(object sender, RoutedEventArgs e)
    {
        var dlg = new ProfileNameDialog("另存为配置卡", "", "请为这个配置卡取一个名称（如：生产服务器 / SSH 跳板机）")
        {
            Owner = Window.GetWindow(this)
        };
        // A cancelled dialog or a blank name stops before any event is raised.
        if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.ResultName)) return;

        var profileName = dlg.ResultName.Trim();
        var args = new ProfileSaveEventArgs
        {
            PrefilledName = profileName,
            OverwriteProfileId = null,
            SetConfig = async cfg =>
            {
                var profile = OcConnectionProfile.FromConfig(cfg, profileName);
                await OcProfileStore.Instance.SaveAsync(profile).ConfigureAwait(false);
                // RefreshListAsync ends off the UI thread, so a second Dispatcher hop is needed to
                // select the newly saved profile by its Id.
                await Dispatcher.InvokeAsync(async () =>
                {
                    await RefreshListAsync().ConfigureAwait(false);
                    await Dispatcher.InvokeAsync(() =>
                    {
                        var items = ProfileCombo.ItemsSource as IEnumerable<OcConnectionProfile>;
                        ProfileCombo.SelectedItem = items?.FirstOrDefault(p => p.Id == profile.Id);
                    });
                });
            }
        };
        SaveAsRequested?.Invoke(this, args);
    }

    private void OnUpdate(object sender, RoutedEventArgs e)
    {
        if (ProfileCombo.SelectedItem is not OcConnectionProfile existing) return;
        if (MessageBox.Show(Window.GetWindow(this),
                $"确认用当前参数覆盖配置卡「{existing.Name}」？",
                "更新配置卡", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;

        // Id and name are captured when the button is clicked, so the save keeps targeting this
        // card even if the selection changes before SetConfig runs.
        var existingId = existing.Id;
        var existingName = existing.Name;
        var args = new ProfileSaveEventArgs
        {
            PrefilledName = existingName,
            OverwriteProfileId = existingId,
            SetConfig = async cfg =>
            {
                var profile = OcConnectionProfile.FromConfig(cfg, existingName);
                // Restores identity, creation time, usage stats and sort order, so an update
                // replaces only the configuration-derived fields.
                profile.Id = existingId;
                profile.CreatedAt = existing.CreatedAt;
                profile.UseCount = existing.UseCount;
                profile.LastUsedAt = existing.LastUsedAt;
                profile.SortOrder = existing.SortOrder;
                await OcProfileStore.Instance.SaveAsync(profile).ConfigureAwait(false);
            }
        };
        UpdateRequested?.Invoke(this, args);
    }

    private async void OnDelete(object sender, RoutedEventArgs e)
    {
        if (ProfileCombo.SelectedItem is not OcConnectionProfile profile) return;
        if (MessageBox.Show(Window.GetWindow(this),
                $"删除配置卡「{profile.Name}」？此操作不可恢复。",
                "删除配置卡", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;

        // The list is not refreshed here; the combo changes only through the store's
        // ProfilesChanged handler.
        await OcProfileStore.Instance.DeleteAsync(profile.Id).ConfigureAwait(false);
    }
}

/// <summary>
/// Raised by OnLoad with the currently selected profile.
/// </summary>
public sealed class ProfileLoadEventArgs : EventArgs
{
    public OcConnectionProfile Profile { get; init; }
}

/// <summary>
/// SetConfig performs the actual store write once the host passes it an OcInstanceConfig.
/// </summary>
public sealed class ProfileSaveEventArgs : EventArgs
{
    /// <summary>用户确认提交名称后回调，由外部填充配置并触发真正的保存。</summary>
    public Action<OcInstanceConfig> SetConfig { get; init; }

    /// <summary>
    /// Holds the trimmed dialog name for save-as, or the existing card's name for update.
    /// </summary>
    public string PrefilledName { get; init; }

    /// <summary>非 null 表示覆盖现有卡片（Update 场景）。</summary>
    public string? OverwriteProfileId { get; init; }
}
