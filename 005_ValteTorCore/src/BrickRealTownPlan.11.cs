using System.Collections.Generic;
using System.Numerics;
using System.Text.Json;

namespace ValteTor.Core;

public static partial class BrickRealTownPlan
{
    public sealed partial record ImportedTrainDefinition
    {
        /// <summary>
        /// Every required member must be set in the object initializer, or construction fails to
        /// compile.
        /// </summary>
        public required string Model { get; init; }
        public required string Name { get; init; }
        public required string Family { get; init; }
        public required string Leader { get; init; }
        public required bool ClosedLoop { get; init; }
        /// <summary>
        /// Record equality compares arrays by reference, so two definitions with identical Track or
        /// Cars contents are unequal unless they share the same array instances.
        /// </summary>
        public required Vector3[] Track { get; init; }
        public required float MinTravel { get; init; }
        public required float MaxTravel { get; init; }
        public required Vector3 Entrance { get; init; }
        public required Vector3 Exit { get; init; }
        public required ImportedTrainCar[] Cars { get; init; }
        public required float Speed { get; init; }
        public required float Dwell { get; init; }
    }

    public readonly record struct TownLandmark(string Area, TownLandmarkKind Kind, int X, int Z, int Turns, int Size);
    /// <summary>
    /// Points takes part in equality by list reference, not by element, so trails with matching
    /// coordinates compare equal only when they share one list.
    /// </summary>
    public readonly record struct TownTrail(string Area, int Width, int Colour, IReadOnlyList<(int X, int Z)> Points);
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
