using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace ValteTor.Core;
public sealed partial class World : IBlockSink
{
  private void EnsureRealTownSpots()
  {
    // The build is keyed on the install counter, so installing a new table forces a rebuild on the
    // next query, even one with identical spots. Nothing else clears the cache.
    if (_townSpotsBuiltFor == _townInstall)
      return;   // nothing installed since we last read it
    // The counter is recorded before any early return, so a town without spots or without a part
    // world is not re-read on every query until the next install.
    _townSpotsBuiltFor = _townInstall;
    _townSpots.Clear();
    _townSpotCells.Clear();
    // The flag is cleared before the lists are rebuilt, so an early return below leaves the
    // queries walking the whole list and never reading stale cells.
    _townSpotsIndexed = false;
    var spots = EnrichImportedSetSpots(RealTownModelSpots);
    // Spots are only placed for layout version 9 or later. An older layout keeps an empty spot
    // list rather than spots at shifted positions.
    if (spots is null || PartWorld is null || PartsLayoutVersion < 9)
      return;
    var buildings = BrickRealTownPlan.Buildings;
    for (int i = 0; i < buildings.Length; i++)
      if (spots.TryGetValue(buildings[i].Model, out var buildingSpots))
      {
        var offset = BrickRealTownPlan.WorldPosition(buildings[i]);
        int turns = buildings[i].QuarterTurns;
        foreach (var spot in buildingSpots)
          _townSpots.Add(new TownSpot(i, spot.Kind, spot.Text,
            BrickPartPlacement.Rotate(spot.At, turns) + offset,
            BrickPartPlacement.Rotate(spot.Facing, turns)));
      }
    // Spots never change between installs, so bucket them by 8-stud cell for the
    // queries below.  A spot past the map's reach leaves the index off, and the
    // queries walk the whole list instead.
    var cells = new Dictionary<long, List<int>>();
    for (int i = 0; i < _townSpots.Count; i++)
    {
      var p = _townSpots[i].At;
      // The negated comparison also catches NaN. The 1e8 bound keeps floor(p / 8) well inside int
      // range before the cast.
      if (!(MathF.Abs(p.X) < 1e8f) || !(MathF.Abs(p.Z) < 1e8f))
        return;     // no index -- the queries walk the whole list
      // Floor rather than truncation, so -0.5 falls in cell -1 and not cell 0. Cell 0 covers 0 up
      // to 8 studs.
      long key = SpotCellKey((int)MathF.Floor(p.X / 8f), (int)MathF.Floor(p.Z / 8f));
      if (!cells.TryGetValue(key, out var list))
        cells[key] = list = [];
      list.Add(i);
    }
    foreach (var (key, list) in cells)
      _townSpotCells[key] = list.ToArray();
    _townSpotsIndexed = true;
  }

  /// <summary>
  /// Every scenery spot of the installed town -- bench, seat, sign, fountain, bounce,
  /// lift.  The building's quarter turn is folded in, so a rotated building's spots
  /// stay where its parts are.
  /// </summary>
  public IReadOnlyList<TownSpot> RealTownSpots
  {
    get { EnsureRealTownSpots(); return _townSpots; }
  }

  /// <summary>
  /// Where a talker stands for this spot: a step in front of a sign, a little in front
  /// of a seat or bench, and on the spot's own point for anything else.
  /// </summary>
  public static Vector3 TownSpotStand(in TownSpot spot)
  {
    var front = new Vector3(spot.Facing.X, 0, spot.Facing.Z);
    front = front.LengthSquared() > 1e-4f ? Vector3.Normalize(front) : Vector3.Zero;
    return spot.Kind switch
    {
      "sign" => spot.At + front * 1.4f,
      "seat" or "bench" => spot.At + front * 0.7f,
      _ => spot.At,
    };
  }

