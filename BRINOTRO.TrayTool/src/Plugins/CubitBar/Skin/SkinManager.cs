/*
 * Keeps one process-wide skin state and projects it into WPF resources: EnsureInitialized appends
 * a private ResourceDictionary to Application.Resources, and each apply, preview, end-preview or
 * tweak call rebuilds that dictionary through BuildTokens on the UI thread. BuildTokens turns a
 * SkinDefinition plus the current SkinTweak into parsed colours, raises weak text contrast,
 * derives hover and pressed shades, and writes them under fixed "CB." keys, changing existing
 * unfrozen brushes in place. The shared state is _current, _tweak, _tokenDict and the remembered
 * pre-preview id. BuildTokens does nothing until EnsureInitialized has found an Application, and
 * SkinChanged is raised after each change.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace BRINOTRO.TrayTool.Plugins.CubitBar.Skin
{
    /// <summary>
    /// 皮肤引擎唯一入口：注入/销毁调色板 ResourceDictionary、提供预览与切换。
    ///
    /// 线程模型：所有写 Application.Resources 的操作在 UI 线程（通过 RunOnUi 编组）。
    /// 预览/切换只换颜色来源与纹理刷，不触达任何动画 DispatcherTimer（避免重入）。
    /// </summary>
    internal sealed class SkinManager
    {
        /// <summary>
        /// Lazy&lt;T&gt; with its default thread-safe mode creates the single instance on first
        /// access from any thread.
        /// </summary>
        public static SkinManager Instance => _inst.Value;
        public SkinDefinition Current => _current;
        /// <summary>
        /// Returns a copy, so callers cannot change the live tweak without going through SetTweak.
        /// </summary>
        public SkinTweak CurrentTweak => _tweak.Clone();

        public event EventHandler<SkinChangedEventArgs>? SkinChanged;

        private static readonly Lazy<SkinManager> _inst = new(() => new SkinManager());
        /// <summary>
        /// Starts on the catalog default; only non-preview RaiseChanged calls and ApplyById move
        /// it.
        /// </summary>
        private SkinDefinition _current = SkinCatalog.Default;
        private SkinTweak _tweak = new();
        /// <summary>
        /// Null before initialization, after Reset, or when no Application existed; while null,
        /// BuildTokens returns without writing anything.
        /// </summary>
        private ResourceDictionary? _tokenDict;

        /// <summary>预览前已持久化的皮肤 Id（EndPreview 回退目标）。</summary>
        private string? _persistedIdBeforePreview;

        /// <summary>UI 激活语言。</summary>
        public string Language { get; set; } = "zh";

        /// <summary>
        /// Private so that Instance is the only way to get a manager.
        /// </summary>
        private SkinManager() { }

        // ──────────────────────────────────────────────────────────
        // 生命周期
        // ──────────────────────────────────────────────────────────

        /// <summary>
        /// 向 Application.Resources 注入一份可变（非冻结）的 ResourceDictionary。
        /// 未冻结的笔刷就地改色，否则换成 SolidColorBrush 新实例。
        /// </summary>
        public void EnsureInitialized()
        {
            // Marshalled to the UI thread because it touches Application.Resources;
            // Dispatcher.Invoke blocks the caller until this finishes.
            RunOnUi(() =>
            {
                // Makes repeated calls cheap no-ops once the dictionary exists; every public
                // change method calls this first.
                if (_tokenDict is not null) return;
                var app = Application.Current;
                // Leaves _tokenDict null, so a later call retries initialization once an
                // Application exists.
                if (app is null)
                {
                    CubitBarLogger.Core.Warning("[Skin] Application.Current 为空，皮肤引擎延迟初始化");
                    return;
                }
                _tokenDict = new ResourceDictionary();
                // 追加在合并字典末尾：后加入者优先，同名键以运行时皮肤为准。
                app.Resources.MergedDictionaries.Add(_tokenDict);
                // Fills the new dictionary with whatever skin and tweak were current, so changes
                // made before initialization are not lost.
                BuildTokens(_current, _tweak);
                CubitBarLogger.Core.Info($"[Skin] 皮肤引擎初始化完成，默认皮肤={_current.Id}");
                // The self-check only logs; a failure inside it cannot stop initialization.
                try { CubitBarLogger.Core.Info(RunSelfCheck()); }
                catch (Exception ex) { CubitBarLogger.Core.Warning($"[Skin] 自检异常: {ex.Message}"); }
            });
        }

        /// <summary>
        /// 内置皮肤自检（部署前/诊断包内核验）：解析可达 + 文字对比度。
        /// 对比度低于 4.5 时运行时已自动提亮（BuildTokens 的 EnsureContrast），
        /// 这里再次断言令牌本身是否仍需人工修订。
        /// </summary>
        public string RunSelfCheck()
        {
            // Checks every catalog skin against the raw tokens, without the contrast lift that
            // BuildTokens applies.
            var sb = new System.Text.StringBuilder();
            int pass = 0, warn = 0;
            foreach (var s in SkinCatalog.All)
            {
                var issues = new List<string>();
                // Parse returns Magenta on failure, so this check equates a magenta result with a
                // failed parse.
                if (Parse(s.Accent) == Colors.Magenta) issues.Add("Accent 解析失败");
                if (Parse(s.BgDeep) == Colors.Magenta) issues.Add("BgDeep 解析失败");
                // Same foreground/background pairs that BuildTokens lifts to 4.5:1; TextTertiary's
                // 3:1 rule is not checked here.
                double c1 = Contrast(Parse(s.TextPrimary), Parse(s.BgDeep));
                double c2 = Contrast(Parse(s.TextSecondary), Parse(s.BgCard));
                if (c1 < 4.5) issues.Add($"正文/底 对比 {c1:0.0}<4.5（运行时自动提亮）");
                if (c2 < 4.5) issues.Add($"次文/卡 对比 {c2:0.0}<4.5（运行时自动提亮）");
                if (issues.Count == 0) { pass++; sb.Append($"\n  ✓ {s.Id}"); }
                else { warn++; sb.Append($"\n  ⚠ {s.Id}: {string.Join("; ", issues)}"); }
            }
            // Produces one header line with total, passed and warned counts, followed by one line
            // per skin.
            return $"[Skin] 皮肤自检：{SkinCatalog.All.Count} 张，{pass} 通过 / {warn} 提示{sb}";
        }

        /// <summary>退出时移除注入的字典。</summary>
        public void Reset()
        {
            // Runs on the UI thread like initialization, so it cannot race a BuildTokens call.
            RunOnUi(() =>
            {
                try
                {
                    var app = Application.Current;
                    if (app is not null && _tokenDict is not null)
                        app.Resources.MergedDictionaries.Remove(_tokenDict);
                }
                catch (Exception ex)
                {
                    CubitBarLogger.Core.Warning($"[Skin] Reset 异常: {ex.Message}");
                }
                // Cleared even when removal threw, so the next EnsureInitialized injects a fresh
                // dictionary.
                _tokenDict = null;
            });
        }

        // ──────────────────────────────────────────────────────────
        // 切换 / 预览
        // ──────────────────────────────────────────────────────────

        /// <summary>持久化切换。</summary>
        public void ApplyById(string skinId)
        {
            // An unknown id silently applies the default skin, and the log and event report that
            // default.
            var def = SkinCatalog.GetById(skinId);
            // Initializes first so that the BuildTokens below has a dictionary to write into.
            EnsureInitialized();
            RunOnUi(() =>
            {
                // Applying a skin ends any preview, so a later EndPreview does nothing instead of
                // reverting.
                _persistedIdBeforePreview = null;   // 覆盖预览态
                _current = def;
                BuildTokens(def, _tweak);
            });
            CubitBarLogger.Core.Info($"[Skin] 切换皮肤 → {def.Id}（{def.NameZh}）");
            // Raised on the caller's thread after the UI work has finished.
            RaiseChanged(def, isPreview: false);
        }

        /// <summary>开始预览某皮肤（不写配置）。可重入切换预览目标。</summary>
        public void BeginPreview(string skinId)
        {
            // Preview resolves ids the same way as ApplyById, including the fallback to the
            // default.
            var def = SkinCatalog.GetById(skinId);
            EnsureInitialized();
            RunOnUi(() =>
            {
                // Remembers only the first pre-preview id: with midnight current, previewing amber
                // then phosphor still lets EndPreview return to midnight.
                _persistedIdBeforePreview ??= _current.Id;
                // Rewrites the tokens without touching _current, so Current keeps reporting the
                // persisted skin during a preview.
                BuildTokens(def, _tweak);
            });
            RaiseChanged(def, isPreview: true);
        }

        /// <summary>结束预览，回退到预览前的持久化皮肤。</summary>
        public void EndPreview()
        {
            RunOnUi(() =>
            {
                // Without an active preview this returns without rebuilding or raising an event.
                if (_persistedIdBeforePreview is null) return;
                var def = SkinCatalog.GetById(_persistedIdBeforePreview);
                _persistedIdBeforePreview = null;
                // Restores the persisted skin with the present tweak, so a tweak set during the
                // preview carries over.
                BuildTokens(def, _tweak);
                // Unlike the other methods, this raises the event from inside RunOnUi, so
                // listeners run on the UI thread.
                RaiseChanged(def, isPreview: false);
            });
        }

        // ──────────────────────────────────────────────────────────
        // 调校
        // ──────────────────────────────────────────────────────────

        /// <summary>设置调校叠加层（实时生效）。</summary>
        public void SetTweak(SkinTweak tweak)
        {
            // Clones the input so later changes by the caller do not reach the live tweak.
            var t = tweak.Clone();
            // For example, a multiplier of 2.0 is stored as 1.6 and 0.1 as 0.4.
            t.CornerScaleMul = Math.Clamp(t.CornerScaleMul, 0.4, 1.6);
            EnsureInitialized();
            RunOnUi(() =>
            {
                _tweak = t;
                // Rebuilds from _current, the persisted skin, so during a preview this replaces
                // the previewed colours while the remembered id stays set.
                BuildTokens(_current, _tweak);
            });
            // _current is read after RunOnUi has returned, so the event reports the skin the
            // tokens were just built from.
            RaiseChanged(_current, isPreview: false);
        }

        // ──────────────────────────────────────────────────────────
        // 令牌构建（皮肤 + 调校 → ResourceDictionary 键）
        // ──────────────────────────────────────────────────────────

        private void BuildTokens(SkinDefinition def, SkinTweak tweak)
        {
            // Safe to call before initialization or after Reset; nothing is written.
            if (_tokenDict is null) return;
            var d = _tokenDict;
            // A failure part-way leaves keys already written with new values and the remaining
            // keys with their previous ones.
            try
            {
                var bgDeep = Parse(def.BgDeep);
                var bgPanel = Parse(def.BgPanel);
                var bgCard = Parse(def.BgCard);
                var bgHover = Parse(def.BgHover);
                var border = Parse(def.Border);
                // The tweak's accent override, when set, feeds every accent-derived token below.
                var accent = Parse(tweak.AccentOverride ?? def.Accent);
                var success = Parse(def.Success);
                var warning = Parse(def.Warning);
                var danger = Parse(def.Danger);
                var textPrimary = Parse(def.TextPrimary);
                var textSecondary = Parse(def.TextSecondary);
                var textTertiary = Parse(def.TextTertiary);
                var textMuted = Parse(def.TextMuted);
                // Falls back to the skin's own Accent, ignoring AccentOverride.
                var textValue = Parse(def.TextValue ?? def.Accent);

                // 文字对比度兜底
                textPrimary = EnsureContrast(textPrimary, bgDeep, 4.5);
                textSecondary = EnsureContrast(textSecondary, bgCard, 4.5);
                textTertiary = EnsureContrast(textTertiary, bgCard, 3.0);

                // 派生令牌
                var accentHover = Shift(accent, def.IsLight ? -0.10 : +0.14);
                var accentPressed = Shift(accent, def.IsLight ? +0.06 : -0.12);
                var dangerPressed = Shift(danger, def.IsLight ? +0.06 : -0.12);
                // Dark skins push the input border 16% toward white and light skins 10% toward
                // black.
                var inputBorder = Mix(border, def.IsLight ? Colors.Black : Colors.White, def.IsLight ? 0.10 : 0.16);
                var popupBg = Shift(bgCard, def.IsLight ? -0.04 : -0.06);
                var itemHover = bgHover;
                // The selected item blends 28% of the accent into the hover background.
                var itemSelected = Mix(bgHover, accent, 0.28);
                var thumb = Mix(border, textTertiary, 0.45);
                var tabHover = Mix(bgPanel, accent, 0.06);
                // CB.Muted therefore equals CB.Text.Tertiary, not the skin's TextMuted.
                var defMuted = textTertiary;

                // Each key keeps the same brush object after the first build; later builds only
                // change its Color.
                SetBrush(d, "CB.BgDeep", bgDeep);
                SetBrush(d, "CB.BgPanel", bgPanel);
                SetBrush(d, "CB.BgCard", bgCard);
                SetBrush(d, "CB.BgHover", bgHover);
                SetBrush(d, "CB.Border", border);
                SetBrush(d, "CB.InputBorder", inputBorder);
                SetBrush(d, "CB.Accent", accent);
                SetBrush(d, "CB.Accent.Hover", accentHover);
                SetBrush(d, "CB.Accent.Pressed", accentPressed);
                SetBrush(d, "CB.Success", success);
                SetBrush(d, "CB.Warning", warning);
                SetBrush(d, "CB.Danger", danger);
                SetBrush(d, "CB.Danger.Pressed", dangerPressed);
                SetBrush(d, "CB.Muted", defMuted);
                SetBrush(d, "CB.Text.Primary", textPrimary);
                SetBrush(d, "CB.Text.Secondary", textSecondary);
                SetBrush(d, "CB.Text.Tertiary", textTertiary);
                SetBrush(d, "CB.Text.Muted", textMuted);
                SetBrush(d, "CB.Text.Value", textValue);
                // Parse keeps the alpha of the eight-digit overlay string, unlike the derived
                // colours from Mix, which are opaque.
                SetBrush(d, "CB.Overlay", Parse(def.OverlayColor));
                SetBrush(d, "CB.ComboBox.PopupBg", popupBg);
                SetBrush(d, "CB.ComboBox.ItemHover", itemHover);
                SetBrush(d, "CB.ComboBox.ItemSelected", itemSelected);
                SetBrush(d, "CB.ScrollThumb", thumb);
                SetBrush(d, "CB.Tab.HoverBg", tabHover);

                // 动画目标色专用 Color 键（TabBar 指示线 / SpearPulse）。
                d["CB.BgDeepColor"] = bgDeep;
                // Raw Color values, not brushes, are stored here and replaced on every build.
                d["CB.AccentColor"] = accent;

                // 圆角 = 基础 × CornerScale × 调校倍率（夹紧到 0–2）。
                double cs = Math.Clamp(def.CornerScale * tweak.CornerScaleMul, 0.0, 2.0);
                d["CB.CornerCard"] = new CornerRadius(Round(8 * cs));
                d["CB.CornerButton"] = new CornerRadius(Round(6 * cs));
                d["CB.CornerSmall"] = new CornerRadius(Round(4 * cs));
                d["CB.CornerWindow"] = new CornerRadius(Round(12 * cs));

                // 纹理叠加层（静态冻结笔刷）
                d["CB.Texture.Overlay"] = BuildTextureBrush(def, accent, textTertiary);
            }
            catch (Exception ex)
            {
                // Logs the exception type and message with the skin id instead of throwing to the
                // caller.
                CubitBarLogger.Core.Warning($"[Skin] BuildTokens 失败，保留上一组令牌：skin={def.Id} {ex.GetType().Name}:{ex.Message}");
            }
        }

        /// <summary>
        /// Keeps references held elsewhere valid: an unfrozen brush changes colour in place, while
        /// a missing key (the indexer returns null) or a frozen brush is replaced by a new,
        /// unfrozen brush.
        /// </summary>
        private static void SetBrush(ResourceDictionary d, string key, Color c)
        {
            if (d[key] is SolidColorBrush b && !b.IsFrozen)
            {
                b.Color = c;
                return;
            }
            d[key] = new SolidColorBrush(c);
        }

        /// <summary>
        /// One decimal place, so 8×0.6 is stored as 4.8 rather than a longer fraction.
        /// </summary>
        private static double Round(double v) => Math.Round(v, 1);

        // ──────────────────────────────────────────────────────────
        // 纹理（用强调色派生的极淡冻结笔刷替代预设里的 PNG）
        // ──────────────────────────────────────────────────────────

        private static Brush BuildTextureBrush(SkinDefinition def, Color accent, Color tertiary)
        {
            // 深色：强调色极淡（alpha 18）；浅色：中性暗线（alpha 22）。
            var baseColor = def.IsLight ? WithAlpha(tertiary, 22) : WithAlpha(accent, 18);

            // The texture is rebuilt as a new frozen brush on every BuildTokens call rather than
            // changed in place.
            DrawingGroup drawing = new();
            GeometryGroup geoms = new();
            double tile;

            // Only PixelGrid uses baseColor; every other case picks its own colour and alpha.
            switch (def.Texture)
            {
                case SkinTexture.PixelGrid:
                    // Draws one top edge and one left edge per 26-unit tile, which repeats into a
                    // grid.
                    tile = 26;
                    geoms.Children.Add(new LineGeometry(new Point(0, 0), new Point(tile, 0)));
                    geoms.Children.Add(new LineGeometry(new Point(0, 0), new Point(0, tile)));
                    AddStroke(drawing, geoms, baseColor, 1.0, tile);
                    break;

                case SkinTexture.Scanline:
                    // A single 1.4-thick line every 4 units, with alpha 30, gives horizontal
                    // stripes.
                    tile = 4;
                    geoms.Children.Add(new LineGeometry(new Point(0, 0), new Point(tile, 0)));
                    AddStroke(drawing, geoms, WithAlpha(def.IsLight ? tertiary : accent, 30), 1.4, tile);
                    break;

                case SkinTexture.DotMatrix:
                    tile = 8;
                    // One 0.9-radius dot near the tile corner, repeated every 8 units, forms the
                    // dot matrix.
                    geoms.Children.Add(new EllipseGeometry(new Point(2, 2), 0.9, 0.9));
                    AddFill(drawing, geoms, WithAlpha(accent, 26), tile);
                    break;

                case SkinTexture.Paper:
                    tile = 18;
                    // A bottom-left to top-right diagonal in each tile joins into continuous
                    // diagonal hatching.
                    geoms.Children.Add(new LineGeometry(new Point(0, tile), new Point(tile, 0)));
                    AddStroke(drawing, geoms, WithAlpha(tertiary, 14), 0.7, tile);
                    break;

                case SkinTexture.Iridescent:
                    tile = 22;
                    geoms.Children.Add(new LineGeometry(new Point(0, tile), new Point(tile, 0)));
                    AddStroke(drawing, geoms, WithAlpha(accent, 16), 0.8, tile);
                    break;

                case SkinTexture.Ink:
                    tile = 30;
                    // Two dots of different size per 30-unit tile give a sparse speckle.
                    geoms.Children.Add(new EllipseGeometry(new Point(6, 8), 0.8, 0.8));
                    geoms.Children.Add(new EllipseGeometry(new Point(20, 22), 0.7, 0.7));
                    AddFill(drawing, geoms, WithAlpha(tertiary, 18), tile);
                    break;

                // SkinTexture.None and any value without a case get a transparent frozen brush.
                default:
                    // None：透明冻结笔刷，不生成平铺绘制
                    var none = new SolidColorBrush(Colors.Transparent);
                    none.Freeze();
                    return none;
            }

            // The tile-sized transparent rectangle added by AddStroke and AddFill makes the
            // drawing bounds at least tile by tile; 24 is used only when the bounds have zero
            // size.
            DrawingBrush brush = new(drawing)
            {
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, drawing.Bounds.Width > 0 ? drawing.Bounds.Width : 24,
                                          drawing.Bounds.Height > 0 ? drawing.Bounds.Height : 24),
                ViewportUnits = BrushMappingMode.Absolute,
                Stretch = Stretch.None,
            };
            // Freezing makes the brush immutable and usable from any thread, which is why it is
            // replaced rather than edited.
            brush.Freeze();
            return brush;

            static void AddStroke(DrawingGroup g, Geometry geo, Color c, double thickness, double tile)
            {
                // The invisible rectangle fixes the tile extent, since edge lines alone would give
                // bounds that are too thin to repeat.
                g.Children.Add(new GeometryDrawing(Brushes.Transparent, null,
                                                   new RectangleGeometry(new Rect(0, 0, tile, tile))));
                g.Children.Add(new GeometryDrawing(null,
                                                   new Pen(new SolidColorBrush(c), thickness),
                                                   geo));
            }

            static void AddFill(DrawingGroup g, Geometry geo, Color c, double tile)
            {
                g.Children.Add(new GeometryDrawing(Brushes.Transparent, null,
                                                   new RectangleGeometry(new Rect(0, 0, tile, tile))));
                g.Children.Add(new GeometryDrawing(new SolidColorBrush(c), null, geo));
            }
        }

        // ──────────────────────────────────────────────────────────
        // 颜色数学（拆色用）
        // ──────────────────────────────────────────────────────────

        public static Color Parse(string? hex)
        {
            // Null, empty or whitespace input gives the magenta marker colour without calling the
            // converter.
            if (string.IsNullOrWhiteSpace(hex)) return Colors.Magenta;
            try
            {
                // WPF's ColorConverter accepts #RGB, #ARGB, #RRGGBB, #AARRGGBB and named colours;
                // any other input throws or returns a non-Color, which falls through to magenta.
                object? c = ColorConverter.ConvertFromString(hex.Trim());
                if (c is Color col) return col;
            }
            catch { }
            return Colors.Magenta;   // 哨兵：用户/皮肤作者一眼可见错误，不崩溃
        }

        /// <summary>
        /// Returns a frozen brush; an unparsable string gives a magenta brush rather than an
        /// exception.
        /// </summary>
        public static SolidColorBrush MakeBrush(string hex)
        {
            var b = new SolidColorBrush(Parse(hex));
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Keeps RGB and replaces only alpha, e.g. an accent with alpha 18 for the dark-skin grid.
        /// </summary>
        private static Color WithAlpha(Color c, byte a) => Color.FromArgb(a, c.R, c.G, c.B);

        /// <summary>
        /// A positive amount moves toward white and a negative one toward black by its absolute
        /// value.
        /// </summary>
        private static Color Shift(Color c, double amount) =>
            amount >= 0 ? Mix(c, Colors.White, amount) : Mix(c, Colors.Black, -amount);

        private static Color Mix(Color a, Color b, double t)
        {
            // Linear blend per channel: x=200, y=0 at t=0.25 gives 200−50 = 150.
            static byte L(byte x, byte y, double tt) => (byte)Math.Round(x + (y - x) * tt);
            // Clamping t keeps the result between the two inputs, so the byte cast cannot
            // overflow.
            t = Math.Clamp(t, 0, 1);
            // Always fully opaque, so the alpha of both inputs is dropped.
            return Color.FromArgb(255, L(a.R, b.R, t), L(a.G, b.G, t), L(a.B, b.B, t));
        }

        /// <summary>
        /// Relative luminance as defined by WCAG: each sRGB channel is linearized, then weighted
        /// 0.2126, 0.7152 and 0.0722.
        /// </summary>
        private static double RelLuminance(Color c)
        {
            static double Ch(byte v)
            {
                double x = v / 255.0;
                return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
            }
            return 0.2126 * Ch(c.R) + 0.7152 * Ch(c.G) + 0.0722 * Ch(c.B);
        }

        /// <summary>
        /// The ratio is symmetric and at least 1: white on black gives (1+0.05)/(0+0.05) = 21.
        /// </summary>
        private static double Contrast(Color a, Color b)
        {
            double la = RelLuminance(a) + 0.05;
            double lb = RelLuminance(b) + 0.05;
            return la > lb ? la / lb : lb / la;
        }

        /// <summary>对比度不足时朝对面色面（白/黑）渐进提亮，直到达标。</summary>
        private static Color EnsureContrast(Color fg, Color bg, double minRatio)
        {
            if (Contrast(fg, bg) >= minRatio) return fg;
            // Backgrounds below half luminance push text toward white, others toward black.
            var toward = RelLuminance(bg) < 0.5 ? Colors.White : Colors.Black;
            var c = fg;
            // At most 12 steps of 12% each; after all of them about 0.88^12 ≈ 22% of the original
            // gap remains, so the result can still fall below minRatio.
            for (int i = 0; i < 12; i++)
            {
                c = Mix(c, toward, 0.12);
                if (Contrast(c, bg) >= minRatio) break;
            }
            return c;
        }

        // ──────────────────────────────────────────────────────────
        // 通知
        // ──────────────────────────────────────────────────────────

        private void RaiseChanged(SkinDefinition def, bool isPreview)
        {
            // Only non-preview changes update _current; a preview leaves the persisted skin as
            // Current.
            _current = isPreview ? _current : def;
            // An exception from a subscriber is logged and swallowed, but it stops the remaining
            // subscribers in the invocation list from running.
            try { SkinChanged?.Invoke(this, new SkinChangedEventArgs { Skin = def, IsPreview = isPreview }); }
            catch (Exception ex) { CubitBarLogger.Core.Warning($"[Skin] SkinChanged 订阅方异常: {ex.Message}"); }
        }

        /// <summary>
        /// With no Application the action runs directly on the caller's thread; on the UI thread it
        /// runs inline; otherwise Dispatcher.Invoke runs it synchronously on the UI thread.
        /// </summary>
        private static void RunOnUi(Action action)
        {
            var app = Application.Current;
            if (app is null) { action(); return; }
            if (app.Dispatcher.CheckAccess()) action();
            else app.Dispatcher.Invoke(action);
        }
    }
}
