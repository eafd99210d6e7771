/*
 * Holds the set identifiers that the town access audit treats as closed on purpose or as scenery
 * hollows, the storage a grid sweep fills, a probe that names what blocks a body just past a stop
 * point, and formatters for audit rows. Grid cells are 0.25 square in X and Z and are numbered row
 * by row from the origin X0, Z0. BlockersAhead checks building collision boxes first, then the
 * part world, then moving geometry, and stops early as soon as an earlier stage finds something.
 * Table and Markdown print one line per row, and Markdown ends with the Summary line.
 */
using System.Linq;
using System.Media;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using ValteTor.Core;
using ValteTor.Render;
using Vortice.Direct3D11;

namespace ValteTor.Game
{
    static partial class Program
    {
        internal sealed partial class TownAccessAudit
        {
            /// <summary>
            /// Keys are matched ordinally, so case and punctuation must match exactly; each value
            /// is a plain-language reason for the set being closed.
            /// </summary>
            public static readonly Dictionary<string, string> ClosedByDesign = new(StringComparer.Ordinal)
            {
                // Ships and display models.
                ["6285"] = "a ship on the water (Black Seas Barracuda)",
                ["meer-6286"] = "a ship on the water (Skull's Eye Schooner)",
                ["meer-cruiseschip"] = "a cruise ship on the lake",
                ["space-21321"] = "a display model on its stand (ISS)",
                // A ride, not a shop.
                ["town-park-valtoren"] = "a ride: the drop tower's seats at the top",
                ["ww-windmill"] = "a wind pump on a lattice tower",
                ["10214"] = "Tower Bridge: the set's towers have no door (they stand in the river)",
                // Parked vehicles.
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
                // Classic Space bases and vehicles.
                ["maan-6970"] = "a Classic Space command base: its control decks stand up on stilts without stairs (the set is open on the ground)",
                ["maan-920"] = "a Classic Space rocket base: its control cabin stands up on stilts without stairs",
                ["maan-6980"] = "a space ship on the moon (Galaxy Commander): its cockpit",
                ["maan-6929"] = "a space ship on its pad (Star Fleet Voyager): its cockpit",
                ["maan-6950"] = "a parked moon rover (Mobile Rocket Transport)",
                ["maan-6901"] = "a parked moon rover (Mobile Lab)",
            };

            // Sets whose hollow is part of the scenery, not a room that should be reached.
            public static readonly Dictionary<string, string> Hollows = new(StringComparer.Ordinal)
            {
                ["10176"] = "the hollow inside the raised baseplate's hill (the castle on it is reached up the drawbridge)",
                ["cultuur-colosseum"] = "the hollow under the Colosseum's stands (its arena and arcades are open)",
                ["indy-7327"] = "the hollow inside the Scorpion Pyramid's raised baseplate (its tomb and stairs are open at the back)",
            };

            /// <summary>
            /// Cell (i, j) has index j * NX + i, and its square spans X0 + i * 0.25 to X0 + (i + 1)
            /// * 0.25 in X, and likewise from Z0 in Z.
            /// </summary>
            private sealed class Grid
            {
                public float X0, Z0, Base, Ground, YLow, YHigh;
                public int NX, NZ;
                public int Building;

                public int TerrainSamples;

                // Entry k's overlap span is Spans[Span[k]].
                public (float Lo, float Hi, int Ref)[] Spans;
                /// <summary>
                /// Each entry k points through Span[k] into Spans, so several entries can share one
                /// (Lo, Hi, Ref) triple instead of each storing its own copy.
                /// </summary>
                public int[] Span;
                public int[] Next, Head;
                public float[] Terrain, Water;
                public bool[] Ring;

                /// <summary>
                /// Each accessor is two array reads, so Span and Spans must both be filled before
                /// any of the three is called.
                /// </summary>
                public float Lo(int k) => Spans[Span[k]].Lo;
                public float Hi(int k) => Spans[Span[k]].Hi;
                public int Ref(int k) => Spans[Span[k]].Ref;

                /// <summary>
                /// Column is cell % NX and row is cell / NX. For example, with NX = 4, cell 9 is
                /// column 1, row 2, so its centre is at X0 + 0.375 and Z0 + 0.625.
                /// </summary>
                public Vector3 Centre(int cell, float y) =>
                    new(X0 + (cell % NX + 0.5f) * 0.25f, y, Z0 + (cell / NX + 0.5f) * 0.25f);

