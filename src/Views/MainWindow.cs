/*
 * Builds the app's main window: a sidebar of navigation rows loaded from the API, a top bar with a
 * back button, a search box with a debounced suggestion dropdown and an account strip, and a stage
 * where the content area and a player overlay share one cell. Every page change goes through
 * Navigate (push the current page onto _history), NavigateRoot (clear history and stop playback),
 * ShowPlayer or GoBack. The player overlay is only shown or hidden, so a paused player can be
 * returned to from the history. The account strip is rebuilt whole by BuildAccountBar whenever
 * login, sign-in state, update info or theme changes. StartAsync must be called after construction
 * to load the account, the navigation and the home page; environment variables can switch it into
 * self-check modes. A language switch replaces this window with a newly built one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalmeZo.Models;
using GalmeZo.Network;
using GalmeZo.Store;

namespace GalmeZo.Views;

/// <summary>主窗口：左侧 220pt 侧栏（导航分类）+ 右侧 56pt 顶栏（返回/搜索/账户/设置/语言/主题）与内容区。</summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// Rows added by AddNavRow, in the same order as the entries of _navRows.
    /// </summary>
    private readonly StackPanel _navList;
    /// <summary>
    /// The fields marked null! are assigned inside TopBar, which the constructor calls before
    /// anything reads them.
    /// </summary>
    private Button _back = null!;
    private TextBox _search = null!;
    private Border _searchBox = null!;
    private Border _suggestPanel = null!;
    private StackPanel _suggestList = null!;
    /// <summary>
    /// Holds _content, _playerLayer and _suggestPanel in that order; later children draw above
    /// earlier ones, so the dropdown covers the player too.
    /// </summary>
    private Panel _stage = null!;
    /// <summary>播放层只切可见性，不放进 _content。</summary>
    private readonly ContentControl _playerLayer;
    /// <summary>
    /// The live player; it is kept while hidden so GoBack can show it again, and it is cleared only
    /// by StopPlayer.
    /// </summary>
    private PlayerView? _player;
    private StackPanel _accountBar = null!;
    private readonly ContentControl _content;
    private readonly HomeView _home;
    /// <summary>
    /// A row's position in this list is the index its click handler captured, and SetNavActive
    /// relies on that.
    /// </summary>
    private readonly List<(Border Row, Border Mark, NavIcon Glyph, TextBlock Label)> _navRows = new();
    private Control _sidebar = null!;
    private Control _topBar = null!;
    /// <summary>
    /// Index of the highlighted nav row; it starts at 0, which is where LoadNavAsync puts the
    /// active home row, and -1 means no row is highlighted (after a text search).
    /// </summary>
    private int _navActive;

    /// <summary>
    /// The 500-wide box is split into a 433-wide input and the 67-wide search button.
    /// </summary>
    private const double SearchWidth = 500, SearchHeight = 38, SearchRadius = 9;
    /// <summary>
    /// Null means unknown, and the sign entry is then shown as clickable.
    /// </summary>
    private SignStatus? _signStatus;
    private UpdateInfo? _update;
    private CancellationTokenSource? _suggestCts;
    /// <summary>
    /// Day on which _signStatus was fetched or recorded; MinValue means no day is recorded, and the
    /// day watcher then does nothing.
    /// </summary>
    private DateTime _signDay = DateTime.MinValue;
    /// <summary>
    /// A once-a-minute check that notices when the calendar day rolls over, so that yesterday's
    /// "signed" state is dropped.
    /// </summary>
    private readonly DispatcherTimer _dayWatch = new() { Interval = TimeSpan.FromMinutes(1) };

    /// <summary>
    /// Kept in step with the rows in _suggestList; OnSearchKey and SetActiveSuggest index both with
    /// the same number.
    /// </summary>
    private List<SuggestItem> _suggestions = new();
    /// <summary>
    /// -1 means no row has been picked with the arrow keys, so Enter runs a full search.
    /// </summary>
    private int _activeSuggest = -1;
    /// <summary>
    /// Back stack of earlier pages; it can hold the PlayerView when a page was opened while the
    /// player was showing.
    /// </summary>
    private readonly Stack<Control> _history = new();

    /// <summary>
    /// Only builds the widget tree and wires events; data is loaded later, in StartAsync.
    /// </summary>
    public MainWindow()
    {
        Title = L10nFns.L("BiT吧");
        AppPlatform.ApplyWindowIcon(this);
        FontFamily = FontFamily.Parse("Microsoft YaHei UI, PingFang SC, Segoe UI, Inter");
        // A size variable is used only when it parses to a positive number; unset, "abc" or 0 all
        // give the defaults 1560×960.
        Width = ParseEnv("IXNETIA_WIDTH", 1560);
        Height = ParseEnv("IXNETIA_HEIGHT", 960);
        MinWidth = 1340;
        MinHeight = 720;

        this.Dyn(BackgroundProperty, "bg");
        // One HomeView is kept for the window's whole life, and each trip back to the home page
        // reuses it.
        _home = new HomeView(OnSelect);
        _content = new ContentControl { Content = _home };
        _navList = new StackPanel { Spacing = 2 };

        var sidebar = new Border { Width = 220, Child = new StackPanel
        {
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 9,
                    Margin = new Thickness(16, 18, 16, 22),
                    Children =
                    {
                        new IxnetiaLogo(20) { VerticalAlignment = VerticalAlignment.Center }.Dyn(IxnetiaLogo.ForegroundProperty, "accent"),
                        new TextBlock { Text = L10nFns.L("BiT吧"), FontSize = 20, FontWeight = FontWeight.Bold,
                            VerticalAlignment = VerticalAlignment.Center }.Dyn(TextBlock.ForegroundProperty, "text"),
                    },
                },
                new ScrollViewer { Content = _navList },
            },
        } };
        // Kept so that player fullscreen can hide the sidebar.
        _sidebar = sidebar.Dyn(Border.BackgroundProperty, "surface");

        // The Auto column takes the sidebar's fixed 220 width; the content gets the rest.
        var shell = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("Auto,*") };
        Grid.SetColumn(sidebar, 0);
        shell.Children.Add(sidebar);

        var right = new Grid { RowDefinitions = RowDefinitions.Parse("Auto,*") };
        // TopBar has to run before _stage is built, because it creates _suggestPanel and
        // _searchBox, which are used just below.
        var top = TopBar();
        _topBar = top;

        // The overlay has its own background so the page under it does not show through.
        _playerLayer = new ContentControl { IsVisible = false }.Dyn(BackgroundProperty, "bg");
        // The suggestion panel is added last so it draws above both the content and the player.
        _stage = new Panel { Children = { _content, _playerLayer, _suggestPanel } };
        Grid.SetRow(top, 0);
        Grid.SetRow(_stage, 1);
        right.Children.Add(top);
        right.Children.Add(_stage);
        // 搜索框移动/缩放/重设尺寸都要重贴弹层（弹层加在 _stage，它是相对整块区域定位的）
        _searchBox.PropertyChanged += (_, e) =>
        {
            if (e.Property == BoundsProperty) AlignSuggest();
        };
        Grid.SetColumn(right, 1);
        shell.Children.Add(right);

        Content = shell;
        // 点击弹层之外就收起（隧道阶段先拿到命中目标）
        AddHandler(PointerPressedEvent, (_, e) =>
        {
            if (!_suggestPanel.IsVisible) return;
            // Clicks that land in the dropdown or the search box keep it open; any other press
            // closes it before the target control handles the press.
            if (e.Source is Visual src && (Inside(src, _suggestPanel) || Inside(src, _searchBox))) return;
            _suggestPanel.IsVisible = false;
        }, RoutingStrategies.Tunnel, handledEventsToo: false);
        // A logged-out account keeps no sign status, whichever 退出 was used.
        Action onAuth = () => { if (!AuthStore.Shared.IsLoggedIn) _signStatus = null; BuildAccountBar(); };
        // The store is shared across windows, so the handler stays attached until Closed removes
        // it below.
        AuthStore.Shared.Changed += onAuth;
        // A closed window (one replaced by a language switch) stops following the account and the day.
        Closed += (_, _) => { AuthStore.Shared.Changed -= onAuth; _dayWatch.Stop(); };
        // Acts only once a day has been recorded and that day is no longer today: for example,
        // status fetched at 23:59 and a tick at 00:00 drop the old status, redraw the entry as
        // clickable and fetch again.
        _dayWatch.Tick += (_, _) =>
        {
            if (_signDay == DateTime.MinValue || _signDay.Date == DateTime.Today) return;
            _signStatus = null;
            _signDay = DateTime.MinValue;
            BuildAccountBar();
            // Not awaited; the status load runs on its own.
            LoadSignStatusAsync();
        };
        _dayWatch.Start();
    }

    /// <summary>
    /// True when node is the container itself or any visual descendant of it.
    /// </summary>
    private static bool Inside(Visual node, Visual container) =>
        ReferenceEquals(node, container) || container.IsVisualAncestorOf(node);

    /// <summary>
    /// An unset variable gives null, TryParse fails on it, and the fallback is returned.
    /// </summary>
    private static double ParseEnv(string name, double fallback) =>
        double.TryParse(Environment.GetEnvironmentVariable(name), out var v) && v > 0 ? v : fallback;

    /// <summary>顶栏：56pt 高，返回 | 搜索框 | 账户区。</summary>
    private Control TopBar()
    {
        // The width leaves room for the 67-wide button, so input plus button fill SearchWidth
        // exactly.
        var input = new TextBox
        {
            Width = SearchWidth - 67, Height = SearchHeight, FontSize = 13.5,
            Watermark = L10nFns.L("片名/主演/导演/地区/评分 组合搜索…"),
            VerticalContentAlignment = VerticalAlignment.Center,
            // 框本体无底 —— 背景/描边全画在外面的边框上，
            // 免得输入框自带的背景和描边在圆角外露出方角。
            BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(0),
            Background = Brushes.Transparent,
            Padding = new Thickness(12, 0),
        }.Dyn(TextBox.ForegroundProperty, "text");
        // Enter and the arrow keys are handled in OnSearchKey to drive the suggestion list.
        input.KeyDown += OnSearchKey;
        // Every edit restarts the debounce, so only the text that stays still for 150ms is sent.
        input.TextChanged += (_, _) => ScheduleSuggest();

        _search = input;
        // An empty adorner removes the default focus outline; focus is shown by the stroke border
        // instead.
        input.FocusAdorner = new Avalonia.Controls.Templates.FuncTemplate<Control?>(() => new Panel());
        // The template's own border is stripped once the template is applied; if no part of that
        // name is found, the template is left as it is.
        input.TemplateApplied += (_, e) =>
        {
            if (e.NameScope.Find<Border>("PART_BorderElement") is not { } b) return;
            b.BorderThickness = new Thickness(0);
            b.BorderBrush = Brushes.Transparent;
            b.Background = Brushes.Transparent;
        };

        var searchLabel = new TextBlock
        {
            Text = L10nFns.L("搜索"), FontSize = 13.5, FontWeight = FontWeight.Bold,
        }.Dyn(TextBlock.ForegroundProperty, "onAccent");
        // Only the right corners are rounded, so the button sits flush against the input on its
        // left.
        var searchButton = new Button
        {
            Content = searchLabel,
            Width = 67, Height = SearchHeight,
            CornerRadius = new CornerRadius(0, SearchRadius, SearchRadius, 0),
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        }.Dyn(BackgroundProperty, "accent");
        searchButton.Click += (_, _) => DoSearch();

        // ClipToBounds cuts the input and the button to the shared rounded corners.
        var field = new Border
        {
            Height = SearchHeight, CornerRadius = new CornerRadius(SearchRadius), ClipToBounds = true,
            Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { input, searchButton } },
        }.Dyn(Border.BackgroundProperty, "surface");
        // 外边框：静止 border，悬停 textFaint，聚焦 accent；IsHitTestVisible=false，不挡输入
        var stroke = new Border
        {
            Height = SearchHeight, CornerRadius = new CornerRadius(SearchRadius),
            BorderThickness = new Thickness(1), Background = Brushes.Transparent,
            IsHitTestVisible = false,
        };
        // Fixed at SearchWidth and centred in the bar's middle column; AlignSuggest reads its
        // bounds to place the dropdown.
        var searchBox = new Border
        {
            Width = SearchWidth, Height = SearchHeight,
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new Panel { Children = { field, stroke } },
        };
        _searchBox = searchBox;
        // Only one brush binding is active at a time; the previous one is disposed before the new
        // key is bound.
        IDisposable? strokeBinding = null;
        bool hovering = false, focused = false;
        void ApplyStroke()
        {
            // Focus wins over hover, and hover wins over the resting colour.
            var key = focused ? "accent" : (hovering ? "textFaint" : "border");
            strokeBinding?.Dispose();
            strokeBinding = stroke.Bind(Border.BorderBrushProperty, new DynamicResourceExtension(key));
        }
        input.GotFocus += (_, _) => { focused = true; ApplyStroke(); };
        // Losing focus also closes the dropdown.
        input.LostFocus += (_, _) => { focused = false; ApplyStroke(); _suggestPanel.IsVisible = false; };
        searchBox.PointerEntered += (_, _) => { hovering = true; ApplyStroke(); };
        searchBox.PointerExited += (_, _) => { hovering = false; ApplyStroke(); };
        // Sets the resting "border" colour before any pointer or focus event arrives.
        ApplyStroke();

        _suggestList = new StackPanel { Spacing = 1 };
        // Lives in _stage rather than in the bar, so it can overlap the content; the left margin
        // set by AlignSuggest places it under the search box.
        _suggestPanel = new Border
        {
            Width = SearchWidth, Padding = new Thickness(6), CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left,   // 真实位置在 AlignSuggest 里按搜索框设
            VerticalAlignment = VerticalAlignment.Top,
            IsVisible = false,
            Child = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Content = _suggestList },
        }.Dyn(Border.BackgroundProperty, "surface").Dyn(Border.BorderBrushProperty, "border");

        // Hidden until there is history to go back to.
        _back = new Button
        {
            Content = L10nFns.L("‹ 返回"), FontSize = 13, Padding = new Thickness(10, 4),
            BorderThickness = new Thickness(0), Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 0, 0), IsVisible = false, Cursor = new Cursor(StandardCursorType.Hand),
        };
        _back.Dyn(ForegroundProperty, "textDim");
        _back.Click += (_, _) => GoBack();

        _accountBar = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0),
        };
        // Needs _accountBar to exist, so it is called only after the panel above is created.
        BuildAccountBar();

        // Back button, search box and account strip go in the Auto, star and Auto columns.
        var bar = new Grid
        {
            Height = 56, ColumnDefinitions = ColumnDefinitions.Parse("Auto,*,Auto"),
        };
        Grid.SetColumn(_back, 0);
        Grid.SetColumn(_searchBox, 1);
        Grid.SetColumn(_accountBar, 2);
        bar.Children.Add(_back);
        bar.Children.Add(_searchBox);
        bar.Children.Add(_accountBar);
        return new Border { Child = bar }.Dyn(Border.BackgroundProperty, "bg");
    }

    /// <summary>
    /// Clears and rebuilds the strip from the current login state, sign status, update info,
    /// language and theme, so every caller only has to call it again after changing one of these.
    /// </summary>
    private void BuildAccountBar()
    {
        // Rebuilding from empty avoids duplicate controls when this runs many times.
        _accountBar.Children.Clear();
        var user = AuthStore.Shared.User;
        // A logged-out user still sees the sign entry; clicking it opens the login dialog first
        // (see SignAsync), and a "login" text button follows it.
        if (!AuthStore.Shared.IsLoggedIn) _accountBar.Children.Add(SignEntry());

        if (AuthStore.Shared.IsLoggedIn)
        {
            // 用户名前挂会员标签：会员=渐变金，曾经是会员=灰，从未=不显示
            if (user != null && user.VipExpired > 0)
            {
                // IsVip picks between the gold gradient tag and the grey "expired" tag.
                var vip = user.IsVip;
                var vipTag = new Border
                {
                    CornerRadius = new CornerRadius(999), Padding = new Thickness(9, 2),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = vip ? L10nFns.L("尊享VIP") : L10nFns.L("尊享VIP已过期"),
                        FontSize = 11, FontWeight = FontWeight.Bold,
                        // 标签文字用固定色，不跟主题变
                        Foreground = new SolidColorBrush(vip ? Palette.Fixed(0x1A1200) : Palette.Fixed(0x8B8B8B)),
                    },
                };
                // The gradient uses fixed colours, so it looks the same in both themes.
                if (vip) vipTag.Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(Palette.Fixed(0xF5D876), 0),
                        new GradientStop(Palette.Fixed(0xD4A017), 1),
                    },
                };
                else vipTag.Dyn(Border.BackgroundProperty, "surface2");
                _accountBar.Children.Add(vipTag);
            }
            // Nickname first, then Uid, then a localized placeholder; for example, an empty
            // nickname with Uid "123" shows "123".
            _accountBar.Children.Add(new TextBlock
            {
                Text = !string.IsNullOrEmpty(user?.Nickname) ? user!.Nickname! : (user?.Uid ?? L10nFns.L("已登录")),
                FontSize = 12, MaxWidth = 140, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            }.Dyn(TextBlock.ForegroundProperty, "text"));
            // The coin balance is shown only when a user object is loaded.
            if (user != null)
            {
                _accountBar.Children.Add(new StackPanel
                {
                    Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = L10nFns.L("BT币 "), FontSize = 12, LineHeight = 18,
                            VerticalAlignment = VerticalAlignment.Center,
                        }.Dyn(TextBlock.ForegroundProperty, "textDim"),
                        new TextBlock
                        {
                            Text = user.Gold.ToString(), FontSize = 12, LineHeight = 18,
                            FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center,
                        }.Dyn(TextBlock.ForegroundProperty, "warn"),
                    },
                });
            }
            // For a logged-in user the sign entry sits after the name and coins.
            _accountBar.Children.Add(SignEntry());
            _accountBar.Children.Add(TextButton(L10nFns.L("会员中心"), OpenUserCenter));
            // Logout leaves the user-center page because that page needs a logged-in account;
            // other pages stay open.
            _accountBar.Children.Add(TextButton(L10nFns.L("退出"), () =>
            {
                AuthStore.Shared.Logout();
                if (_content.Content is UserCenterView) GoHome();
            }));
        }
        else _accountBar.Children.Add(TextButton(L10nFns.L("登录"), () => LoginThenAsync(null)));

        // 有新版：accent 徽标，点开就是更新弹窗
        if (_update is { } update)
        {
            // Shown only after CheckUpdateAsync has stored a result in _update.
            var badge = new TextBlock
            {
                Text = L10nFns.L("新版本 ") + update.Version, FontSize = 12, FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            }.Dyn(TextBlock.ForegroundProperty, "onAccent");
            var pill = new Border
            {
                Padding = new Thickness(9, 3), CornerRadius = new CornerRadius(999),
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = badge,
            }.Dyn(Border.BackgroundProperty, "accent");
            ToolTip.SetTip(pill, L10nFns.L("点击查看更新内容并升级"));
            // Not awaited; ShowUpdateAsync does nothing while the window is hidden.
            pill.PointerPressed += (_, _) => ShowUpdateAsync(update);
            _accountBar.Children.Add(pill);
        }

        // Settings goes through Navigate, so the back button returns to the page that opened it.
        _accountBar.Children.Add(IconButton("settings", L10nFns.L("设置"), () => Navigate(new SettingsView())));
        _accountBar.Children.Add(LangToggle());
        _accountBar.Children.Add(ThemeToggle());
    }

    /// <summary>语言切换：地球图标，悬停变 accent，点击弹出语言菜单。</summary>
    private Control LangToggle()
    {
        // The short code of the current language appears next to the globe icon.
        var glyph = new NavIcon("globe", 16) { VerticalAlignment = VerticalAlignment.Center }.Dyn(NavIcon.ForegroundProperty, "textDim");
        var label = new TextBlock { Text = L10n.Short(L10n.Current), FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4,0,0,0) }.Dyn(TextBlock.ForegroundProperty, "textDim");
        var host = new Border
        {
            Padding = new Thickness(6), CornerRadius = new CornerRadius(6),
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { glyph, label } },
        };
        ToolTip.SetTip(host, L10nFns.L("语言"));
        // The menu is rebuilt with the strip, so the check mark always follows L10n.Current.
        var menu = new ContextMenu();
        foreach (var lang in L10n.All)
        {
            // The current language gets a check mark; the others get spaces so the names line up.
            var item = new MenuItem { Header = (lang == L10n.Current ? "✓  " : "     ") + L10n.Name(lang) };
            item.Click += (_, _) => SwitchLanguage(lang);
            menu.Items.Add(item);
        }
        host.ContextMenu = menu;
        host.PointerEntered += (_, _) => { glyph.Dyn(NavIcon.ForegroundProperty, "accent"); label.Dyn(TextBlock.ForegroundProperty, "accent"); };
        host.PointerExited  += (_, _) => { glyph.Dyn(NavIcon.ForegroundProperty, "textDim"); label.Dyn(TextBlock.ForegroundProperty, "textDim"); };
        // 整个 Border 命中，含图标-文字之间的间隙
        host.PointerPressed += (_, e) => { menu.Open(host); e.Handled = true; };
        // Pressing anywhere on the Border opens the menu, and marking the event handled keeps the
        // press from reaching other handlers.
        return host;
    }

    /// <summary>换语言：本窗口重建（让静态读 L10n 的代码也换语言）
    /// ——新窗口先做成、旧窗口再关，退出路径始终有根窗口。</summary>
    private void SwitchLanguage(string lang)
    {
        // Choosing the current language does nothing, so no window is rebuilt.
        if (lang == L10n.Current) return;
        // Set before the new window is built, so every string it reads during construction is
        // already in the new language.
        L10n.Set(lang);
        // 沿用当前窗口的位置尺寸
        var window = new MainWindow { WindowStartupLocation = WindowStartupLocation.Manual, Position = Position, Width = Width, Height = Height };
        // The new window becomes the desktop main window before this one closes, so closing this
        // one does not end the app.
        if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime cd)
            cd.MainWindow = window;
        window.Show();
        // A maximized or fullscreen state is copied after Show; a normal window keeps the copied
        // size.
        if (WindowState == WindowState.Maximized || WindowState == WindowState.FullScreen)
            window.WindowState = WindowState;
        // The new window loads its own account, navigation and home page, not awaited here.
        _ = window.StartAsync();
        // Closing raises Closed, which detaches this window from the auth store and stops its day
        // watcher.
        Close();
    }

    /// <summary>三态主题：浅→深→跟随系统（跟随系统时 RequestedThemeVariant 设为 Default）。</summary>
    private Control ThemeToggle()
    {
        // Any saved value other than "light" or "dark" counts as follow-system.
        var pref = AppSettings.Shared.Theme; // "light" 浅 / "dark" 深 / "auto" 跟随系统
        // The icon and tooltip show the current mode and say what a click switches to.
        var (glyph, tip) = pref switch
        {
            "light" => ("sun", L10nFns.L("主题：浅色（点击切到深色）")),
            "dark" => ("moon", L10nFns.L("主题：深色（点击切回跟随系统）")),
            _ => ("monitor", L10nFns.L("主题：跟随系统（点击切到浅色）")),
        };
        // Each click moves one step: light to dark, dark to auto, anything else to light; for
        // example, "dark" becomes "auto" and the app gets ThemeVariant.Default.
        return IconButton(glyph, tip, () =>
        {
            // 浅 → 深 → 跟随系统 → 回浅
            var next = AppSettings.Shared.Theme switch
            {
                "light" => "dark",
                "dark" => "auto",
                _ => "light",
            };
            // Saved right away so the choice survives a restart.
            AppSettings.Shared.Theme = next;
            AppSettings.Shared.Save();
            // Applied to the whole application; controls bound to resource keys update without a
            // rebuild.
            if (Application.Current is { } app)
                app.RequestedThemeVariant = next switch
                {
                    "light" => ThemeVariant.Light,
                    "dark" => ThemeVariant.Dark,
                    _ => ThemeVariant.Default,
                };
            // Rebuilds the strip so the toggle shows the new icon and tooltip.
            BuildAccountBar();
        });
    }

    /// <summary>「签到领BT币」入口：未登录也显示（点击先登录）；今日已签到显示灰字、不可点。</summary>
    private Control SignEntry()
    {
        // Counts as signed only when the status says so and was recorded today; a status from
        // yesterday shows the clickable entry again.
        var signed = _signStatus is { Signed: true } && _signDay.Date == DateTime.Today;
        var text = signed ? L10nFns.L("今日已签到") : L10nFns.L("签到领BT币");
        var label = new TextBlock { Text = text, FontSize = 12, VerticalAlignment = VerticalAlignment.Center }
            .Dyn(TextBlock.ForegroundProperty, signed ? "textFaint" : "warn");
        var border = new Border
        {
            Cursor = new Cursor(signed ? StandardCursorType.Arrow : StandardCursorType.Hand),
            Background = Brushes.Transparent,
            Child = label,
        };
        // A signed entry gets no click handler and shows the arrow cursor.
        if (signed) return border;
        border.PointerPressed += (_, _) => SignAsync(label);
        return border;
    }

    /// <summary>
    /// Signs in through the API and writes the outcome into the label it was given, then rebuilds
    /// the strip.
    /// </summary>
    private async Task SignAsync(TextBlock label)
    {
        // When logged out it only asks for login; the user has to click again to sign in.
        if (!AuthStore.Shared.IsLoggedIn)
        {
            await LoginThenAsync(null);
            return;
        }
        // Temporary text while the request runs.
        label.Text = L10nFns.L("签到中…");
        try
        {
            // Any failure goes to the catch below, which shows a failure message.
            var result = await ApiClient.Shared.SignAsync();
            // A reward of 0 or less is shown as "already signed today".
            label.Text = result.Gold > 0 ? L10nFns.L($"+{result.Gold} BT币") : L10nFns.L("今天已经签过了");
            // Recorded locally as signed for today, keeping the streak count the server gave
            // before, or 1 when there was none.
            _signStatus = new SignStatus { Signed = true, Days = _signStatus?.Days ?? 1 };
            _signDay = DateTime.Today;
            // Two seconds keep the result readable before the rebuild replaces the label.
            await Task.Delay(2000);
            await AuthStore.Shared.RefreshAsync();      // 金币刷新
            BuildAccountBar();                          // 切成灰字
        }
        catch (Exception e)
        {
            // After the failure message has shown for two seconds, the rebuild restores the
            // clickable entry.
            label.Text = L10nFns.L("签到失败");
            Console.Error.WriteLine("[Ixnetia] 签到失败: " + e.Message);
            await Task.Delay(2000);
            BuildAccountBar();
        }
    }

    /// <summary>
    /// Fetches today's sign status for a logged-in user and rebuilds the strip; when logged out it
    /// only clears the status.
    /// </summary>
    private async Task LoadSignStatusAsync()
    {
        if (!AuthStore.Shared.IsLoggedIn)
        {
            _signStatus = null;
            return;
        }
        try
        {
            // The day is stamped only when the fetch succeeds, so a failure leaves the earlier
            // status and day as they were.
            _signStatus = await ApiClient.Shared.SignStatusAsync();
            _signDay = DateTime.Today;
            BuildAccountBar();
        }
        catch { /* 拿不到就当可签，真签的时候服务器会挡 */ }
    }

    private static IBrush? Brush(string key) =>
        Application.Current?.FindResource(key) as IBrush;

    /// <summary>
    /// Text link for the account strip: dim at rest, accent colour while hovered, and onClick runs
    /// on press.
    /// </summary>
    private static Control TextButton(string text, Action onClick)
    {
        var label = new TextBlock { Text = text, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        label.Dyn(TextBlock.ForegroundProperty, "textDim");
        // A transparent rather than null background makes the whole border area take pointer hits.
        var border = new Border { Cursor = new Cursor(StandardCursorType.Hand), Background = Brushes.Transparent, Child = label };
        border.PointerEntered += (_, _) => label.Dyn(TextBlock.ForegroundProperty, "accent");
        border.PointerExited += (_, _) => label.Dyn(TextBlock.ForegroundProperty, "textDim");
        // Runs on pointer press, not on release.
        border.PointerPressed += (_, _) => onClick();
        return border;
    }

    /// <summary>账户栏图标按钮（设置 / 主题切换）：悬停变 accent。</summary>
    private static Control IconButton(string icon, string tip, Action onClick)
    {
        // Same hover pattern as TextButton, with an icon and a tooltip instead of text.
        var glyph = new NavIcon(icon, 16) { VerticalAlignment = VerticalAlignment.Center }
            .Dyn(NavIcon.ForegroundProperty, "textDim");
        var border = new Border
        {
            Padding = new Thickness(6),
            CornerRadius = new CornerRadius(6),
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = glyph,
        };
        // The tooltip carries the label, because the button shows no text.
        ToolTip.SetTip(border, tip);
        border.PointerEntered += (_, _) => glyph.Dyn(NavIcon.ForegroundProperty, "accent");
        border.PointerExited += (_, _) => glyph.Dyn(NavIcon.ForegroundProperty, "textDim");
        border.PointerPressed += (_, _) => onClick();
        return border;
    }

    // MARK: - 搜索联想

    private void OnSearchKey(object? sender, KeyEventArgs e)
    {
        // Treated as empty while the panel is hidden, so the arrow keys do not move through a list
        // nobody sees.
        var count = _suggestPanel.IsVisible ? _suggestions.Count : 0;
        switch (e.Key)
        {
            // Enter is always marked handled; with a picked row it opens that title's detail page,
            // otherwise it runs the full search.
            case Key.Enter:
                e.Handled = true;
                // Also checks the index against the list, because the list may have been replaced
                // since the row was picked.
                if (count > 0 && _activeSuggest >= 0 && _activeSuggest < _suggestions.Count)
                {
                    var did = _suggestions[_activeSuggest].Did;
                    _suggestPanel.IsVisible = false;
                    _activeSuggest = -1;
                    OnSelect(did);
                }
                else DoSearch();
                break;
            // Moves down and wraps: from -1 it goes to 0, and from the last row (count - 1) back
            // to 0.
            case Key.Down when count > 0:
                e.Handled = true;
                // With 3 rows the index moves 0, 1, 2, 0.
                SetActiveSuggest(_activeSuggest >= count - 1 ? 0 : _activeSuggest + 1);
                break;
            // Moves up and wraps: from -1 or 0 it goes to the last row, so with 3 rows the first
            // Up picks row 2.
            case Key.Up when count > 0:
                e.Handled = true;
                SetActiveSuggest(_activeSuggest <= 0 ? count - 1 : _activeSuggest - 1);
                break;
            // Escape closes the list and clears the pick but is not marked handled.
            case Key.Escape:
                _suggestPanel.IsVisible = false;
                _activeSuggest = -1;
                break;
        }
    }

    /// <summary>
    /// Highlights one row and clears the others; an index outside the list, such as -1, clears them
    /// all.
    /// </summary>
    private void SetActiveSuggest(int index)
    {
        _activeSuggest = index;
        // Relies on every child of _suggestList being a row Border built by SuggestRow, in the
        // same order as _suggestions.
        for (var i = 0; i < _suggestList.Children.Count; i++)
            if (_suggestList.Children[i] is Border row)
            {
                // 选中行上 accentDim 底并滚进视野，其余行收回透明底
                if (i == index)
                {
                    row.Dyn(Border.BackgroundProperty, "accentDim");
                    row.BringIntoView();
                }
                else row.Background = Brushes.Transparent;
            }
    }

    /// <summary>150ms 防抖，边打字边拉联想。</summary>
    private void ScheduleSuggest()
    {
        // Cancels the pending request, so at most one fetch result is ever shown.
        _suggestCts?.Cancel();
        // Blank or whitespace-only text closes the dropdown and sends no request.
        var key = (_search.Text ?? "").Trim();
        if (key.Length == 0) { _suggestPanel.IsVisible = false; return; }
        // Each keystroke gets its own token; the background task checks only its own token, never
        // the field.
        var cts = new CancellationTokenSource();
        _suggestCts = cts;
        // Runs off the UI thread; typing "a" then "ab" quickly cancels the "a" task during its
        // delay, so only "ab" is fetched.
        Task.Run(async () =>
        {
            try
            {
                // The debounce delay throws when cancelled, and the catch below swallows it
                // silently.
                await Task.Delay(150, cts.Token);
                var results = await ApiClient.Shared.SuggestAsync(key, cts.Token);
                // Drops results whose request was cancelled while the fetch was running.
                if (cts.IsCancellationRequested) return;
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Checked again on the UI thread: the token may have been cancelled, or the
                    // text changed, after the fetch ended.
                    if (cts.IsCancellationRequested || key != (_search.Text ?? "").Trim()) return;
                    RenderSuggest(results);
                });
            }
            catch (OperationCanceledException) { }
            catch (Exception e) { Console.Error.WriteLine("[Ixnetia] 搜索联想失败: " + e.Message); }
        }, cts.Token);
    }

    /// <summary>搜索框 Bounds 就绪（首次排版）或移动/缩放时重贴弹层：左边缘贴搜索框、宽度对齐搜索框。</summary>
    private void AlignSuggest()
    {
        // Places the dropdown from the search box's current layout; it is called on bounds changes
        // and before each render.
        var b = _searchBox.Bounds;
        // Before the first layout the bounds are empty, so nothing is moved.
        if (b.Width <= 0) return;
        // The search box's top-left in stage coordinates; null when the two are not in the same
        // visual tree.
        var p = _searchBox.TranslatePoint(new Point(0, 0), _stage);
        if (p is not { } origin) return;
        // Only the left offset is set; the top stays at 0 because the stage begins right under the
        // top bar, and a negative X is clamped to 0.
        _suggestPanel.Margin = new Thickness(Math.Max(0, origin.X), 0, 0, 0);
        // At most 70% of the window height but never under 240; a 960-tall window gives 672.
        _suggestPanel.MaxHeight = Math.Max(240, Bounds.Height * 0.7);
    }

    /// <summary>
    /// Replaces the list and the rows together, so _suggestions and _suggestList stay in step.
    /// </summary>
    private void RenderSuggest(List<SuggestItem> hits)
    {
        // Resets the arrow-key pick, since the old index refers to the previous list.
        _suggestions = hits;
        _activeSuggest = -1;
        _suggestList.Children.Clear();
        foreach (var hit in hits) _suggestList.Children.Add(SuggestRow(hit));
        AlignSuggest();
        // An empty result closes the dropdown instead of showing an empty box.
        _suggestPanel.IsVisible = hits.Count > 0;
    }

    /// <summary>
    /// One suggestion row: highlighted title and year on the left, score and resource count on the
    /// right, and a starring line when there is one.
    /// </summary>
    private Control SuggestRow(SuggestItem hit)
    {
        // Clipped so a long highlighted title cannot push past the row's width.
        var title = new Border { Child = Marked(hit.TitleMarked, "text", 13), VerticalAlignment = VerticalAlignment.Center };
        title.ClipToBounds = true;
        var left = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10,
            Children = { title },
        };
        // The year is shown only when it is present.
        if (!string.IsNullOrEmpty(hit.Year))
            left.Children.Add(new TextBlock
            {
                Text = hit.Year, FontSize = 11.5, FontFamily = FontFamily.Parse("Consolas, Menlo, monospace"),
                VerticalAlignment = VerticalAlignment.Center,
            }.Dyn(TextBlock.ForegroundProperty, "textFaint"));
        var right = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        // Parsed with the invariant culture, so "7.8" reads the same in every locale; scores of 1
        // or less, or unparsable ones, are not shown.
        if (double.TryParse(hit.Score, NumberStyles.Any, CultureInfo.InvariantCulture, out var score) && score > 1)
            right.Children.Add(new TextBlock
            {
                Text = "★" + score.ToString("0.0"), FontSize = 11.5, FontFamily = FontFamily.Parse("Consolas, Menlo, monospace"),
                VerticalAlignment = VerticalAlignment.Center,
            }.Dyn(TextBlock.ForegroundProperty, "warn"));
        // The resource count is always shown, even when it is zero.
        right.Children.Add(new TextBlock { Text = L10nFns.L($"资源数({hit.Torrents})"), FontSize = 11, VerticalAlignment = VerticalAlignment.Center }
            .Dyn(TextBlock.ForegroundProperty, "textFaint"));

        // Star column for the left side and Auto for the right, so the right-hand numbers stay
        // visible and the title column takes what is left.
        var head = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse("*,Auto"),
        };
        Grid.SetColumn(left, 0);
        Grid.SetColumn(right, 1);
        head.Children.Add(left);
        head.Children.Add(right);
        var col = new StackPanel { Spacing = 5, Children = { head } };
        // The starring line appears only when the hit lists marked actors, joined with "、".
        if (hit.StarsMarked.Count > 0)
            col.Children.Add(new Border
            {
                ClipToBounds = true,
                Child = Marked(L10nFns.L("主演：") + string.Join("、", hit.StarsMarked), "textFaint", 11.5),
            });

        // The whole row is the click target; its transparent background makes its empty areas
        // hit-testable.
        var row = new Border
        {
            Padding = new Thickness(10, 8), CornerRadius = new CornerRadius(7),
            // 透明底：静止态不画色块，悬停/选中时再上色
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = col,
        };
        // Hover colour matches the colour SetActiveSuggest uses for a keyboard pick.
        Ui.Hover(row, "accentDim");
        // Clicking a row closes the dropdown and opens that title's detail page.
        row.PointerPressed += (_, _) =>
        {
            _suggestPanel.IsVisible = false;
            OnSelect(hit.Did);
        };
        return row;
    }

    /// <summary>高亮解析：把 &lt;b&gt;…&lt;/b&gt; 标记切成 高亮/普通 段拼成一行；空段跳过。</summary>
    private static Control Marked(string marked, string baseKey, double size)
    {
        // All pieces go on one horizontal line, in source order.
        var line = new StackPanel { Orientation = Orientation.Horizontal };
        // Index of the first character not yet emitted.
        var pos = 0;
        void Seg(string text, bool highlight)
        {
            if (text.Length == 0) return;   // 空段直接跳过
            var tb = new TextBlock
            {
                Text = text, FontSize = size,
                FontWeight = highlight ? FontWeight.SemiBold : FontWeight.Normal,
                VerticalAlignment = VerticalAlignment.Center,
            }.Dyn(TextBlock.ForegroundProperty, highlight ? "accent" : baseKey);
            line.Children.Add(tb);
        }
        // Each pass emits the plain text before a <b> and the bold text inside it; for example,
        // "a<b>bc</b>d" gives start=1 and end=6, emits "a" and then "bc", and sets pos=10.
        while (pos < marked.Length)
        {
            // Ordinal search matches the literal tag bytes, without culture rules.
            var start = marked.IndexOf("<b>", pos, StringComparison.Ordinal);
            if (start < 0) break;
            // The search for the closing tag starts at the opening one, so the pair is matched in
            // order.
            var end = marked.IndexOf("</b>", start, StringComparison.Ordinal);
            // A <b> with no closing tag ends the loop, and the rest, tag included, is emitted as
            // plain text.
            if (end < 0) break;
            // Text before the opening tag is emitted plain.
            Seg(marked.Substring(pos, start - pos), false);
            // Skips the 3-character "<b>" and takes everything up to "</b>".
            Seg(marked.Substring(start + 3, end - start - 3), true);
            // Moves past the 4-character closing tag.
            pos = end + 4;
        }
        // The remaining tail is plain; with the example above this is "d".
        Seg(marked.Substring(pos), false);
        return line;
    }

    /// <summary>
    /// Runs a full text search as a new root page.
    /// </summary>
    private void DoSearch()
    {
        _suggestPanel.IsVisible = false;
        var key = (_search.Text ?? "").Trim();
        // A blank query does nothing beyond closing the dropdown.
        if (key.Length == 0) return;
        // Clears the nav highlight, because search results belong to no category.
        SetNavActive(-1);
        var search = new SearchView(key, OnSelect);
        // A search starts a fresh root, so the back button is hidden afterwards.
        NavigateRoot(search);
        // Loading starts after the page is shown and is not awaited.
        search.LoadAsync();
    }

    // MARK: - 生命周期

    public async Task StartAsync()
    {
        // Not awaited, so the account loads while the rest of startup runs.
        RefreshAccountAsync();
        // Any non-empty IXNETIA_UPDATE makes this a one-shot update check that ends the process.
        // "panel" only shows the dialog with sample data.
        if (Environment.GetEnvironmentVariable("IXNETIA_UPDATE") is { Length: > 0 } mode)
        {
            Console.WriteLine("当前 " + UpdateService.CurrentVersion + "  build " + UpdateService.CurrentBuild);
            // The "panel" mode shows the update dialog with sample data and then exits.
            if (mode == "panel")
            {
                // StartAsync runs before the window is shown; the dialog needs a shown owner.
                var opened = new TaskCompletionSource();
                // The handler is attached before the visibility check, so an Opened event that
                // fires in between is not missed.
                Opened += (_, _) => opened.TrySetResult();
                // Waits only when the window is not visible yet; a window that is already shown
                // would never raise Opened again.
                if (!IsVisible) await opened.Task;
                // Sample data for the dialog only; nothing is downloaded from it.
                await new UpdateWindow(new UpdateInfo
                {
                    HasUpdate = true, Version = "1.0.2", Build = 2, Size = 63_000_000,
                    Notes = L10nFns.L("示例更新说明：\n· 修好了 A\n· 加上了 B"), Published = "2026-08-29",
                    Url = "https://example.invalid/IxneTia-Setup-1.0.2.exe",
                }).ShowDialog(this);
            }
            else
                try
                {
                    // The strict check lets errors through to the catch, which prints them.
                    var info = await UpdateService.Shared.CheckStrictAsync();
                    Console.WriteLine(info == null ? L10nFns.L("已是最新") : L10nFns.L($"有更新 {info.Version} build {info.Build}"));
                }
                catch (Exception e) { Console.WriteLine("检查失败: " + e.Message); }
            // Reached after either branch, so this mode never continues into normal startup.
            Environment.Exit(0);
        }
        // 联想自检：IXNETIA_SUGGEST=关键词 → 输入、拉建议、打印，IXNETIA_SHOT 在则继续启动（同一进程）
        if (Environment.GetEnvironmentVariable("IXNETIA_SUGGEST") is { Length: > 0 } sug)
        {
            // Setting the text raises TextChanged, which starts the same debounced fetch as
            // typing.
            _search.Text = sug;
            // Gives layout time to settle before focus is set.
            await Task.Delay(500);
            _search.Focus();
            // The reply of a cold start can take a while; print once it has been rendered.
            for (var i = 0; i < 50 && !_suggestPanel.IsVisible; i++) await Task.Delay(100);
            // Prints whatever arrived within the wait of 50 steps of 100ms, up to about 5 seconds,
            // even when nothing came.
            Console.WriteLine($"联想 {_suggestions.Count} 条，弹层={(_suggestPanel.IsVisible ? "已展开" : "未展开")}");
            foreach (var hit in _suggestions) Console.WriteLine($"  {hit.Did}  {hit.TitleMarked}  {hit.Year}  资源数({hit.Torrents})");
            // Without IXNETIA_SHOT the process exits after printing; with it, startup carries on
            // in this same process.
            if (Environment.GetEnvironmentVariable("IXNETIA_SHOT") == null) Environment.Exit(0);
        }
        // 自检直开某个二级页
        if (Environment.GetEnvironmentVariable("IXNETIA_VIEW") is { Length: > 0 } view)
        {
            // The argument is everything after the first colon: "search:a:b" gives "a:b", and a
            // value without a colon gives an empty argument.
            var arg = view.Contains(':') ? view[(view.IndexOf(':') + 1)..] : "";
            // Unknown names open a category browse page whose nav name is the argument; for
            // example, "down:abc,2" opens the download page for "abc" with torrent index 2.
            Control page = view.Split(':')[0] switch
            {
                "top250" => new Top250View(OnSelect),
                "ranking" => new RankingView(OnSelect),
                "user" => new UserCenterView(OnPlay, OnSelect, UserCenterView.Tab.Gold),
                "settings" => new SettingsView(),
                "search" => new SearchView(arg, OnSelect),
                "web" => new WebPageView(arg, L10nFns.L("网页")),
                "community" => new CommunityView(),
                "down" => new DownloadView(arg.Split(',')[0], new Torrent { Index = arg.Contains(',') ? int.Parse(arg.Split(',')[1]) : 0 }, null),
                _ => new BrowseView(new NavItem { Name = arg }, OnSelect),
            };
            // Set directly, without NavigateRoot, so history and the nav highlight are not
            // touched.
            _content.Content = page;
            // Navigation is loaded before the page, so the sidebar is filled first.
            await LoadNavAsync();
            // Pages without their own loader, such as settings and the web page, fall through with
            // nothing to load.
            switch (page)
            {
                case Top250View t: await t.LoadAsync(); break;
                case RankingView k: await k.LoadAsync(); break;
                case UserCenterView u: await u.LoadAsync(); break;
                case SearchView s: await s.LoadAsync(); break;
                case CommunityView c: await c.LoadAsync(); break;
                case BrowseView b: await b.StartAsync(); break;
                case DownloadView d: await d.LoadAsync(); break;
            }
            // Returning here skips the heartbeat and the update check of normal startup.
            return;
        }
        // 自检直接进播放器
        if (Environment.GetEnvironmentVariable("IXNETIA_PLAY") is { Length: > 0 } playDid)
        {
            // Fetches the title's detail and plays its first play-list entry under the title plus
            // a localized episode-1 label.
            var detail = (await ApiClient.Shared.GetAsync<ItemDetail>("api/item", new() { ["did"] = playDid })).Data;
            // OnPlay puts the player over the home page, so the back button returns there.
            OnPlay(detail.PlayList[0], detail.Title + L10nFns.L(" 第1集"));
            await LoadNavAsync();
            return;
        }
        if (Environment.GetEnvironmentVariable("IXNETIA_DETAIL") is { Length: > 0 } did)
        {
            // The detail page is loaded at the same time as navigation rather than after it.
            var detail = new DetailView(did, OnSelect, OnFilter, OnPlay, OnDownload);
            _content.Content = detail;
            // Both loads run concurrently, and startup waits for both.
            await Task.WhenAll(LoadNavAsync(), detail.LoadAsync());
        }
        else
        {
            // 首页不强制刷新，与导航并行加载
            await Task.WhenAll(LoadNavAsync(), _home.LoadAsync(silent: false));
            // Sent after the home page and navigation have loaded; not awaited.
            Telemetry.Shared.HeartbeatAsync();               // 启动心跳
            // The fullscreen self-check hides the chrome in the same way player fullscreen does,
            // then prints the resulting sizes.
            if (Environment.GetEnvironmentVariable("IXNETIA_FS") != null)
            {
                await Task.Delay(1500);
                // Hides the sidebar and top bar before the window switches to fullscreen.
                _sidebar.IsVisible = false;
                _topBar.IsVisible = false;
                WindowState = WindowState.FullScreen;
                await Task.Delay(1500);
                Console.WriteLine($"[全屏自检] WindowState={WindowState} 窗口={Width}x{Height} 实际={Bounds.Width}x{Bounds.Height}");
            }
            else if (Environment.GetEnvironmentVariable("IXNETIA_TOGGLE") != null)
            {
                await Task.Delay(2000);
                // Flips only this window's theme, without touching the saved setting.
                RequestedThemeVariant = ActualThemeVariant == ThemeVariant.Dark ? ThemeVariant.Light : ThemeVariant.Dark;
            }
            else CheckUpdateAsync();
        }
    }

    /// <summary>启动 3 秒后查一次更新；有新版在账户栏挂徽标并弹出更新窗。</summary>
    private async Task CheckUpdateAsync()
    {
        // The check starts three seconds after startup reaches this point.
        await Task.Delay(3000);
        var info = await UpdateService.Shared.CheckAsync();
        // Null means no newer version, and nothing changes.
        if (info == null) return;
        // Stored so that every later rebuild of the strip keeps showing the badge.
        _update = info;
        BuildAccountBar();
        // The dialog opens right away, and the badge stays so it can be opened again later.
        await ShowUpdateAsync(info);
    }

    /// <summary>窗口可见时才弹更新窗。</summary>
    private async Task ShowUpdateAsync(UpdateInfo info)
    {
        // A hidden window shows no dialog, but the badge from BuildAccountBar remains.
        if (!IsVisible) return;
        await new UpdateWindow(info).ShowDialog(this);
    }

    /// <summary>
    /// Refreshes the login state first, so LoadSignStatusAsync sees the right IsLoggedIn value.
    /// </summary>
    private async Task RefreshAccountAsync()
    {
        // Must finish before the sign status is read.
        await AuthStore.Shared.RefreshAsync();
        await LoadSignStatusAsync();
    }

    /// <summary>
    /// Fills the sidebar: a fixed home row first, then the categories returned by the API.
    /// </summary>
    private async Task LoadNavAsync()
    {
        // The home row always comes first and starts highlighted, which matches _navActive's
        // initial 0 and GoHome's SetNavActive(0).
        AddNavRow(new NavItem { Name = L10nFns.L("首页"), Icon = "house" }, true);
        try
        {
            // Only the list part of the reply is used; on any error the sidebar keeps just the
            // home row.
            var (list, _) = await ApiClient.Shared.NavAsync();
            foreach (var item in list) AddNavRow(item);
        }
        catch { /* 离线时侧栏留个「首页」就够 */ }
    }

    /// <summary>
    /// Builds one sidebar row and registers its parts in _navRows, so SetNavActive can restyle it
    /// later.
    /// </summary>
    private void AddNavRow(NavItem item, bool active = false)
    {
        // 颜色一律走动态资源：切深色/浅色时所有导航行跟着换，不会残留首次创建的那套
        var mark = new Border
        {
            Width = 3, Height = 18, CornerRadius = new CornerRadius(2), IsVisible = active,
            VerticalAlignment = VerticalAlignment.Center,
        }.Dyn(Border.BackgroundProperty, "accent");
        // An empty icon name falls back to "tags".
        var glyph = new NavIcon(string.IsNullOrEmpty(item.Icon) ? "tags" : item.Icon, 16)
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(9, 0, 0, 0),
        }.Dyn(NavIcon.ForegroundProperty, active ? "accent" : "textDim");
        var label = new TextBlock
        {
            Text = item.Name, FontSize = 13.5, FontWeight = active ? FontWeight.SemiBold : FontWeight.Normal,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(9, 0, 0, 0),
        }.Dyn(TextBlock.ForegroundProperty, active ? "accent" : "textDim");
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { mark, glyph, label },
        };
        // A "+N" badge appears only when the item reports new entries.
        if (item.NewCount > 0)
            row.Children.Add(new TextBlock
            {
                Text = "+" + item.NewCount, FontSize = 11, FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0),
            }.Dyn(TextBlock.ForegroundProperty, "navNew"));
        // The transparent background makes the whole padded area clickable, not just the icon and
        // text.
        var host = new Border
        {
            Padding = new Thickness(13, 7), Margin = new Thickness(8, 0), CornerRadius = new CornerRadius(7),
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = row,
        };
        // Only the hover colour changes here; the active styling is handled by SetNavActive.
        Ui.Hover(host, "surface2");
        // Captured before the row is added, so it equals the row's position in _navRows.
        var index = _navRows.Count;
        // The index and item are captured per row, so each handler knows its own row.
        host.PointerPressed += (_, _) => OnNav(index, item);
        _navRows.Add((host, mark, glyph, label));
        _navList.Children.Add(host);
    }

    /// <summary>导航行点击：首页 / Top250 / 下载榜走专页，外链进网页壳，其余进分类浏览。</summary>
    private void OnNav(int index, NavItem item)
    {
        // The highlight moves before the page changes, so every branch below shares it.
        SetNavActive(index);
        var name = item.Name;
        // Matches both the raw and the localized name, so the home row is found in any language.
        if (name == "首页" || name == L10nFns.L("首页"))
        {
            NavigateRoot(_home);
            _home.LoadAsync(silent: true);   // 每次进首页都强制刷新
            return;
        }
        // The Top250 name is compared without localization.
        if (name == "Top250")
        {
            var top250 = new Top250View(OnSelect);
            NavigateRoot(top250);
            top250.LoadAsync();
            return;
        }
        if (name == "下载榜" || name == L10nFns.L("下载榜"))
        {
            var ranking = new RankingView(OnSelect);
            NavigateRoot(ranking);
            ranking.LoadAsync();
            return;
        }
        // The forum check comes before the external-link check, so a link whose host starts with
        // "bbs." opens the native forum page even when it is marked external.
        if (IsCommunity(item))
        {
            var community = new CommunityView();
            NavigateRoot(community);
            community.LoadAsync();
            return;
        }
        // An external item needs a non-empty URL to open in the web page view; without one it
        // falls through to browsing.
        if (item.External && !string.IsNullOrEmpty(item.Url))
        {
            NavigateRoot(new WebPageView(item.Url, item.Name));
            return;
        }
        // Every other item opens a category browse page.
        var browse = new BrowseView(item, OnSelect);
        NavigateRoot(browse);
        browse.StartAsync();
    }

    /// <summary>导航项是否是论坛入口（url 指向 bbs.* 子域）。</summary>
    private static bool IsCommunity(NavItem item)
    {
        // Only absolute URLs count; a relative or unparsable URL returns false.
        return !string.IsNullOrEmpty(item.Url) && Uri.TryCreate(item.Url, UriKind.Absolute, out var uri)
            && uri.Host.StartsWith("bbs.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>原地翻转导航行的激活态：只动被点的那行和原激活行（竖条显示 + 字重 + 字色 + 图标色），
    /// 色值走动态资源，切主题自动跟。</summary>
    private void SetNavActive(int index)
    {
        // Re-clicking the active row leaves the styling as it is.
        if (index == _navActive) return;
        // Visits every row but restyles only the old and the new active row; for example, going
        // from 2 to 0 touches rows 2 and 0.
        for (var i = 0; i < _navRows.Count; i++)
        {
            // With index -1 only the old row is switched off, and no row ends up on.
            if (i != _navActive && i != index) continue;
            var (_, mark, glyph, label) = _navRows[i];
            var on = i == index;
            mark.IsVisible = on;
            label.FontWeight = on ? FontWeight.SemiBold : FontWeight.Normal;
            label.Dyn(TextBlock.ForegroundProperty, on ? "accent" : "textDim");
            glyph.Dyn(NavIcon.ForegroundProperty, on ? "accent" : "textDim");
        }
        // Recorded after the loop, because the loop uses the old value to find the row to switch
        // off.
        _navActive = index;
    }

    /// <summary>当前栈顶页（播放层盖着时是播放层）。</summary>
    private Control? CurrentPage() =>
        _playerLayer.IsVisible && _player != null ? _player : _content.Content as Control;

    /// <summary>前进：当前页入栈再换页（点开详情/分类结果，可返回）。</summary>
    private void Navigate(Control page)
    {
        // Forward navigation: the current page, which may be the visible player, goes onto the
        // stack and the new page replaces the content.
        _suggestPanel.IsVisible = false;
        // A page is pushed only when one is showing; a hidden player is not the current page.
        if (CurrentPage() is { } current) _history.Push(current);
        // The player is only paused and hidden, so going back can show it again.
        HidePlayer();
        _content.Content = page;
        // The back button is shown exactly when history is not empty.
        _back.IsVisible = _history.Count > 0;
        UpdateTitle();
    }

    /// <summary>根切换（切导航/首页/搜索）：清空历史并停播。</summary>
    private void NavigateRoot(Control page)
    {
        _suggestPanel.IsVisible = false;
        // A root switch drops all history, so the back button cannot reach pages from before it.
        _history.Clear();
        // Any player is stopped and released, not just hidden.
        StopPlayer();   // 根切换 = 停播
        _content.Content = page;
        _back.IsVisible = false;
        UpdateTitle();
    }

    /// <summary>进播放页：当前页压进栈，返回时回到发起页；旧播放器先停掉。</summary>
    private void ShowPlayer(PlayerView page)
    {
        _suggestPanel.IsVisible = false;
        // The page that opened the player is pushed so that back returns to it; the same player
        // instance is never pushed onto itself.
        if (CurrentPage() is { } current && !ReferenceEquals(current, page)) _history.Push(current);
        // Stops the earlier player before the new one takes the overlay.
        StopPlayer();
        _player = page;
        _playerLayer.Content = page;
        // The overlay covers _content, which keeps the opening page underneath.
        _playerLayer.IsVisible = true;
        _back.IsVisible = true;
        UpdateTitle();
    }

    /// <summary>
    /// Pops one page; the live player is shown again in its overlay, and any other page goes into
    /// the content area.
    /// </summary>
    private void GoBack()
    {
        // With an empty history, back does nothing.
        if (_history.Count == 0) return;
        _suggestPanel.IsVisible = false;
        var page = _history.Pop();
        // Only the current live player is re-shown as the overlay; a PlayerView that is no longer
        // _player goes into the content area like any other page.
        if (page is PlayerView player && ReferenceEquals(player, _player)) _playerLayer.IsVisible = true;
        else
        {
            // Pauses a visible player before another page takes over.
            HidePlayer();
            _content.Content = page;
        }
        _back.IsVisible = _history.Count > 0;
        UpdateTitle();
    }

    /// <summary>回首页：高亮首页导航行并清栈。</summary>
    private void GoHome()
    {
        // Row 0 is the home row that LoadNavAsync adds first.
        SetNavActive(0);
        NavigateRoot(_home);
    }

    /// <summary>
    /// Hides the overlay and pauses playback, keeping the player for a later GoBack.
    /// </summary>
    private void HidePlayer()
    {
        // Already hidden means already paused, so Pause is not called again.
        if (!_playerLayer.IsVisible) return;
        _playerLayer.IsVisible = false;
        // The player reference is kept so GoBack can show it again.
        _player?.Pause();
    }

    /// <summary>
    /// Ends playback for good: hides the overlay, stops the player and releases it.
    /// </summary>
    private void StopPlayer()
    {
        // The overlay is hidden even when there is no player.
        _playerLayer.IsVisible = false;
        if (_player == null) return;
        _player.Stop();
        _player = null;
        // Clearing the content drops the overlay's reference to the stopped player.
        _playerLayer.Content = null;
    }

    /// <summary>播放中把片名挂到窗口标题（任务栏/切换器看得见）。</summary>
    private void UpdateTitle() =>
        Title = _playerLayer.IsVisible && _player != null
            ? L10nFns.L(_player.MediaTitle + " 正在播放中")
            : L10nFns.L("BiT吧");

    // MARK: - 跳转

    private void OnSelect(string did)
    {
        // The detail page gets the same callbacks, so links on it chain into further details,
        // filters, playback and downloads, each pushed onto the history.
        var detail = new DetailView(did, OnSelect, OnFilter, OnPlay, OnDownload);
        Navigate(detail);
        detail.LoadAsync();
    }

    /// <summary>主演/导演/地区点进筛选结果页。</summary>
    private void OnFilter(string name, string explain, Dictionary<string, string> query)
    {
        // The filter page is pushed like a detail page, so back returns to the detail that opened
        // it.
        var page = new FilterResultView(name, explain, query, OnSelect);
        Navigate(page);
        page.LoadAsync();
    }

    /// <summary>
    /// Builds a player for one entry and wires its account link and fullscreen events to this
    /// window before showing it.
    /// </summary>
    private void OnPlay(PlayEntry entry, string title)
    {
        // Playback starts at position 0.
        var page = new PlayerView(entry, title, 0);
        // The URL passed with the event is ignored; the handler acts only on the player itself.
        page.AccountRequested += url => OnPlayerAccountAsync(page);
        // The two flags are separate: chromeless hides the sidebar and top bar, and window sets
        // fullscreen or, when false, Normal.
        page.FullscreenChanged += (chromeless, window) =>
        {
            // 全屏时侧栏/顶栏隐藏，退出时恢复
            _sidebar.IsVisible = !chromeless;
            _topBar.IsVisible = !chromeless;
            // Leaving player fullscreen always sets Normal, whatever state the window had before.
            WindowState = window ? WindowState.FullScreen : WindowState.Normal;
        };
        // Shown before StartAsync is called, so the page is already in the overlay when its start
        // runs.
        ShowPlayer(page);
        page.StartAsync();
    }

    /// <summary>播放器里的账户链接：未登录先弹登录，登录后重载播放器；已登录进会员中心（会员页签）。</summary>
    private async Task OnPlayerAccountAsync(PlayerView player)
    {
        // A logged-out user gets the login dialog; after a successful login the strip and the
        // player are refreshed in place.
        if (!AuthStore.Shared.IsLoggedIn)
        {
            // The dialog result is a nullable bool; only true counts as a successful login.
            var ok = await new LoginWindow().ShowDialog<bool?>(this);
            // Cancelling or closing the dialog leaves the player as it is.
            if (ok != true) return;
            // After a login the sign entry needs fresh status.
            await LoadSignStatusAsync();       // 刚登录的话账户栏亮出签到入口
            await player.ReloadAsync();
            return;
        }
        // A logged-in user goes to the membership tab, pushed above the player so back returns to
        // it.
        var center = new UserCenterView(OnPlay, OnSelect, UserCenterView.Tab.Vip);
        Navigate(center);
        center.LoadAsync();
    }

    /// <summary>进会员中心的会员页签。</summary>
    private void GoVip()
    {
        // Passed to DownloadView as its way to open the membership tab.
        var center = new UserCenterView(OnPlay, OnSelect, UserCenterView.Tab.Vip);
        Navigate(center);
        center.LoadAsync();
    }

    /// <summary>
    /// Opens the download page for one torrent of a title, pushed onto the history.
    /// </summary>
    private void OnDownload(string did, Torrent torrent)
    {
        // GoVip lets the download page send the user to the membership tab.
        var page = new DownloadView(did, torrent, GoVip);
        Navigate(page);
        page.LoadAsync();
    }

    /// <summary>
    /// Login comes first; the user center opens on the coins tab only once the user is logged in.
    /// </summary>
    private void OpenUserCenter() => LoginThenAsync(() =>
    {
        var uc = new UserCenterView(OnPlay, OnSelect, UserCenterView.Tab.Gold);
        Navigate(uc);
        uc.LoadAsync();
    });

    /// <summary>未登录先弹 LoginWindow，登录成功后才执行后续动作；next 为 null 时只刷账户态（账户栏"登录"按钮）。</summary>
    private async Task LoginThenAsync(Action? next)
    {
        // Already logged in: next runs at once, with no dialog.
        if (!AuthStore.Shared.IsLoggedIn)
        {
            var ok = await new LoginWindow().ShowDialog<bool?>(this);
            // Only a dialog result of exactly true continues; false or null stops here, and next
            // is not run.
            if (ok != true) return;
            await LoadSignStatusAsync();       // 刷新签到状态
        }
        // A null next means the caller only wanted the login and the status refresh.
        next?.Invoke();
    }
}
