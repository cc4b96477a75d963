namespace GalmeZo.Models;

/// <summary>接口统一外壳：{ code, message, data, meta }。</summary>
public sealed class Envelope<T> {
    public int Code { get; set; }
    public string? Message { get; set; }
    public T? Data { get; set; }
    public Meta? Meta { get; set; }
}

/// <summary>分页信息。</summary>
public sealed class Meta {
    public int Page { get; set; } = 1;
    public int Pages { get; set; } = 1;
    public int Total { get; set; }
    public int PerPage { get; set; }
}
