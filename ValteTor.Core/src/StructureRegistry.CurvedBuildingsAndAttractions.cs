/*
 * Registers named structure builders (curved buildings, friends-world sets and world attractions)
 * through Add, each with a display name, a block type and a builder that writes blocks into an
 * IBlockSink around an origin. Small footprint predicates over relative offsets (circle, octagon,
 * oval, L) are shared by CurvedGround, which lays a floor and passes Air columns to Col, and by
 * CurvedRoof, which stacks roof columns. Each builder prepares its site first and then adds walls,
 * roofs and details. Doorways and stair holes are written as Air after the walls and floors they
 * cut through, so the order of calls inside a builder matters.
 */
using System;

namespace ValteTor.Core;

public static partial class StructureRegistry
{
  private static void RegisterCurvedBuildings()
  {
    Add("Ronde vuurtoren", BlockType.Bricks, BuildRoundLighthouse);
    Add("Sterrenkoepel", BlockType.Zandsteen, BuildStarDome);
    Add("Achthoekig paviljoen", BlockType.Berken, BuildOctagonalPavilion);
    Add("Paddenstoelenhuis", BlockType.MushroomRed, BuildMushroomHouse);
    Add("Booghal", BlockType.Marble, BuildArchHall);
    Add("L-vormige werkplaats", BlockType.OakPlanks, BuildLWorkshop);
  }

  /// <summary>
  /// Inclusive disc test, so the edge points count. Two calls give a ring one block thick: inside
  /// radius 6 but not inside 5 keeps (6,0) and drops (5,0).
  /// </summary>
  private static bool CurvedCircle(int x, int z, int radius) => x * x + z * z <= radius * radius;
  /// <summary>
  /// A square of half-size radius with its corners cut where |x|+|z| exceeds diagonal. With radius
  /// 10 and diagonal 14, (10,4) is inside and (10,5) is not.
  /// </summary>
  private static bool CurvedOctagon(int x, int z, int radius, int diagonal) => Math.Abs(x) <= radius && Math.Abs(z) <= radius && Math.Abs(x) + Math.Abs(z) <= diagonal;
  /// <summary>
  /// Ellipse x²/8² + z²/14² ≤ 1 multiplied through by 8²·14² = 112², so it stays in integers. The
  /// half-axes are 8 along x and 14 along z, and (8,0) lies exactly on the edge.
  /// </summary>
  private static bool CurvedOval(int x, int z) => x * x * 14 * 14 + z * z * 8 * 8 <= 112 * 112;
  /// <summary>
  /// A 21×21 square minus the quadrant where both x &gt; -2 and z &gt; -2. What remains is two
  /// arms, one along x ≤ -2 and one along z ≤ -2, that meet in the corner.
  /// </summary>
  private static bool CurvedL(int x, int z) => Math.Abs(x) <= 10 && Math.Abs(z) <= 10 && (x <= -2 || z <= -2);

  /// <summary>
  /// Scans the bounding box of half-sizes rx and rz and touches only the offsets that contains
  /// accepts. Each of those gets floor at y, and top is passed to Col for an Air column starting at
  /// y+1.
  /// </summary>
  private static void CurvedGround(IBlockSink w, int x, int y, int z, int rx, int rz, int top, Func<int, int, bool> contains, BlockType floor)
  {
    for (int dx = -rx; dx <= rx; dx++)
      for (int dz = -rz; dz <= rz; dz++)
        if (contains(dx, dz))
        {
          S(w, x + dx, y, z + dz, floor);
          Col(w, x + dx, y + 1, z + dz, top, BlockType.Air);
        }
  }

  private static void CurvedDisk(IBlockSink w, int x, int y, int z, int radius, BlockType type)
  {
    for (int dx = -radius; dx <= radius; dx++)
      for (int dz = -radius; dz <= radius; dz++)
        if (CurvedCircle(dx, dz, radius))
          S(w, x + dx, y, z + dz, type);
  }

  /// <summary>
  /// Builds a solid shell over the footprint. Each inside cell is filled from the lowest of its
  /// four neighbours' heights up to its own height, both relative to y. Neighbours outside the
  /// footprint count as baseHeight, so rim cells reach down to the wall top. Example: a cell of
  /// height 7 whose neighbours are 8, 7, 6 and 7 fills levels 6 to 7, which closes the step to its
  /// lower neighbour. A cell whose own height is below its start fills nothing.
  /// </summary>
  private static void CurvedRoof(
      IBlockSink w,
      int x,
      int y,
      int z,
      int rx,
      int rz,
      int baseHeight,
      Func<int, int, bool> contains,
      Func<int, int, int> height,
      Func<int, int, BlockType> material)
  {
    int At(int dx, int dz) => contains(dx, dz) ? height(dx, dz) : baseHeight;
    for (int dx = -rx; dx <= rx; dx++)
      for (int dz = -rz; dz <= rz; dz++)
        if (contains(dx, dz))
        {
          int h = height(dx, dz);
          int baseTop = Math.Min(Math.Min(At(dx - 1, dz), At(dx + 1, dz)), Math.Min(At(dx, dz - 1), At(dx, dz + 1)));
          for (int y2 = Math.Max(baseHeight, baseTop); y2 <= h; y2++)
            S(w, x + dx, y + y2, z + dz, material(dx, dz));
        }
  }

