using System.Numerics;

namespace ValteTor.Core;

// A board of square cells standing on the yard at ground level, for the games whose pieces
// go down onto it rather than up onto a marker. Geometry only.
public readonly record struct GroundBoard(
	int Columns, int Rows, float CellSize, float CentreX = 0f, float CentreZ = 0f)
{
	public float Width => Columns * CellSize;
	public float Depth => Rows * CellSize;

	/// The column and row under a world position, or -1 when the board is not there.
	public int CellAt(float x, float z)
	{
		// Shifting by half the board before flooring makes cell 0 start at the left edge; with 8
		// columns of 2 centred on 0, x = -8 gives column 0 and x = 7.9 gives column 7.
		int c = (int)MathF.Floor((x - CentreX) / CellSize + Columns * 0.5f);
		int r = (int)MathF.Floor((z - CentreZ) / CellSize + Rows * 0.5f);
		// Anything off the board in either direction gives -1, not a clamped cell.
		return c is >= 0 && c < Columns && r is >= 0 && r < Rows ? r * Columns + c : -1;
	}

	public Vector2 Centre(int cell) => new(
		CentreX + (cell % Columns + 0.5f - Columns * 0.5f) * CellSize,
		CentreZ + (cell / Columns + 0.5f - Rows * 0.5f) * CellSize);

	/// One flat tile to a cell, even colours on even squares, with cover over its footprint.
	public void EmitSquares(GardenPartList parts, int even, int odd)
	{
		// Each tile is drawn at a fixed size, so any other cell size would leave gaps or overlaps.
		if(CellSize != 2f) throw new InvalidOperationException("The 4 x 4 tile is two metres wide.");
		for(int r = 0; r < Rows; r++)
			for(int c = 0; c < Columns; c++)
			{
				Vector2 centre = Centre(r * Columns + c);
				parts.Part("1751", (r + c) % 2 == 1 ? odd : even, centre.X, -0.2f, centre.Y, 0f, 0f, 0f);
			}
		// The cover rectangle is truncated to whole units, so a board whose edges are not whole
		// numbers is covered slightly short.
		parts.Cover((int)(CentreX - Width * 0.5f), (int)(CentreZ - Depth * 0.5f), (int)Width, (int)Depth);
	}

	/// Four markers, 0.3 in from the corners of one cell, at the given height.
	public void EmitCellCorners(GardenPartList parts, int cell, int colour, float y = 0f)
	{
		// Accepts -1 from CellAt directly and draws nothing.
		if(cell < 0) return;
		Vector2 centre = Centre(cell);
		// With 2-metre cells the markers sit 0.7 from the centre on each axis.
		float inset = CellSize * 0.5f - 0.3f;
		for(int x = -1; x <= 1; x += 2)
			for(int z = -1; z <= 1; z += 2)
				parts.Part("6141", colour, centre.X + x * inset, y, centre.Y + z * inset, 0f, 0f, 0f);
	}
}