  /// <summary>
  /// The nearest spot the predicate wants, within its kind's reach of the feet and at
  /// about their height, as an index into <see cref="RealTownSpots"/>.
  /// </summary>
  public bool TryFindRealTownSpot(Vector3 feet, Func<TownSpot, bool> wanted, out int index)
  {
    EnsureRealTownSpots();
    index = -1;
    float best = float.MaxValue;
    // The spots in the cells around the feet, when the index is built.
    var near = _townSpotNear;
    near.Clear();
    // Feet that are not finite or lie far out cannot be turned into a cell, so they fall back to
    // the full walk, as an unindexed table does.
    bool walk = !_townSpotsIndexed || !(MathF.Abs(feet.X) < 1e8f) || !(MathF.Abs(feet.Z) < 1e8f);
    if (!walk)
    {
      // The radius must cover the largest reach below (fountain, 4.5) or near spots would be
      // missed. Raise it whenever a reach grows.
      const float r = 6f;   // widest reach asked below plus a step of margin
      // With r = 6 and feet at x = 10, this visits cells floor(4 / 8) = 0 to floor(16 / 8) = 2,
      // three columns.
      int x0 = (int)MathF.Floor((feet.X - r) / 8f), x1 = (int)MathF.Floor((feet.X + r) / 8f);
      int z0 = (int)MathF.Floor((feet.Z - r) / 8f), z1 = (int)MathF.Floor((feet.Z + r) / 8f);
      for (int cx = x0; cx <= x1; cx++)
        for (int cz = z0; cz <= z1; cz++)
          if (_townSpotCells.TryGetValue(SpotCellKey(cx, cz), out var list))
            near.AddRange(list);
      // Ties in distance keep the first spot met because the comparison is strict. Sorting makes
      // the indexed search pick the same spot as the full walk.
      near.Sort();   // index order = the order the full walk would visit them in
    }
    int n = walk ? _townSpots.Count : near.Count;
    for (int k = 0; k < n; k++)
    {
      int i = walk ? k : near[k];
      var spot = _townSpots[i];
      if (!wanted(spot))
        continue;
      var stand = TownSpotStand(spot);
      float d = Vector2.Distance(new(stand.X, stand.Z), new(feet.X, feet.Z));
      if (spot.Kind == "sign")   // the other side of the post serves just as well
      {
        // The stand point mirrored through the post, so a reader behind the sign still counts.
        var other = 2 * spot.At - stand;
        d = MathF.Min(d, Vector2.Distance(new(other.X, other.Z), new(feet.X, feet.Z)));
      }
      // A sign is found from up to 12 below its point to 0.5 above, so a post stands well above
      // the feet. Seats allow 1.4 of height either way and everything else 2.5.
      bool level = spot.Kind == "sign"
        ? feet.Y > spot.At.Y - 12 && feet.Y < spot.At.Y + 0.5f
        : MathF.Abs(spot.At.Y - feet.Y) < (spot.Kind == "seat" ? 1.4f : 2.5f);
      float reach = spot.Kind switch
      {
        "seat" or "bench" => 1.2f,
        "sign" => 2.6f,
        "fountain" => 4.5f,
        "bounce" => 3.5f,
        _ => 2.8f,
      };
      if (level && d < reach && d < best)
        (best, index) = (d, i);
    }
    return index >= 0;
  }

  /// <summary>What the spot table holds at an index handed out above.</summary>
  public TownSpot RealTownSpotAt(int index)
  {
    EnsureRealTownSpots();
    // No range check is made here; an index not handed out by the search may throw.
    return _townSpots[index];
  }

  /// <summary>
  /// The other lift spot of the same building, or -1 when it has none.
  /// </summary>
  int LiftPartner(int index)
  {
    EnsureRealTownSpots();   // the first ride may come before anything asked the town

    // Only a lift of the same building counts, however close another building's lift stands.
    var spot = _townSpots[index];
    // Returns the first other lift of the building, so a building with three or more lift spots
    // always pairs with the lowest-indexed one.
    for (int i = 0; i < _townSpots.Count; i++)
      if (i != index && _townSpots[i].Building == spot.Building && _townSpots[i].Kind == "lift")
        return i;
    return -1;
  }