                /// <summary>
                /// Inverse of Centre: any point inside a cell's square maps back to that cell's
                /// index.
                /// </summary>
                public int CellAt(float x, float z)
                {
                    // Floor rather than a plain cast, so a point just before the origin falls
                    // outside the grid. For example, x = X0 - 0.1 gives -0.4, which floors to -1
                    // and is rejected, whereas truncation would give 0 and wrongly land in the
                    // first column.
                    int i = (int)MathF.Floor((x - X0) / 0.25f), j = (int)MathF.Floor((z - Z0) / 0.25f);
                    if (i < 0 || j < 0 || i >= NX || j >= NZ)
                    {
                        // Callers must check for -1 before using the result as an array index.
                        return -1;
                    }

                    // Row-major order, the same numbering that Centre decodes.
                    return j * NX + i;
                }

                public readonly List<string> PartNames = [];
            }

            private sealed class Pass
            {
                public int[] MStart, MCount, MRef;
                public float[] MLo, MHi;
                public bool[] MOwn;

                public int[] FStart, FCount, FCell, Reached;
                public float[] FY, FCeiling;
                public bool[] FOwnCeiling, FSwim, FCrouch;
            }

            /// <summary>
            /// As a record struct it compares by value, but the Terrain and Water arrays are
            /// compared by reference, not by their contents.
            /// </summary>
            internal readonly record struct TerrainGridSnapshot(
                float X0,
                float Z0,
                int NX,
                int NZ,
                float[] Terrain,
                float[] Water,
                int Samples,
                int Intervals,
                int Spans);

            /// <summary>What is in the way of a body standing just past the stop point, towards the target:
            /// the closed collision boxes of the buildings whose footprint covers that spot, then colliding
            /// parts of the part world, then moving geometry. Empty means nothing is in the way.</summary>
            private string BlockersAhead(Vector3 stop, Vector3 toward, out bool moving)
            {
                // Cleared up front so that it is true only when the moving-geometry branch
                // returns.
                moving = false;
                // Direction in the horizontal plane only, so a height difference between stop and
                // target does not tilt the probe.
                var f = new Vector3(toward.X - stop.X, 0, toward.Z - stop.Z);
                // Less than 0.01 apart horizontally counts as arrived; this also keeps Normalize
                // away from a zero vector, which would give NaN.
                if (f.LengthSquared() < 0.0001f)
                {
                    return "arrived beside the target";
                }

                f = Vector3.Normalize(f);
                // The probe stands 0.3 beyond the stop, towards the target.
                Vector3 p = stop + f * 0.3f;
                // The box is 0.5 wide in X and Z around the probe and as tall as the player's
                // body. Its bottom is raised 0.001 above the probe so that the floor under the
                // feet does not count as a blocker.
                Vector3 lo = p - new Vector3(0.25f, -0.001f, 0.25f), hi = p + new Vector3(0.25f, _sim.Player.BodyHeight, 0.25f);
                var buildings = BrickRealTownPlan.Buildings;
                var hits = new List<string>();
                // At most three blockers are collected; both loops stop once three are found.
                for (int k = 0; k < buildings.Length && hits.Count < 3; k++)
                {
                    (Vector3 mn, Vector3 mx) = _bounds[k];
                    // Buildings with no boxes, or whose bounds miss the probe in X or Z, are
                    // skipped; height is checked only per box.
                    if (_count[k] == 0 || mn.X > hi.X || mx.X < lo.X || mn.Z > hi.Z || mx.Z < lo.Z)
                    {
                        continue;
                    }

                    // A building's boxes lie in one contiguous range of _boxes, starting at
                    // _first[k] and _count[k] long.
                    for (int c = _first[k]; c < _first[k] + _count[k] && hits.Count < 3; c++)
                    {
                        (Vector3 min, Vector3 max, int building, int door, int _) = _boxes[c];
                        // Strict comparisons, so a box that only touches the probe's faces does
                        // not block. Door boxes (door >= 0) block only while the door is closed,
                        // and all other boxes always block.
                        if (min.X < hi.X && max.X > lo.X && min.Y < hi.Y && max.Y > lo.Y && min.Z < hi.Z && max.Z > lo.Z
                            && (door < 0 || !_sim.World.IsRealTownDoorOpen(building, door)))
                        {
                            // The Grid passed to Describe is a throwaway with Building set to -1;
                            // the building's world Y is passed alongside it.
                            hits.Add(Describe(new Grid { Building = -1 }, c, BrickRealTownPlan.WorldPosition(buildings[building]).Y));
                        }
                    }
                }

                // The part world is searched only when no building box was hit, and only the first
                // colliding part is reported.
                if (hits.Count == 0)
                {
                    BrickPartWorld? parts = _sim.World.PartWorld;
                    if (parts is not null)
                    {
                        foreach (BrickPartPlacement q in parts.QueryParts(lo, hi))
                        {
                            if (q.Collidable && BrickPartCollision.Overlaps(q, lo, hi, true))
                            {
                                hits.Add($"part-world {q.PartId}");
                                break;
                            }
                        }
                    }
                }

                // Moving geometry is checked last and is the only case that sets moving.
                if (hits.Count == 0 && _sim.World.OverlapsPartGeometry(lo, hi))
                {
                    moving = true;
                    return "a townsperson or a vehicle";
                }

                // Several building blockers are joined with " | ". An empty string means the spot
                // ahead is free.
                return hits.Count != 0 ? string.Join(" | ", hits) : "";
            }

