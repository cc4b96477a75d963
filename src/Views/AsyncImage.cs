using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using GalmeZo.Store;

namespace GalmeZo.Views;

/// <summary>
/// 远程图片：按 URL 哈希缓存在磁盘，加载失败就什么都不画。默认等比填满给定尺寸并裁切；
/// Natural 时按图片像素尺寸显示，超出可用宽度则等比缩小。
/// </summary>
public sealed class AsyncImage : Control
{
    private static readonly HttpClient Http = new();
    private static readonly object Gate = new();
    private static string CacheDir => Path.Combine(AppPlatform.CacheRoot, "IxneTia", "images");

    private string? _url;
    private Bitmap? _bitmap;
    private int _ticket;

    public CornerRadius CornerRadius { get; set; }
    public bool Natural { get; set; }

    /// <summary>Every set starts a new load; a result for an older URL is dropped.</summary>
    public string? Url
    {
        get => _url;
        set
        {
            _url = value;
            var ticket = ++_ticket;
            Show(null);
            if (value == null || !value.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return;
            _ = Task.Run(async () =>
            {
                try
                {
                    var bitmap = new Bitmap(new MemoryStream(await FetchAsync(value)));
                    Dispatcher.UIThread.Post(() => { if (ticket == _ticket) Show(bitmap); });
                }
                catch { /* 失败就留空 */ }
            });
        }
    }

    private void Show(Bitmap? bitmap)
    {
        _bitmap = bitmap;
        InvalidateMeasure();
        InvalidateVisual();
    }

    private static async Task<byte[]> FetchAsync(string url)
    {
        var file = Path.Combine(CacheDir, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url))));
        if (File.Exists(file)) return await File.ReadAllBytesAsync(file);
        var bytes = await Http.GetByteArrayAsync(url);
        lock (Gate)
        {
            Directory.CreateDirectory(CacheDir);
            File.WriteAllBytes(file, bytes);
        }
        return bytes;
    }

    public static long CacheSizeInBytes()
    {
        lock (Gate)
            return Directory.Exists(CacheDir) ? new DirectoryInfo(CacheDir).EnumerateFiles().Sum(f => f.Length) : 0;
    }

    public static void ClearCache()
    {
        lock (Gate)
            if (Directory.Exists(CacheDir)) Directory.Delete(CacheDir, true);
    }

    protected override Size MeasureOverride(Size available)
    {
        if (!Natural || _bitmap == null) return default;
        var size = _bitmap.Size;
        var scale = Math.Min(1, available.Width / size.Width);
        return size * scale;
    }

    public override void Render(DrawingContext context)
    {
        if (_bitmap == null) return;
        var bounds = new Rect(Bounds.Size);
        var src = _bitmap.Size;
        // Natural fits inside; otherwise fill and let the clip crop the overflow.
        var scale = Natural
            ? Math.Min(bounds.Width / src.Width, bounds.Height / src.Height)
            : Math.Max(bounds.Width / src.Width, bounds.Height / src.Height);
        var dest = new Rect((bounds.Width - src.Width * scale) / 2, (bounds.Height - src.Height * scale) / 2,
            src.Width * scale, src.Height * scale);
        using (context.PushClip(new RoundedRect(bounds, CornerRadius)))
            context.DrawImage(_bitmap, new Rect(src), dest);
    }
}
