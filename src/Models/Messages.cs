namespace GalmeZo.Models;

/// <summary>消息（api/messages）：Notice 为 null 表示评论服务不可用。</summary>
public sealed class MessageData {
    public NoticeData? Notice { get; set; }
    public List<BoardMessage> Board { get; set; } = new();
}

public sealed class NoticeData {
    public List<NoticeMessage> List { get; set; } = new();
    public Dictionary<string, string> Titles { get; set; } = new();
}

public sealed class NoticeMessage {
    public string? Did { get; set; }
    public string? Type { get; set; }
    public string Nickname { get; set; } = "";
    public bool Unread { get; set; }
    public string? Content { get; set; }
    public NoticeTarget? Target { get; set; }
    public string? Dateshow { get; set; }
    public long Created { get; set; }
}

public sealed class NoticeTarget {
    public string? Content { get; set; }
}

public sealed class BoardMessage {
    public string? Content { get; set; }
    public BoardReply? Reply { get; set; }
    public long Created { get; set; }
}

public sealed class BoardReply {
    public string? Message { get; set; }
    public string Name { get; set; } = "";
}

/// <summary>社区帖子（api/bbs_list、api/bbs_item）；列表里 Content 和 Replies 为空。</summary>
public sealed class BbsPost {
    public string Did { get; set; } = "";
    public string Title { get; set; } = "";
    public string Category { get; set; } = "";
    public string Nickname { get; set; } = "";
    public long Created { get; set; }
    public string? Content { get; set; }
    public int Likes { get; set; }
    public bool Liked { get; set; }
    public int ReplyCount { get; set; }
    public List<BbsReply> Replies { get; set; } = new();
}

public sealed class BbsReply {
    public string Nickname { get; set; } = "";
    public string? Content { get; set; }
    public long Created { get; set; }
}

public sealed class BbsLikeResult {
    public int Likes { get; set; }
    public bool Liked { get; set; }
}
