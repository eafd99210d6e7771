using System.Numerics;
using System.Text.Json.Serialization;

namespace ValteTor.Core;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(PlanetarySaveState))]
internal partial class PlanetaryRuntimeJsonContext : JsonSerializerContext;
