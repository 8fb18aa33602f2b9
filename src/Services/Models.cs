/*
 * Records and classes that System.Text.Json fills from the catalog, the update feed and access
 * data; JsonPropertyName attributes map the snake_case JSON fields.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvmeDor.Services;

/// <summary>One promo video on an app's detail page.</summary>
public sealed record AppVideo(string Id, string Title, string Thumb, string Url);

/// <summary>Expanded info for an app.
/// Everything is optional.</summary>
public sealed class AppDetails
{
    /// <summary>
    /// Kept as a raw JsonElement so that any JSON shape still deserializes. Requirements converts
    /// it only when it is an object, re-parsing on every access and returning an empty dictionary
    /// otherwise.
    /// </summary>
    [JsonPropertyName("requirements")]
    public JsonElement RequirementsRaw { get; set; }
    [JsonIgnore]
    public Dictionary<string, string> Requirements =>
        RequirementsRaw.ValueKind == JsonValueKind.Object ? JsonSerializer.Deserialize<Dictionary<string, string>>(RequirementsRaw) ?? new() : new();
    /// <summary>
    /// These lists start empty, so a field absent from the JSON leaves an empty list rather than
    /// null.
    /// </summary>
    public List<string> Highlights { get; set; } = new();
    public List<Feature> Features { get; set; } = new();
    public List<string> Languages { get; set; } = new();
    public List<string> Privacy { get; set; } = new();
    public List<Question> Faq { get; set; } = new();
}

public sealed record Feature(string Title, string Text, string Image);
public sealed record Question(string Q, string A);

/// <summary>Minimal shape of a release from the update feed.</summary>
public sealed record Release(string Version, [property: JsonPropertyName("published_at")] string PublishedAt, [property: JsonPropertyName("release_notes")] string ReleaseNotes);

public sealed record Access(string Source, [property: JsonPropertyName("ends_at")] string EndsAt);
