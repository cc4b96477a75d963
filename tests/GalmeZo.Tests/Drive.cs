using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Avalonia;
using GalmeZo.Store;
using GalmeZo.Views;
using Site;

namespace GalmeZo.Tests;

/// <summary>Drives built views as a user would: start the window, click, wait for what loads.</summary>
public static class Drive
{
    /// <summary>Builds and starts the main window, with one start-up hook set for the start only.</summary>
    public static async Task<MainWindow> StartAsync(string? hook = null, string? value = null)
    {
        if (hook != null) Environment.SetEnvironmentVariable(hook, value);
        try
        {
            var window = new MainWindow();
            window.Show();
            await window.StartAsync();
            return window;
        }
        finally { if (hook != null) Environment.SetEnvironmentVariable(hook, null); }
    }

    /// <summary>Opens a title's detail page in the main window (with the callbacks it passes).</summary>
    public static async Task<(MainWindow, DetailView)> DetailAsync(string did, string? torrentRes = null)
    {
        AppSettings.Shared.TorrentRes = torrentRes;
        var w = await StartAsync("IXNETIA_DETAIL", did);
        return (w, Page<DetailView>(w)!);
    }

    /// <summary>Torrent names of a detail page, in the order shown.</summary>
    public static List<string> Torrents(DetailView d) => All<TorrentCard>(d).Select(c => Probe.Texts(c)[0]).ToList();

    public static async Task Until(Func<bool> done, string what = "condition not met in time", int ms = 8000)
    {
        for (var end = DateTime.UtcNow.AddMilliseconds(ms); !done(); await Task.Delay(20))
            if (DateTime.UtcNow > end) throw new TimeoutException(what);
    }

    public static async Task<T> Until<T>(Func<T?> get) where T : class
    {
        T? value = null;
        await Until(() => (value = get()) != null);
        return value!;
    }

    public static List<T> All<T>(ILogical root) => root.GetLogicalDescendants().OfType<T>().ToList();

    /// <summary>The page the main window shows now (its content, not a dialog).</summary>
    public static T? Page<T>(MainWindow w) where T : Control => All<T>(w).FirstOrDefault();

    /// <summary>Waits until a TextBlock with exactly this text is there, and gives it.</summary>
    public static Task<TextBlock> Text(ILogical root, string text) => Until(() => All<TextBlock>(root).FirstOrDefault(t => t.Text == text));

    /// <summary>
    /// Clicks the Button labelled with this text, or else the TextBlock showing it. A view that is
    /// still rebuilding can replace the target under the pointer, so it is looked up again then.
    /// </summary>
    public static async Task Click(ILogical root, string text)
    {
        for (var tries = 0; ; tries++)
        {
            var target = await Until(() =>
                All<Button>(root).FirstOrDefault(b => (b.Content as string ?? (b.Content as TextBlock)?.Text) == text)
                ?? (Control?)All<TextBlock>(root).FirstOrDefault(t => t.Text == text && t.IsEffectivelyVisible && TopLevel.GetTopLevel(t) != null));
            try { Click(target); return; }
            catch (InvalidOperationException) when (tries < 3) { await Task.Delay(100); }
        }
    }