  /// <summary>
  /// Stone floor of radius 8, a striped ring wall 31 levels high, a 3×3 core and a plank stair that
  /// winds through AttractionSpiral. On top sit a gallery floor at 32, a glass lantern room and a
  /// stacked cap. The gold tip lands at y+41, the same 33 + 8 passed to CurvedGround.
  /// </summary>
  private static void BuildRoundLighthouse(IBlockSink w, int x, int y, int z)
  {
    CurvedGround(w, x, y, z, 8, 8, 33 + 8, (dx, dz) => CurvedCircle(dx, dz, 8), BlockType.StoneBricks);
    for (int dx = -6; dx <= 6; dx++)
      for (int dz = -6; dz <= 6; dz++)
      {
        // Keeps only the ring between radius 5 and 6, so the wall is one block thick.
        if (!CurvedCircle(dx, dz, 6) || CurvedCircle(dx, dz, 5))
          continue;
        for (int h = 1; h < 32; h++)
        {
          // Leaves a doorway 3 wide and 3 high on the +z side.
          if (h <= 3 && Math.Abs(dx) <= 1 && dz >= 4)
            continue;
          // Windows appear where h % 8 is 4 or 5 (h = 4, 5, 12, 13, 20, 21, 28, 29) on the ±x
          // sides and the -z side. Elsewhere stripes follow h / 5: levels 1–4 are marble, 5–9 red,
          // 10–14 marble, and so on.
          bool empty = h % 8 is >= 4 and <= 5 && (Math.Abs(dx) >= 5 && Math.Abs(dz) <= 1 || Math.Abs(dx) <= 1 && dz <= -5);
          S(w, x + dx, y + h, z + dz, empty ? BlockType.Glass : (h / 5 % 2 == 0 ? BlockType.Marble : BlockType.WoolRed));
        }
      }
    Box(w, x - 1, y + 1, z - 1, x + 1, y + 33 - 2, z + 1, BlockType.StoneBricks);
    for (int h = 1; h <= 32; h++)
    {
      // The stair offset cycles through AttractionSpiral by step. From step 2 on, each tread also
      // puts a plank one level below it, giving two blocks per position.
      var (dx, dz) = AttractionSpiral[(h - 1) % AttractionSpiral.Length];
      if (h > 1)
        S(w, x + dx, y + h - 1, z + dz, BlockType.OakPlanks);
      S(w, x + dx, y + h, z + dz, BlockType.OakPlanks);
    }
    CurvedDisk(w, x, y + 32, z, 8, BlockType.Marble);
    // Writes Air at y+32 over the stair positions of steps 29 to 31, so the stair comes up through
    // the gallery disk placed just before.
    for (int h = 33 - 4; h <= 33 - 2; h++)
    {
      var (dx, dz) = AttractionSpiral[(h - 1) % AttractionSpiral.Length];
      S(w, x + dx, y + 32, z + dz, BlockType.Air);
    }

    // Glass railing on the outer edge of the gallery, between radius 7 and 8.
    for (int dx = -8; dx <= 8; dx++)
      for (int dz = -8; dz <= 8; dz++)
        if (CurvedCircle(dx, dz, 8) && !CurvedCircle(dx, dz, 7)) S(w, x + dx, y + 32 + 1, z + dz, BlockType.Glass);
    Box(w, x - 1, y + 32 + 1, z - 1, x + 1, y + 32 + 5, z + 1, BlockType.Glass);
    S(w, x, y + 32 + 4, z, BlockType.Lantern);
    CurvedDisk(w, x, y + 32 + 6, z, 6, BlockType.Terracotta);
    CurvedDisk(w, x, y + 32 + 7, z, 5, BlockType.WoolRed);
    CurvedDisk(w, x, y + 32 + 8, z, 3, BlockType.WoolRed);
    S(w, x, y + 32 + 9, z, BlockType.Gold);
  }

  /// <summary>
  /// Mosaic floor of radius 10, a slate ring wall 3 high, and a hemispherical glass dome of radius
  /// 9 on top of the walls. The dome peaks at 3 + 9 = 12, which matches the clearance passed to
  /// CurvedGround.
  /// </summary>
  private static void BuildStarDome(IBlockSink w, int x, int y, int z)
  {
    CurvedGround(w, x, y, z, 10, 10, 3 + 9, (dx, dz) => CurvedCircle(dx, dz, 10), BlockType.Mozaiek);
    for (int dx = -9; dx <= 9; dx++)
      for (int dz = -9; dz <= 9; dz++)
        if (CurvedCircle(dx, dz, 9) && !CurvedCircle(dx, dz, 8)) Col(w, x + dx, y + 1, z + dz, 3, BlockType.Leisteen);
    CurvedRoof(
        w,
        x,
        y,
        z,
        9,
        9,
        3,
        (dx, dz) => CurvedCircle(dx, dz, 9),
        (dx, dz) => 3 + (int)Math.Round(Math.Sqrt(81 - dx * dx - dz * dz)),
        (dx, dz) =>
            (dx * 13 + dz * 7) % 19 == 0
                ? BlockType.Gold
                : (dx % 4 == 0 || dz % 4 == 0 ? BlockType.Koper : BlockType.Glass));
    // Cuts a doorway 3 wide and 3 high through the +z wall and dome, from z+7 to z+9.
    Box(w, x - 1, y + 1, z + 9 - 2, x + 1, y + 3, z + 9, BlockType.Air);
    Col(w, x - 3, y + 1, z - 3, 3, BlockType.Leisteen);
    Box(w, x - 3, y + 3, z - 3, x, y + 3, z - 3, BlockType.Koper);
    S(w, x + 1, y + 3, z - 3, BlockType.Glass);
    S(w, x + 5, y + 1, z - 2, BlockType.Bank);
  }

