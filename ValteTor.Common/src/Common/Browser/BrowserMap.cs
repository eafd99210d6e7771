/*
 * Bundles map state for the browser: markers, goal, compass, zoom, and optional terrain pixels
 * with a revision number.
 */
using ValteTor.Common.Browser;

namespace ValteTor.Common.Browser;

public sealed record BrowserMap(
	BrowserMapMarker[] Markers,
	BrowserGoal Goal,
	bool CompassEnabled,
	int Zoom)
{
	public bool Open{ get; init; }

	public BrowserMapTerrain? Terrain{ get; init; }

	/// <summary>
	/// Stays 160 unless an object initializer sets it.
	/// </summary>
	public int Range{ get; init; } = 160;
}

public sealed record BrowserMapTerrain(
	int Side,
	int Range,
	string Body,
	byte[] Rgba,
	long Revision);