    /// <summary>
    /// A Button through its Click event, anything else with the mouse at its centre. Text draws
    /// nothing hit-testable under headless drawing, so when the hit lands on an ancestor of the
    /// target (nothing covers it) the press and release are raised on the target itself.
    /// </summary>
    public static void Click(Control c)
    {
        var top = c.FindLogicalAncestorOfType<TopLevel>()!;
        top.UpdateLayout();                 // what just loaded joins the visual tree in layout
        c.BringIntoView();
        top.UpdateLayout();
        if (c is Button button)
        {
            button.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
            return;
        }
        AvaloniaHeadlessPlatform.ForceRenderTimerTick(3);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        var p = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), top)!.Value;
        var hit = top.GetVisualsAt(p).First();
        if (hit == c || c.IsVisualAncestorOf(hit))
        {
            top.MouseDown(p, MouseButton.Left);
            top.MouseUp(p, MouseButton.Left);
            return;
        }
        if (!hit.IsVisualAncestorOf(c)) throw new InvalidOperationException($"{hit} covers the target");
        var pointer = new Avalonia.Input.Pointer(Avalonia.Input.Pointer.GetNextFreeId(), PointerType.Mouse, true);
        c.RaiseEvent(new PointerPressedEventArgs(c, pointer, top, p, 0,
            new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None));
        c.RaiseEvent(new PointerReleasedEventArgs(c, pointer, top, p, 0,
            new PointerPointProperties(RawInputModifiers.None, PointerUpdateKind.LeftButtonReleased), KeyModifiers.None, MouseButton.Left));
    }

    /// <summary>Waits for the login dialog over this window and signs in there as demo.</summary>
    public static async Task SignInThroughDialog(Window owner)
    {
        var login = await Dialog(owner);
        TestSite.State.NeedCaptcha.Remove("demo");
        var boxes = All<TextBox>(login);
        (boxes[0].Text, boxes[1].Text) = ("demo", "demo123");
        await Click(login, "登录");
        await Until(() => !login.IsVisible);
    }

    public static Task<LoginWindow> Dialog(Window owner) => Until(() => owner.OwnedWindows.OfType<LoginWindow>().FirstOrDefault(x => x.IsVisible));

    public static void Key(TopLevel top, Key key) => top.KeyPress(key, RawInputModifiers.None, PhysicalKey.None, null);

    /// <summary>Poster titles of a grid, in order.</summary>
    public static List<string> Posters(ILogical root) => All<PosterCard>(root).Select(c => Probe.Texts(c).Last()).ToList();

    public static Button Button(ILogical root, string text) =>
        root.GetLogicalDescendants().OfType<Button>().First(b => b.Content is TextBlock t && t.Text == text);

    public static TextBox Box(ILogical root, string watermark) =>
        root.GetLogicalDescendants().OfType<TextBox>().First(b => b.Watermark == watermark);

    /// <summary>The text of the TextBlock next to the one that reads label.</summary>
    public static string? After(ILogical root, string label)
    {
        var t = root.GetLogicalDescendants().OfType<TextBlock>().First(x => x.Text == label);
        var kids = ((Panel)t.Parent!).Children;
        return (kids[kids.IndexOf(t) + 1] as TextBlock)?.Text;
    }

    /// <summary>A shown window holding the view, as MainWindow's content area would.</summary>
    public static Window Host(Control view)
    {
        var w = new Window { Width = 1400, Height = 900, Content = view };
        w.Show();
        return w;
    }

    /// <summary>Puts back what a test changes on a stand-in user.</summary>
    public static IDisposable Keep(UserRec u)
    {
        var (gold, vip, nick, photo, last, days, log) = (u.Gold, u.VipExpired, u.Nickname, u.Photo, u.LastSign, u.SignDays, u.GoldLog.ToList());
        var unread = u.Notices.Select(n => n.Unread).Concat(u.Board.Select(b => b.Unread)).ToList();
        return new Undo(() =>
        {
            (u.Gold, u.VipExpired, u.Nickname, u.Photo, u.LastSign, u.SignDays, u.GoldLog) = (gold, vip, nick, photo, last, days, log);
            for (var i = 0; i < u.Notices.Count; i++) u.Notices[i].Unread = unread[i];
            for (var i = 0; i < u.Board.Count; i++) u.Board[i].Unread = unread[u.Notices.Count + i];
        });
    }

    public sealed class Undo(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }
}

/// <summary>Windows opened while it lives (MainWindow's rebuilds, dialogs); closes them at the end.</summary>
public sealed class Opened : IDisposable
{
    private readonly List<Window> _all = new();
    private readonly IDisposable _sub;
    public Opened() => _sub = Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => _all.Add(w));
    public IReadOnlyList<Window> All => _all;
    public void Dispose()
    {
        _sub.Dispose();
        foreach (var w in _all) w.Close();
    }
}

/// <summary>Headless has no file or folder picker; On gives a window one that answers with path.</summary>
public class Picks : DispatchProxy
{
    private string? _path;

    public static void On(TopLevel window, string path) =>
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(window, Make<IStorageProvider>(path));

    private static T Make<T>(string path) where T : class
    {
        var p = Create<T, Picks>();
        ((Picks)(object)p)._path = path;
        return p;
    }

    protected override object? Invoke(MethodInfo? m, object?[]? args) => m!.Name switch
    {
        "get_CanOpen" or "get_CanPickFolder" => true,
        "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>([Make<IStorageFile>(_path!)]),
        "OpenFolderPickerAsync" => Task.FromResult<IReadOnlyList<IStorageFolder>>([Make<IStorageFolder>(_path!)]),
        "get_Path" => new Uri(_path!),
        "get_Name" => Path.GetFileName(_path),
        "Dispose" => null,
        _ => throw new NotSupportedException(m.Name),
    };
}