  /// <summary>
  /// Oak floor in an octagon, eight posts 6 high, a bamboo base rail and log beam on an outer band,
  /// and a stepped roof of five shrinking octagons topped with copper.
  /// </summary>
  private static void BuildOctagonalPavilion(IBlockSink w, int x, int y, int z)
  {
    CurvedGround(w, x, y, z, 10, 10, 3 + 9, (dx, dz) => CurvedOctagon(dx, dz, 10, 14), BlockType.OakPlanks);
    foreach ((int dx, int dz) in new[] { (9, 4), (4, 9), (-4, 9), (-9, 4), (-9, -4), (-4, -9), (4, -9), (9, -4) })
      Col(w, x + dx, y + 1, z + dz, 6, BlockType.OakLog);
    for (int dx = -9; dx <= 9; dx++)
      for (int dz = -9; dz <= 9; dz++)
      {
        // Keeps the band inside octagon (9,13) but outside (8,11). The bamboo rail leaves a gap at
        // |dx| ≤ 1 on the +z side as an entrance.
        if (!CurvedOctagon(dx, dz, 9, 13) || CurvedOctagon(dx, dz, 9 - 1, 14 - 3)) continue;
        S(w, x + dx, y + 6, z + dz, BlockType.OakLog);
        if (Math.Abs(dx) > 1 || dz < 9 - 1) S(w, x + dx, y + 1, z + dz, BlockType.Bamboe);
      }
    for (int h = 7; h <= 11; h++)
    {
      // Layers at h = 7..11 have radius 10, 8, 6, 4, 2 and diagonal 14, 11, 8, 5, 2. The first
      // layer overhangs the beam band, and the materials alternate terracotta on even levels and
      // moss on odd ones.
      int radius = 9 + 1 - (h - 7) * 2, diagonal = 14 - (h - 7) * 3;
      for (int dx = -radius; dx <= radius; dx++)
        for (int dz = -radius; dz <= radius; dz++)
          if (CurvedOctagon(dx, dz, radius, diagonal)) S(w, x + dx, y + h, z + dz, h % 2 == 0 ? BlockType.Terracotta : BlockType.Mos);
    }
    S(w, x, y + 12, z, BlockType.Koper);
    foreach (int dx in new[] { -5, 5 })
      foreach (int dz in new[] { -2, 2 })
        S(w, x + dx, y + 1, z + dz, BlockType.Bank);
  }

  /// <summary>
  /// Moss ground of radius 10, a marble stem ring of radius 5 with a doorway and windows, and a cap
  /// of eight stacked discs from y+8 to y+15. The cap's top level 15 matches the 8 + 7 clearance.
  /// </summary>
  private static void BuildMushroomHouse(IBlockSink w, int x, int y, int z)
  {
    CurvedGround(w, x, y, z, 10, 10, 8 + 7, (dx, dz) => CurvedCircle(dx, dz, 10), BlockType.Mos);
    for (int dx = -5; dx <= 5; dx++)
      for (int dz = -5; dz <= 5; dz++)
      {
        if (!CurvedCircle(dx, dz, 5) || CurvedCircle(dx, dz, 4))
          continue;
        for (int h = 1; h <= 7; h++)
        {
          if (h <= 3 && Math.Abs(dx) <= 1 && dz >= 3) continue;
          bool glass = h is >= 3 and <= 4 && Math.Abs(dx) >= 4 && Math.Abs(dz) <= 1;
          S(w, x + dx, y + h, z + dz, glass ? BlockType.Glass : BlockType.Marble);
        }
      }
    // Radii by level from y+8 upward, widest at levels 9 and 10. Ring 0 is the marble underside.
    int[] rings = [9, 10, 10, 9, 8, 6, 3, 1];
    for (int ring = 0; ring < rings.Length; ring++)
      for (int dx = -rings[ring]; dx <= rings[ring]; dx++)
        for (int dz = -rings[ring]; dz <= rings[ring]; dz++)
          if (CurvedCircle(dx, dz, rings[ring]))
          {
            // Spots repeat every 5 blocks. C# remainders keep the sign of the operand, so where
            // dx+2 is negative only multiples of 5 match. That makes spots one block wide on that
            // side and two wide elsewhere (dx = -2 and 3 match, dx = -3 gives -1 and does not).
            bool spot = (dx + 2) % 5 is 0 or 1 && (dz + 2) % 5 is 0 or 1;
            S(w, x + dx, y + 8 + ring, z + dz, ring == 0 ? BlockType.Marble : (spot ? BlockType.WoolWhite : BlockType.WoolRed));
          }
    Col(w, x - 3, y + 1, z - 1, 2, BlockType.Bookshelf);
    S(w, x + 2, y + 1, z - 2, BlockType.Bank);
    S(w, x, y + 7, z, BlockType.Lantern);
  }

