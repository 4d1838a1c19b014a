/*
 * Round-trips a TagScene through indented JSON with enums written as names; deserializing a
 * literal null gives an empty scene rather than null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorroFen.Core.AutoTag;

public static class TagSceneJson
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static string Serialize(TagScene scene)
        => JsonSerializer.Serialize(scene, Options);

    public static TagScene Deserialize(string json)
        => JsonSerializer.Deserialize<TagScene>(json, Options) ?? new TagScene();
}