  /// <summary>
  /// Whether the building's other lift spot stands higher than this one.
  /// </summary>
  public bool RealTownLiftGoesUp(int index)
  {
    int partner = LiftPartner(index);
    return partner >= 0 && _townSpots[partner].At.Y > _townSpots[index].At.Y;
  }

  /// <summary>
  /// Where a ride to the building's other lift spot lands: on the ground found under
  /// it, or just above its point when there is none.
  /// </summary>
  public bool TryRealTownLiftTo(int index, out Vector3 feet, out bool up)
  {
    feet = default;
    up = false;
    int partner = LiftPartner(index);
    if (partner < 0)
      return false;
    var card = _townSpots[partner].At;
    up = card.Y > _townSpots[index].At.Y;
    // The ground is looked for from half a stud above the target lift, within 2 below it.
    bool grounded = TryTownGround(new Vector2(card.X, card.Z), card.Y + 0.5f, out float ground, 2f);
    feet = grounded
        ? new Vector3(card.X, ground + 0.02f, card.Z)
        : card + Vector3.UnitY * 0.05f;
    return true;
  }
  private bool TryFindTownSeat(Vector3 feet, out int spot)
  {
    spot = -1;
    // Only seats not sitting on a vehicle.
    if (!TryFindRealTownSpot(feet, _freeStandingSeat ??= s => ((s.Kind is "seat" or "bench")) && !SeatOnVehicle(s), out int found))
      return false;
    // A seat already taken, by a rider or at a mini station, is not free.
    if (Array.IndexOf(_townSeated, found) >= 0 || MiniStationSeatOccupied(found))
      return false;
    spot = found;
    return true;
  }

  bool SeatOnVehicle(in TownSpot seat)
  {
    // The parked vehicles of the model that carries the seat.
    var model = BrickRealTownPlan.Buildings[seat.Building].Model;
    // A model without a traffic entry, or a town without traffic, has no vehicles to sit on.
    if (RealTownTrafficVehicles?.TryGetValue(model, out var all) != true)
      return false;
    for (int i = 0; i < all.Length; i++)
    {
      // Parked vehicles only, and none that an imported crane carries.
      if (all[i] is not { Parked: true } v || ImportedCraneOf(model, i) is not null)
        continue;
      ( var at, var along, float base0) = RealTownVehicleHome(seat.Building, v);
      // The seat is projected onto the vehicle's length and width axes, so a turned vehicle is
      // measured in its own frame.
      var front = new Vector2(seat.At.X, seat.At.Z) - at;
      var across = new Vector2(-along.Y, along.X);
      // Along, across, and within the body's height, with a little margin.
      if (MathF.Abs(Vector2.Dot(front, along)) <= v.Size.X / 2 + 0.2f
        && MathF.Abs(Vector2.Dot(front, across)) <= v.Size.Z / 2 + 0.2f
        && seat.At.Y > base0 - 1 && seat.At.Y < base0 + v.Size.Y + 0.5f)
        return true;
    }
    return false;
  }

  bool SitOnTownSeat(int spot, int rider)
  {
    // Riders are numbered 1 to 4. Slot 0 is never written, so the table needs at least five
    // entries.
    if (rider is < 1 or > 4 || spot < 0 || spot >= _townSpots.Count || Array.IndexOf(_townSeated, spot) >= 0 || MiniStationSeatOccupied(spot))
      return false;
    _townSeated[rider] = spot;
    return true;
  }

  public bool IsOnTownSeat(int rider) => rider is >= 1 and <= 4 && _townSeated[rider] >= 0;