  /// <summary>
  /// Marble floor on an 8×14 oval, a wall band 3 high with a glass top row, a half-ellipsoid roof,
  /// a doorway at the +z end and a copper ridge.
  /// </summary>
  private static void BuildArchHall(IBlockSink w, int x, int y, int z)
  {
    CurvedGround(w, x, y, z, 8, 14, 12, CurvedOval, BlockType.Marble);
    for (int dx = -8; dx <= 8; dx++)
      for (int dz = -14; dz <= 14; dz++)
      {
        // Skips cells inside the inner ellipse with half-axes 7 and 13 (91 = 7·13), so the walls
        // fill only the band between the two ovals.
        if (!CurvedOval(dx, dz) || dx * dx * 13 * 13 + dz * dz * 7 * 7 <= 91 * 91) continue;
        for (int h = 1; h <= 3; h++) S(w, x + dx, y + h, z + dz, h == 3 ? BlockType.Glass : BlockType.StoneBricks);
      }
    // Height rises from 3 at the rim to 3 + 8 = 11 at the centre. Math.Max(0, …) keeps the square
    // root defined on edge cells where rounding of the oval test lets the term dip below zero.
    // Copper bands fall on every z divisible by 4.
    CurvedRoof(w, x, y, z, 8, 14, 3, CurvedOval, (dx, dz) => 3 + (int)Math.Round(8 * Math.Sqrt(Math.Max(0, 1 - dx * dx / 64.0 - dz * dz / 196.0))), (_, dz) => dz % 4 == 0 ? BlockType.Koper : BlockType.Leisteen);
    // Doorway 3 wide and 3 high from z+11 to z+13, plus a single column at z+14 through the tip of
    // the oval.
    Box(w, x - 1, y + 1, z - 1 + 12, x + 1, y + 3, z + 14 - 1, BlockType.Air);
    Box(w, x, y + 1, z + 14, x, y + 3, z + 14, BlockType.Air);
    // The copper ridge sits at y+12, one level above the roof's peak of 11.
    for (int dz = -3; dz <= 3; dz++) S(w, x, y + 12, z + dz, BlockType.Koper);
    foreach (int dx in new[] { -4, 4 })
      foreach (int dz in new[] { -5, 3 })
        S(w, x + dx, y + 1, z + dz, BlockType.Bank);
  }

  /// <summary>
  /// Stone floor on the L footprint, perimeter walls 5 high, plank gable ends and a terracotta
  /// roof. The roof rises along each arm to a ridge at 10 above the arm's centre line (x = -6 or z
  /// = -6).
  /// </summary>
  private static void BuildLWorkshop(IBlockSink w, int x, int y, int z)
  {
    CurvedGround(w, x, y, z, 10, 10, 10, CurvedL, BlockType.StoneBricks);
    for (int dx = -10; dx <= 10; dx++)
      for (int dz = -10; dz <= 10; dz++)
      {
        if (!CurvedL(dx, dz)) continue;
        // A cell is on the edge when any of its four neighbours falls outside the L, so only the
        // perimeter gets walls.
        bool edge = !CurvedL(dx - 1, dz) || !CurvedL(dx + 1, dz) || !CurvedL(dx, dz - 1) || !CurvedL(dx, dz + 1);
        if (edge)
          for (int h = 1; h <= 5; h++)
          {
            // Doorway 3 wide and 3 high on the +z face of the x-arm, centred on dx = -6.
            if (dz == 10 && Math.Abs(dx + 6) <= 1 && h <= 3) continue;
            bool glass = h is 2 or 3 && (dx % 5 == 0 || dz % 5 == 0);
            S(w, x + dx, y + h, z + dz, glass ? BlockType.Glass : (h == 5 ? BlockType.OakLog : BlockType.Bricks));
          }
        int roof = 6;
        // The gable profile is 10 - |d + 6|, so d = -6 gives 10 and d = -2 or -10 gives 6.
        // Example: dx = -8, dz = 5 gives max(6, 8) = 8, so an edge cell gets planks at 6 and 7.
        // The same formula feeds CurvedRoof below, so the gable ends meet the roof surface.
        if (dx <= -2) roof = Math.Max(roof, 10 - Math.Abs(dx + 6));
        if (dz <= -2) roof = Math.Max(roof, 10 - Math.Abs(dz + 6));
        if (edge)
          for (int h = 6; h < roof; h++) S(w, x + dx, y + h, z + dz, BlockType.OakPlanks);
      }
    CurvedRoof(w, x, y, z, 10, 10, 6, CurvedL, (dx, dz) => Math.Max(dx <= -2 ? 10 - Math.Abs(dx + 6) : 6, dz <= -2 ? 10 - Math.Abs(dz + 6) : 6), (_, _) => BlockType.Terracotta);
    S(w, x - 8, y + 1, z - 2, BlockType.Werkbank);
    S(w, x - 8, y + 1, z - 4, BlockType.Kist);
    S(w, x + 4, y + 1, z - 8, BlockType.Werkbank);
    S(w, x + 6, y + 1, z - 8, BlockType.Kist);
  }

