using System;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core
{
    /// One finished garden venue seen from the outside: where it was
    /// built on the town map and how it faces once dropped in.
    ///
    /// A garden build keeps its own grid and its own heading no matter where
    /// it is set down, so every venue is an offset plus a quarter turn.
    public sealed class GardenVenue
    {
        public const float FloorThickness = 0.2f;
        public GardenGameKind Kind { get; }
        public string Id { get; }
        public string Name { get; }
        public string Place { get; }
        public string Summary { get; init; } = "";
        public string Icon { get; init; } = "";

        /// World position of the middle of the build's floor, on top of its
        /// slab.
        public Vector3 Origin { get; }
        /// Quarter turns clockwise about the vertical.
        public int Turns { get; }
        /// World position of the station.
        public Vector3 Station => ToWorld(new Vector3(StationLocal.X, 0, StationLocal.Y));
        /// <summary>
        /// The negative sign turns a positive count into a clockwise turn seen from above, since
        /// CreateRotationY turns counter-clockwise about +Y.
        /// </summary>
        public float Yaw => -Turns * MathF.PI * 0.5f;
        public float HalfX { get; }
        public float HalfZ { get; }
        /// Where the player stands, in local floor coordinates.
        public Vector2 StationLocal { get; }
        public string StationName => Name + " · " + Place;
        /// Footprint on the ground.
        public Vector2 Min { get; }
        public Vector2 Max { get; }

        public GardenVenue(GardenGameKind kind, string id, string name, string place,
            float x, float z, float ground, int turns, float halfX, float halfZ,
            Vector2 station, params (Vector3 Min, Vector3 Max)[] solids)
        {
            // Turns is masked to 0..3, so 5 becomes 1 and -1 becomes 3. Because of that Yaw is
            // always one of four quarter turns, whatever the caller passed.
            Kind = kind; Id = id; Name = name; Place = place; Turns = turns & 3;
            HalfX = halfX; HalfZ = halfZ; StationLocal = station;
            // Origin sits on top of the slab, FloorThickness above the ground. Local y = 0 is
            // therefore the walking surface, not the ground under the slab.
            Origin = new Vector3(BrickRealTownPlan.OriginX + x,
                ground + FloorThickness, BrickRealTownPlan.OriginZ + z);
            _rotation = Matrix4x4.CreateRotationY(Yaw);
            // The inverse is a rotation by the opposite angle. A pure rotation needs no general
            // inverse, and this one cannot fail.
            _inverse = Matrix4x4.CreateRotationY(-Yaw);
            var corner1 = ToWorld(new Vector3(-halfX, 0, -halfZ));
            var corner2 = ToWorld(new Vector3(halfX, 0, halfZ));
            // The two corners are turned first and only then sorted into min and max. At one or
            // three turns the rotation swaps and flips the axes, so corner1 is not always the low
            // corner.
            Min = new Vector2(MathF.Min(corner1.X, corner2.X), MathF.Min(corner1.Z, corner2.Z));
            Max = new Vector2(MathF.Max(corner1.X, corner2.X), MathF.Max(corner1.Z, corner2.Z));
            // The local boxes are kept as given. Solids below holds the same boxes moved into the
            // world.
            _solidsLocal = solids;
            Solids = new (Vector3 Min, Vector3 Max)[solids.Length];
            for (var index = 0; index < solids.Length; index++)
            {
                var first = ToWorld(solids[index].Min);
                var second = ToWorld(solids[index].Max);
                // Each box is sorted again after turning, for the same reason as the footprint.
                // Without this, Min could end up above Max on x or z, and overlap tests would
                // miss.
                Solids[index] = (Vector3.Min(first, second), Vector3.Max(first, second));
            }
        }

        /// <summary>
        /// The rotation is applied first and the offset second. With halfX 11 at three turns, local
        /// (11,0,0) lands 11 along world z from Origin.
        /// </summary>
        public Vector3 ToWorld(Vector3 local) => Origin + Vector3.Transform(local, _rotation);
        public Vector3 ToLocal(Vector3 world) => Vector3.Transform(world - Origin, _inverse);
        /// A direction turned into the venue's own frame, without the offset.
        public Vector3 DirectionToLocal(Vector3 world) => Vector3.Transform(world, _inverse);
        /// A part's pose is its orientation followed by its translation, so
        /// the venue's own turn has to come between the two rather than be
        /// added to the matrix afterwards.
        public Matrix4x4 Pose(float x, float y, float z, float yaw = 0, float rx = 0, float rz = 0)
            => Matrix4x4.CreateRotationZ(rz) * Matrix4x4.CreateRotationX(rx)
               * Matrix4x4.CreateRotationY(yaw + Yaw) * Matrix4x4.CreateTranslation(ToWorld(new Vector3(x, y, z)));
        /// The venue's solid boxes in world space.
        public (Vector3 Min, Vector3 Max)[] Solids { get; }
        readonly (Vector3 Min, Vector3 Max)[] _solidsLocal;

        /// Whether a footprint on the ground overlaps this venue's.
        public bool ContainsFootprint(Vector2 min, Vector2 max)
            => min.X < Max.X && max.X > Min.X && min.Y < Max.Y && max.Y > Min.Y;

        readonly Matrix4x4 _rotation;
        readonly Matrix4x4 _inverse;
    }

    /// One coloured piece, posed in the world.
    public readonly record struct GardenPart(string PartId, int Colour, System.Numerics.Matrix4x4 Pose);

    /// The few hand-finished builds.
    public static class GardenVenuePlan
    {
        /// Out of this range the venue renders nothing.
        public const float VisualRange = 55f;
        public static GardenVenue For(GardenGameKind kind)
        {
            foreach (var venue in All)
            {
                // The first venue of the kind wins. A kind that appears twice in All is only
                // reachable through ForId.
                if (venue.Kind == kind)
                    return venue;
            }
            // A kind with no entry in All is a programming error here, not a lookup miss. ForId
            // returns null instead.
            throw new ArgumentOutOfRangeException(nameof(kind));
        }

        /// A venue by id. Null when it is not one.
        public static GardenVenue? ForId(string? id)
        {
            if (id != null)
            {
                foreach (var venue in All)
                {
                    // Ids are compared with ordinal string equality, so case must match exactly.
                    if (venue.Id == id)
                        return venue;
                }
            }
            return null;
        }

        /// Whether an id is one of these venues.
        public static bool IsGardenId(string? id) => ForId(id) != null;

        static (Vector3, Vector3) Box(float x0, float y0, float z0, float x1, float y1, float z1)
            => (new Vector3(x0, y0, z0), new Vector3(x1, y1, z1));

        /// Positions are given relative to the town plan's origin.
        public static readonly GardenVenue[] All = new[]
        {
            new GardenVenue(GardenGameKind.GiantDraughts, "giant-draughts",
                "Reuzendammen", "hoteltuin Strandresort",
                x: 631, z: 335, ground: 35, turns: 3, halfX: 11, halfZ: 15,
                station: new Vector2(0, 13))
            {
                // Summary and Icon are display text only. Nothing in this class looks them up.
                Icon = "♟️", Summary = "Loop over het grote dambord en draag je stenen zelf · hoteltuin Strandresort."
            },
            new GardenVenue(GardenGameKind.GiantFourInRow, "giant-four",
                "Reuzenvier op een rij", "tuin bij het hotelzwembad",
                x: 671, z: 339, ground: 35, turns: 0, halfX: 15, halfZ: 11,
                station: new Vector2(0, 9),
                GardenFourGeometry.FrameSolids())
            {
                Icon = "🟡", Summary = "Loop langs het rek en gooi je schijf in een kolom · tuin bij het hotelzwembad."
            },
            new GardenVenue(GardenGameKind.Tower, "giant-tower",
                "Reuzentoren", "hotelplein Zakenwijk",
                x: 432, z: 264, ground: 41, turns: 0, halfX: 8, halfZ: 8,
                station: new Vector2(0, 6.5f),
                Box(-1.25f, 0, -1.25f, 1.25f, 3.4f, 1.25f))
            {
                Icon = "🗼", Summary = "Trek blokken uit de toren en leg ze bovenop; wie hem omgooit verliest · Zakenwijk."
            },
            new GardenVenue(GardenGameKind.Boules, "boules",
                "Jeu de boules", "parkje aan de haven",
                x: 57, z: 251, ground: 41, turns: 3, halfX: 7, halfZ: 17,
                station: new Vector2(0, 14))
            {
                Icon = "⚪", Summary = "Gooi je boules zo dicht mogelijk bij het but · parkje aan de haven."
            },
            new GardenVenue(GardenGameKind.Bowling, "lawn-bowling",
                "Kegelen", "kegelbaan Sportpark",
                x: 617, z: 515, ground: 41, turns: 3, halfX: 7, halfZ: 17,
                station: new Vector2(0, 15))
            {
                Icon = "🎳", Summary = "Vijf beurten met strikes en spares op een echte baan · Sportpark."
            },
            new GardenVenue(GardenGameKind.MiniGolf, "mini-golf",
                "Midgetgolf", "vakantieresort",
                x: -597, z: -521, ground: 79, turns: 0, halfX: 15, halfZ: 15,
                station: new Vector2(0, 13.5f))
            {
                Icon = "⛳", Summary = "Vier holes met elk een eigen truc; speel op par · vakantieresort."
            },
            new GardenVenue(GardenGameKind.RingToss, "ring-toss",
                "Ringwerpen", "kermis in het pretpark",
                x: 207, z: -79, ground: 41, turns: 0, halfX: 7, halfZ: 17,
                station: new Vector2(0, 14))
            {
                Icon = "⭕", Summary = "Werp ringen om palen van 1, 2 en 5 punten · kermis in het pretpark."
            },
            new GardenVenue(GardenGameKind.Sjoelen, "sjoelen",
                "Sjoelen", "terras van het Theehuis",
                x: 465, z: 919, ground: 41, turns: 3, halfX: 7, halfZ: 17,
                station: new Vector2(0, 14.5f))
            {
                Icon = "🥌", Summary = "Schuif stenen door vier poorten; een hele set is 20 punten · Theehuis."
            },
            new GardenVenue(GardenGameKind.Cornhole, "cornhole",
                "Zakjes gooien", "Stadsstrand",
                x: -89, z: 149, ground: 38, turns: 0, halfX: 7, halfZ: 17,
                station: new Vector2(0, 14))
            {
                Icon = "🎒", Summary = "Gooi zakjes op het bord en in het gat; alleen het verschil telt · Stadsstrand."
            },
            new GardenVenue(GardenGameKind.Croquet, "croquet",
                "Croquet", "museumtuin",
                x: 651, z: 583, ground: 41, turns: 0, halfX: 15, halfZ: 15,
                station: new Vector2(0, 13.5f))
            {
                Icon = "🔨", Summary = "Sla je bal door zes hoepels en tegen de paal · museumtuin."
            },
        };
    }
}
