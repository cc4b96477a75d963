using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalmeZo.Store;

/// <summary>本机设置，整体存成 settings.json。</summary>
public sealed class AppSettings
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxneTia", "settings.json");
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static AppSettings Shared { get; } = Load();

    public string Theme { get; set; } = "auto";
    public string BaseUrl { get; set; } = "https://www.ixnetia.net/";
    public string SuggestUrl { get; set; } = GalmeZo.Network.ApiClient.SuggestEndpoint;
    public string? TorrentRes { get; set; }
    public bool AskEverySave { get; set; } = true;
    public string? TorrentDirectory { get; set; }
    public string? Language { get; set; }
    public string? Token { get; set; }

    /// <summary>Where a .torrent is saved without asking: the chosen folder, else Downloads/IxneTia.</summary>
    [JsonIgnore]
    public string DefaultTorrentDirectory => string.IsNullOrEmpty(TorrentDirectory)
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "IxneTia")
        : TorrentDirectory;

    // 文件缺失或损坏时用默认值
    private static AppSettings Load()
    {
        try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new(); }
        catch { return new(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
    }
}
