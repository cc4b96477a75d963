namespace GalmeZo.Network;

/// <summary>接口错误：Code 为 -1 表示网络或解析失败，否则是服务端返回的 code 或 HTTP 状态码。</summary>
public sealed class ApiException(int code, string message) : Exception(message) {
    public int Code { get; } = code;
}
