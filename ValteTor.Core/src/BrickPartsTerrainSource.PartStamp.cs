namespace ValteTor.Core;

public sealed partial class BrickPartsTerrainSource
{
    /// <summary>
    /// The stamp's origin and turn: parts are placed at stud offsets from (sx, plate, sz) turned by
    /// the stamp's quarter turns, and v picks the variant of the small street furniture it lays.
    /// </summary>
    private sealed partial class PartStamp
    {
        readonly int sx, plate, sz, turn, v;

        internal PartStamp(int studX, int plateY, int studZ, int quarterTurns, int variant)
        {
            sx = studX;
            plate = plateY;
            sz = studZ;
            turn = quarterTurns & 3;
            v = variant;
        }
    }
}
