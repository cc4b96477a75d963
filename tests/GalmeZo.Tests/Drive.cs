using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Site;

namespace GalmeZo.Tests;

/// <summary>Drives built views for the tests: find, click, tap, wait.</summary>
public static class Drive
{
    public static async Task Until(Func<bool> done, string what, int ms = 8000)
    {
        for (var end = DateTime.UtcNow.AddMilliseconds(ms); !done(); await Task.Delay(20))
            if (DateTime.UtcNow > end) throw new TimeoutException(what);
    }

    public static Button Button(ILogical root, string text) =>
        root.GetLogicalDescendants().OfType<Button>().First(b => b.Content is TextBlock t && t.Text == text);

    public static void Click(ILogical root, string text) =>
        Button(root, text).RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    public static TextBox Box(ILogical root, string watermark) =>
        root.GetLogicalDescendants().OfType<TextBox>().First(b => b.Watermark == watermark);

    /// <summary>The text of the TextBlock next to the one that reads label.</summary>
    public static string? After(ILogical root, string label)
    {
        var t = root.GetLogicalDescendants().OfType<TextBlock>().First(x => x.Text == label);
        var kids = ((Panel)t.Parent!).Children;
        return (kids[kids.IndexOf(t) + 1] as TextBlock)?.Text;
    }

    /// <summary>Presses and releases the left button on the middle of the TextBlock that reads text.</summary>
    public static void Tap(ILogical root, string text)
    {
        var t = root.GetLogicalDescendants().OfType<TextBlock>().First(x => x.Text == text && x.IsEffectivelyVisible);
        var w = (Window)TopLevel.GetTopLevel(t)!;
        w.UpdateLayout();
        var p = t.TranslatePoint(new Point(t.Bounds.Width / 2, t.Bounds.Height / 2), w)!.Value;
        w.MouseDown(p, MouseButton.Left);
        w.MouseUp(p, MouseButton.Left);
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