  /// <summary>Where a sitting rider rests, a little below the seat's own point, and
  /// which way the seat faces.</summary>
  bool TryGetTownSeat(int rider, out Vector3 seat, out Vector3 forward)
  {
    seat = forward = default;
    if (!IsOnTownSeat(rider))
      return false;
    var s = _townSpots[_townSeated[rider]];
    // The seat point marks the top of the seat; the body rests 0.55 below it.
    seat = s.At - Vector3.UnitY * 0.55f;
    forward = new Vector3(s.Facing.X, 0, s.Facing.Z);
    // A vertical or zero facing falls back to +Z.
    forward = forward.LengthSquared() > 1e-4f ? Vector3.Normalize(forward) : Vector3.UnitZ;
    return true;
  }
  bool StandUpFromTownSeat(int rider, out Vector3 feet)
  {
    feet = default;
    if (!IsOnTownSeat(rider))
      return false;
    var s = _townSpots[_townSeated[rider]];
    var stand = TownSpotStand(s);
    // Standing needs both ground at the stand point and a support surface under a 0.6 square foot.
    // Otherwise the rider stays seated.
    if (!TryTownGround(new Vector2(stand.X, stand.Z), s.At.Y + 0.5f, out float ground, 2f)
      || PartSupportHeight(new Vector2(stand.X - 0.3f, stand.Z - 0.3f),
        new Vector2(stand.X + 0.3f, stand.Z + 0.3f), ground + 0.45f, ground - 0.3f) is not { } floor)
      return false;
    var at = new Vector3(stand.X, floor + 0.02f, stand.Z);
    // Nothing may stand where the feet would go.
    var min = at + new Vector3(-0.3f, 0, -0.3f);
    var max = at + new Vector3(0.3f, 1.8f, 0.3f);
    // The box is 0.6 wide and 1.8 tall. If anything blocks it, the seat is kept and no feet are
    // returned.
    if (OverlapsPartGeometry(min, max) || IntersectsCircuitDevices(min, max))
      return false;
    feet = at;
    _townSeated[rider] = -1;
    return true;
  }

    static float LifeHash(int value)
    {
      unchecked
      {
        // Multiplication wraps inside unchecked. The result keeps 16 bits, mapped to the range 0
        // to 1 inclusive.
        uint x = (uint)(value * (int)0x9E3779B1);
        x ^= x >> 15; x *= 0x85EBCA77; x ^= x >> 13;
        return (x & 0xffff) / 65535f;
      }
    }

    /// <summary>
    /// The town's passers-by as poses, rebuilt whenever the town is reinstalled.
    /// </summary>
    public IReadOnlyList<RealTownLifePose> RealTownLife
    { get { EnsureRealTownLife(); return _lifePoses; } }
    // Bumped on every rebuild of the town's life.
    public int RealTownLifeRevision { get; private set; }
    private float LifeRandom()
    {
      // One xorshift32 stream, reseeded from the world's seed on every rebuild.
      _lifeRandom ^= _lifeRandom << 13;
      _lifeRandom ^= _lifeRandom >> 17;
      _lifeRandom ^= _lifeRandom << 5;
      // The low 24 bits over 2^24 give a value in the range 0 (inclusive) to 1 (exclusive). The
      // state must never be zero or the stream stays at zero.
      return (_lifeRandom & 0xffffff) / 16777216f;
    }

