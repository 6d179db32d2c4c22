/*
 * Holds an update manifest deserialized from JSON, with the version and package URI kept as
 * nullable strings.
 */
using System.Text.Json.Serialization;

namespace Cloud.Dralenex.Shared.Models;

public class Manifest
{
    [JsonPropertyName("DisplayName")]
    public string? DisplayName { get; set; }
    [JsonPropertyName("Version")] 
    public string? Version { get; set; }
    [JsonPropertyName("PackageUri")] 
    public string? PackageUri { get; set; }
}