  private static void RegisterFriendsWorldStructures()
  {
    // Registers one builder for each set whose Id starts with "friends", using an ordinal
    // comparison. The id is captured by the lambda and read only when the builder runs.
    foreach (var set in BrickWorldSets.All)
    {
      if (!set.Id.StartsWith("friends", StringComparison.Ordinal))
        continue;
      string id = set.Id;
      Add(set.Name, BlockType.WoolWhite, (IBlockSink w, int x, int y, int z) =>
      {
        BuildFriendsInteractionAdapter(w, x, y, z, id);
      });
    }
  }

  /// <summary>
  /// Lays a white wool site and a brick-set control, adds a button, a plank step with Air above it
  /// and two chairs, then adds extras chosen by exact id. The marina matches both the
  /// door-and-switch branch and its own water branch.
  /// </summary>
  private static void BuildFriendsInteractionAdapter(IBlockSink w, int x, int y, int z, string id)
  {
    AttractionSite(w, x, y, z, 24, 25, 22, BlockType.WoolWhite);
    BrickSetControl(w, x, y, z, 19);
    S(w, x, y + 1, z + 9, BlockType.Knop);
    S(w, x, y + 1, z + 6, BlockType.OakPlanks);
    S(w, x, y + 2, z + 6, BlockType.Air);
    foreach (int dx in new[] { -12, 12 }) S(w, x + dx, y + 1, z + 14, BlockType.Stoel);
    if (id is "friendsmusic" or "friendscinema") foreach (int dx in new[] { -6, 6 }) S(w, x + dx, y + 1, z + 11, BlockType.Muziekdoos);
    if (id is "friendsmarina" or "friendslibrary" or "friendshotel")
    {
      for (int height = 1; height <= 3; height++) S(w, x + 5, y + height, z + 9, BlockType.Deur);
      S(w, x + 6, y + 1, z + 8, BlockType.Schakelaar);
    }
    if (id == "friendsworkshop")
    {
      for (int dx = 5; dx <= 9; dx++)
        S(w, x + dx, y, z + 6, BlockType.BandOost);
      S(w, x + 6, y + 1, z + 8, BlockType.Schakelaar);
    }

    if (id == "friendspool")
    {
      Box(w, x - 10 - 1, y + 1, z - 15, x + 9 + 1, y + 3, z + 2, BlockType.Water);
    }

    if (id == "friendsbeach")
    {
      Box(w, x + 1, y + 1, z - 18 - 1, x + 18 + 2, y + 3, z - 1, BlockType.Water);
    }

    if (id == "friendsmarina")
    {
      Box(w, x - 1, y + 1, z - 16 - 2, x + 18 + 2, y + 3, z + 5, BlockType.Water);
    }
  }

  private static void RegisterWorldAttractions()
  {
    Add("Eiffeltoren", BlockType.Marble, BuildAttractionEiffelTower);
    Add("Skigebied", BlockType.Grass, BuildAttractionSkiArea);
    Add("Pretpark", BlockType.StoneBricks, BuildAttractionThemePark);
    Add("Avonturenzwembad", BlockType.Sand, BuildAttractionPool);
    Add("Avonturenstation", BlockType.Zandsteen, BuildAttractionStation);
    Add("Picknickpark", BlockType.Hay, BuildAttractionPicnicPark);
  }

  /// <summary>
  /// The Air box starts at y+1, so the floor written next at y is not touched by it.
  /// </summary>
  private static void AttractionSite(IBlockSink w, int x, int y, int z, int rx, int rz, int top, BlockType floor)
  {
    Box(w, x - rx, y + 1, z - rz, x + rx, y + top, z + rz, BlockType.Air);
    Box(w, x - rx, y, z - rz, x + rx, y, z + rz, floor);
  }

  /// <summary>
  /// Draws a line that is connected face to face. n is the largest axis distance. At each step the
  /// rounded target point is reached by walking x, then y, then z one block at a time, writing
  /// every block. Example: (0,0,0) to (2,1,0) has n = 2. Step 1 rounds y to 0 (Math.Round rounds
  /// halves to even) and writes (1,0,0). Step 2 writes (2,0,0) and then (2,1,0). When n = 0 only
  /// the start block is written, and the loop never divides.
  /// </summary>
  private static void AttractionBeam(IBlockSink w, int x0, int y0, int z0, int x1, int y1, int z1, BlockType material)
  {
    int n = Math.Max(Math.Abs(x1 - x0), Math.Max(Math.Abs(y1 - y0), Math.Abs(z1 - z0)));
    int x = x0, y = y0, z = z0;
    S(w, x, y, z, material);
    for (int i = 1; i <= n; i++)
    {
      int txx = x0 + (int)Math.Round((x1 - x0) * (double)i / n);
      int tty = y0 + (int)Math.Round((y1 - y0) * (double)i / n);
      int tzz = z0 + (int)Math.Round((z1 - z0) * (double)i / n);
      while (x != txx) { x += Math.Sign(txx - x); S(w, x, y, z, material); }
      while (y != tty) { y += Math.Sign(tty - y); S(w, x, y, z, material); }
      while (z != tzz) { z += Math.Sign(tzz - z); S(w, x, y, z, material); }
    }
  }