    void EnsureRealTownLife()
    {
      if (_lifeBuiltFor == _townInstall)
        return;
      _lifeBuiltFor = _townInstall;
      _life.Clear();
      _lifePoses.Clear();
      _lifeWalkers.Clear();
      _lifeDogs.Clear();
      _lifePigeons.Clear();
      _lifeDucks.Clear();
      _lifeBalloons.Clear();
      _lifeFixed.Clear();
      _lifeAgendas.Clear();
      _fireWatchers.Clear();
      _watchBurning = false;
      ClearPlay();
      _lifeLanes = null;
      _lifePigeonSpots = null;
      _lifeDuckTrail.Clear();
      _lifeHoursSettled = false;
      // The revision is bumped even when the early return below leaves no life, so readers still
      // see the emptied lists.
      RealTownLifeRevision++;
      var vehicles = RealTownTrafficVehicles;
      if (vehicles is null || PartWorld is null || PartsLayoutVersion < 9)
        return;
      // The seed is reset before any AddLife, so the same world seed and install give the same
      // town. Reordering the calls below changes every draw.
      _lifeRandom = 0x9E3779B9u ^ (uint)Seed;
      System.Action<string, TownLifeActor[]> AddLife = new TownLifeAdder { plan = BrickRealTownPlan.Buildings, vehicles = vehicles, world = this }.AddLife;
      AddLife("town-life-folk", BrickRealTownPlan.StreetLifeFolk);
      AddLife("town-life-animals", BrickRealTownPlan.StreetLifeAnimals);
      AddLife("town-life-balloons", BrickRealTownPlan.StreetLifeBalloons);
      AddLifeGoalActors(AddLife);
      AddLife("vrienden-leven", BrickRealTownPlan.FriendsLife);
      AddLife("vrienden2-leven", BrickRealTownPlan.FriendsExtraLife);
      AddLife("tover-leven", BrickRealTownPlan.ToverLife);
      AddLife("ninjago-leven", BrickRealTownPlan.NinjagoLife);
      AddLife("indy-leven", BrickRealTownPlan.IndyLife);
      AddLife("boeven-leven", BrickRealTownPlan.RobberLife);
      AddLife("strand-leven", BrickRealTownPlan.StrandLife);
      if (!TownLifeGoalsLeftOut)
        AddLife("wijk-museum-leven", BrickRealTownPlan.MuseumLife);
      AddLife("maan-leven", BrickRealTownPlan.MoonLife);
      // With no actors, nothing is placed or published.
      if (_life.Count == 0)
        return;
      PlaceLifeAtStart();
      PlaceLifeGoalsAtStart();
      PlaceFriendsLifeAtStart();
      PlaceToverLifeAtStart();
      PlaceNinjagoLifeAtStart();
      PlaceIndyLifeAtStart();
      PlaceRobbersAtStart();
      PlaceBeachLifeAtStart();
      PlaceMoonLifeAtStart();
      PlaceLifeAgendas();
      PublishLife();
    }

