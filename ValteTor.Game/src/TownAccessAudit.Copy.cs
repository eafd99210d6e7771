using System.Numerics;
using System.Text;
using ValteTor.Core;
using ValteTor.Core.World;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Reaches every room of a real town building through the movement the game itself uses.
    ///
    /// Whether somebody can walk into a building is not decided by its colliders. A wall that fills a
    /// whole doorway leaves the door between the rooms wide open, so the colliders say nothing while a
    /// man still walks head first into plasterboard. This builds the walkable surface the way the game
    /// builds it, from what a man can stand on and from stairs he climbs by stepping onto their treads,
    /// and then walks to each room, through every door that is shut. What is left over is legal: a
    /// room cut off on every route out is one nobody can get into though the game would let him.
    /// </summary>
    internal sealed partial class TownAccessAudit
    {
        /// <summary>
        /// What a man standing where he is, facing the way he is facing, runs into, as of the boolean
        /// collision of <c>BrickWorld.Move</c>: one big <c>OverlapsPartGeometry</c> over the man's box,
        /// which is townspeople and vehicles, then the part world's per-placement discrete tests.
        /// </summary>
        private string BlockersAhead(Vector3 stop, Vector3 toward, out bool moving)
        {
            // moving is set true only when the sole thing in the way is a townsperson or a
            // vehicle, so a caller can tell a block that may clear from one that never will.
            moving = false;
            // Only the horizontal heading counts; height differences between stop and target are
            // dropped so a step up or down does not tilt the probe box.
            var side = new Vector3(toward.X - stop.X, 0, toward.Z - stop.Z);
            // Closer than a centimetre horizontally there is no heading to normalize, so the stop
            // is taken as already beside the target.
            if (side.LengthSquared() < .0001f) return "arrived beside the target";
            side = Vector3.Normalize(side);
            // The probe box is the man's box moved one radius ahead; with a radius of 0.3 it spans
            // 0 to 0.6 m in front of the stop, across 0.6 m sideways.
            var centre = stop + side * Radius;
            // The floor is raised a millimetre so the tread or floor he stands on does not count
            // as a blocker.
            var lo = centre - new Vector3(Radius, -.001f, Radius);
            var hi = centre + new Vector3(Radius, _sim.Player.BodyHeight, Radius);
            var town = BrickRealTownPlan.Buildings;
            var found = new List<string>();

            // The town buildings' own colliders.
            for (int b = 0; b < town.Length && found.Count < 3; b++)
            {
                var (bmin, bmax) = _bounds[b];
                // A building with no boxes, or whose whole bounds miss the probe box horizontally,
                // is skipped before its boxes are scanned one by one.
                if (_count[b] == 0 || bmin.X > hi.X || bmax.X < lo.X || bmin.Z > hi.Z || bmax.Z < lo.Z) continue;
                for (int i = _first[b]; i < _first[b] + _count[b] && found.Count < 3; i++)
                {
                    var (mn, mx, ob, os, kind) = _boxes[i];
                    // The overlap tests are strict, so a box that only touches the probe on a face
                    // does not block.
                    if (mn.X >= hi.X || mx.X <= lo.X || mn.Y >= hi.Y || mx.Y <= lo.Y || mn.Z >= hi.Z || mx.Z <= lo.Z)
                        continue;
                    // The doorway a man may walk through, as of BrickWorld.IsRealTownDoorOpen.
                    if (os >= 0 && _sim.World.IsRealTownDoorOpen(ob, os)) continue;
                    // The Grid with Building -1 stands for no grid, since this probe is not tied
                    // to one; the height passed is the building's own base height.
                    found.Add(Describe(new Grid { Building = -1 }, i, BrickRealTownPlan.WorldPosition(town[ob]).Y));
                }
            }

            // Every part placement, then the free Collidables, exactly as Move asks them.
            if (found.Count == 0)
            {
                // A world without a part world has no placements to test.
                var parts = _sim.World.PartWorld;
                if (parts != null)
                    foreach (var p in parts.QueryParts(lo, hi))
                        if (p.Collidable && BrickPartCollision.Overlaps(p, lo, hi, true))
                        { found.Add("part-world " + p.PartId); break; }
            }

            // This overlap is asked last because it also covers the building geometry already
            // tested; once those are clear, anything left is a townsperson or a vehicle.
            if (found.Count == 0 && _sim.World.OverlapsPartGeometry(lo, hi))
            {
                moving = true;
                return "a townsperson or a vehicle";
            }

            // An empty string means the way ahead is clear.
            return found.Count == 0 ? "" : string.Join(" | ", found);
        }

        public static string Table(List<TownAccessRow> rows)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"{"#",4} {"model",-26} {"verdict",-11} {"rooms",-6} {"main",-12} {"doors",5} {"entr",4} {"ok",3} {"walk",-4}  notes");
            foreach (var r in rows)
            {
                // Buildings without rooms show a dash, so a zero area is never printed as a room;
                // MainArea is rounded to whole square metres and MainFloor to a tenth of a metre.
                string main = r.Rooms > 0 ? $"{r.MainArea:0}m²@{r.MainFloor:0.0}" : "-";
                // WalkTried separates "not attempted" (dash) from a failed walk (NO in capitals so
                // it stands out).
                string walk = r.WalkTried ? (r.Walked ? "yes" : "NO") : "-";
                string rooms = r.Rooms > 0 ? $"{r.RoomsReached}/{r.Rooms}" : "-";
                // The column widths match the header line so rows stay aligned in a monospaced
                // view.
                sb.AppendLine($"{r.Building,4} {r.Model,-26} {r.Verdict,-11} {rooms,-6} {main,-12} {r.Doors,5} {r.Entrances,4} {r.EntrancesOk,3} {walk,-4}  {r.Note}");
            }
            return sb.ToString();
        }

        public static string Summary(List<TownAccessRow> rows)
        {
            // Verdicts are compared as exact strings, so any verdict outside these three is
            // counted in none of them but still in the total.
            int enterable = rows.Count(r => r.Verdict == "enterable");
            int scenery = rows.Count(r => r.Verdict == "scenery");
            int closed = rows.Count(r => r.Verdict == "closed");
            int failing = rows.Count(r => r.Failed);
            int doors = rows.Sum(r => r.Doors);
            int entrances = rows.Sum(r => r.Entrances);
            int entrancesOk = rows.Sum(r => r.EntrancesOk);
            int dead = rows.Sum(r => r.DeadDoors);
            int small = rows.Sum(r => r.SmallDoors);
            int set = rows.Sum(r => r.SetDoors);
            int straight = rows.Sum(r => r.Straight);
            int straightOk = rows.Sum(r => r.StraightOk);
            // Failing buildings are listed by model and verdict only when there is at least one.
            string failures = failing > 0
                ? " (" + string.Join(", ", rows.Where(r => r.Failed).Select(r => r.Model + " " + r.Verdict)) + ")"
                : "";
            return $"DOOR AUDIT: {rows.Count} buildings: {enterable} enterable, {scenery} scenery without an inside, {closed} closed by design, {failing} failing{failures}; doors {doors}: entrances {entrancesOk}/{entrances} walk in, {straightOk}/{straight} straight up to the door, {dead} facade doors with nothing behind, {set} set doors onto stairs or furniture, {small} car/cupboard doors";
        }

        public static string Markdown(List<TownAccessRow> rows)
        {
            // The header row and its separator row are written together so the table is valid
            // Markdown even with no rows.
            var sb = new StringBuilder("| # | model | verdict | rooms reached | main room | doors | entrances ok | walk | notes |\n|---|---|---|---|---|---|---|---|---|\n");
            foreach (var r in rows)
            {
                string rooms = r.Rooms > 0 ? $"{r.RoomsReached}/{r.Rooms}" : "-";
                string main = r.Rooms > 0 ? $"{r.MainArea:0} m² at {r.MainFloor:0.0} m" : "-";
                string walk = r.WalkTried ? (r.Walked ? "yes" : "no") : "-";
                // A pipe in a note would split the Markdown cell, so it is replaced with a slash.
                sb.AppendLine($"| {r.Building} | {r.Model} | {r.Verdict} | {rooms} | {main} | {r.Doors} | {r.EntrancesOk}/{r.Entrances} | {walk} | {r.Note.Replace("|", "/")} |");
            }
            // A blank line keeps the summary from being read as another table row.
            sb.AppendLine().AppendLine(Summary(rows));
            return sb.ToString();
        }

        /// <summary>
        /// Keys are model names matched with ordinal, case-sensitive comparison; each value is the
        /// reason printed for why the building is closed by design.
        /// </summary>
        public static readonly Dictionary<string, string> ClosedByDesign = new(StringComparer.Ordinal)
        {
            ["6285"] = "a ship on the water (Black Seas Barracuda)",
            ["meer-6286"] = "a ship on the water (Skull's Eye Schooner)",
            ["meer-cruiseschip"] = "a cruise ship on the lake",
            ["space-21321"] = "a display model on its stand (ISS)",
            ["town-park-valtoren"] = "a ride: the drop tower's seats at the top",
            ["ww-windmill"] = "a wind pump on a lattice tower",
            ["10214"] = "Tower Bridge: the set's towers have no door (they stand in the river)",
            ["science-3221"] = "a parked truck",
            ["veh-3221"] = "a parked truck",
            ["science-7733"] = "a parked truck and forklift",
            ["science-6753"] = "a parked lorry",
            ["science-7991"] = "a parked recycling truck",
            ["3184"] = "a parked camper",
            ["7639"] = "a parked camper",
            ["vrienden-camper"] = "a parked camper (Heartlake City)",
            ["cultuur-4431"] = "a parked ambulance",
            ["veh-4431"] = "a parked ambulance",
            ["veh-trein"] = "a train on display",
            ["veh-bus-blauw"] = "a parked bus",
            ["veh-6653"] = "a parked van",
            ["veh-6642"] = "a parked helicopter",
            ["veh-3404"] = "a parked bus",
            ["3186"] = "a parked horse trailer",
            ["veh-7635"] = "a parked 4WD with a horse trailer",
            ["meer-haven-speeltuin"] = "the play ship's closed hull under its deck (children climb onto the deck)",
            ["6541"] = "the harbour crane's cab, high up on the crane (the seaport itself is open)",
            ["disney-tram"] = "a ride: the horse tram parked under its canopy at the halte",
            ["tover-trein"] = "a ride: the Zweinstein Express's closed coaches waiting at the platform (X on the platform boards it)",
            ["disney-jungle"] = "a ride: the jungle boats with their canopies on the water at the dock",
            ["ninjago-bounty"] = "a ship moored in the harbour basin (Destiny's Bounty, Ninjago City)",
            ["ninjago-grachten"] = "sampans moored in Ninjago City's canals: their little cabins on the water",
            ["ninjago-41488"] = "a BrickHeadz statue on its plinth (Master Wu): the hollow inside the bust",
            ["ninjago-10315"] = "a display model (Tranquil Garden): its little tea house stands on a raised base without steps",
            ["disneyset-77255"] = "a static Lightning McQueen car display: its raised cab/bonnet hollow is not a walk-in player interior",
            ["library-10194-1"] = "a static Emerald Night train exhibit: the raised coach interior has no player boarding steps",
            ["library-10233-1"] = "a static Horizon Express train exhibit: its closed coaches are not a walk-in player building",
            ["library-10001-1"] = "a static Metroliner train exhibit on its original oval: its raised coaches are not a walk-in building",
            ["library-10022-1"] = "a static Santa Fe observation coach exhibit: its closed coach is not a walk-in player building",
            ["library-10133-1"] = "a static BNSF locomotive exhibit: its raised driving cab has no player boarding steps",
            ["library-21010-1"] = "an Architecture Robie House display miniature at source scale, without a player-sized entrance",
            ["library-21006-1"] = "an Architecture White House display miniature at source scale, without a player-sized entrance",
            ["library-3718-1"] = "a Fabuland patio cafe display: the table/parasol hollow is not an enclosed walk-in building",
            ["maan-6970"] = "a Classic Space command base: its control decks stand up on stilts without stairs (the set is open on the ground)",
            ["maan-920"] = "a Classic Space rocket base: its control cabin stands up on stilts without stairs",
            ["maan-6980"] = "a space ship on the moon (Galaxy Commander): its cockpit",
            ["maan-6929"] = "a space ship on its pad (Star Fleet Voyager): its cockpit",
            ["maan-6950"] = "a parked moon rover (Mobile Rocket Transport)",
            ["maan-6901"] = "a parked moon rover (Mobile Lab)",
        };

        /// <summary>
        /// Models whose inner hollow is a space nobody is meant to reach while the rest of the
        /// model is open; each value says which hollow it is.
        /// </summary>
        public static readonly Dictionary<string, string> Hollows = new(StringComparer.Ordinal)
        {
            ["10176"] = "the hollow inside the raised baseplate's hill (the castle on it is reached up the drawbridge)",
            ["cultuur-colosseum"] = "the hollow under the Colosseum's stands (its arena and arcades are open)",
            ["indy-7327"] = "the hollow inside the Scorpion Pyramid's raised baseplate (its tomb and stairs are open at the back)",
        };

        private sealed class Grid
        {
            /// <summary>
            /// X0 and Z0 are the world position of the grid's corner cell edge, and cells are Cell
            /// metres square.
            /// </summary>
            public float X0, Z0, Base, Ground, YLow, YHigh;
            public int NX, NZ, Building;
            public int TerrainSamples;
            public (float Lo, float Hi, int Ref)[] Spans;
            /// <summary>
            /// Span, Next and Head form per-cell linked lists: Head gives a cell's first entry,
            /// Next the following one, and Span the index into Spans.
            /// </summary>
            public int[] Span, Next, Head;
            public float[] Terrain, Water;
            public bool[] Ring;

            public Vector3 Centre(int cell, float y)
                => new(X0 + ((cell % NX) + .5f) * Cell, y, Z0 + ((cell / NX) + .5f) * Cell);
            public float Lo(int k) => Spans[Span[k]].Lo;
            public float Hi(int k) => Spans[Span[k]].Hi;
            public int Ref(int k) => Spans[Span[k]].Ref;

            /// <summary>What every brick name on this grid was, in <see cref="Spans"/> order, taken once.
            /// The report renders a name per spot, and a real building has tens of thousands of them.</summary>
            public readonly List<string> PartNames = new();

            public int CellAt(float x, float z)
            {
                // Floor rather than a cast keeps points just below X0 or Z0 in column -1 instead
                // of rounding them into column 0.
                int cx = (int)MathF.Floor((x - X0) / Cell), cz = (int)MathF.Floor((z - Z0) / Cell);
                // Any point off the grid gives -1, which callers must check before indexing.
                return cx < 0 || cz < 0 || cx >= NX || cz >= NZ ? -1 : cz * NX + cx;
            }
        }

        /// <summary>
        /// Parallel arrays for one reachability pass: the M fields describe spans per cell, the F
        /// fields standpoints with their height, ceiling and whether swimming or crouching is
        /// needed.
        /// </summary>
        private sealed class Pass
        {
            public int[] MStart, MCount;
            public float[] MLo, MHi;
            public bool[] MOwn;
            public int[] MRef;
            public int[] FStart, FCount;
            public float[] FY, FCeiling;
            public bool[] FOwnCeiling;
            public bool[] FSwim, FCrouch;
            public int[] FCell;
            public int[] Reached;
        }

        /// <summary>
        /// The ground level and its water standpoints, taken once for the whole town.
        /// </summary>
        internal readonly record struct TerrainGridSnapshot(
            float X0, float Z0, int NX, int NZ, float[] Terrain, float[] Water, int Samples, int Intervals, int Spans);
    }
}
