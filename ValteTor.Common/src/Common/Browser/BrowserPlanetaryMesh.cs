using System.Text.Json.Serialization;

namespace ValteTor.Common.Browser;

/// <summary>
/// Compact, inert payload for co-located planetary terrain and structures.  It carries only
/// primitive numeric values that the Three.js renderer interprets locally.
/// </summary>
public sealed record BrowserPlanetaryMesh(
	string Key,
	long Version,
	double[] Anchor,
	float[] Vertices,
	uint[] Indices,
	bool Blend = false,
	bool Far = false) {
	/// <summary>
	/// Defaults to an empty array rather than null, so it is always serialized.
	/// </summary>
	public float[] FarQuads { get; init; } = [];
	public bool Atmospheric { get; init; }
	/// <summary>
	/// Null stud and object arrays are left out of the JSON entirely, keeping non-brick payloads
	/// small.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public float[]? BrickStuds { get; init; }
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public float[]? BrickObjects { get; init; }
	/// <summary>
	/// Zero start and count are omitted when writing, so a reader must treat a missing field as
	/// zero.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public int GroundStudStart { get; init; }
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public int GroundStudCount { get; init; }
}

/// <summary>Versioned, inert terrain-cell coverage used only for same-origin near draw suppression.</summary>
public sealed record BrowserPlanetaryCoverage(double[] Anchor, int Side, byte[] Cells, int Axis = 1, float Depth = 1024f);

/// <summary>Small version-one proof of admitted and overflow-only browser distant components.</summary>
public sealed record BrowserDistantComponentStatus(
	long ByteBudget,
	long ActiveBytes,
	int VisibleBuildings,
	int CompleteBuildings,
	int OverflowRegions,
	int DetailDeferrals) {
	/// <summary>
	/// Omitted when zero, matching the other optional counters that are left out at their default
	/// value.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public int BackgroundDeferrals { get; init; }
}