            public static string Table(List<TownAccessRow> rows)
            {
                var sb = new StringBuilder();
                // Header widths match the row format below; a negative width left-aligns the
                // column.
                sb.AppendLine($"{"#",4} {"model",-26} {"verdict",-11} {"rooms",-6} {"main",-12} {"doors",5} {"entr",4} {"ok",3} {"walk",-4}  notes");
                foreach (TownAccessRow r in rows)
                {
                    string main = r.Rooms > 0 ? $"{r.MainArea:0}m²@{r.MainFloor:0.0}" : "-";
                    // Three states: "-" when no walk was tried, otherwise whether it succeeded.
                    string walk = r.WalkTried ? (r.Walked ? "yes" : "NO") : "-";
                    string rooms = r.Rooms > 0 ? $"{r.RoomsReached}/{r.Rooms}" : "-";
                    sb.AppendLine($"{r.Building,4} {r.Model,-26} {r.Verdict,-11} {rooms,-6} {main,-12} {r.Doors,5} {r.Entrances,4} {r.EntrancesOk,3} {walk,-4}  {r.Note}");
                }

                return sb.ToString();
            }

            public static string Summary(List<TownAccessRow> rows)
            {
                // Verdicts are compared as exact strings, so a row with any other verdict falls in
                // none of the three counts but still counts in rows.Count.
                int enterable = rows.Count(r => r.Verdict == "enterable");
                int scenery = rows.Count(r => r.Verdict == "scenery");
                int closed = rows.Count(r => r.Verdict == "closed");
                // Failed is counted separately from the verdict, so a failing row also appears in
                // one of the verdict counts.
                int failing = rows.Count(r => r.Failed);
                int doors = rows.Sum(r => r.Doors);
                int entrances = rows.Sum(r => r.Entrances);
                int entrancesOk = rows.Sum(r => r.EntrancesOk);
                int deadDoors = rows.Sum(r => r.DeadDoors);
                int smallDoors = rows.Sum(r => r.SmallDoors);
                int setDoors = rows.Sum(r => r.SetDoors);
                int straight = rows.Sum(r => r.Straight);
                int straightOk = rows.Sum(r => r.StraightOk);
                // Failing rows are listed in parentheses as model and verdict; the list is left
                // out entirely when none fail.
                string failed = failing > 0
                    ? " (" + string.Join(", ", rows.Where(r => r.Failed).Select(r => r.Model + " " + r.Verdict)) + ")"
                    : "";
                return $"DOOR AUDIT: {rows.Count} buildings: {enterable} enterable, {scenery} scenery without an inside, {closed} closed by design, {failing} failing{failed}; "
                    + $"doors {doors}: entrances {entrancesOk}/{entrances} walk in, {straightOk}/{straight} straight up to the door, "
                    + $"{deadDoors} facade doors with nothing behind, {setDoors} set doors onto stairs or furniture, {smallDoors} car/cupboard doors";
            }

            public static string Markdown(List<TownAccessRow> rows)
            {
                // The header and separator rows define nine columns, and each row line below fills
                // all nine.
                var sb = new StringBuilder("| # | model | verdict | rooms reached | main room | doors | entrances ok | walk | notes |\n|---|---|---|---|---|---|---|---|---|\n");
                foreach (TownAccessRow r in rows)
                {
                    string rooms = r.Rooms > 0 ? $"{r.RoomsReached}/{r.Rooms}" : "-";
                    string main = r.Rooms > 0 ? $"{r.MainArea:0} m² at {r.MainFloor:0.0} m" : "-";
                    string walk = r.WalkTried ? (r.Walked ? "yes" : "no") : "-";
                    // Pipes in the note become "/" so that the note cannot split into extra
                    // Markdown columns.
                    sb.AppendLine($"| {r.Building} | {r.Model} | {r.Verdict} | {rooms} | {main} | {r.Doors} | {r.EntrancesOk}/{r.Entrances} | {walk} | {r.Note.Replace("|", "/")} |");
                }

                // A blank line separates the table from the summary, so the summary is not read as
                // a table row.
                sb.AppendLine().AppendLine(Summary(rows));
                return sb.ToString();
            }

            /// <summary>
            /// The angle is measured from +Z towards +X, in radians, ignoring Y. For example, a
            /// target straight along +Z gives 0, and one straight along +X gives π/2.
            /// </summary>
            private static float HeadingTo(Vector3 a, Vector3 c) =>
                MathF.Atan2(c.X - a.X, c.Z - a.Z);
        }
    }
}