  private static void AttractionDeck(IBlockSink w, int x, int y, int z, int radius, BlockType floor)
  {
    Plate(w, x, y, z, radius, floor);
    Walls(w, x - radius, y + 1, z - radius, x + radius, y + 1, z + radius, BlockType.Glass);
  }

  private const int EiffelBaseRadius = 12, EiffelFirstLevel = 16, EiffelSecondLevel = 32, EiffelHeight = 52, EiffelDeckGap = 12;

  /// <summary>
  /// The radius shrinks in integer steps. For h ≤ 16 it is 10 - 4h/16: 10 at 0, 8 at 8, 6 at 16. Up
  /// to 32 it falls from 6 to 3. Above 32 it drops by one every 6 levels to a floor of 1, so h = 38
  /// gives 2 and h = 44 gives 1.
  /// </summary>
  private static int AttractionTowerRadius(int h)
    => h <= EiffelFirstLevel ? 10 - (h * (10 - 6)) / EiffelFirstLevel
       : h <= EiffelSecondLevel ? 6 - ((h - EiffelFirstLevel) * 3) / (EiffelSecondLevel - EiffelFirstLevel)
       : Math.Max(1, 3 - ((h - EiffelSecondLevel) / 6));

  private static void BuildAttractionEiffelTower(IBlockSink w, int x, int y, int z)
  {
    AttractionSite(w, x, y, z, EiffelBaseRadius, EiffelBaseRadius, EiffelHeight - 3, BlockType.StoneBricks);
    Box(w, x - 1, y, z - EiffelBaseRadius, x + 1, y, z + EiffelBaseRadius, BlockType.Path);
    Box(w, x - EiffelBaseRadius, y, z - 1, x + EiffelBaseRadius, y, z + 1, BlockType.Path);
    for (int h = 1; h <= EiffelHeight - 8; h++)
    {
      int radius = AttractionTowerRadius(h);
      // Each corner leg is a 2×2 box placed just outside ±radius, so the legs lean inward as the
      // radius shrinks.
      foreach (int dx in new[] { -1, 1 })
        foreach (int dz in new[] { -1, 1 })
          Box(w, x + dx * radius - (dx < 0 ? 1 : 0), y + h, z + dz * radius - (dz < 0 ? 1 : 0), x + dx * radius + (dx > 0 ? 1 : 0), y + h, z + dz * radius + (dz > 0 ? 1 : 0), BlockType.Koper);
    }
    // Cross-bracing between level pairs 1–12, 13–24 and 25–36. Each face gets two diagonals that
    // run from -ra to +rb and from +ra to -rb.
    foreach ((int a, int b) in new[] { (1, EiffelDeckGap), (EiffelDeckGap + 1, EiffelDeckGap * 2), (EiffelDeckGap * 2 + 1, EiffelDeckGap * 3) })
    {
      int ra = AttractionTowerRadius(a), rb = AttractionTowerRadius(b);
      foreach (int sign in new[] { -1, 1 })
      {
        AttractionBeam(w, x - ra, y + a, z + sign * ra, x + rb, y + b, z + sign * rb, BlockType.Koper);
        AttractionBeam(w, x + ra, y + a, z + sign * ra, x - rb, y + b, z + sign * rb, BlockType.Koper);
        AttractionBeam(w, x + sign * ra, y + a, z - ra, x + sign * rb, y + b, z + rb, BlockType.Koper);
        AttractionBeam(w, x + sign * ra, y + a, z + ra, x + sign * rb, y + b, z - rb, BlockType.Koper);
      }
    }
    AttractionDeck(w, x, y + EiffelDeckGap, z, 7, BlockType.Leisteen);
    AttractionDeck(w, x, y + EiffelDeckGap * 2, z, 5, BlockType.Leisteen);
    AttractionDeck(w, x, y + EiffelDeckGap * 3, z, 3, BlockType.Leisteen);
    Col(w, x, y + 1, z, EiffelHeight - 4, BlockType.Koper);
    S(w, x, y + EiffelHeight - 3, z, BlockType.Lantern);
    // Treads are two planks high along AttractionSpiral from the ground up to y+36.
    for (int h = 0; h < EiffelDeckGap * 3; h++)
    {
      var (dx, dz) = AttractionSpiral[h % AttractionSpiral.Length];
      Box(w, x + dx, y + h, z + dz, x + dx, y + h + 1, z + dz, BlockType.OakPlanks);
    }
    // Headroom is cleared in a second pass, after every tread is placed, so no later tread undoes
    // it. The pass also cuts Air through anything written earlier at those cells, such as the
    // decks.
    for (int h = 0; h < EiffelDeckGap * 3; h++)
    {
      var (dx, dz) = AttractionSpiral[h % AttractionSpiral.Length];
      Box(w, x + dx, y + h + 2, z + dz, x + dx, y + h + 4, z + dz, BlockType.Air);
    }
  }

