using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValteTor.Common.Browser;

/// <summary>Browser-neutral building attachment description: a model with an offset and
/// a number of turns.</summary>
public sealed record BrowserRealTownBuilding(string Model, float[] Offset, int Turns);

/// <summary>Compact browser render event for one placed RealTown prop. <c>Rail</c> is
/// omitted from the wire format when absent.</summary>
public sealed record BrowserRealTownPlacedSet(
    int Building, string Model, float[] Offset, int Turns, float[]? Box = null)
{
    /// <summary>
    /// Rail is written to JSON only when set, so props without rail data send no "rail" key. Box is
    /// not covered by this attribute, so a null Box is still written unless the serializer options
    /// ignore nulls.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public float[]? Rail { get; init; }
}

/// <summary>Train vehicle rendered for a line.</summary>
public sealed record BrowserCityTrain(int Line, string Model);

/// <summary>Town prop source used by the story-point snapshot.</summary>
public sealed record BrowserTownStoryPropSource(int Building, int Torso, int PropIndex, int[] Instances);
