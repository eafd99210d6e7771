/*
 * Immutable records carrying block targets, item and part selections and part placement targets;
 * BrowserTarget's extra fields are init-only, so they are set through object initializers or
 * with-expressions.
 */
namespace ValteTor.Common.Browser;

public sealed record BrowserTarget(bool Hit, int X, int Y, int Z, int NX, int NY, int NZ, int Block, string Name)
{
	public bool Interactive { get; init; }
	public float MiningProgress { get; init; }
	/// <summary>
	/// Stays -1 unless an initializer sets it.
	/// </summary>
	public int MiningTile { get; init; } = -1;
}

public sealed record BrowserSelection(int Index, string Name, int Group, string GroupName, string Kind, int Block, int IconTile);
public sealed record BrowserPartSelection(string PartId, int Colour, int QuarterTurns, string Name, int WidthStuds, int DepthStuds, int HeightPlates);
/// <summary>
/// Position may be null, so readers must check it before indexing.
/// </summary>
public sealed record BrowserPartTarget(bool Valid, float[]? Position, string Reason, int StudX, int PlateY, int StudZ, byte SubPlateY, int QuarterTurns, long HitPartId);
