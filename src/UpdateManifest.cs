/*
 * JSON shape of an update manifest, with each property bound to an explicit key; keys absent from
 * the JSON leave the empty defaults.
 */
using System.Text.Json.Serialization;

public sealed class UpdateManifest
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("required")]
    public bool Required { get; set; }

    [JsonPropertyName("downloadUrl")]
    public string DownloadUrl { get; set; } = "";

    /// <summary>
    /// Both "downloadUrl" and "download_url" are read, into separate properties.
    /// </summary>
    [JsonPropertyName("download_url")]
    public string Download { get; set; } = "";

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";

    [JsonPropertyName("notes")]
    public string[] Notes { get; set; } = [];
}