  private static void BuildAttractionSkiArea(IBlockSink w, int x, int y, int z)
  {
    AttractionSite(w, x, y, z, 22, 22, 14 + 3, BlockType.Grass);
    // The slope rises toward -z. Ground height is h = 1 + (14 - dz) / 3, which gives 1 at dz = 14
    // and 11 at dz = -17. Each row has a stone fill with a snow top, an ice lane from x-6 to x-2
    // and a plank side from x+8 to x+10.
    for (int dz = -14 - 3; dz <= 14; dz++)
    {
      int h = 1 + (14 - dz) / 3;
      Box(w, x - 11 - 2, y + 1, z + dz, x + 4, y + h, z + dz, BlockType.Stone);
      Box(w, x - 11 - 2, y + h, z + dz, x + 4, y + h, z + dz, BlockType.Snow);
      Box(w, x - 4 - 2, y + h, z + dz, x - 2, y + h, z + dz, BlockType.Ice);
      Box(w, x + 6 + 2, y + 1, z + dz, x + 10, y + h, z + dz, BlockType.OakPlanks);
      // Lift poles stand every 6 rows counted from the first row: dz = -17, -11, -5, 1, 7, 13.
      if ((dz + 14 + 3) % 6 == 0)
      {
        foreach (int lift in new[] { -14, 5 }) { Col(w, x + lift, y + h, z + dz, 3, BlockType.Koper); S(w, x + lift + (lift < 0 ? -1 : 1), y + h + 2, z + dz, BlockType.WoolRed); }
      }
    }
    // A summit block from z-20 to z-14 up to y+10 with snow at y+11. A log cabin stands on it,
    // hollowed out with a doorway, windows, a red roof that overhangs and a snow layer.
    Box(w, x - 11 - 2, y + 1, z - 14 - 6, x + 14 + 4, y + 8 + 2, z - 14, BlockType.Stone);
    Box(w, x - 11 - 2, y + 8 + 3, z - 14 - 6, x + 14 + 4, y + 8 + 3, z - 14, BlockType.Snow);
    Walls(w, x + 11, y + 4 + 8, z - 14 - 6, x + 14 + 4, y + 4 + 11, z - 14 - 2, BlockType.OakLog);
    Box(w, x + 12, y + 4 + 8, z - 14 - 5, x + 14 + 3, y + 4 + 11, z - 14 - 3, BlockType.Air);
    Box(w, x + 14, y + 4 + 8, z - 14 - 2, x + 14 + 1, y + 4 + 10, z - 14 - 2, BlockType.Air);
    S(w, x + 11, y + 4 + 9, z - 14 - 4, BlockType.Glass); S(w, x + 14 + 4, y + 4 + 9, z - 14 - 4, BlockType.Glass);
    Box(w, x + 11 - 1, y + 4 + 12, z - 14 - 7, x + 14 + 5, y + 4 + 12, z - 14 - 1, BlockType.WoolRed);
    Box(w, x + 11, y + 4 + 13, z - 14 - 6, x + 14 + 4, y + 4 + 13, z - 14 - 2, BlockType.Snow);
    S(w, x + 14 + 3, y + 4 + 8, z - 14 - 5, BlockType.Lantern);
    foreach ((int dx, int dz) in new[] { (-19, -12), (-19, 8), (18, 10) }) AttractionTree(w, x + dx, y, z + dz, true);
    Col(w, x + 8, y + 1, z + 22 - 4, 3, BlockType.OakLog); S(w, x + 8, y + 4, z + 22 - 4, BlockType.Sign);
  }

