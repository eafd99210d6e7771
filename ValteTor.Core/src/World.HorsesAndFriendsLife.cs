/*
 * Runs part of the town's ambient life and its rideable horses. Watchers walk to a fire post,
 * watch, cheer and walk home. Ridden horses have their speed, heading, jump and ground height
 * stepped each frame under collision checks, with per-car gait state kept in _horseGaits. The
 * friends and indy walker groups are split out of _lifeWalkers at start and re-added only while
 * their own update runs, each with its own random state swapped in and restored in a finally
 * block. Placed-set ride slots are parsed from a string and hashed into a cached signature, and
 * ride instances come from placed sets or plan buildings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
  /// <summary>
  /// Filled once by LoadRealTownSpots during static initialisation; the private setter leaves the
  /// table unchanged from outside.
  /// </summary>
  public static IReadOnlyDictionary<string, RealTownSpot[]> RealTownModelSpots { get; private set; } = LoadRealTownSpots();

  // ---- The town's ambient life: people gather at the fire post, cheer, then walk home ----

  void UpdateFireWatcher(LifeActor a, float dt)
  {
    // Flags are rebuilt every frame by whichever branch runs: bit 1 from WalkWatcher, bit 2 while
    // watching, bit 4 while cheering.
    a.Flags = 0;
    a.Wave = MathF.Max(0, a.Wave - dt);
    a.Hop = MathF.Max(0, a.Hop - dt);
    // A hidden watcher snaps home and drops to state 0, so it never resumes a half-finished walk
    // when shown again.
    if (a.Hidden)
    {
      a.At = a.WatchHome; a.Facing = a.WatchFacing; a.Watch = 0;
      return;
    }
    // WatchT is the time spent in the current state; the cheer ends on it and resets it on the way
    // to state 3.
    a.WatchT += dt;
    // State 1 walks to WatchSpot and then watches, and state 2 cheers. Every other value,
    // including 0 and 3, walks home; once home the watcher snaps there and stays at 0.
    switch (a.Watch)
    {
      case 1:
        // While still walking, break skips the facing and gesture logic for this frame.
        if (WalkWatcher(a, a.WatchSpot, dt)) break;
        if (a.Talk > 0)
        {
          a.Talk = MathF.Max(0, a.Talk - dt);
          TurnToward(a, a.LookAt, dt, 4);
          if (a.Wave > 0) a.Flags |= 2;
        }
        else
        {
          TurnToward(a, _watchFire, dt, 3);
          // The per-Index phase offset keeps watchers out of step. The sine of 0.9·t exceeds 0.9
          // about 14% of each roughly 7-second cycle, giving brief occasional bit-2 gestures.
          if (MathF.Sin(a.WatchT * 0.9f + a.Index * 1.7f) > 0.9f) a.Flags |= 2;
        }
        break;
      case 2:
        TurnToward(a, _watchFire, dt, 3);
        a.Flags |= 4;                                   // cheer with a little hop
        // |sin(2.4π·t)| repeats every 1/2.4 s, so a cheering watcher makes 2.4 hops a second, each
        // peaking 0.2 above WatchY.
        a.At.Y = a.WatchY + 0.2f * MathF.Abs(MathF.Sin(a.WatchT * MathF.PI * 2.4f));
        if (a.WatchT >= TownFireCheerSeconds)
        {
          // Y is reset exactly to WatchY so the walk home starts from the ground, not mid-hop.
          a.At.Y = a.WatchY; a.Watch = 3; a.WatchT = 0;
        }
        break;
      default:
        if (!WalkWatcher(a, a.WatchHome, dt))
        {
          a.At = a.WatchHome; a.Facing = a.WatchFacing; a.Talk = 0; a.Watch = 0;
        }
        break;
    }
  }

  // Steps a watcher toward a spot at their own pace; false once they are there.
  static bool WalkWatcher(LifeActor a, Vector3 to, float dt)
  {
    // Distance is measured on the horizontal plane only; height is blended separately.
    var delta = new Vector2(to.X - a.At.X, to.Z - a.At.Z);
    var distance = delta.Length();
    if (distance < 0.05f)
    {
      a.At = to;
      return false;
    }
    // Pace per second is 1.6 for kids, 0.9 for the old and 1.35 otherwise; Kid is tested first.
    // For example, an adult with dt 0.1 steps 0.135, capped at the remaining distance so the
    // target is never overshot.
    var step = MathF.Min(distance, (a.Info.Kid ? 1.6f : a.Info.Old ? 0.9f : 1.35f) * dt);
    var way = delta / distance;
    // Y moves by the same fraction, step/distance, of the remaining height, so it reaches to.Y
    // exactly when the horizontal walk arrives.
    a.At = new Vector3(a.At.X + way.X * step, a.At.Y + (to.Y - a.At.Y) * step / distance, a.At.Z + way.Y * step);
    // Heading uses Atan2(X, Z), so 0 faces +Z; the turn rate of 6 per second is passed to
    // TurnAngle as dt·6.
    a.Facing = TurnAngle(a.Facing, MathF.Atan2(way.X, way.Y), dt * 6);
    a.Flags |= 1;
    // Walked accumulates distance travelled; the friends update uses it to time the walking bob.
    a.Walked += step;
    return true;
  }

  // ---- Rideable horses ----

  bool IsHorse(TownTraffic car) => IsRealTownHorse(car.Building, car.Vehicle);

  public bool IsRidingRealTownHorse(int pilot)
  {
    // The pilot and empty-traffic checks run before PilotCar is called.
    return pilot > 0 && _traffic.Count > 0 && PilotCar(pilot) is { } car && IsHorse(car);
  }

  public float RealTownHorseSaddle(int pilot)
  {
    if (PilotCar(pilot) is not { } car) return 0;
    // Height times HorseSaddleShare, clamped to 0.9–2.2; a pilot without a car gets 0.
    return Math.Clamp(car.Height * HorseSaddleShare, 0.9f, 2.2f);
  }

  HorseGait HorseGaitOf(TownTraffic car)
  {
    // Gait state is created on first use, with its ground taken from the car's current Y.
    if (!_horseGaits.TryGetValue(car, out var gait))
      _horseGaits[car] = gait = new() { Ground = car.Y };
    return gait;
  }

  public void RideRealTownHorse(int pilot, float throttle, float steering, bool trot, bool jump, float dt)
  {
    var car = PilotCar(pilot);
    // A non-finite or non-positive dt is ignored. dt is capped at 0.1 s so one long frame cannot
    // launch a big jump or move far in one call.
    if (car is null || !IsHorse(car) || !float.IsFinite(dt) || dt <= 0) return;
    RideHorse(car, throttle, steering, trot, jump, Math.Min(dt, 0.1f));
  }

  void RideHorse(TownTraffic car, float throttle, float steering, bool trot, bool jump, float dt)
  {
    // NaN or infinite inputs count as no input.
    throttle = float.IsFinite(throttle) ? Math.Clamp(throttle, -1f, 1f) : 0;
    steering = float.IsFinite(steering) ? Math.Clamp(steering, -1f, 1f) : 0;
    var gait = HorseGaitOf(car);
    // Forward speed is HorseTrot·throttle when trotting and 2.2·throttle otherwise; reverse uses
    // HorseBack·throttle.
    var target = throttle > 0 ? (trot ? HorseTrot : 2.2f) * throttle : HorseBack * throttle;
    // Acceleration is 2.2 when trotting or 2.8 otherwise while pushing the same way or nearly
    // stopped (within 0.2); braking, reversing or zero throttle uses 5.0. For example, releasing
    // throttle at speed 2.0 with dt 0.1 drops the speed to 1.5.
    var push = throttle != 0 && (Math.Sign(target) == Math.Sign(car.Speed) || Math.Abs(car.Speed) <= 0.2f)
             ? trot ? 2.2f : 2.8f
             : 5.0f;
    car.Speed = car.Speed < target ? MathF.Min(target, car.Speed + push * dt)
                                   : MathF.Max(target, car.Speed - push * dt);

    // Turn rate is 1.5 rad/s scaled from 0.55 at a standstill to 1 at speed 2.2, then cut by a
    // quarter above 2.7. That gives 0.825 at rest, 1.5 at 2.2 and 1.125 at 3.
    var arc = 1.5f * (0.55f + 0.45f * MathF.Min(1f, MathF.Abs(car.Speed) / 2.2f)) * (MathF.Abs(car.Speed) > 2.7f ? 0.75f : 1f);
    var heading = MathF.Atan2(car.Forward.X, car.Forward.Y) + steering * arc * dt;
    var turned = new Vector2(MathF.Sin(heading), MathF.Cos(heading));
    // The new heading is kept only if the body fits at the current centre, or if HorseEasesOut
    // accepts it. Otherwise the facing is unchanged while movement continues below.
    if (!HorseBlocked(car, car.Centre, turned, gait.Ground + gait.Hop) || HorseEasesOut(car, gait, car.Centre, turned, gait.Ground + gait.Hop))
      car.Forward = turned;

    // Leaving the ground needs an upward velocity; gravity brings the horse back down.
    if (jump && gait.Hop <= 0 && gait.Rise <= 0)
      gait.Rise = HorseJump;
    // This is simple ballistic integration: a jump starts only when on the ground and not rising,
    // and landing clamps Hop and Rise back to zero.
    if (gait.Rise != 0 || gait.Hop > 0)
    {
      gait.Hop += gait.Rise * dt;
      gait.Rise -= HorseGravity * dt;
      if (gait.Hop <= 0) { gait.Hop = 0; gait.Rise = 0; }
    }

    // Move at most a quarter stud between checks, so a fast step cannot skip a thin rail.
    var step = car.Speed * dt;
    // For example, speed 4 with dt 0.1 gives step 0.4, split into 2 parts of 0.2.
    var parts = Math.Max(1, (int)MathF.Ceiling(MathF.Abs(step) / 0.25f));
    for (var i = 0; i < parts && MathF.Abs(step) > 1e-5f; i++)
    {
      var next = car.Centre + car.Forward * (step / parts);
      // Each substep needs ground under the next centre, searched from the last ground height, and
      // room at that ground plus the hop. Ground is updated per substep so steps and slopes are
      // followed.
      if (!TryHorseGround(next, gait.Ground, out var ground)
          || HorseBlocked(car, next, car.Forward, ground + gait.Hop) && !HorseEasesOut(car, gait, next, car.Forward, ground + gait.Hop))
      {
        // A wall or a missing floor stops the horse.
        car.Speed = 0;
        // Substeps already taken are kept; only the rest of the move is dropped.
        break;
      }
      car.Centre = next;
      gait.Ground = ground;
    }

    var gallop = MathF.Abs(car.Speed);
    // Stride frequency in Hz rises with speed: 0.55 at rest, about 1.34 at 2.2.
    var hz = 0.55f + 0.36f * gallop;
    // Target stride amplitude is 0 in the air or below 0.05 speed, otherwise 0.12 + 0.07·speed
    // capped at 0.5; for example, 0.274 at 2.2.
    var swing = gait.Hop > 0 || gallop < 0.05f ? 0f : MathF.Min(0.5f, 0.12f + 0.07f * gallop);
    gait.Swing += (swing - gait.Swing) * MathF.Min(1f, dt * 6f);   // a jump flattens the stride; landing re-blends it.
    // The phase only advances while there is a visible stride, wrapped to one turn. It resets to 0
    // so the next stride starts from a fixed pose.
    if (gait.Swing > 0.005f) gait.Phase = (gait.Phase + dt * hz * MathF.PI * 2f) % (MathF.PI * 2f);
    else gait.Phase = 0;
    // Bob height is 0.03, plus up to 0.09 more as speed goes from 2.6 to 4.6, faded in by the
    // stride. At speed 3.6 with full swing the peak is 0.075.
    var gallopBob = MathF.Abs(MathF.Sin(gait.Phase)) * (0.03f + 0.09f * Math.Clamp((gallop - 2.6f) / 2f, 0, 1f)) * MathF.Min(1f, gait.Swing * 4f);
    // Distance carries the signed stride offset, Swing·sin(Phase), which stays within ±Swing.
    car.Distance = gait.Swing * MathF.Sin(gait.Phase);
    car.Y = gait.Ground + gait.Hop + gallopBob;
    // Every ride call publishes the cars and bumps the revision, even if nothing moved.
    PublishCars();
    RealTownTrafficRevision++;
  }

  // One short ray down from above a step's height: the nearer hit of blocks and parts is the
  // ground; nothing below means no footing.
  bool TryHorseGround(Vector2 centre, float y, out float ground)
  {
    // On a miss, ground keeps the caller's height.
    ground = y;
    // Starting HorseStep + 0.1 above the current ground lets the ray find a step up to HorseStep
    // high. The 4.75 length limits how far down a floor can be found.
    var origin = new Vector3(centre.X, y + HorseStep + 0.1f, centre.Y);
    const float length = 4.75f;
    var best = float.MaxValue;
    var block = RaycastRealTown(origin, -Vector3.UnitY, length);
    if (block.Hit) best = block.Distance;
    if (PartWorld is not null)
    {
      var part = PartWorld.Raycast(origin, -Vector3.UnitY, length);
      // The ray points straight down, so a part hit's distance is the drop from origin.Y to the
      // hit point.
      if (part.Hit) best = MathF.Min(best, origin.Y - part.Point.Y);
    }
    // No hit from either source means no footing; the ride loop then stops the horse.
    if (best == float.MaxValue) return false;
    ground = origin.Y - best;
    return true;
  }

  bool HorseBlocked(TownTraffic car, Vector2 centre, Vector2 forward, float y)
  {
    // side is forward rotated a quarter turn in the plane.
    var side = new Vector2(forward.Y, -forward.X);
    var halfWidth = MathF.Min(car.HalfWidth, 0.9f);
    // A long body is tested as a row of boxes along its length.
    var steps = Math.Max(1, (int)MathF.Ceiling(car.HalfLength / MathF.Max(0.4f, halfWidth)));
    var stepSize = car.HalfLength / steps;
    for (var i = 0; i < steps; i++)
    {
      // Anchors sit at the centres of equal segments running from the tail to the nose.
      var anchor = centre + forward * (-car.HalfLength + (2 * i + 1) * stepSize);
      // These are the half extents of the axis-aligned box around the rotated segment, found by
      // projecting its half length and half width on each axis.
      var horizontal = MathF.Abs(forward.X) * stepSize + MathF.Abs(side.X) * halfWidth;
      var across = MathF.Abs(forward.Y) * stepSize + MathF.Abs(side.Y) * halfWidth;
      // The box is shrunk by 0.05 at each side. Its floor sits HorseStep above the hooves, so
      // anything lower can be stepped over; its top is at least 1.55 above the hooves.
      var min = new Vector3(anchor.X - horizontal + 0.05f, y + HorseStep, anchor.Y - across + 0.05f);
      var max = new Vector3(anchor.X + horizontal - 0.05f, y + MathF.Max(1.55f, car.Height), anchor.Y + across - 0.05f);
      if (OverlapsRealTownStatic(min, max) || OverlapsTownDriveParts(min, max)) return true;
    }
    foreach (var other in _traffic)
    {
      // The horse itself, boats and traffic whose Air is at or above zero are not tested.
      if (ReferenceEquals(other, car) || other.Air >= 0 || other.Boat) continue;
      // Other traffic is compared by footprint rectangles only, regardless of height.
      if (RectsOverlap(centre, forward, car.HalfLength, halfWidth, other.Centre, other.Forward,
                       other.HalfLength, other.HalfWidth)) return true;
    }
    return false;
  }

  bool HorseEasesOut(TownTraffic car, HorseGait gait, Vector2 centre, Vector2 forward, float y)
  {
    // This uses the same width cap, step and height as HorseBlocked, comparing the horse's current
    // pose with the proposed one.
    return EasesOut(car, MathF.Min(car.HalfWidth, 0.9f), HorseStep, MathF.Max(1.55f, car.Height),
                    true, car.Centre, car.Forward, y, centre, forward, y);
  }

  // After a minute with nobody within 30 studs a horse returns to its home spot.
  void ReturnHorseHome(TownTraffic car, float dt, ReadOnlySpan<Vector3> people)
  {
    // Anyone within 30 (squared distance 900) resets the idle timer.
    foreach (var p in people)
      if (Vector2.DistanceSquared(new Vector2(p.X, p.Z), car.Centre) < 30 * 30f)
      { car.Idle = 0; return; }
    car.Idle += dt;
    // The horse returns only once idle reaches HorseHomeSeconds and its model still lists a
    // vehicle at this index.
    if (car.Idle < HorseHomeSeconds || RealTownTrafficVehicles is null
        || !RealTownTrafficVehicles.TryGetValue(BrickRealTownPlan.Buildings[car.Building].Model, out var modelVehicles)
        || car.Vehicle >= modelVehicles.Length)
      return;
    var (centre, forward, ground) = RealTownVehicleHome(car.Building, modelVehicles[car.Vehicle]);
    car.Centre = centre; car.Forward = forward; car.Y = ground;
    car.Speed = 0; car.Distance = 0; car.Idle = 0;
    // The gait is cleared so the horse stands still on its home ground with no hop or stride.
    var gaitHome = HorseGaitOf(car); gaitHome.Ground = ground; gaitHome.Hop = gaitHome.Rise = gaitHome.Swing = gaitHome.Phase = 0;
    PublishCars(); RealTownTrafficRevision++;
  }

  // A foot either side of the saddle, or before or behind it. Nowhere safe is a calm refusal;
  // the rider stays in the saddle.
  bool DismountHorse(TownTraffic car, Vector3 half, out Vector3 feet, out string message)
  {
    // message stays empty on success.
    feet = default; message = "";
    var gait = HorseGaitOf(car);
    // A horse moving faster than 0.8, or in the air, refuses the dismount with a message.
    if (MathF.Abs(car.Speed) > 0.8f || gait.Hop > 0)
    { message = "Laat het paard eerst stilstaan (S), dan kun je afstappen."; return false; }
    var side = new Vector2(car.Forward.Y, -car.Forward.X);
    // Spots are tried in order: -side then +side at half width plus 0.6, then behind and ahead at
    // half length plus 0.7. The first clear one wins.
    foreach (var away in new[] { -side * (car.HalfWidth + 0.6f), side * (car.HalfWidth + 0.6f),
                                 -car.Forward * (car.HalfLength + 0.7f), car.Forward * (car.HalfLength + 0.7f) })
    {
      var spot = car.Centre + away;
      if (TrySafeTownExit(new Vector3(spot.X, gait.Ground, spot.Y), 1.4f, 1.5f, half, out var clear, 1.2f))
      {
        // Only a successful dismount clears the pilot and settles the horse on its ground.
        feet = clear; car.Pilot = 0; car.Speed = 0; car.Idle = 0; car.Distance = 0;
        car.Y = gait.Ground; gait.Swing = 0; gait.Phase = 0;
        PublishCars(); RealTownTrafficRevision++;
        return true;
      }
    }
    // All four spots failed; the rider stays on.
    message = "Hier is geen plek om af te stappen. Loop een stukje verder.";
    return false;
  }

  // Every people lane's stroke, the ordinary town's and each opt-in story's.
  public static IEnumerable<Vector2[]> LifeLanePaths => LifeLaneLinesAll.Select(lane => lane.Item5);

  /// <summary>
  /// The stretches of a lane people walk: each leg of the path (plan coordinates, closed when
  /// wrap) sampled every metre in world space, cut wherever the sample is wet, as straight world
  /// segments at ground level.
  /// </summary>
  public static IEnumerable<(Vector3 Start, Vector3 End)> LivedLaneSegments(Vector2[] path, bool wrap, Func<Vector3, bool> wet)
  {
    // Fewer than two points give no legs; wrap adds the closing leg from the last point back to
    // the first.
    int legs = path.Length < 2 ? 0 : wrap ? path.Length : path.Length - 1;
    for (int leg = 0; leg < legs; leg++)
    {
      Vector2 a = path[leg], b = path[(leg + 1) % path.Length];
      // Samples follow ceil(length), so a 3.4-long leg gets 4 steps and 5 samples. The shared end
      // of adjacent legs is sampled by both.
      int steps = Math.Max(1, (int)MathF.Ceiling(Vector2.Distance(a, b)));
      Vector3? start = null, last = null;
      for (int s = 0; s <= steps; s++)
      {
        var at = Vector2.Lerp(a, b, s / (float)steps);
        // Plan points are shifted by the plan origin and set at GroundY.
        var point = new Vector3(at.X + BrickRealTownPlan.OriginX, BrickRealTownPlan.GroundY, at.Y + BrickRealTownPlan.OriginZ);
        if (wet(point))
        {
          // A dry run ends at its last dry sample; a run of one sample (from equals to) gives no
          // segment.
          if (start is { } from && last is { } to && from != to) yield return (from, to);
          start = last = null;
          continue;
        }
        start ??= point;
        last = point;
      }
      // Each leg flushes its own last run, so segments never join across legs.
      if (start is { } first && last is { } end && first != end) yield return (first, end);
    }
  }

  static IEnumerable<(string Job, bool Loop, float Deck, float Reach, Vector2[] Stroke)> LifeLaneLinesWithFriends
  {
    get
    {
      // Order matters to callers that enumerate lanes: ordinary lanes first, then each story's
      // lanes in this fixed order.
      foreach (var line in LaneLines) yield return line;
      foreach (var line in BrickRealTownPlan.FriendsLaneLines) yield return line;
      foreach (var line in BrickRealTownPlan.FriendsExtraLaneLines) yield return line;
      foreach (var line in BrickRealTownPlan.ToverLaneLines) yield return line;
      foreach (var line in BrickRealTownPlan.NinjagoLaneLines) yield return line;
      foreach (var line in BrickRealTownPlan.StrandLaneLines) yield return line;
      foreach (var line in BrickRealTownPlan.MoonLaneLines) yield return line;
    }
  }

  static IEnumerable<(string Job, bool Loop, float Deck, float Reach, Vector2[] Stroke)> LifeLaneLinesAll
  {
    get
    {
      foreach (var line in LifeLaneLinesWithFriends) yield return line;
      // Indy lanes come after all the others; LifeLanePaths uses this full list.
      foreach (var line in BrickRealTownPlan.IndyLaneLines) yield return line;
    }
  }

  static bool IsIndy(LifeActor a) => a.Info.Job.StartsWith("indy-", StringComparison.Ordinal);

  static bool IsFriend(LifeActor a) => a.Info.Job.StartsWith("vriend-", StringComparison.Ordinal);
  /// <summary>
  /// This is the goal state whose Model is one past the last ordinary street-life goal model.
  /// </summary>
  static bool FriendsGoal(LifeGoalState state) => state.Model == BrickRealTownPlan.StreetLifeGoalModels.Length;

  void SwapFriendsRandom()
  {
    (_friendsRandom, _lifeRandom) = (_lifeRandom, _friendsRandom);
  }
  void PlaceFriendsLifeAtStart()
  {
    // Reactivation to the same instant must leave the same seed-driven initial walk story.
    _friendsWalkers.Clear();
    // Friend walkers are moved out of the ordinary walker list so the ordinary update skips them.
    foreach (var actor in _lifeWalkers) if (IsFriend(actor)) _friendsWalkers.Add(actor);
    _lifeWalkers.RemoveAll(IsFriend);
    // A seed derived from Seed keeps the friends' random sequence separate from the ordinary one
    // but repeatable for the same Seed.
    _friendsRandom = unchecked((uint)(0x85EBCA6B ^ Seed));
    foreach (var actor in _life)
    {
      if (!IsFriend(actor)) continue;
      // Bikes run at 3 + 0.6·LifeHash and tag at 2.1 + 0.6·LifeHash; skate and pony have fixed
      // speeds. Any other job gets 0 and is skipped.
      var speed = actor.Info.Job switch { "vriend-fiets" => 3 + .6f * LifeHash(actor.Index * 5 + 1),
        "vriend-skate" => 2.3f, "vriend-pony" => 1.25f,
        "vriend-tikkertje" => 2.1f + .6f * LifeHash(actor.Index * 5 + 2), _ => 0f };
      if (speed <= 0) continue;
      actor.Speed = speed; actor.Stroll = float.MaxValue;
      // Walkers on looping lanes always start with Dir 1.
      if (actor.Lane is { Loop: true }) actor.Dir = 1;
    }
    // This offsets the start within the 26-second song cycle.
    _friendsSong = 26f * LifeHash(Seed);
  }
  void UpdateFriendsLife(float dt, ReadOnlySpan<TownLifePerson> people)
  {
    // Friends are appended at the end, so RemoveRange from the saved count removes exactly them,
    // even if UpdateWalker throws.
    var storedRandom = _lifeRandom; var walkers = _lifeWalkers.Count;
    _lifeRandom = _friendsRandom; _lifeWalkers.AddRange(_friendsWalkers);
    try
    {
      foreach (var walker in _friendsWalkers) UpdateWalker(walker, dt, people);
    }
    finally
    {
      _lifeWalkers.RemoveRange(walkers, _lifeWalkers.Count - walkers);
      // The advanced random state is kept for the friends and the ordinary state is restored.
      _friendsRandom = _lifeRandom; _lifeRandom = storedRandom;
    }

    // In each 26-second cycle the singer sings during the first 11 seconds, or at any time while
    // Dance is above zero.
    _friendsSong = (_friendsSong + dt) % 26f;
    var singer = _lifeFixed.FirstOrDefault(a => a.Info.Job == "vriend-zingen");
    var singing = singer is { Hidden: false } && (_friendsSong < 11 || singer.Dance > 0);
    foreach (var actor in _life)
    {
      if (actor.Hidden || !IsFriend(actor)) continue;
      switch (actor.Info.Job)
      {
        // Riders never show the walking flag.
        case "vriend-fiets" or "vriend-skate" or "vriend-pony": actor.Flags &= ~1; break;
        case "vriend-zingen":
          if (actor.Talk <= 0 && singing)
            actor.Flags |= _friendsSong > 9 && actor.Dance <= 0 ? 2 : 4;   // warm-up, then sing the song
          break;
        case "vriend-dansen":
          if (actor.Talk <= 0 && singing) actor.Flags |= 4;                // dance along while the song plays
          break;
        case "vriend-cafe":
          if (actor.Talk > 0) break;
          // The café guest faces the seat's opposite direction, swaying ±0.3 rad.
          actor.Facing = actor.Info.Facing + MathF.PI + 0.3f * MathF.Sin(_lifeClock * 0.3f + actor.Index * 1.7f);
          // The sine exceeds 0.94 about 11% of each cycle.
          if (MathF.Sin(0.45f * _lifeClock + actor.Index * 2.3f) > 0.94f) actor.Flags |= 2;   // a sip
          break;
        default:
          // Walking adults not watching get a 0.05 bob, one per 0.7 of distance walked.
          if (actor.Info.Role is TownLifeRole.Walker && !actor.Info.Kid && !actor.Info.Old && (actor.Flags & 1) != 0 && actor.Watch == 0)
            actor.At.Y += .05f * MathF.Abs(MathF.Sin(actor.Walked * MathF.PI / 0.7f));
          break;
      }
      if (actor.Info.Role == TownLifeRole.Sitter && actor.Info.Job != "vriend-cafe")
      {
        // Sitters other than café guests turn back toward the seat at rate 2 once talk ends.
        var seat = actor.Info.Facing + MathF.PI;
        if (actor.Talk > 0) TurnToward(actor, actor.LookAt, dt, 4);
        else actor.Facing = TurnAngle(actor.Facing, seat, dt * 2);
      }
    }
  }

  public int StartFriendsConcert(float seconds)
  {
    // Everyone close by joins the singer's performance instead of waiting elsewhere.
    EnsureRealTownLife();
    // Returns 0 when the singer is missing or hidden; otherwise returns how many actors joined.
    var singer = _lifeFixed.Find(a => a.Info.Job == "vriend-zingen");
    if (singer is not { Hidden: false }) return 0;
    // Resetting the song clock starts the song from the beginning.
    singer.Dance = seconds; _friendsSong = 0;
    var joined = 0;
    foreach (var actor in _life)
    {
      // Only walkers, watchers and balloon sellers join; riders on bikes, skates or ponies are
      // excluded.
      if (actor == singer || actor.Hidden ||
          actor.Info.Role is not (TownLifeRole.Walker or TownLifeRole.Watcher or TownLifeRole.BalloonSeller) ||
          actor.Info.Job is "vriend-fiets" or "vriend-skate" or "vriend-pony") continue;
      // Only actors within 15 of the singer join.
      if (Vector3.DistanceSquared(actor.At, singer.At) > 15f * 15f) continue;
      actor.Dance = seconds; actor.LookAt = singer.At; actor.Talk = 0;
      joined++;
    }
    return joined;
  }

  public bool FriendsSinging
  {
    get
    {
      EnsureRealTownLife();
      var singer = _lifeFixed.Find(a => a.Info.Job == "vriend-zingen");
      // This is the same singing test that UpdateFriendsLife uses.
      return singer is not null && !singer.Hidden && (_friendsSong < 11 || singer.Dance > 0);
    }
  }

  public bool IsRealTownHorse(int building, int vehicle)
  {
    var plan = BrickRealTownPlan.Buildings;
    // Any unknown roster, building or vehicle index gives false instead of throwing.
    if (RealTownTrafficVehicles is not { } roster || building < 0 || building >= plan.Length ||
        !roster.TryGetValue(plan[building].Model, out var vehicles) ||
        vehicle < 0 || vehicle >= vehicles.Length) return false;
    // A horse is a roster vehicle whose Kind equals 7.
    return vehicles[vehicle].Kind == 7;
  }
  void PlaceIndyLifeAtStart()
  {
    _indyWalkers.Clear();
    foreach (var a in _lifeWalkers) if (IsIndy(a)) _indyWalkers.Add(a);
    // Indy walkers are split off just like the friends, with their own seed.
    _lifeWalkers.RemoveAll(IsIndy);
    _indyRandom = unchecked((uint)(0x27D4EB2F ^ Seed));
    // A guard's shift follows the shared daylight clock.
    foreach (var a in _life)
      if (IsIndy(a)) { a.Wake = .22f + .04f * LifeHash(a.Index * 7 + 3); a.Bed = .86f + .06f * LifeHash(a.Index * 7 + 4); }
  }

  void UpdateIndyLife(float dt, ReadOnlySpan<TownLifePerson> people)
  {
    // The random-state swap is skipped when there are no indy walkers.
    if (_indyWalkers.Count > 0)
    {
      var storedRandom = _lifeRandom; var walkers = _lifeWalkers.Count;
      _lifeRandom = _indyRandom; _lifeWalkers.AddRange(_indyWalkers);
      try { foreach (var walker in _indyWalkers) UpdateWalker(walker, dt, people); }
      finally
      {
        _lifeWalkers.RemoveRange(walkers, _lifeWalkers.Count - walkers);
        _indyRandom = _lifeRandom; _lifeRandom = storedRandom;
      }
    }

    foreach (var actor in _lifeFixed)
    {
      if (actor.Hidden || !IsIndy(actor)) continue;
      var idle = actor.Info.Facing + MathF.PI;
      if (actor.Talk > 0) TurnToward(actor, actor.LookAt, dt, 4);
      else actor.Facing = TurnAngle(actor.Facing, idle, dt * 2);
      // Bridge and pilot actors gesture briefly, about 12% of each sine cycle.
      if (actor.Talk <= 0 && actor.Info.Job is "indy-brug" or "indy-piloot" &&
          MathF.Sin(0.4f * _lifeClock + actor.Index * 1.9f) > 0.93f) actor.Flags |= 2;
    }
  }

  // ---- Placed sets may run their own rides ----

  public bool PlacedSetRides => _rideSlots.Length != 0;

  /// <summary>
  /// Rides are active when a part world exists and either the layout version is at least 9 or a
  /// custom landscape has ride slots.
  /// </summary>
  public bool RealTownRidesActive => PartWorld is not null && (PartsLayoutVersion >= 9 || CustomLandscape && PlacedSetRides);

  public bool PlacedSetRunsRides(int slot)
  {
    // Ranges include both ends.
    foreach (var (from, to) in _rideSlots)
      if (slot >= from && slot <= to) return true;
    return false;
  }

  // Slot ranges as "from-to,from-to"; anything malformed clears the whole list.
  public string PlacedSetRideSlots
  {
    // With no ranges the getter returns null; otherwise the string round-trips through the setter.
    get => _rideSlots.Length != 0
      ? string.Join(",", Array.ConvertAll(_rideSlots, r => r.Item1.ToString() + "-" + r.Item2.ToString()))
      : null;
    set
    {
      var slots = new List<(int From, int To)>();
      // Null, empty or over-256-character input leaves the list empty.
      if (!string.IsNullOrEmpty(value) && value.Length <= 256)
      {
        foreach (var range in value.Split(','))
        {
          var ends = range.Split('-');
          // Each part must be two plain unsigned integers with from ≤ to < 4096, and the count is
          // capped at 16.
          if (ends.Length != 2
              || !int.TryParse(ends[0], NumberStyles.None, CultureInfo.InvariantCulture, out var from)
              || !int.TryParse(ends[1], NumberStyles.None, CultureInfo.InvariantCulture, out var to)
              || from > to || to >= 4096 || slots.Count >= 16)
          {
            // One bad range empties the whole list: "3-5,9-2" gives nothing. NumberStyles.None
            // also rejects signs and spaces.
            slots.Clear();
            break;
          }
          slots.Add((from, to));
        }
      }
      // Each set installs a new array; TownRideSignature notices the new reference.
      _rideSlots = slots.ToArray();
    }
  }

  // Placed-set ride keys are folded into the renderer's range just after the real town's.
  public static int RideKeyForRenderer(int key)
  {
    // The building is key >> 6; the low six bits are the pose.
    var building = key >> 6;
    // Keys outside the placed-set range pass through unchanged.
    if (building < PlacedTownSetBase || building >= PlacedTownSetBase + MaximumPlacedTownSets) return key;
    // Placed-set buildings are numbered after the first 4096 renderer slots; the low six bits of
    // the key are the pose within the building. For example, building PlacedTownSetBase + 2 with
    // pose 5 maps to (4096 + 2) * 64 + 5.
    return (PlacedRideRendererBase + building - PlacedTownSetBase) * 64 + (key & 63);
  }

  internal string TownModelOf(int building)
  {
    if (IsPlacedTownSetBuilding(building))
    {
      // A missing set, an unparsable model or a mirrored recipe gives null.
      if (!_placedTownSets.TryGetValue(building - PlacedTownSetBase, out var set)
          || !CityModelVariants.TryParse(set.Model, out var recipe) || recipe.Mirrored)
        return null;
      return recipe.Source;
    }
    var plan = BrickRealTownPlan.Buildings;
    // Plan buildings have no model in a custom landscape.
    if (building < 0 || building >= plan.Length || CustomLandscape) return null;
    return plan[building].Model;
  }

  internal IEnumerable<TownInstance> TownRideInstances()
  {
    if (CustomLandscape)
    {
      // In a custom landscape only non-mirrored placed sets in ride slots are listed, with
      // QuarterTurns masked to 0–3.
      if (!PlacedSetRides) yield break;
      foreach (var set in _placedTownSets.Values)
        if (PlacedSetRunsRides(set.Slot) && CityModelVariants.TryParse(set.Model, out var recipe) && !recipe.Mirrored)
          yield return new TownInstance(set.Building, recipe.Source, set.Position, set.QuarterTurns & 3);
      yield break;
    }
    // Plan buildings are listed only from layout version 9.
    if (PartsLayoutVersion < 9) yield break;
    var plan = BrickRealTownPlan.Buildings;
    for (var i = 0; i < plan.Length; i++)
      yield return new TownInstance(i, plan[i].Model, BrickRealTownPlan.WorldPosition(plan[i]), plan[i].QuarterTurns);
  }

  // A fingerprint of the placed sets that run rides; zero means none, any other value is odd.
  int TownRideSignature()
  {
    if (!CustomLandscape || !PlacedSetRides) return 0;
    var rides = RealTownModelRides;
    if (rides is null) return 0;
    // The cached value is reused while the set revision, install and ride-slot array reference are
    // all unchanged.
    if (_signatureRevision == PlacedTownSetRevision && _signatureInstall == _townInstall && _signatureSlots == _rideSlots)
      return _signatureValue;
    var hash = new HashCode();
    var count = 0;
    foreach (var set in _placedTownSets.Values)
    {
      // Only sets whose source model has rides affect the hash.
      if (!PlacedSetRunsRides(set.Slot) || !CityModelVariants.TryParse(set.Model, out var recipe)
          || recipe.Mirrored || !rides.ContainsKey(recipe.Source)) continue;
      hash.Add(set.Slot);
      hash.Add(recipe.Source, StringComparer.Ordinal);
      hash.Add(set.Position.X);
      hash.Add(set.Position.Y);
      hash.Add(set.Position.Z);
      hash.Add(set.QuarterTurns);
      count++;
    }
    // OR-ing with 1 makes every real signature odd and so never 0, which means no rides; for
    // example, a hash of 8 becomes 9.
    _signatureValue = count == 0 ? 0 : hash.ToHashCode() | 1;
    _signatureRevision = PlacedTownSetRevision;
    _signatureInstall = _townInstall;
    _signatureSlots = _rideSlots;
    return _signatureValue;
  }
}