    void PlaceLifeAtStart()
    {
      var lanes = LifeLanes;
      foreach (var actor in _life)
      {
        int i = actor.Index;
        var info = actor.Info;
        // Wake and bed are fractions of a day. For example, a hash of 0.5 gives a wake time of
        // 0.25 and a bed time of 0.83.
        actor.Wake = 0.21f + 0.08f * LifeHash(i * 7 + 1);
        actor.Bed = 0.77f + 0.12f * LifeHash(i * 7 + 2);
        if (i % 6 == 1)
          actor.Bed = 1.2f;   // a night owl: never turns in
        switch (info.Role)
        {
          case TownLifeRole.Walker:
          {
            var choices = lanes.FindAll(l => l.Name == info.Lane && l.Runs.Length != 0);
            if (choices.Count == 0)
              choices = lanes.FindAll(l => l.Runs.Length != 0);
            if (choices.Count == 0)
            {
              actor.Hidden = true;
              break;
            }
            // The modulo guards a hash of exactly 1, which would otherwise index one past the end.
            actor.Lane = choices[(int)(LifeHash(i * 13 + 3) * choices.Count) % choices.Count];
            float total = 0;
            foreach (var (from, to) in actor.Lane.Runs)
              total += to - from;
            // Picking along the total length weights each run by its length, so longer runs draw
            // more walkers.
            float pick = LifeHash(i * 13 + 4) * total;
            actor.Run = 0;
            for (int r = 0; r < actor.Lane.Runs.Length; r++)
            {
              float length = actor.Lane.Runs[r].Item2 - actor.Lane.Runs[r].Item1;
              if (pick <= length)
              {
                actor.Run = r;
                break;
              }
              pick -= length;
            }
            var (start, end) = actor.Lane.Runs[actor.Run];
            // The halving places the start on half the chosen arc length, so walkers begin in the
            // nearer half of the run's span.
            actor.S = start + (end - start) * LifeHash(i * 13 + 5) * 0.5f;
            actor.Dir = LifeHash(i * 13 + 6) < 0.5f ? 1 : -1;
            actor.Speed = info.Job == "jogger" ? 2.6f
              : info.Old ? 0.78f + 0.12f * LifeHash(i * 5)
              : info.Kid ? 1.15f + 0.25f * LifeHash(i * 5)
              : 1f + 0.35f * LifeHash(i * 5);
            actor.Side = 0.45f;
            actor.Stroll = 12f + 25f * LifeHash(i * 13 + 7);
            PlaceWalker(actor, 0f, false);
            break;
          }
          case TownLifeRole.Sitter:
          case TownLifeRole.Musician:
          case TownLifeRole.IceCream:
          case TownLifeRole.BalloonSeller:
            // An actor's height of 0 means it stands at the square's height.
            actor.At = new Vector3(BrickRealTownPlan.OriginX + info.X, info.Y != 0f ? info.Y : SquareY, BrickRealTownPlan.OriginZ + info.Z);
            // The actor faces the opposite way to the plan's facing.
            actor.Facing = info.Facing + MathF.PI;
            if (info.Role != TownLifeRole.Sitter)
            {
              actor.Wake = 0.26f;
              actor.Bed = 0.82f;
            }
            break;
          case TownLifeRole.SlideKid:
          case TownLifeRole.SpinKid:
            actor.Wake = 0.28f;
            actor.Bed = 0.78f;
            break;
        }
      }
      // Each dog follows the walker that names it; a dog nobody walks stays out of sight.
      foreach (var walker in _lifeWalkers)
        if (walker.Info.Dog >= 0 && walker.Info.Dog < _lifeDogs.Count)
        {
          var dog = _lifeDogs[walker.Info.Dog];
          dog.Owner = walker.Index;
          dog.At = DogTarget(walker);
          dog.Facing = walker.Facing;
        }
      foreach (var dog in _lifeDogs)
        if (dog.Owner < 0)
          dog.Hidden = true;
      var spots = PigeonSpots;
      foreach (var pigeon in _lifePigeons)
      {
        if (spots.Count == 0)
        {
          pigeon.Hidden = true;
          continue;
        }
        // As with lanes, the modulo keeps a hash of 1 inside the list.
        var spot = spots[(int)(LifeHash(pigeon.Index * 17 + 1) * spots.Count) % spots.Count];
        pigeon.At = new Vector3(spot.X, SquareY, spot.Y);
        pigeon.Facing = MathF.Tau * LifeHash(pigeon.Index * 17 + 2);
        pigeon.Timer = 2f * LifeHash(pigeon.Index * 17 + 3);
      }
      if (_lifeDucks.Count > 0)
      {
        _lifeDuckS = DuckLoopLength * 0.3f;
        var mother = _lifeDucks[0];
        mother.At = DuckLoopPoint(_lifeDuckS, out mother.Facing);
        // The trail behind the mother duck, oldest point first.
        _lifeDuckTrail.Clear();
        // Points run from 12 back to the mother, every 0.15, which gives about 81 points, oldest
        // first.
        for (float back = 12f; back >= 0f; back -= 0.15f)
          _lifeDuckTrail.Add(DuckLoopPoint(_lifeDuckS - back, out _));
        PlaceDucklings();
      }
      PlacePlayAtStart();
    }

    List<LifeLane> LifeLanes => _lifeLanes ??= BuildLifeLanes();

    static Vector2[] Circle(float x, float z, float r, int n)
    {
      var points = new Vector2[n];
      for (int i = 0; i < n; i++)
      {
        float angle = i * MathF.Tau / n;
        points[i] = new Vector2(x + r * MathF.Sin(angle), z + r * MathF.Cos(angle));
      }
      return points;
    }

