/*
 * Defines the records the town plan carries: imported trains with their track and cars, landmarks
 * with a default size per kind, trails whose hex colour is matched to a brick colour, slot-keyed
 * layout poses and retirements, and garden features. Apart from the size lookup and the colour
 * matching, which run when a record is built, the types only hold data.
 */
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json;

namespace ValteTor.Core;

public static partial class BrickRealTownPlan
{
    public sealed partial record ImportedTrainDefinition
    {
        public required string Model { get; init; }
        public required string Name { get; init; }
        public required string Family { get; init; }
        public required string Leader { get; init; }
        public required bool ClosedLoop { get; init; }
        public required Vector3[] Track { get; init; }
        public required float MinTravel { get; init; }
        public required float MaxTravel { get; init; }
        public required Vector3 Entrance { get; init; }
        public required Vector3 Exit { get; init; }
        public required ImportedTrainCar[] Cars { get; init; }
        /// <summary>
        /// When an import leaves these unset, Speed is 2 and Dwell is 7.
        /// </summary>
        public float Speed { get; init; } = 2f;
        public float Dwell { get; init; } = 7f;
    }

    /// <summary>
    /// Size is read differently per kind, so the same number can mean a width for one kind and a
    /// count for another.
    /// </summary>
    public readonly record struct TownLandmark(string Area, TownLandmarkKind Kind, int X, int Z, int Turns, int Size)
    {
        /// <summary>A landmark at its kind's usual size.</summary>
        public TownLandmark(string Area, TownLandmarkKind Kind, int X, int Z, int Turns)
            : this(Area, Kind, X, Z, Turns, UsualSize(Kind)) { }

        /// <summary>
        /// The size a landmark kind is built at when none is given: a footprint width, radius,
        /// height, grid or count, whichever that kind's builder takes.
        /// </summary>
        public static int UsualSize(TownLandmarkKind kind) => kind switch
        {
            TownLandmarkKind.WesternStreet => 8,
            TownLandmarkKind.Cottages => 3,
            TownLandmarkKind.HedgeMaze => 5,
            TownLandmarkKind.Fort or TownLandmarkKind.RainbowArch => 16,
            TownLandmarkKind.CircusTent or TownLandmarkKind.WaterTower or TownLandmarkKind.Windmill => 14,
            TownLandmarkKind.Rocket => 18,
            TownLandmarkKind.Sandcastle => 12,
            TownLandmarkKind.Dollhouse or TownLandmarkKind.FerrisWheel => 10,
            TownLandmarkKind.BallPit or TownLandmarkKind.ChessPlaza => 8,
            TownLandmarkKind.Quidditch => 40,
            _ => 6,
        };
    }
    /// <summary>
    /// Width / 16 uses integer division, so 24 sixteenths lays a width of 1 and anything under 16
    /// lays 0.
    /// </summary>
    public readonly record struct TownTrail(string Area, int Width, int Colour, IReadOnlyList<(int X, int Z)> Points)
    {
        /// <summary>
        /// A trail given as its waypoints, its width in sixteenths of a block and its colour as
        /// #RRGGBB, laid in the nearest brick colour; the stall kinds along it are not laid.
        /// </summary>
        public TownTrail(string Area, (int X, int Z)[] Points, int Width, string Colour, string Stalls)
            : this(Area, Width / 16, NearestColour(Colour), Points) { }

        /// <summary>
        /// Compares squared RGB distance against each catalog colour; strict less-than keeps the
        /// first of any tied colours, and an empty catalog returns 0.
        /// </summary>
        static int NearestColour(string hex)
        {
            // Any leading '#' is trimmed, then the rest is parsed as base 16, which throws on
            // non-hex text; "#FF8000" gives 0xFF8000.
            int rgb = Convert.ToInt32(hex.TrimStart('#'), 16), best = 0, bestDistance = int.MaxValue;
            foreach (var colour in BrickPartCatalog.Colours)
            {
                int candidate = colour.Rgb24;
                // For 0xFF8000, red is 255, green 128 and blue 0, each subtracted from the
                // candidate's matching channel.
                int dr = (rgb >> 16) - (candidate >> 16), dg = ((rgb >> 8) & 255) - ((candidate >> 8) & 255), db = (rgb & 255) - (candidate & 255);
                if (dr * dr + dg * dg + db * db < bestDistance) { bestDistance = dr * dr + dg * dg + db * db; best = colour.LegoColourId; }
            }
            return best;
        }
    }
    /// <summary>
    /// Pairs a slot and the model expected in it with a position, quarter turns and level.
    /// </summary>
    private readonly record struct LayoutPose(int Slot, string ExpectedModel, float X, float Z, int QuarterTurns, float Level);
    private readonly record struct LayoutRetirement(int Slot, string ExpectedModel);
    public readonly partial record struct ToyStoryGardenFeature(
        string Cluster,
        ToyStoryGardenKind Kind,
        int X,
        int Z,
        int Turns,
        int Colour,
        int Courses = 3);
}
