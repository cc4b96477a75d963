/*
 * Holds one catalog entry as read from JSON by System.Text.Json, each property bound to its
 * snake_case key. String properties start empty, so a missing key leaves "" rather than null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalmeZo.Models;

/// <summary>Um pan do catálogo.</summary>
public sealed class PanItem {
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("pan")] public string Pan { get; set; } = "";
    [JsonPropertyName("pan_name")] public string PanName { get; set; } = "";
    [JsonPropertyName("has_sub")] public bool HasSub { get; set; }
    [JsonPropertyName("quality")] public string Quality { get; set; } = "";
    [JsonPropertyName("episode")] public string Episode { get; set; } = "";
    [JsonPropertyName("size_text")] public string SizeText { get; set; } = "";
    [JsonPropertyName("remark")] public string Remark { get; set; } = "";
    [JsonPropertyName("nickname")] public string Nickname { get; set; } = "";
    [JsonPropertyName("created")] public string Created { get; set; } = "";
    [JsonPropertyName("click_num")] public int ClickNum { get; set; }
    /// <summary>
    /// When the JSON has no "status" key, Status stays 1 instead of the int default 0.
    /// </summary>
    [JsonPropertyName("status")] public int Status { get; set; } = 1;

    [JsonPropertyName("mine")] public bool Mine { get; set; }
}
