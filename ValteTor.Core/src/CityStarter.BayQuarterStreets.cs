/*
 * Lays out a hand-placed street network in the composer's plan from fixed coordinates.
 * QuarterStreets adds streets through Road, builds arcs through Arc and samples them by index
 * through DamAt. It keeps many returned roads in fields so later steps can refer to particular
 * streets, and bundles connected groups through Pieces. Streets meet where they repeat the same
 * endpoint coordinates, so moving a junction means editing every road that names that point.
 */
namespace ValteTor.Core;

using System.Numerics;
using Vec = System.Numerics.Vector2;

public static partial class CityStarter
{
    private sealed partial class BayComposer
    {
        private void QuarterStreets()
        {
            // Read before any Road call below, so it marks where this method's streets begin in
            // the plan's road list; moving it after a Road call would leave that street out of the
            // range.
            this._firstQuarterRoad = this._plan.Roads.Count;
            // The east end (78, 518) is also where _hq1 starts, so the two must change together.
            this._southBank = this.Road(CityRoadKind.Street, -93, 491, 78, 518, null, null,
                false, 35, 35);
            // Its start (-30, 476) is the end of the straight spur from (-30, 430) added further
            // down.
            this._northBank = this.Road(CityRoadKind.Street, -30, 476, 108, 496, 40, 480,
                false, 35, 35);
            // Each arc is built once here; Dam, Inner1 and Singel are later sampled through DamAt
            // by index, so these calls must come before those reads.
            this._dam = this.Arc(Dam);
            this._inner1 = this.Arc(Inner1);
            this._outer1a = this.Arc(Outer1);
            this._inner2 = this.Arc(Inner2);
            this._outer2a = this.Arc(Outer2);
            this._singel = this.Arc(Singel);
            // Points 0 and 8 on Dam are the two ends of the street bowed through (DamU, 422), and
            // point 0 is reused as the end of another street below.
            var dam0 = this.DamAt(Dam, 0);
            var dam8 = this.DamAt(Dam, 8);
            this.Road(CityRoadKind.Street, dam0.X, dam0.Y, dam8.X, dam8.Y, DamU, 422,
                false, 35, 35);
            // Its west end (-507, 518) is where the first _slope piece begins.
            this.Road(CityRoadKind.Street, -336, 491, -507, 518, null, null,
                false, 35, 35);
            this.Road(CityRoadKind.Street, -122, 356, this.DamAt(Dam, 0).X, this.DamAt(Dam, 0).Y, -108, 430,
                false, null, 35);
            this.Road(CityRoadKind.Street, -370, 330, this.DamAt(Inner1, 8).X,
                this.DamAt(Inner1, 8).Y, -404, 420,
                false, null, 35);
            this.Road(CityRoadKind.Street, -30, 430, -30, 476, null, null,
                false, null, 35);
            // Cross streets between the dam arc and the singel, bowed off the midline.
            foreach (var (index, dx) in new[] { (1, 10f), (3, -16f), (5, 14f), (7, -9f) })
            {
                var o = this.DamAt(Dam, index);
                var i = this.DamAt(Singel, index);
                // 161.5 is passed in the same slot as Dam and Singel, giving the point that the
                // bow offset is added to.
                var mid = this.DamAt(161.5f, index);
                // Each street joins Dam and Singel at the same index. Y shifts half as far as X,
                // so for index 3 with dx = -16 the bow point is mid moved by (-16, -8).
                this.Road(CityRoadKind.Street, o.X, o.Y, i.X, i.Y, mid.X + dx, mid.Y + dx * 0.5f,
                    false, 35, 35);
            }
            // (116, 604) joins _hq1 to _hq2, and _hq2's end (158, 742) is also the end of _hq5 and
            // _works4.
            this._hq1 = this.Road(CityRoadKind.Street, 78, 518, 116, 604, 114, 540,
                false, 35, 35);
            this._hq2 = this.Road(CityRoadKind.Street, 116, 604, 158, 742, 142, 664,
                false, 35, 35);
            this._hq3 = this.Road(CityRoadKind.Street, this.DamAt(Singel, 1).X, this.DamAt(Singel, 1).Y,
                108, 566, 78, 572, false, 35, 35);
            this._hq4 = this.Road(CityRoadKind.Street, this.DamAt(Singel, 2).X, this.DamAt(Singel, 2).Y,
                126, 636, 70, 660, false, 35, 35);
            this._hq5 = this.Road(CityRoadKind.Street, this.DamAt(Singel, 3).X, this.DamAt(Singel, 3).Y,
                158, 742, 84, 770, false, 35, 35);
            var smdA = this.DamAt(Singel, 4);
            // (-222, 790) is the junction where _works2 and _works3 begin.
            this._works1 = this.Road(CityRoadKind.Street, smdA.X, smdA.Y, -222, 790, -206, 760,
                false, 35, null);
            // Ends at (-470, 790), the same point where the second _slope piece ends.
            this._works2 = this.Road(CityRoadKind.Street, -222, 790, -470, 790, -350, 838,
                false, null, null);
            this._works3 = this.Road(CityRoadKind.Street, -222, 790, 30, 800, -90, 846,
                false, null, null);
            this._works4 = this.Road(CityRoadKind.Street, 30, 800, 158, 742, 104, 812,
                false, null, null);
            // (-420, 84) is the point where _edge2 and _edge3 branch off.
            this._edge1 = this.Road(CityRoadKind.Street, -382, -98, -420, 84, -462, -6,
                false, null, null);
            this._edge2 = this.Road(CityRoadKind.Street, -420, 84, -330, 220, -432, 176,
                false, null, null);
            this._edge3 = this.Road(CityRoadKind.Street, -420, 84, -352, 56, -386, 52,
                false, null, null);
            this._edge4 = this.Road(CityRoadKind.Street, -431, -6, -538, -18, -488, 4,
                false, null, 47);
            this._edge5 = this.Road(CityRoadKind.Street, -414, 142, -522, 94, -470, 146,
                false, null, 47);
            this._north0 = this.Road(CityRoadKind.Street, -146, -340, -40, -316, -92, -350,
                false, null, 36);
            this._north1 = this.Road(CityRoadKind.Street, -40, -316, 30, -336, -6, -314,
                false, 36, 36);
            // _inner0 ends at (-4, 70), where _inner5 starts. Likewise _inner2b meets _inner4 at
            // (121, 172), and _inner3 meets _inner6 at (54, 233).
            this._inner0 = this.Road(CityRoadKind.Street, -128, 46, -4, 70, -66, 26,
                false, null, null);
            this._inner1b = this.Road(CityRoadKind.Street, -87, 117, -26, 125, -56, 140,
                false, null, null);
            this._inner2b = this.Road(CityRoadKind.Street, 130, 22, 121, 172, 152, 100,
                false, null, null);
            this._inner3 = this.Road(CityRoadKind.Street, 61, 167, 54, 233, 66, 200,
                false, null, null);
            this._inner6 = this.Road(CityRoadKind.Street, 54, 233, 9, 287, 40, 264,
                false, null, null);
            this._inner4 = this.Road(CityRoadKind.Street, 121, 172, 79, 220, 112, 204,
                false, null, null);
            this._inner5 = this.Road(CityRoadKind.Street, -4, 70, 28, 132, 4, 108,
                false, null, null);
            // Runs from (-507, 518) to (-596, 612), which branches to (-470, 790) and to (-512,
            // 648). The last piece continues from (-512, 648).
            this._slope = this.Pieces(new Way[]
            {
                this.Road(CityRoadKind.Street, -507, 518, -596, 612, -584, 534,
                    false, 35, null),
                this.Road(CityRoadKind.Street, -596, 612, -470, 790, -606, 726,
                    false, null, null),
                this.Road(CityRoadKind.Street, -596, 612, -512, 648, -548, 610,
                    false, null, null),
                this.Road(CityRoadKind.Street, -512, 648, -540, 740, -494, 696,
                    false, null, null),
            });
            // All three rim pieces meet at (-428, -428).
            this._rim = this.Pieces(new Way[]
            {
                this.Road(CityRoadKind.Street, -386, -315, -428, -428, -372, -384,
                    false, null, null),
                this.Road(CityRoadKind.Street, -428, -428, -304, -292, -300, -456,
                    false, null, null),
                this.Road(CityRoadKind.Street, -428, -428, -500, -340, -492, -420,
                    false, null, null),
            });
            // The point (PhotoU, -520) is where the two river streets join.
            this._river1 = this.Road(CityRoadKind.Street, -176, -392, PhotoU, -520, -146, -452,
                false, null, null);
            this._river2 = this.Road(CityRoadKind.Street, PhotoU, -520, -90, -440, -96, -512,
                false, null, null);
            // The first five pieces close a loop back to (150, -478). The next three close a
            // second loop through (440, -560) and (170, -548). The last piece is a cross street at
            // x = 306.
            this._hill = this.Pieces(new Way[]
            {
                this.Road(CityRoadKind.Street, 150, -478, 306, -436, 226, -506,
                    false, null, null),
                this.Road(CityRoadKind.Street, 306, -436, 452, -468, 386, -410,
                    false, null, null),
                this.Road(CityRoadKind.Street, 452, -468, 440, -560, 492, -516,
                    false, null, null),
                this.Road(CityRoadKind.Street, 440, -560, 170, -548, 306, -606,
                    false, null, null),
                this.Road(CityRoadKind.Street, 170, -548, 150, -478, 136, -512,
                    false, null, null),
                this.Road(CityRoadKind.Street, 440, -560, 420, -650, 472, -610,
                    false, null, null),
                this.Road(CityRoadKind.Street, 420, -650, 160, -630, 292, -694,
                    false, null, null),
                this.Road(CityRoadKind.Street, 160, -630, 170, -548, 126, -590,
                    false, null, null),
                this.Road(CityRoadKind.Street, 306, -436, 306, -572, 276, -500,
                    false, null, null),
            });
        }
    }
}
