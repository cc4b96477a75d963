namespace GalmeZo.Models;

/// <summary>影片详情（api/item）。</summary>
public sealed class ItemDetail {
    public string Did { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Image { get; set; }
    public string? Alias { get; set; }
    public List<string> Tags { get; set; } = new();
    public List<string> Stars { get; set; } = new();
    public List<string> Director { get; set; } = new();
    public List<string> Country { get; set; } = new();
    public string? Showdate { get; set; }
    public string? Updated { get; set; }
    public string? Score { get; set; }
    public string? Text { get; set; }
    public List<PlayEntry> PlayList { get; set; } = new();
    public List<PanItem> Pan { get; set; } = new();
    public List<PanType> PanTypes { get; set; } = new();
    public List<Torrent> Torrents { get; set; } = new();
    public List<Item> Interested { get; set; } = new();
}

public sealed class PanType {
    public string Name { get; set; } = "";
}

public sealed class PlayEntry {
    public string Did { get; set; } = "";
    public string Token { get; set; } = "";
    public long Expired { get; set; }
    public int Episode { get; set; }
}

public sealed class Torrent {
    public int Index { get; set; }
    public string Name { get; set; } = "";
    public string? Size { get; set; }
    public string? Date { get; set; }
    public int Price { get; set; }
    public int Heat { get; set; }
}

/// <summary>种子详情（api/down）；Files 是种子里每个文件的相对路径和大小。</summary>
public sealed class TorrentDetail {
    public string? Name { get; set; }
    public string? Title { get; set; }
    public string? Size { get; set; }
    public List<TorrentFile> Files { get; set; } = new();

    /// <summary>按第一级目录分组：文件夹带上其下的文件，顶层文件单独成项，保持原顺序。</summary>
    public List<TorrentEntry> Entries() {
        var result = new List<TorrentEntry>();
        var folders = new Dictionary<string, TorrentEntry>();
        foreach (var f in Files) {
            var cut = f.Path.IndexOf('/');
            if (cut < 0) { result.Add(new TorrentEntry { Name = f.Path, Size = f.Size }); continue; }
            var dir = f.Path[..cut];
            if (!folders.TryGetValue(dir, out var folder)) {
                folders[dir] = folder = new TorrentEntry { Name = dir, IsFolder = true };
                result.Add(folder);
            }
            folder.Children.Add(new TorrentEntry { Name = f.Path[(cut + 1)..], Size = f.Size });
        }
        return result;
    }
}

public sealed class TorrentFile {
    public string Path { get; set; } = "";
    public string? Size { get; set; }
}

public sealed class TorrentEntry {
    public string Name { get; set; } = "";
    public string? Size { get; set; }
    public bool IsFolder { get; set; }
    public List<TorrentEntry> Children { get; set; } = new();
}

public sealed class TorrentRes {
    public string? Magnet { get; set; }
    public string? Xl { get; set; }
    public string? Bturl { get; set; }
}

public sealed class PanLink {
    public string Url { get; set; } = "";
    public string? Code { get; set; }
}

public sealed class PanSubmitResult {
    public int Added { get; set; }
    public List<PanSubmitItem> Items { get; set; } = new();
}

public sealed class PanSubmitItem {
    public bool Ok { get; set; }
    public string Msg { get; set; } = "";
    public string Url { get; set; } = "";
}
