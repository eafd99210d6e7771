/*
 * Holds one immutable snapshot of city-view state: camera values, tool-panel settings, and the
 * path, spot, selection, history, stats, water and message data that go with them. Every property
 * is init-only, so a changed state is built as a new record, for example with a with-expression.
 */
namespace ValteTor.Common.Browser;

public sealed record BrowserCityState
{
	// --- camera -------------------------------------------------------
	public bool Active    { get; init; }
	public float Zoom     { get; init; }
	public float ZoomTarget { get; init; }
	public float Yaw      { get; init; }
	public float Pitch    { get; init; }
	public float BirdFov  { get; init; }
	public float FovBlend { get; init; }
	public float EyeDistance { get; init; }
	public float DetailAhead { get; init; }
	/// <summary>
	/// Record equality compares array properties by reference, so two states whose arrays hold
	/// equal contents in distinct instances are not equal; a with-expression copies the array
	/// reference, not its elements.
	/// </summary>
	public float[] Focus { get; init; }
	public float[] FocusRender { get; init; }
	public float[] MapCentre { get; init; }
	public long MapRevision { get; init; }

	// --- the tools panel ----------------------------------------------
	public bool BrushSquare { get; init; }
	public bool GoHere      { get; init; }
	/// <summary>
	/// Unlike the arrays and nested objects, which stay null unless set, these strings start out
	/// non-null.
	/// </summary>
	public string World     { get; init; } = "town";
	public string Tool      { get; init; } = "select";
	public string Subtool   { get; init; } = "";
	public int BrushRadius  { get; init; }
	public int BrushStrength { get; init; }
	public int Grid          { get; init; }
	public bool RoadSnap { get; init; }
	public bool LotPaving { get; init; }
	public bool RoadGreen { get; init; }
	public bool RoadDecor { get; init; }

	public BrowserCityGhost Ghost { get; init; }
	public BrowserCityBrush Brush { get; init; }

	public float[] Path { get; init; }
	public float PathWidth { get; init; }

	public string[] Offers { get; init; }

	public float PathRoad { get; init; }

	public float[] FreeSpots { get; init; }
	public float FreeStep { get; init; }

	public BrowserCitySelection Selection { get; init; }
	public string Undo { get; init; } = "";
	public string Redo { get; init; } = "";

	public BrowserCityStats Stats { get; init; }

	public BrowserCityWater Water { get; init; }

	public string Message { get; init; } = "";
}