    /// <summary>
    /// Posts, lamps and stalls the passers-by walk around: each as a centre and a radius.
    /// </summary>
    static IEnumerable<(Vector2 At, float Radius)> LifePosts()
    {
      for (int x = -64; x <= 48; x += 16)
      {
        yield return (new Vector2(x + 0.25f, 4.75f), 0.3f);
        yield return (new Vector2(x + 8.25f, -5.25f), 0.3f);
      }
      yield return (new Vector2(52.25f, -3.75f), 0.3f);
      yield return (new Vector2(76.25f, 3.25f), 0.3f);
      yield return (new Vector2(64f, 0f), 6.05f);
      foreach (var at in new[] { new Vector2(52f, -12f), new Vector2(52f, 12f), new Vector2(76f, 12f) })
        yield return (at, 0.9f);
      for (int x = -64; x <= 190; x += 20)
        yield return (new Vector2(x + 0.25f, 44.25f), 0.3f);
      for (int x = -60; x <= 190; x += 20)
        yield return (new Vector2(x, 33f), 0.9f);
      foreach (var folk in BrickRealTownPlan.StreetLifeFolk)
        if (folk.Role is TownLifeRole.Musician or TownLifeRole.IceCream or TownLifeRole.BalloonSeller)
          yield return (new Vector2(folk.X, folk.Z), 0.9f);
    }

    static bool InBench(Vector2 p, float margin)
    {
      foreach (var c in SquareBenches)
        if (p.X > c.X - 0.5f - margin && p.X < c.X + 3.5f + margin
          && p.Y > c.Y - 1.25f - margin && p.Y < c.Y + 1.5f + margin)
          return true;
      return false;
    }

    /// <summary>
    /// Reads a spot table: for each model, its spots' kind, point, facing and text.
    /// Anything that is not a spot table gives an empty result.
    /// </summary>
    public static Dictionary<string, RealTownSpot[]> ReadRealTownSpots(Stream stream)
    {
      var result = new Dictionary<string, RealTownSpot[]>(StringComparer.Ordinal);
      // The magic number and model count take 8 bytes, so a shorter stream is no spot table.
      if (!stream.CanSeek || stream.Length - stream.Position < 8)
        return result;
      var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
      static float F(BinaryReader input)
      {
        float value = input.ReadSingle();
        if (!float.IsFinite(value))
          throw new InvalidDataException("Spot value is not finite.");
        return value;
      }
      // Strings are UTF-8 with a 16-bit length, so a string can be at most 65535 bytes long.
      static string S(BinaryReader input) => Encoding.UTF8.GetString(input.ReadBytes(input.ReadUInt16()));
      try
      {
        // A wrong magic gives an empty table. A truncated file throws EndOfStreamException from
        // the reader.
        if (reader.ReadUInt32() != 0x544F5053)
          return result;   // not a spot table
        // The checked cast throws on counts above int.MaxValue before the limit test runs.
        int models = checked((int)reader.ReadUInt32());
        if (models > 10000) throw new InvalidDataException("Too many spot models.");
        for (int modelIndex = 0; modelIndex < models; modelIndex++)
        {
          string model = S(reader);
          int count = checked((int)reader.ReadUInt32());
          if (count > 4096) throw new InvalidDataException("Too many spots.");
          var spots = new RealTownSpot[count];
          for (int spot = 0; spot < count; spot++)
          {
            string kind = S(reader);
            var at = new Vector3(F(reader), F(reader), F(reader));
            var facing = new Vector3(F(reader), F(reader), F(reader));
            string text = S(reader);
            spots[spot] = new RealTownSpot(kind, at, facing, text);
          }
          // A repeated model name replaces the earlier entry.
          result[model] = spots;
        }
        return result;
      }
      finally { reader.Dispose(); }
    }

    public static void InstallRealTownSpots(IReadOnlyDictionary<string, RealTownSpot[]> spots)
    {
      RealTownModelSpots = EnrichImportedSetSpots(spots);
      // Bumping the counter makes every world rebuild its spots on the next query.
      _townInstall++;
    }

    /// <summary>
    /// The high 32 bits hold x and the low 32 bits hold z. The uint cast keeps a negative z from
    /// sign-filling over x.
    /// </summary>
    static long SpotCellKey(int x, int z) => ((long)x << 32) | (uint)z;
}
