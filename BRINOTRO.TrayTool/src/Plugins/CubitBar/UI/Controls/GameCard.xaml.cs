/*
 * Shows one game as a card and reports when its launch button is pressed. Bind fills the text
 * fields and starts a background thumbnail download that replaces the placeholder only if it
 * succeeds. The button raises LaunchRequested with the bound entry for a listener to handle.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using BRINOTRO.TrayTool.Plugins.CubitBar.Models;

namespace BRINOTRO.TrayTool.Plugins.CubitBar.UI.Controls;

/// <summary>
/// XMP 游戏卡片 — 头图 + 标题 + 类型标签 + 启动按钮。
/// 由 Bind 动态填充。
/// </summary>
public sealed partial class GameCard : UserControl
{
    /// <summary>
    /// One client is shared by every card, with a 15-second timeout per request.
    /// </summary>
    private static readonly HttpClient _thumbClient = new()
    {
        Timeout = TimeSpan.FromMilliseconds(15_000),
    };

    internal XmpGameEntry? Game { get; private set; }
    internal event EventHandler<XmpGameEntry>? LaunchRequested;

    public GameCard()
    {
        InitializeComponent();
    }

    /// <summary>把 XMP 游戏 entry 填入卡片。</summary>
    internal void Bind(XmpGameEntry game)
    {
        Game = game;
        TitleText.Text = game.Title;
        CategoryText.Text = game.CategoryLabel;
        // Size is shown only when positive, e.g. 120 gives "120KB"; zero or less leaves the field
        // blank.
        SizeText.Text = game.SizeKb > 0 ? $"{game.SizeKb}KB" : string.Empty;

        // Thumbnail 异步加载（失败保留占位 emoji）
        if (!string.IsNullOrEmpty(game.FullThumbnailUrl))
        {
            // Not awaited, so Bind returns immediately while the download runs.
            _ = LoadThumbnailAsync(game.FullThumbnailUrl);
        }
    }

    private async Task LoadThumbnailAsync(string url)
    {
        try
        {
            var bytes = await _thumbClient.GetByteArrayAsync(url);
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.StreamSource = new MemoryStream(bytes);
            // OnLoad decodes the image at EndInit, so the MemoryStream is not needed afterwards.
            // DecodePixelWidth decodes at 280 pixels wide with the height scaled to match. Freeze
            // lets the bitmap be used from the UI dispatcher whichever thread built it.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.DecodePixelWidth = 280; // 解析压缩
            bmp.EndInit();
            bmp.Freeze();
            await Dispatcher.InvokeAsync(() =>
            {
                ThumbnailImage.Source = bmp;
                ThumbnailImage.Visibility = Visibility.Visible;
                ThumbPlaceholder.Visibility = Visibility.Collapsed;
            });
        }
        catch { /* 保留占位 */ }
    }

    private void LaunchBtn_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing before Bind has set Game.
        if (Game != null) LaunchRequested?.Invoke(this, Game);
    }
}