  private const int ParkHalf = 22, FerrisRadius = 8, FerrisCenterX = -10, FerrisCenterY = 12, FerrisCenterZ = -10;
  private static void BuildAttractionThemePark(IBlockSink w, int x, int y, int z)
  {
    AttractionSite(w, x, y, z, ParkHalf, ParkHalf, 20 + 1, BlockType.Grass);
    Box(w, x - 2, y, z - ParkHalf, x + 2, y, z + ParkHalf, BlockType.Path);
    Box(w, x - ParkHalf, y, z + 10, x + ParkHalf, y, z + 13, BlockType.Path);
    foreach (int dx in new[] { -3, 0, 3 }) S(w, x + dx, y + 1, z + 4, BlockType.Springpad);
    AttractionBeam(w, x + FerrisCenterX - 5, y + 1, z + FerrisCenterZ + 1, x + FerrisCenterX, y + FerrisCenterY, z + FerrisCenterZ + 1, BlockType.Leisteen);
    AttractionBeam(w, x + FerrisCenterX + 5, y + 1, z + FerrisCenterZ + 1, x + FerrisCenterX, y + FerrisCenterY, z + FerrisCenterZ + 1, BlockType.Leisteen);
    AttractionBeam(w, x + FerrisCenterX, y + FerrisCenterY, z + FerrisCenterZ, x + FerrisCenterX, y + FerrisCenterY, z + FerrisCenterZ + 1, BlockType.Koper);
    // Starts at FerrisCenterX + FerrisRadius = -2, the point at angle 0. The 64 rim segments
    // therefore end back at the start, closing the wheel in the x-y plane at FerrisCenterZ.
    int previousX = -2, previousY = FerrisCenterY;
    for (int step = 1; step <= 64; step++)
    {
      double angle = step * Math.PI * 2 / 64;
      int nextX = FerrisCenterX + (int)Math.Round(Math.Cos(angle) * FerrisRadius), nextY = FerrisCenterY + (int)Math.Round(Math.Sin(angle) * FerrisRadius);
      AttractionBeam(w, x + previousX, y + previousY, z + FerrisCenterZ, x + nextX, y + nextY, z + FerrisCenterZ, BlockType.WoolYellow);
      previousX = nextX; previousY = nextY;
    }
    // Eight spokes 45° apart. Each spoke end carries a gondola with a floor at dy-2, walls at
    // dy-1, a copper hanger at dy, a white roof at dy+1 and side posts, alternating red and blue.
    for (int spoke = 0; spoke < 8; spoke++)
    {
      double angle = spoke * Math.PI / 4;
      int dx = FerrisCenterX + (int)Math.Round(Math.Cos(angle) * FerrisRadius);
      int dy = FerrisCenterY + (int)Math.Round(Math.Sin(angle) * FerrisRadius);
      AttractionBeam(w, x + FerrisCenterX, y + FerrisCenterY, z + FerrisCenterZ, x + dx, y + dy, z + FerrisCenterZ, BlockType.Koper);
      var gondolaMaterials = new[] { BlockType.WoolRed, BlockType.WoolBlue };
      BlockType gondola = gondolaMaterials[spoke % 2];
      Box(w, x + dx - 1, y + dy - 2, z + FerrisCenterZ - 1, x + dx + 1, y + dy - 2, z + FerrisCenterZ + 1, gondola);
      Walls(w, x + dx - 1, y + dy - 1, z + FerrisCenterZ - 1, x + dx + 1, y + dy - 1, z + FerrisCenterZ + 1, gondola);
      S(w, x + dx, y + dy, z + FerrisCenterZ, BlockType.Koper);
      Box(w, x + dx - 1, y + dy + 1, z + FerrisCenterZ - 1, x + dx + 1, y + dy + 1, z + FerrisCenterZ + 1, BlockType.WoolWhite);
      Col(w, x + dx - 1, y + dy, z + FerrisCenterZ + 1, 2, gondola); Col(w, x + dx + 1, y + dy, z + FerrisCenterZ + 1, 2, gondola);
    }
    var parkTrack = ThemeParkRideTrack.LocalSamples;
    // Every 8th track sample from index 8 gets a slate support from y+1 up to just below its
    // rounded height. Cells inside the ride's passenger clearance are skipped, and sample 0 gets
    // no support.
    for (int nextIndex = 8; nextIndex < parkTrack.Count; nextIndex += 8)
    {
      var sample = parkTrack[nextIndex]; int nextX = (int)MathF.Round(sample.X), nextY = (int)MathF.Round(sample.Y), nextZ = (int)MathF.Round(sample.Z);
      for (int fillY = 1; fillY < nextY; fillY++) if (!ThemeParkRideTrack.IntersectsPassengerClearance(nextX, fillY, nextZ)) S(w, x + nextX, y + fillY, z + nextZ, BlockType.Leisteen);
    }
    // Connects each pair of consecutive rounded samples with a face-connected gold beam, so the
    // rail has no diagonal gaps.
    for (int index = 1; index < parkTrack.Count; index++)
    {
      var previous = parkTrack[index - 1]; var next = parkTrack[index];
      int fromX = (int)MathF.Round(previous.X), fromY = (int)MathF.Round(previous.Y), fromZ = (int)MathF.Round(previous.Z);
      int nextX = (int)MathF.Round(next.X), nextY = (int)MathF.Round(next.Y), nextZ = (int)MathF.Round(next.Z);
      AttractionBeam(w, x + fromX, y + fromY, z + fromZ, x + nextX, y + nextY, z + nextZ, BlockType.Gold);
    }
    Box(w, x + 5, y + 1, z - 14, x + 12, y + 3, z - 11, BlockType.StoneBricks);
    Box(w, x + 5, y + 3, z - 14, x + 12, y + 3, z - 14, BlockType.WoolYellow);
    Box(w, x + 10, y + 1, z - 8, x + 12, y + 1, z - 8, BlockType.StoneBricks);
    Box(w, x + 10, y + 1, z - 9, x + 12, y + 2, z - 9, BlockType.StoneBricks);
    Box(w, x + 10, y + 1, z - 10, x + 12, y + 3, z - 10, BlockType.StoneBricks);
    foreach (int lift in new[] { 5, 12 }) Col(w, x + lift, y + 4, z - 14 + 1, 3, BlockType.OakLog);
    Box(w, x + 5, y + 7, z - 14 + 1, x + 12, y + 7, z - 11, BlockType.WoolBlue);
    S(w, x + 12, y + 5, z - 14 + 2, BlockType.Sign);
    // Stalls along z+17 take pink wool on the -x side and blue on the +x side. The entrance gate
    // at z+21 has copper posts 5 high, a yellow banner at y+6 and a sign above it.
    foreach (int dx in new[] { -15, -5, 6, 16 }) AttractionStall(w, x + dx, y, z + 17, dx < 0 ? BlockType.WoolPink : BlockType.WoolBlue);
    Col(w, x - 4, y + 1, z + 22 - 1, 5, BlockType.Koper); Col(w, x + 4, y + 1, z + 22 - 1, 5, BlockType.Koper);
    Box(w, x - 4, y + 5 + 1, z + 22 - 1, x + 4, y + 5 + 1, z + 22 - 1, BlockType.WoolYellow);
    S(w, x, y + 5 + 2, z + 22 - 1, BlockType.Sign);
  }
}
