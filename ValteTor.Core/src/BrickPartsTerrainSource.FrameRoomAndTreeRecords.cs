/*
 * Nested value records for the terrain source: a frame that rotates local offsets by quarter
 * turns, a tree palette, and a two-storey room plan that derives floor heights and stair placement
 * from its bounds, style and rise.
 */
namespace ValteTor.Core;

public sealed partial class BrickPartsTerrainSource
{
    private readonly partial record struct PlatformReach;

    private readonly record struct LandmarkFrame(WorldAttractionSite Site, int X, int Z, int Turns)
    {
        /// <summary>
        /// Turns is masked to 0 through 3, so 5 acts as 1; (1, 0) becomes (0, 1).
        /// </summary>
        public (double u, double v) Rot(double u, double v) => (Turns & 3) switch
        {
            1 => (-v, u),
            2 => (-u, -v),
            3 => (v, -u),
            _ => (u, v),
        };
    }

    private readonly record struct TreePalette(int Deep, int Main, int Light, int Bud);

    internal readonly record struct RichRoomPlan(int X0, int Z0, int X1, int Z1, int Colour, int Style,
        double FirstFloor, double Rise = 4.2, bool Straight = false)
    {
        public double SecondFloor => FirstFloor + Rise;

        public double Roof => SecondFloor + Rise;

        public double StairX => !Straight && Style is 2 or 3 ? X1 - 6 : X0 + 1;

        public double StairFront => !Straight && Style is 2 or 3 ? -1 : Z1 - 1;

        public double StepRise => Style == 6 ? 0.4 : 0.2;

        /// <summary>
        /// Height counted in 0.2 steps, rounded: bottom 1, top 5.2 gives 21.
        /// </summary>
        public int Steps(double bottom, double top) => (int)Math.Round((top - bottom) / 0.2);

        /// <summary>
        /// A turning stair gives its first flight the larger half: 21 steps gives 11.
        /// </summary>
        public int FirstSteps(double bottom, double top) =>
            Straight ? Steps(bottom, top) : (Steps(bottom, top) + 1) / 2;

        /// <summary>
        /// Each step runs 0.5; a turning stair with StepRise 0.2 over 4.2 takes ceiling 10.5, so 11
        /// steps, 5.5 long.
        /// </summary>
        public double FlightRun(double bottom, double top) =>
            Straight ? Steps(bottom, top) * 0.5 : Math.Ceiling((top - bottom) / StepRise / 2) * 0.5;

        /// <summary>
        /// The flight always starts at height 1, so StairBack lies one run behind StairFront.
        /// </summary>
        public double StairBack => StairFront - FlightRun(1, FirstFloor);
    }

    public readonly record struct TreeSpec(TreeKind Kind, uint Seed, int Size = 1, bool Lush = false,
        int Snow = 0, int Green = -1, int Z = 0, int Defer = 0, bool HardSurface = false, int Upright = 0);
}
