/*
 * Builds brick part placements for a pirate harbour, facade and roof detail, chunk garden
 * dressing, roadside fixtures, a replacement fire fountain and a set of "friends" sites. Most
 * methods place parts through Part, Pillar or Floor relative to a WorldAttractionSite, and choose
 * variants from StableHash or Hash values of ids and coordinates instead of random numbers. The
 * fire fountain methods share _publishedFireFountain: the reset clears it, recording fills it with
 * per-chunk ordinals, the retirement check matches generated ids against it, and the append step
 * requires exactly 89 recorded slots before it places the replacement.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class BrickPartsTerrainSource
{
    private void BuildPirateHarbour()
    {
        var ship = new WorldAttractionSite("pirate-ship", "Piratenschip", default, Centre - 300, 34, Centre + 310, 0);
        // Hull length runs along the third Part coordinate; halfWidth tapers toward bow and stern,
        // e.g. x=0 gives min(5, 10)=5, x=±12 gives 4 and x=±18 gives 1.
        for (var x = -18; x <= 18; x++)
        {
            var halfWidth = Math.Min(5, 1 + (18 - Math.Abs(x)) / 2);
            for (var depth = 0; depth < 4; depth++)
            {
                // Layers 0 to 2 place only the side walls where |z| >= max(1, halfWidth-1), two
                // studs thick at halfWidth 5; layer 3 at y=1.2 is filled across to carry the deck.
                for (var z = -halfWidth; z <= halfWidth; z++)
                    if (depth == 3 || Math.Abs(z) >= Math.Max(1, halfWidth - 1)) Part(ship, "3003", 192, z, -0.6 + depth * 0.6, x);
            }
            // Deck plates at 1.8 sit on the filled layer, and the two edge bricks at 2.0 form the
            // gunwale.
            for (var z = -halfWidth; z <= halfWidth; z++) Part(ship, "3022", 5, z, 1.8, x);
            foreach (var z in new[] { -halfWidth, halfWidth }) Part(ship, "3003", 192, z, 2.0, x);
        }
        foreach (var z in new[] { -8, 8 })
        {
            // Masts stand at hull positions ±8 across the centre line; 22 rounds reach y=14.6,
            // which is where the flag bricks start.
            for (var i = 0; i < 22; i++) Part(ship, "3062b", 192, 0, 2.0 + i * 0.6, z);
            for (var deck = 0; deck < 9; deck++) for (var x = -4; x <= 4; x++) Part(ship, "3003", 1, x, 7.0 + deck * 0.6, z);
            for (var x = 0; x < 5; x++) Part(ship, "3003", 26, x, 14.6, z);
        }

        // Piles go down to the local harbour surface.
        var dock = new WorldAttractionSite("pirate-dock", "Piratenkade", default, Centre - 310, 40, Centre + 245, 0);
        for (var x = 0; x <= 29; x++)
        {
            for (var z = -2; z <= 2; z++)
            {
                var top = 204 - x;
                var surface = (SurfaceBlock(dock.X + z, dock.Z + x) + 1) * 5;
                // Heights are counted in plate units of 0.2 from the surface block: whole bricks
                // (3 plates) are stacked while they fit below top, then single plates close the
                // gap, then a cap plate at top. E.g. surface 190 and top 204 gives bricks at 190
                // to 202, plates at 202 and 203, and the cap at 204.
                for (; surface + 3 <= top; surface += 3) Part(dock, "3003", 192, z, surface * 0.2 - 40.0, x);
                for (; surface < top; surface++) Part(dock, "3022", 192, z, surface * 0.2 - 40.0, x);
                Part(dock, "3022", 192, z, top * 0.2 - 40.0, x);
            }
        }
        // A plank walkway beside the hull at height 1.0, joined to the deck by the ramp below.
        for (var x = -36; x <= -13; x++)
        {
            for (var z = -12; z <= -8; z++) Part(ship, "3022", 192, z, 1.0, x);
        }
        for (var z = -8; z <= -4; z++) for (var x = -16; x <= -13; x++) Part(ship, "3022", 192, z, 1.0, x);
        // Each step rises one plate, so step 4 at first coordinate -4 reaches 1.8, level with the
        // deck plates.
        for (var step = 0; step < 5; step++) for (var x = -16; x <= -13; x++) Part(ship, "3022", 192, -8 + step, 1.0 + step * 0.2, x);
        foreach (var x in new[] { -33, -25, -17 })
            for (var rod = 0; rod < 7; rod++) Part(ship, "3003", 192, -11.0, -3.2 + rod * 0.6, x);

        var lighthouse = new WorldAttractionSite("pirate-light", "Vuurtoren", default, Centre - 359, 40, Centre + 266, 0);
        for (var y = 0; y < 24; y++)
            for (var x = -2; x <= 2; x++)
                foreach (var z in new[] { -2, 2 }) Part(lighthouse, "3003", (y / 4) % 2 == 0 ? 1 : 21, x, 1.0 + y * 0.6, z);
        // The platform at 15.6 sits above the last wall course, which starts at 1.0+23*0.6=14.8.
        Floor(lighthouse, -3, -3, 4, 4, 26, 15.6);
        Pillar(lighthouse, 0, 0, 4, 24, 15.6);

        // Four palms, one for each pairing of the two east and two north offsets.
        foreach (var east in new[] { -375, -228 })
            foreach (var north in new[] { 260, 335 })
            {
                var palm = new WorldAttractionSite("palm", "Palm", default, Centre + east, 40, Centre + north, 0);
                CityTree(palm, 0, 0, false);
            }
    }

    private void FacadeWindowBox(WorldAttractionSite s, Action<string, int, double, double, double, int> place, double x, double y)
    {
        // Positions are scaled before hashing (half studs times 2, tenths times 10) so fractional
        // positions give distinct integer keys.
        var variation = StableHash(s.Id, (int)Math.Round(x * 2.0), (int)Math.Round(y * 10.0));
        place("3710", 192, x, y, 0.0, 0);
        for (var flower = 0; flower < 4; flower++)
            place("6141", FlowerColours[(variation + flower * 5) % FlowerColours.Length], x + flower * 0.5, y + 0.2, 0.0, 0);
    }

    private void FacadeRoofDetails(WorldAttractionSite s, int x0, int z0, int x1, int z1, double top)
    {
        // Footprints narrower than 8 in either direction get no roof details.
        if (x1 - x0 < 8 || z1 - z0 < 8) return;
        // kind 0 and 2 give only a chimney, 1 a chimney and skylight, 3 a skylight and mast, 4
        // only a mast.
        var kind = StableHash(s.Id, x0 * 7 + x1, z0 * 11 + z1) % 5;
        var x = x1 - 4;
        var z = z0 + 3;
        if (kind is 0 or 1 or 2)
        {
            // Chimney stack with cap.
            for (var y = 0; y < 5; y++) Part(s, "3003", 192, x, top + y * 0.6, z);
            // The grey cap overlaps the sixth course height (5*0.6=3.0), and the round brick sits
            // on it at 3.6.
            Part(s, "3003", 194, x, top + 3.0, z);
            Part(s, "3062b", 26, x + 0.25, top + 3.6, z + 0.25);
        }
        if (kind is 1 or 3)
        {
            // A low service-skylight line, offset from the centre of the
            // gable so chimney and roof window do not collide.
            Part(s, "3003", 194, x0 + 3, top, z1 - 5);
            Part(s, "3003", 194, x0 + 5, top, z1 - 5);
            Part(s, "3024", 26, x0 + 3.25, top + 0.6, z1 - 4.75);
        }
        if (kind is 3 or 4)
        {
            // An external mast/ladder detail on the wider facades.
            for (var y = 0; y < 7; y++) Part(s, "3062b", 26, x0 + 4.25, top + y * 0.6, z0 + 4.25);
            Part(s, "3020", 26, x0 + 3.5, top + 4.2, z0 + 3.75);
        }
    }

    private void FacadeWallDepth(WorldAttractionSite s, int x0, int z0, int x1, int z1, int courses, double bottom, int accent, bool entrance, double centre, bool garage, int doorWidth)
    {
        // Corner piers.
        for (var row = 0; row < courses; row++)
        {
            var y = bottom + row * 0.6;
            // Piers stand half a stud outside the low corners and flush at the high ones, so they
            // wrap the wall corners.
            Part(s, "3005", accent, x0 - 0.5, y, z0 - 0.5);
            Part(s, "3005", accent, x1, y, z0 - 0.5);
            Part(s, "3005", accent, x0 - 0.5, y, z1);
            Part(s, "3005", accent, x1, y, z1);
        }
        // The arch sits at bottom+3.0, which is above five courses, so walls shorter than six
        // courses are skipped.
        if (entrance && !garage && courses >= 6)
        {
            // A door arch above the front entrance.
            var width = doorWidth + 1.0;
            var left = centre - width / 2.0;
            // One slot per half stud, e.g. doorWidth 2 gives width 3, left = centre-1.5 and 6
            // slots alternating colours 21 and 1.
            var slots = (int)Math.Round(width * 2.0);
            var y = bottom + 3.0;
            for (var slot = 0; slot < slots; slot++)
                Part(s, "3040b", slot % 2 == 0 ? 21 : 1, left + slot * 0.5, y, z1, 2);
        }
    }

    private void SmoothGableRoof(WorldAttractionSite s, BrickQualityCityBuilding p, double roof, int a, int b)
    {
        var bayHash = StableHash(p.Id, a, b);
        var bayKind = bayHash % 20;
        // Buildings of colour 21 always get roof colour 26; otherwise bayKind 0-4 gives 21, 5-8
        // 199, 9-11 140, 12-14 141, 15-16 106, 17-18 26 and 19 gives 1.
        var roofColour = p.Colour == 21 ? 26 : bayKind < 5 ? 21 : bayKind < 9 ? 199 : bayKind < 12 ? 140 : bayKind < 15 ? 141 : bayKind < 17 ? 106 : bayKind < 19 ? 26 : 1;
        const double midX = 0.5;
        const double rise = 0.4;
        // Each course moves both slopes half a stud inward and 0.4 up; for a=3 there are 6
        // courses, west from -3.5 to -1.0 and east from 2.5 to 0.0.
        for (var course = 0; course < 2 * a; course++)
        {
            var west = -a - 0.5 + course * midX;
            var east = a - 0.5 - course * midX;
            var y = roof + course * rise;
            for (var z = -b; z < b; z += 2)
            {
                Part(s, "3037", roofColour, west, y, z, 1);
                Part(s, "3037", roofColour, east, y, z, 3);
            }
        }
        for (var course = 0; course < 4 * a; course++)
        {
            var bx = -a + course * .5;
            // Distance to the nearer eave, used to fill the triangular gable end.
            var fromExtreme = bx + .5 <= 0 ? bx + a + .5 : a - .5 - bx;
            // For a=3: bx=-3 gives f=0.5 and no bricks, bx=-1.5 gives f=2 and 2 courses, bx=-0.5
            // gives f=3 and 4 courses, bx=0 gives f=2.5 and 3 courses.
            var height = (int)Math.Floor((0.8 * fromExtreme - 0.15 + 0.2) / 0.6);
            foreach (var z in new[] { -b, b - 1 })
                for (var y = 0; y < height; y++) Part(s, "3005", p.Colour, bx, roof + y * .6, z + 0.25);
        }
        var dormerX = ((bayHash & 1) == 0 ? -1 : 1) * Math.Max(2, a - 3);
        // The west choice fits whenever a >= 3, but the east one needs a >= 5; e.g. a=4 gives
        // dormerX=2, which fails 2 < 2.
        if (dormerX >= -a + 1 && dormerX < a - 2)
        {
            var dormerZ = -b + 3 + (bayHash >> 3) % Math.Max(1, Math.Min(6, b - 4));
            var ridgeY = roof + (2 * a - 1) * rise + 0.6;
            // The column rises past the ridge; a=3 gives (2.0+0.6+0.8)/0.6 = 5.67, so 6 bricks
            // with the cap at roof+3.6.
            var dormerHeight = (int)Math.Ceiling((ridgeY + 0.8 - roof) / 0.6);
            for (var y = 0; y < dormerHeight; y++)
                Part(s, "3003", (bayHash & 2) == 0 ? 192 : 21, dormerX, roof + y * .6, dormerZ);
            Part(s, "3003", 194, dormerX, roof + dormerHeight * .6, dormerZ);
        }
    }
    private void AddGardenDressing(List<BrickPartPlacement> result, int chunkX, int chunkZ)
    {
        // Maps a wanted colour to the colour LayoutColour returns for that catalogue part.
        int Colour(string id, int wanted) => LayoutColour(BrickPartCatalog.GetPart(id), wanted);
        var baseX = chunkX * 32;
        var baseZ = chunkZ * 32;
        for (var suggestion = 0; suggestion < 4; suggestion++)
        {
            var suggestionHash = Hash(chunkX * 31 + suggestion * 7 + 3, chunkZ * 17 + suggestion * 13 + 11);
            // Candidates land 5 to 26 units into the 32-unit chunk, keeping clear of its edges;
            // world cells are half the layout units.
            var x = baseX + 5 + (int)(suggestionHash % 22);
            var z = baseZ + 5 + (int)((suggestionHash >> 7) % 22);
            var wx = x / 2; var wz = z / 2;
            if (_world.SpaceBodyAt(wx, wz) != SpaceBody.Earth || !CityContainsWorld(wx, wz) || HasWater(wx, wz)) continue;
            // Vegetation is not authored on the asphalt layout.  Retain the
            // original dressing pattern in older layouts.
            if (_world.PartsLayoutVersion >= 9 && BrickRealTownPlan.OnRoadsMoreWorld(wx, wz)) continue;
            // Paving colour 28 must hold at the cell and at both diagonal neighbours two cells
            // away, and the compact area must be free.
            if (CityPavingColour(wx, wz, _world.PartsLayoutVersion) != 28 ||
                CityPavingColour(wx + 2, wz + 2, _world.PartsLayoutVersion) != 28 ||
                CityPavingColour(wx - 2, wz - 2, _world.PartsLayoutVersion) != 28 || !CompactFree(wx, wz, 4)) continue;
            // Heights here are plate units: a brick adds 3 and a plate adds 1 above y.
            var y = (SurfaceBlock(wx, wz) + 1) * 5;
            var colour = FlowerColours[(int)((suggestionHash >> 14) % (uint)FlowerColours.Length)];
            // Out of ten: 0-3 peaked bush, 4-6 flower plot, 7-8 hedge, 9 plinth.
            switch ((suggestionHash >> 20) % 10)
            {
                case < 4: result.Add(new(0, "3941", Colour("3941", 28), x, y, z)); result.Add(new(0, "4032a", Colour("4032a", 37), x, y + 3, z)); result.Add(new(0, "6141", Colour("6141", colour), x, y + 4, z)); break; // peaked bush
                case < 7: result.Add(new(0, "3022", Colour("3022", 28), x, y, z)); for (var i = 0; i < 4; i++) result.Add(new(0, "6141", Colour("6141", FlowerColours[(int)((suggestionHash >> 14) + i * 3) % FlowerColours.Length]), x + (i & 1), y + 1, z + (i >> 1))); break; // flower plot
                case 9: result.Add(new(0, "3003", Colour("3003", 194), x, y, z)); result.Add(new(0, "3022", Colour("3022", 194), x, y + 3, z)); result.Add(new(0, "3005", Colour("3005", 1), x + 1, y + 3, z + 1)); result.Add(new(0, "6141", Colour("6141", 28), x, y + 4, z)); break; // plinth
                default: result.Add(new(0, "3062b", Colour("3062b", 28), x, y, z)); result.Add(new(0, "3062b", Colour("3062b", 28), x + 1, y, z)); result.Add(new(0, "6141", Colour("6141", colour), x, y + 3, z)); break; // compact two-stud hedge
            }
        }
    }
    private void ApronFloor(WorldAttractionSite s, int x0, int z0, int x1, int z1)
    {
        var accent = FacadeAccents[StableHash(s.Id, 7, 13) % FacadeAccents.Length];
        // These accent values are replaced with 23 for aprons.
        if (accent is 192 or 222 or 322 or 324) accent = 23;
        for (var x = x0; x < x1; x++)
        {
            for (var z = z0; z < z1; z++)
            {
                if (RichArchitecture && RichFloorOpening(s, x, z, 1)) continue;
                var edge = x - x0 < 1 || z - z0 < 1 || x1 - 1 - x < 1 || z1 - 1 - z < 1;
                var rail = x - x0 < 3 || z - z0 < 3 || x1 - 1 - x < 3 || z1 - 1 - z < 3;
                // Ring 0 takes the accent, rings 1 and 2 colour 1, and inside them any cell whose
                // absolute x or z is a multiple of 8 forms a colour 1 grid line on 194.
                var colour = edge ? accent : rail ? 1 : x % 8 == 0 || z % 8 == 0 ? 1 : 194;
                Part(s, "3022", colour, x, 0.8, z);
            }
        }
    }

    private void BuildCompactStreetDetail(WorldAttractionSite town)
    {
        var occupied = new HashSet<(int X, int Z)>();
        foreach (var road in BrickCompactCityPlan.Roads)
        {
            // Slots every 9 units, from 7 past the start to 6 before the end, on both sides 7
            // units off the road axis.
            for (var along = road.Start + 7; along < road.End - 6; along += 9)
                foreach (var side in new[] { -1, 1 })
                {
                    var fixture = StableHash("street", along + road.Axis * 131, side + road.Axis * 17);
                    // Remainder 6 leaves the slot empty, so the default case below only receives
                    // remainder 5.
                    if (fixture % 7 == 6) continue;
                    var x = road.AlongX ? along : road.Axis + side * 7;
                    var z = road.AlongX ? road.Axis + side * 7 : along;
                    // Cells are halved so two fixtures can't share a 2x2 cell, e.g. where crossing
                    // roads place slots close together; a cell is claimed only after CompactFree
                    // passes.
                    if (!CompactFree(x, z, 2) || !occupied.Add((x / 2, z / 2))) continue;
                    var alongX = road.AlongX;
                    switch (fixture % 7)
                    {
                        case 0: StreetPlanter(town, x, z, fixture, alongX); break;
                        case 1: StreetBench(town, x, z, alongX); break;
                        case 2: StreetBin(town, x, z); break;
                        case 3: StreetHydrant(town, x, z); break;
                        case 4: StreetMailbox(town, x, z, fixture); break;
                        default: StreetBush(town, x, z, fixture); break;
                    }
                }
        }
    }

    private void StreetPlanter(WorldAttractionSite s, int x, int z, int h, bool alongX)
    {
        // Also used as the rotation of the edge piece at the end.
        var deepDimension = alongX ? 0 : 1;
        for (var i = 0; i < 2; i++)
            Part(s, "3003", (h & 1) == 0 ? 194 : 192, alongX ? x + i : x, 1.0, alongX ? z : z + i);
        Part(s, "3022", 28, alongX ? x : x, 1.6, z);
        if (alongX) Part(s, "3022", 28, x + 1, 1.6, z); else Part(s, "3022", 28, x, 1.6, z + 1);
        for (var i = 0; i < 4; i++)
        {
            // Four flowers in a 2 by 2 arrangement stretched along the road, half a stud apart.
            var flowerX = alongX ? x + 0.25 + i * 0.5 : x + 0.25 + (i % 2) * 0.5;
            var flowerZ = alongX ? z + 0.25 + (i % 2) * 0.5 : z + 0.25 + i * 0.5;
            Part(s, "6141", FlowerColours[(h + i * 3) % FlowerColours.Length], flowerX, 1.8, flowerZ);
        }
        Part(s, "2423", 28, alongX ? x + 0.5 : x - 0.5, 1.8, alongX ? z - 0.5 : z + 0.5, deepDimension);
    }

    private void StreetBench(WorldAttractionSite s, int x, int z, bool alongX)
    {
        // Benches along X use the shared city bench; otherwise two legs at z and z+3 carry four
        // seat plates with a back row at x+1.
        if (alongX) { CityBench(s, x, z); return; }
        foreach (var i in new[] { 0, 3 }) Part(s, "3003", 26, x, 1.0, z + i);
        for (var i = 0; i < 4; i++) { Part(s, "3022", 192, x, 1.6, z + i); Part(s, "3003", 192, x + 1, 1.8, z + i); }
    }

    private void StreetBin(WorldAttractionSite s, int x, int z)
    {
        // Three round bricks stacked from 1.0 to 2.2, closed by a tile at 2.8.
        for (var i = 0; i < 3; i++) Part(s, "3062b", 28, x + .25, 1 + i * .6, z + .25);
        Part(s, "3024", 26, x + .25, 2.8, z + .25);
    }

    private void StreetHydrant(WorldAttractionSite s, int x, int z)
    {
        Part(s, "3062b", 21, x + .25, 1, z + .25);
        Part(s, "3062b", 21, x + .25, 1.6, z + .25);
        Part(s, "6141", 24, x + .25, 2.2, z + .25);
        // Two side outlets at 1.7 on either side of the round body.
        Part(s, "3024", 21, x + .75, 1.7, z + .25);
        Part(s, "3024", 21, x - .25, 1.7, z + .25);
    }

    private void StreetMailbox(WorldAttractionSite s, int x, int z, int h)
    {
        // Bit 1 of the fixture hash picks between colours 23 and 24.
        var colour = (h & 2) == 0 ? 23 : 24;
        Part(s, "3003", colour, x, 1.0, z);
        Part(s, "3003", colour, x, 1.6, z);
        Part(s, "3022", 26, x, 2.2, z);
    }

    private void StreetBush(WorldAttractionSite s, int x, int z, int h)
    {
        // Layouts 9 and later plant a bush tree seeded from h; older layouts keep the brick bush
        // below.
        if (_world.PartsLayoutVersion >= 9) { PlantTree(s, x, 1, z, new TreeSpec(TreeKind.Bush, unchecked((uint)(h * -1640531535)))); return; }
        Part(s, "3003", 28, x, 1.0, z);
        // Four corner pieces around the core brick, alternating part ids and raised 0.2 on odd
        // indexes, rotated 0 to 3.
        for (var i = 0; i < 4; i++) Part(s, i % 2 == 0 ? "2417" : "2423", 28, x - 1 + (i == 1 ? 1 : 0), 1.6 + (i % 2) * .2, z - 1, i);
        if ((h & 1) == 0) Part(s, "6141", FlowerColours[h % FlowerColours.Length], x + .25, 2.0, z + .25);
    }

    private void ResetFireFountainCorrection()
    {
        _publishedFireFountain.Clear();
        // Recording stays off after a reset until something turns it back on.
        _recordPublishedFireFountain = false;
    }

    private void RecordPublishedFireFountain((int X, int Z) chunk, int ordinal)
    {
        if (!_publishedFireFountain.TryGetValue(chunk, out var ordinals))
            _publishedFireFountain[chunk] = ordinals = [];
        // Each chunk keeps a set of ordinals, and a repeated ordinal is treated as an error.
        if (!ordinals.Add(ordinal)) throw new InvalidOperationException("A published fountain component reused another authored slot.");
    }

    private bool IsRetiredPublishedFireFountain(long id)
    {
        if (!BrickPartWorld.TryGeneratedAddress(id, out var chunkX, out var chunkZ, out var ordinal)) return false;
        if (!_publishedFireFountain.TryGetValue((chunkX, chunkZ), out var ordinals)) return false;
        if (!_skylineGeneratedStarts.TryGetValue((chunkX, chunkZ), out var start)) return false;
        // Stored ordinals are relative to the chunk's skyline generated start, so the decoded
        // ordinal is offset by it before the lookup; any chunk missing from either map is not
        // retired.
        return ordinals.Contains(ordinal - start);
    }

    private void AppendCompactFireFountain()
    {
        if (_world.PartsLayoutVersion < 9) return;
        var retired = 0;
        foreach (var ordinals in _publishedFireFountain.Values) retired += ordinals.Count;
        // The count must match the replacement below exactly: 28 ring bricks plus 61 water tiles.
        if (retired != 28 + 61) throw new InvalidOperationException("The original 28 basin bricks and 61 water tiles must retain their complete published slots.");
        var real = new WorldAttractionSite("real-town", "Steentjesstad", default, BrickRealTownPlan.OriginX, 40, BrickRealTownPlan.OriginZ, 0);
        for (var i = 0; i < 28; i++)
        {
            const double largest = 64.0;
            var angle = i * Math.PI * 2 / 28;
            // 28 bricks evenly spaced on a 3.2-stud circle around (64, 0), each position rounded
            // to the nearest half stud.
            Centred(real, "3941", 1, Math.Round((largest + Math.Cos(angle) * 3.2) * 2) / 2, 1.4, Math.Round((0 + Math.Sin(angle) * 3.2) * 2) / 2);
        }
        for (var dx = -4; dx <= 4; dx++) for (var dz = -4; dz <= 4; dz++)
                if (dx * dx + dz * dz <= 18) Part(real, "3070b", 23, 64 + dx * .5, 1.4, 0 + dz * .5);
    }

    private void FriendsSite(WorldAttractionSite s)
    {
        // Unknown ids fall through and get only the shared counter, button and chairs below.
        switch (s.Id)
        {
            case "friendscafe": FriendsCafe(s); break;
            case "friendsanimals": FriendsAnimals(s); break;
            case "friendsbeach": FriendsBeach(s); break;
            case "friendsmusic": FriendsMusic(s); break;
            case "friendspool": FriendsPool(s); break;
            case "friendsvet": FriendsVet(s); break;
            case "friendscamp": FriendsCamp(s); break;
            case "friendsbakery": FriendsBakery(s); break;
            case "friendsgarden": FriendsGarden(s); break;
            case "friendsmarina": FriendsMarina(s); break;
            case "friendslibrary": FriendsLibrary(s); break;
            case "friendscinema": FriendsCinema(s); break;
            case "friendshotel": FriendsHotel(s); break;
            case "friendsmarket": FriendsMarket(s); break;
            case "friendsworkshop": FriendsWorkshop(s); break;
        }
        FriendsCounter(s, 0, 6);
        Button(s, 0, 1, 9);
        FriendsChair(s, -12, 14, 222, true);
        FriendsChair(s, 12, 14, 322, true);
    }

    private void FriendsAwning(WorldAttractionSite s, int x0, int x1, int z, double y)
    {
        for (var x = x0; x < x1; x++)
            for (var depth = 0; depth < 3; depth++) Part(s, "3022", (x & 1) == 0 ? 1 : 24, x, y - depth * 0.2, z + depth);
        // Posts at both front corners, tall enough in courses to reach the awning:
        // ceil((y-0.4)/0.6).
        foreach (var x in new[] { x0, x1 - 1 }) Pillar(s, x, z + 2, (int)Math.Ceiling((y - 0.4) / 0.6), 1, 1.0);
    }

    private void FriendsHeart(WorldAttractionSite s, int x, int z, double bottom)
    {
        for (var row = 0; row < 4; row++)
            for (var stud = -3; stud <= 3; stud++)
            {
                // The bottom row is the point and the top row has two lobes at |stud| 1 and 2,
                // giving a 7-stud-wide heart.
                var on = row switch { 0 => stud == 0, 1 => Math.Abs(stud) <= 1, 2 => Math.Abs(stud) <= 2, _ => Math.Abs(stud) is 1 or 2 };
                if (on) Part(s, "3003", 222, x + stud, bottom + row * 0.6, z);
            }
    }

    private void FriendsFlower(WorldAttractionSite s, int x, int z, double y = 1.0)
    {
        Part(s, "3003", 222, x, y, z); Part(s, "2423", 28, x - 0.25, y + 0.6, z - 0.5);
        // Diagonal positions (dx == dz) take colour 21, the others colour 1.
        foreach (var dx in new[] { 0.0, 0.5 }) foreach (var dz in new[] { 0.0, 0.5 }) Part(s, "6141", dx == dz ? 21 : 1, x + dx, y + 0.8, z + dz);
    }


    private void FriendsChair(WorldAttractionSite s, int x, int z, int colour, bool usable = false, double bottom = 1.0)
    {
        // Usable chairs pass the same seat block and standing cell with every part; other chairs
        // pass nulls.
        BlockType? seat = usable ? BlockType.WoolRed : null;
        (int X, int Y, int Z)? standing = usable ? (x, (int)bottom, z) : null;
        Part(s, "3003", colour, x, bottom, z, 0, seat, standing);
        Part(s, "3022", 1, x, bottom + 0.6, z, 0, seat, standing);
        for (var depth = 0; depth < 3; depth++) Part(s, "3003", colour, x, bottom + depth * 0.6, z - 1, 0, seat, standing);
    }
}
