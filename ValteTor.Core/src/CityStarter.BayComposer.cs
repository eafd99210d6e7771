using System.Numerics;

namespace ValteTor.Core;

public static partial class CityStarter
{
    /// <summary>
    /// The canal quarter's rings and the stages that shape its land and dress its gardens and
    /// parks, with the budgets the quarters place their buildings under.
    /// </summary>
    private sealed partial class BayComposer
    {
        /// <summary>How many buildings a quarter may place before the next one starts.</summary>
        const int HarbourRoom = 24, MiddleRoom = 30, HillRoom = 40;
        /// <summary>How far along a way the working harbour's frontages reach.</summary>
        const float WorksReach = 160f;
        /// <summary>The photo studio's own ground, centre-relative: its plot and its two backdrop strips.</summary>
        static readonly (float X0, float Z0, float X1, float Z1)[] PhotoRoom =
            [(PhotoU, PhotoV, PhotoU + 48f, PhotoV + 48f), (-240f, 226f, -214f, 274f), (-205f, 238f, -199f, 298f)];

        /// <summary>The quarter's two edge streets that no layout here lays; they stay unset.</summary>
        Way _edge6 = null!, _edge7 = null!;

        /// <summary>Whether a centre-relative footprint reaches into the photo studio.</summary>
        static bool InPhotoRoom(float x0, float z0, float x1, float z1)
        {
            foreach (var (rx0, rz0, rx1, rz1) in PhotoRoom)
                if (x1 > rx0 && x0 < rx1 && z1 > rz0 && z0 < rz1) return true;
            return false;
        }

        /// <summary>
        /// One slab of a segment clip: keeps the part of the segment with p * t &lt;= q, narrowing
        /// lo and hi; false once nothing is left.
        /// </summary>
        static bool Clip(float p, float q, ref float lo, ref float hi)
        {
            if (p == 0f) return q >= 0f;
            float r = q / p;
            if (p < 0f)
            {
                if (r > hi) return false;
                if (r > lo) lo = r;
            }
            else
            {
                if (r < lo) return false;
                if (r < hi) hi = r;
            }
            return true;
        }

        /// <summary>The south quay line, followed by the east quay below the bay.</summary>
        static float SouthQuayAt(float u) => QuayEastAt(u);

        /// <summary>The ways that were laid, in order; a way that is unset is left out.</summary>
        Way[] Pieces(params Way[] ways) => Array.FindAll(ways, way => way is not null);

        /// <summary>
        /// A point of a canal ring of the given radius round the Dam: index 0 to 8 runs from the
        /// east end at 10 degrees to the west end at 170, 20 degrees apart, the ring stretched
        /// east-west by DamWide.
        /// </summary>
        Vector2 DamAt(float radius, int index)
        {
            float angle = (10f + 20f * index) * MathF.PI / 180f;
            return new Vector2(DamU + MathF.Cos(angle) * radius * DamWide, DamV + MathF.Sin(angle) * radius);
        }

        /// <summary>
        /// A canal ring as four curved streets from one even point to the next, each bent through
        /// the odd point between them pushed out by BendOut so the curve follows the ring.
        /// </summary>
        Way[] Arc(float radius)
        {
            var ways = new Way[4];
            for (int k = 0; k < 4; k++)
            {
                Vector2 a = DamAt(radius, 2 * k), b = DamAt(radius, 2 * k + 2), mid = DamAt(radius, 2 * k + 1);
                var bend = new Vector2(DamU, DamV) + (mid - new Vector2(DamU, DamV)) * BendOut;
                ways[k] = Road(Lane, a.X, a.Y, b.X, b.Y, bend.X, bend.Y, false, 35, 35);
            }
            return ways;
        }

        /// <summary>
        /// Digs the two canals round the Dam at their bed and raises the land between them to the
        /// city's height; water elsewhere is left to the harbour.
        /// </summary>
        void QuarterLand()
        {
            float reach = Singel + 12f;
            int x0 = CellOf(CentreF + DamU - reach * DamWide), x1 = CellOf(CentreF + DamU + reach * DamWide);
            int z0 = CellOf(CentreF + DamV), z1 = CellOf(CentreF + DamV + reach);
            for (int cz = z0; cz <= z1; cz++)
                for (int cx = x0; cx <= x1; cx++)
                {
                    float du = (cx * 2 + 1 - CentreF - DamU) / DamWide, dv = cz * 2 + 1 - CentreF - DamV;
                    float distance = MathF.Sqrt(du * du + dv * dv);
                    if (distance > reach || dv < 0f) continue;
                    if (MathF.Abs(distance - CanalOne) < CanalHalf || MathF.Abs(distance - CanalTwo) < CanalHalf)
                        Set(cx, cz, CanalBed, CityGround.Sand, Sea);
                    else if (distance > Dam && _land.CellAt(cx, cz) is var cell && cell.Water <= cell.Height)
                        Set(cx, cz, City, cell.Ground == CityGround.Sand ? CityGround.Grass : cell.Ground, -1);
                }
        }

        /// <summary>Flowers and bushes spread over the garden ground, a few to every 12 units.</summary>
        void GardenDetails()
        {
            for (float z = 7472f; z < 9092f; z += 12f)
                for (float x = 7272f; x < 8752f; x += 12f)
                {
                    if (FinishAt(x - CentreF, z - CentreF) != Finish.Garden) continue;
                    float px = x + Next() * 10f, pz = z + Next() * 10f;
                    var kind = Next(5) switch
                    {
                        0 => CityPropKind.FlowerRed,
                        1 => CityPropKind.FlowerYellow,
                        2 => CityPropKind.FlowerWhite,
                        3 => CityPropKind.FlowerBlue,
                        _ => CityPropKind.Bush,
                    };
                    Plant(kind, 0, px, pz, 1f, true);
                }
        }

        /// <summary>Trees over the parks and gardens, denser in the parks.</summary>
        void Greenery()
        {
            for (float z = 7472f; z < 9092f; z += 16f)
                for (float x = 7272f; x < 8752f; x += 16f)
                {
                    var finish = FinishAt(x - CentreF, z - CentreF);
                    if (finish is not (Finish.Park or Finish.Garden)) continue;
                    if (finish == Finish.Garden && Next() < .5f) continue;
                    float px = x + Next() * 14f, pz = z + Next() * 14f;
                    var kind = Next(4) switch
                    {
                        0 => CityPropKind.TreeRound,
                        1 => CityPropKind.TreeBirch,
                        2 => CityPropKind.TreeBlossom,
                        _ => CityPropKind.TreeAutumn,
                    };
                    Plant(kind, (byte)Next(3), px, pz, 2.5f, true);
                }
        }
    }
}
