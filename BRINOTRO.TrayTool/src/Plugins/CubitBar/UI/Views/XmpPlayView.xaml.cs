/*
 * Runs a tab that shows a game library as a grid of cards filtered by category, and swaps in an
 * embedded game runner when a game is launched. The library starts in a welcome state. The start
 * button loads it through GameLibraryService.GetAllAsync and the refresh button through
 * ForceRefreshAsync, and each replaces _allGames, which all filtering and rendering read. A
 * category button sets _activeCategory, rebuilds the bar so the highlight follows, and re-renders
 * the grid. A launch from a card or from LaunchGameByIdAsync hides LibraryPanel, creates the one
 * XmpGameRunner on first use, stores a GameRecord, then loads the game; the runner's back event
 * brings the library panel back.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BRINOTRO.TrayTool.Plugins.CubitBar.Models;
using BRINOTRO.TrayTool.Plugins.CubitBar.Services;
using BRINOTRO.TrayTool.Plugins.CubitBar.UI.Controls;

namespace BRINOTRO.TrayTool.Plugins.CubitBar.UI.Views;

/// <summary>
/// XMP 试玩 Tab 主视图
///
/// 游戏库/游戏运行器内外切换逻辑。
/// </summary>
public sealed partial class XmpPlayView : UserControl
{
    private readonly GameLibraryService         _libraryService;
    private readonly CubitBarStore              _store;
    private readonly CubitBarSettings           _settings;
    /// <summary>
    /// Replaced as a whole by every load or refresh and read by FilterGames, so a render always
    /// reflects the last list that was fetched.
    /// </summary>
    private          System.Collections.Generic.List<XmpGameEntry> _allGames = new();
    /// <summary>
    /// Kept across reloads, so OnLoaded and refreshes re-render the category that was last chosen;
    /// the initial value is the one FilterGames treats as "no filter".
    /// </summary>
    private          string _activeCategory = "全部";
    /// <summary>
    /// Created lazily on the first launch and reused for every later game, so only one runner is
    /// ever placed in GameRunnerHost.
    /// </summary>
    private          XmpGameRunner?             _activeRunner;
    /// <summary>
    /// Set only after a load that returned at least one game; OnLoaded uses it to show the cached
    /// grid instead of the welcome state.
    /// </summary>
    private          bool                       _libraryEverLoaded;

    // 刷新按钮"只保留最后一次刷新"的 CancellationTokenSource。
    // 用户连续点按时取消旧的，避免并发刷新造成状态混乱。
    private System.Threading.CancellationTokenSource? _refreshCts;

    /// <summary>
    /// Array order is the button order in the bar; every entry except the first matches a game only
    /// when it equals CategoryLabel exactly.
    /// </summary>
    private static readonly string[] Categories =
    {
        "全部", "街机", "解谜", "叙事", "模拟",
        "平台跳跃", "节奏", "艺术互动", "其他"
    };

    internal XmpPlayView(
        GameLibraryService library,
        CubitBarStore      store,
        CubitBarSettings   settings)
    {
        _libraryService = library;
        _store          = store;
        _settings       = settings;

        InitializeComponent();
        // OnLoaded can run again each time the control re-enters the visual tree, so it only
        // rebuilds the UI from state that is already held.
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            BuildCategoryBar();
            // Shows the cached games again without refetching when an earlier load succeeded.
            if (_libraryEverLoaded && _allGames.Count > 0)
            {
                LibraryLoading.Visibility  = Visibility.Collapsed;
                LibraryScroller.Visibility = Visibility.Visible;
                RenderGames(FilterGames(_activeCategory));
            }
            else
            {
                ShowWelcomeState();
            }
        }
        catch (Exception ex)
        {
            CubitBarLogger.Xmp.Exception(ex, "XmpPlayView.OnLoaded 异常");
        }
    }

    // ── 游戏库加载 ────────────────────────────────────────

    private async System.Threading.Tasks.Task LoadLibraryAsync(
        System.Threading.CancellationToken ct = default)
    {
        // Hides the welcome, grid and empty panels and shows only the spinner inside the loading
        // area while the fetch is awaited.
        LibraryLoading.Visibility  = Visibility.Visible;
        LibraryWelcome.Visibility  = Visibility.Collapsed;
        LibrarySpinner.Visibility  = Visibility.Visible;
        LibraryScroller.Visibility = Visibility.Collapsed;
        LibraryEmpty.Visibility    = Visibility.Collapsed;

        try
        {
            _allGames = await _libraryService.GetAllAsync(ct);
            CubitBarLogger.Xmp.Info($"游戏库加载完成: {_allGames.Count} 款游戏");
        }
        catch (OperationCanceledException)
        {
            // 加载被取消 -- 不算错误，回到欢迎态。
            CubitBarLogger.Xmp.Debug("游戏库加载已取消");
            ShowWelcomeState();
            return;
        }
        catch (Exception ex)
        {
            // 这里不让异常冒泡：async void 的调用者（BtnLibraryStart_Click）
            // 没有 try/catch，未捕获异常会通过 AppDomain.UnhandledException 一路传到
            // 进程级崩溃。手动捕获 + 记日志 + 回退欢迎态。
            CubitBarLogger.Xmp.Exception(ex, "LoadLibraryAsync 失败");
            // Keeps the error text in the hint so that the welcome state shown next offers a retry
            // with the reason.
            LibraryWelcomeHint.Text = $"加载遇到错误，点击重试（{ex.Message}）";
            ShowWelcomeState();
            return;
        }
        finally
        {
            // Runs on every path, including the early returns above, so the spinner never stays
            // visible after the await ends.
            LibrarySpinner.Visibility = Visibility.Collapsed;
        }

        // An empty result is treated like a failure: the welcome state comes back with a retry
        // hint, and _libraryEverLoaded stays false.
        if (_allGames.Count == 0)
        {
            LibraryWelcomeHint.Text = "暂时没有找到游戏，请检查网络连接后点击重试";
            ShowWelcomeState();
            return;
        }

        // 加载成功
        LibraryWelcomeHint.Text    = "";
        _libraryEverLoaded         = true;
        LibraryLoading.Visibility  = Visibility.Collapsed;
        LibraryScroller.Visibility = Visibility.Visible;
        RenderGames(FilterGames(_activeCategory));
    }

    /// <summary>
    /// Sets only the loading area, the welcome content and the spinner. It leaves LibraryScroller
    /// and LibraryEmpty as they are.
    /// </summary>
    private void ShowWelcomeState()
    {
        LibraryLoading.Visibility = Visibility.Visible;
        LibraryWelcome.Visibility = Visibility.Visible;
        LibrarySpinner.Visibility = Visibility.Collapsed;
    }

    // ── 分类栏 ────────────────────────────────────────────

    private void BuildCategoryBar()
    {
        // The highlight moves by recreating every button with the new active flag; no existing
        // button is restyled.
        CategoryBar.Children.Clear();
        foreach (var cat in Categories)
        {
            var btn = CreateCategoryButton(cat, cat == _activeCategory);
            CategoryBar.Children.Add(btn);
        }
    }

    private Button CreateCategoryButton(string label, bool active)
    {
        var btn = new Button
        {
            Content      = label,
            Tag          = label,
            Padding      = new Thickness(12, 5, 12, 5),
            Margin       = new Thickness(0, 0, 4, 0),
            FontSize     = 12,
            Cursor       = System.Windows.Input.Cursors.Hand,
            BorderThickness = new Thickness(1)
        };

        ApplyCategoryButtonStyle(btn, active);

        // The handler captures label. It sets the active category first, because BuildCategoryBar
        // reads it to decide which button to highlight.
        btn.Click += (_, _) =>
        {
            _activeCategory = label;
            BuildCategoryBar();
            RenderGames(FilterGames(label));
        };

        return btn;
    }

    /// <summary>
    /// Creates new brushes on each call; only two fixed colour sets are used, one for the active
    /// button and one for inactive ones.
    /// </summary>
    private static void ApplyCategoryButtonStyle(Button btn, bool active)
    {
        if (active)
        {
            btn.Background  = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(91, 110, 245));
            btn.Foreground  = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(232, 232, 240));
            btn.BorderBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(91, 110, 245));
        }
        else
        {
            btn.Background  = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(26, 26, 40));
            btn.Foreground  = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(136, 136, 168));
            btn.BorderBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(42, 42, 64));
        }
    }

    // ── 过滤 & 渲染 ───────────────────────────────────────

    private System.Collections.Generic.IEnumerable<XmpGameEntry> FilterGames(string category) =>
        category == "全部" ? _allGames : _allGames.Where(g => g.CategoryLabel == category);

    /// <summary>
    /// Enumerates the lazy query that FilterGames returns and skips entries whose IsPlayable is
    /// false. For example, 10 filtered games with 3 unplayable give 7 cards, and the log reports 7.
    /// </summary>
    private void RenderGames(System.Collections.Generic.IEnumerable<XmpGameEntry> games)
    {
        GameGrid.Children.Clear();
        foreach (var game in games)
        {
            if (!game.IsPlayable) continue;
            var card = new GameCard();
            card.Bind(game);
            card.LaunchRequested += OnLaunchRequested;
            GameGrid.Children.Add(card);
        }
        CubitBarLogger.Xmp.Debug($"游戏网格渲染：{GameGrid.Children.Count} 张卡片（类别={_activeCategory}）");
    }

    // ── 游戏启动 ──────────────────────────────────────────

    private async void OnLaunchRequested(object? sender, XmpGameEntry game)
    {
        CubitBarLogger.Xmp.Info($"用户启动游戏: {game.Id} - {game.Title}");

        // 切换到游戏运行器
        LibraryPanel.Visibility   = Visibility.Collapsed;
        // Switches panels before any await, so the runner area appears at once, even while the
        // history write is still pending.
        GameRunnerHost.Visibility = Visibility.Visible;

        if (_activeRunner is null)
        {
            _activeRunner = new XmpGameRunner();
            _activeRunner.BackRequested += OnGameBackRequested;
            GameRunnerHost.Content = _activeRunner;
        }

        // 记录启动
        try
        {
            // A failed history write is only logged as a warning; the game still loads.
            await _store.InsertGameRecordAsync(new GameRecord
            {
                GameId    = game.Id,
                GameTitle = game.Title,
                StartedAt = System.DateTime.Now,
            });
        }
        catch (Exception ex)
        {
            CubitBarLogger.Store.Warning($"历史记录写入失败: {ex.Message}");
        }

        await _activeRunner.LoadGameAsync(game);
    }

    /// <summary>
    /// 浮层打开/关闭时挂起/恢复游戏 WebView（委托给 XmpGameRunner）
    /// </summary>
    internal void SuspendWebViewForOverlay(bool suspended)
        => _activeRunner?.SuspendWebViewForOverlay(suspended);

    /// <summary>当前游戏运行器实例</summary>
    internal UI.Controls.XmpGameRunner? ActiveRunner => _activeRunner;

    /// <summary>
    /// Only toggles visibility; the runner and its loaded game stay in GameRunnerHost for the next
    /// launch.
    /// </summary>
    private void OnGameBackRequested(object? sender, System.EventArgs e)
    {
        GameRunnerHost.Visibility = Visibility.Collapsed;
        LibraryPanel.Visibility   = Visibility.Visible;
        CubitBarLogger.Xmp.Info("已返回游戏库");
    }

    // ── 跨 Tab 导航入口 ──────────────────────────────────

    /// <summary>
    /// 从 xTV 电视墙跳转而来：按 gameId 查找游戏库条目并直接启动游戏。
    /// </summary>
    internal async System.Threading.Tasks.Task LaunchGameByIdAsync(string gameId)
    {
        // Fetches the library without the spinner or welcome UI when nothing is cached, and leaves
        // _libraryEverLoaded unchanged. An unknown id returns with the library panel still
        // showing.
        CubitBarLogger.Xmp.Info($"跨标签导航启动游戏: gameId={gameId}");

        // 确保游戏库已加载
        if (_allGames.Count == 0)
            _allGames = await _libraryService.GetAllAsync();

        var game = _allGames.FirstOrDefault(g => g.Id == gameId);
        if (game is null)
        {
            CubitBarLogger.Xmp.Warning($"跨标签导航：gameId={gameId} 在游戏库中未找到");
            return;
        }

        CubitBarLogger.Xmp.Info($"跨标签导航: 找到游戏 {game.Title}，启动");

        // 切到游戏运行器视图（与 OnLaunchRequested 逻辑一致）
        LibraryPanel.Visibility   = Visibility.Collapsed;
        GameRunnerHost.Visibility = Visibility.Visible;

        // Same lazy creation as OnLaunchRequested, so both entry points share one runner.
        if (_activeRunner is null)
        {
            _activeRunner = new UI.Controls.XmpGameRunner();
            _activeRunner.BackRequested += OnGameBackRequested;
            GameRunnerHost.Content = _activeRunner;
        }

        // 记录启动历史
        await _store.InsertGameRecordAsync(new BRINOTRO.TrayTool.Plugins.CubitBar.Models.GameRecord
        {
            GameId    = game.Id,
            GameTitle = game.Title,
            StartedAt = System.DateTime.Now,
        });

        // Unlike OnLaunchRequested, an exception from the history write above propagates to the
        // caller, and this load is then skipped.
        await _activeRunner.LoadGameAsync(game);
    }

    // ── 事件处理 ──────────────────────────────────────────

    private async void BtnLibraryStart_Click(object? sender, RoutedEventArgs e)
    {
        CubitBarLogger.Xmp.Info("用户点击开始探索 / 重试加载游戏库");
        // Clears an earlier error or empty hint before the retry, so a stale message is not shown
        // during loading.
        LibraryWelcomeHint.Text = "";
        await LoadLibraryAsync();
    }

    private async void BtnRefresh_Click(object? sender, RoutedEventArgs e)
    {
        CubitBarLogger.Xmp.Info("用户手动刷新游戏库");

        // 取消上一次还没跑完的刷新，避免并发刷新状态错乱
        _refreshCts?.Cancel();
        // Each click gets a fresh source. Cancelling the previous one makes its pending
        // ForceRefreshAsync end in the OperationCanceledException branch.
        _refreshCts = new System.Threading.CancellationTokenSource();

        var ct = _refreshCts.Token;

        try
        {
            _allGames = await _libraryService.ForceRefreshAsync(ct);
            // _allGames has already been replaced at this point, but the UI is left alone if a
            // newer click cancelled this one or the view has unloaded.
            if (ct.IsCancellationRequested || !IsLoaded)
                return;
            if (_allGames.Count > 0)
            {
                LibraryLoading.Visibility  = Visibility.Collapsed;
                LibraryEmpty.Visibility    = Visibility.Collapsed;
                LibraryScroller.Visibility = Visibility.Visible;
                RenderGames(FilterGames(_activeCategory));
            }
            else
            {
                // An empty refresh result shows LibraryEmpty rather than the welcome state that
                // LoadLibraryAsync uses for the same case.
                LibraryLoading.Visibility  = Visibility.Collapsed;
                LibraryScroller.Visibility = Visibility.Collapsed;
                LibraryEmpty.Visibility    = Visibility.Visible;
            }
        }
        catch (OperationCanceledException)
        {
            // 用户连续点击 → 被下一次刷新取消。静默即可。
            CubitBarLogger.Xmp.Debug("游戏库刷新已取消");
        }
        catch (Exception ex)
        {
            // Any failure other than cancellation falls back to the welcome state, with the
            // message in the hint as a retry prompt.
            CubitBarLogger.Xmp.Exception(ex, "BtnRefresh_Click 刷新失败");
            LibraryWelcomeHint.Text = $"刷新失败（{ex.Message}）";
            ShowWelcomeState();
        }
    }
}
