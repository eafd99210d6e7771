/*
 * Runs the ambient town life each update and turns every actor into a world-space pose. The life
 * covers resting folk, a pigeon flock, a mother duck with ducklings on a shoreline loop, and four
 * balloon slots. Public calls such as TalkToTownLife and PlayTownMusic set per-actor timers (Talk,
 * Wave, Dance, Hop). The update methods count those timers down and rebuild display flags from
 * them. Pigeons run a small state machine (0 standing, 1 flying, 2 pausing before take-off),
 * driven by nearby people and a shared crumb timer. AdvanceLifeGaits and PublishLife share the
 * gait fields: the first adds up walked distance from position changes, the second copies it into
 * each pose.
 */
namespace ValteTor.Core {
    public sealed partial class World {
        // ---- Town folk: resting, benches, pigeons ----

        // Folk at rest: sitters hold their bench seats, the others turn toward talkers or the fire.
        // The flags are fully derived each pass.
        private void UpdateFixedFolk(LifeActor actor, float dt) {
            // Story-owned actors are left alone: their timers do not tick and their flags keep
            // whatever the story set.
            if (actor.StoryOwned) return;
            actor.Flags = TownLifeFlags.None;
            // Each timer drops by dt and is floored at zero, so the > 0 tests below turn off
            // cleanly; Wave 0.01 with dt 0.016 becomes 0.
            actor.Wave = MathF.Max(0f, actor.Wave - dt);
            actor.Talk = MathF.Max(0f, actor.Talk - dt);
            actor.Dance = MathF.Max(0f, actor.Dance - dt);
            // Block party: the musician plays while the music lasts.
            if (actor.Info.Role == TownLifeRole.Musician && _lifeMusic > 0f) { _lifeMusic = MathF.Max(0f, _lifeMusic - dt); actor.Flags |= TownLifeFlags.Music; }
            // Waving and Dancing are set before the role checks, so sitters can wave and dance
            // while their facing stays pinned.
            if (actor.Wave > 0f) actor.Flags |= TownLifeFlags.Waving;
            if (actor.Dance > 0f) actor.Flags |= TownLifeFlags.Dancing;
            // The rest heading is the roster facing turned half a circle; Info.Facing 0 gives π.
            float restFacing = actor.Info.Facing + MathF.PI;
            // Sitters snap to the rest heading every pass and skip the talk and fire turns.
            if (actor.Info.Role == TownLifeRole.Sitter) { actor.Facing = restFacing; return; }
            // Attention: someone is talking here; faces turn toward them.
            if (actor.Talk > 0f) { TurnToward(actor, actor.LookAt, dt, 4f); return; }
            // Around the fire: turn toward the warmth.
            if (NearTownFire(actor.At, out var warm)) { TurnToward(actor, warm, dt, 3f); return; }
            // Idle folk ease back at rate 2, slower than the talk (4) and fire (3) turns.
            actor.Facing = TurnAngle(actor.Facing, restFacing, dt * 2f);
        }
        /// <summary>
        /// Lazily built world-space landing spots for scared pigeons. The grid spans local x
        /// 49.5–79.5 and z −14.5–14.5 in 0.75 m steps, giving 41 × 39 = 1599 candidates. Each
        /// candidate is wobbled and filtered, and the result is cached in _lifePigeonSpots, so
        /// every later read returns the same list.
        /// </summary>
        private System.Collections.Generic.List<System.Numerics.Vector2> PigeonSpots {
            get {
                if (_lifePigeonSpots != null) return _lifePigeonSpots;
                var spots = new System.Collections.Generic.List<System.Numerics.Vector2>();
                var posts = new System.Collections.Generic.List<(System.Numerics.Vector2 At, float Clear)>(LifePosts());
                void TryAddSpot(float tx, float tz) {
                    var w = new System.Numerics.Vector2(tx + 0.3f * MathF.Sin(tz * 3.1f), tz + 0.3f * MathF.Cos(tx * 2.3f)); // wobble keeps spots off a strict grid
                    float dCentre = System.Numerics.Vector2.Distance(w, new(64f, 0f));
                    // Drops points within 6.6 m of (64, 0), points on the ring 6.5–8.7 m out, and
                    // points near benches. For example, a point 7.0 m out gives |7.0 − 7.6| = 0.6
                    // < 1.1 and is rejected.
                    if (dCentre < 6.6f || MathF.Abs(dCentre - 7.6f) < 1.1f || InBench(w, 0.4f)) return;
                    // These two area cuts test the unwobbled grid values tx and tz, not w.
                    if (tx > 62f && tz < -10.5f) return;
                    if (tx < 50f && MathF.Abs(tz) < 5f) return;
                    // Each post needs its own Clear value plus 0.4 m of space.
                    foreach (var p in posts) if (System.Numerics.Vector2.Distance(w, p.At) < p.Clear + 0.4f) return;
                    // Filtering is done in plan-local coordinates, but the spot is stored in world
                    // coordinates.
                    spots.Add(w + new System.Numerics.Vector2(BrickRealTownPlan.OriginX, BrickRealTownPlan.OriginZ));
                }
                for (float tx = 49.5f; tx <= 79.5f; tx += 0.75f)
                    for (float tz = -14.5f; tz <= 14.5f; tz += 0.75f)
                        TryAddSpot(tx, tz);
                return _lifePigeonSpots = spots;
            }
        }
        /// <summary>
        /// Runs after the spot list exists; with no birds or no spots nothing moves. Standing birds
        /// may be startled first, then finish any ground hop, then plan a new move once their Timer
        /// runs out.
        /// </summary>
        private void UpdatePigeons(float dt, System.ReadOnlySpan<TownLifePerson> people) {
            if (_lifePigeons.Count == 0) return;
            var spots = PigeonSpots;
            if (spots.Count == 0) return;
            // The crumb timer is shared by the flock and ticks once per pass, not once per bird.
            _lifeFeedTimer = MathF.Max(0f, _lifeFeedTimer - dt);
            foreach (var pigeon in _lifePigeons) {
                pigeon.Flags = TownLifeFlags.None;
                if (pigeon.State == 2) { // short pause, then take off
                    pigeon.Timer -= dt;
                    // When the pause ends, the flight starts on a later pass using the From, To
                    // and T values StartFlight already set.
                    if (pigeon.Timer <= 0f) pigeon.State = 1;
                    continue;
                }
                if (pigeon.State == 1) {
                    pigeon.T += dt;
                    float u = MathF.Min(1f, pigeon.T / pigeon.Duration);
                    // Smoothstep easing: u = 0.25 covers 0.15625 of the way and u = 0.5 covers
                    // half, so take-off and landing are slow.
                    var at = System.Numerics.Vector3.Lerp(pigeon.From, pigeon.To, u * u * (3f - 2f * u));
                    // The added height peaks at u = 0.5; with Arc 4 the bird is 4 m above the
                    // straight line at mid-flight.
                    at.Y += pigeon.Arc * MathF.Sin(MathF.PI * u);
                    pigeon.At = at;
                    var flat = pigeon.To - pigeon.From;
                    // The bird turns only when the flight has horizontal length, since Atan2(0, 0)
                    // carries no heading.
                    if (flat.X * flat.X + flat.Z * flat.Z > 0.0001f)
                        pigeon.Facing = TurnAngle(pigeon.Facing, MathF.Atan2(flat.X, flat.Z), dt * 8f);
                    // On landing the bird snaps to To and waits 0.5 s plus one LifeRandom draw
                    // before planning again.
                    if (u >= 1f) { pigeon.State = 0; pigeon.At = pigeon.To; pigeon.Timer = 0.5f + LifeRandom(); }
                    continue;
                }
                // State 0: standing. Startle before hunger.
                bool fed = _lifeFeedTimer > 0f && System.Numerics.Vector3.DistanceSquared(pigeon.At, _lifeFeedAt) < 30f * 30f;
                foreach (var p in people) {
                    float d = System.Numerics.Vector2.Distance(new(p.Feet.X, p.Feet.Z), new(pigeon.At.X, pigeon.At.Z));
                    float speed = new System.Numerics.Vector2(p.Velocity.X, p.Velocity.Z).Length();
                    // Close or fast people on the same level scare the flock
                    if (MathF.Abs(p.Feet.Y - pigeon.At.Y) <= 3f && (d < (fed ? 0.9f : 2.3f) || (d < 4.5f && speed > 3.2f))) {
                        ScarePigeons(pigeon, p.Feet);
                        break; // ScarePigeons may have moved this one to flight
                    }
                }
                // After a scare the bird is in state 1 and its flockmates in state 2, so none of
                // them plans this pass.
                if (pigeon.State != 0) continue;
                foreach (var y in _lifeWalkers) {
                    // Only a bird with more than 0.25 s left to wait is hurried. Its zeroed Timer
                    // goes negative below, so it plans this same pass unless a hop is still
                    // running.
                    if (!y.Hidden && System.Numerics.Vector2.DistanceSquared(new(y.At.X, y.At.Z), new(pigeon.At.X, pigeon.At.Z)) < 0.8f * 0.8f && pigeon.Timer > 0.25f) {
                        // A walker brushing past makes the bird move on at once.
                        pigeon.Timer = 0f;
                        break;
                    }
                }
                pigeon.Timer -= dt;
                // Hops are told apart from finished flights by Duration and Arc. The hop set below
                // uses 0.28 s and 0.18 m, while each flight started in this document gets an Arc
                // of at least 1.5.
                if (pigeon.T < pigeon.Duration && pigeon.Arc < 0.5f && pigeon.Duration < 1f) {
                    // A ground hop plays to its end before the pigeon may plan again
                    pigeon.T += dt;
                    float u = MathF.Min(1f, pigeon.T / pigeon.Duration);
                    // Unlike flights, hops interpolate linearly with no easing.
                    var at = System.Numerics.Vector3.Lerp(pigeon.From, pigeon.To, u);
                    at.Y += pigeon.Arc * MathF.Sin(MathF.PI * u);
                    pigeon.At = at;
                    continue;
                }
                if (pigeon.Timer > 0f) continue;
                // The next planning wait is 0.5 s plus twice a draw; a draw of 0.5 gives 1.5 s.
                pigeon.Timer = 0.5f + 2f * LifeRandom();
                System.Numerics.Vector3 to2;
                if (fed) {
                    var to = _lifeFeedAt - pigeon.At; to.Y = 0f; float tl = to.Length();
                    System.Numerics.Vector3 dest;
                    if (tl > 2.4f) {
                        // Beyond crumb range: head toward the crumbs, stopping short of them
                        float s = MathF.Min(tl - 1.6f, tl > 6f ? 99f : 0.8f);
                        dest = pigeon.At + to / tl * s;
                    } else {
                        // Within pecking range the bird snaps to face the crumbs and plans again
                        // sooner. With dest equal to At, the hop below becomes a bob in place.
                        TurnToward(pigeon, _lifeFeedAt, 1f, 99f);
                        pigeon.Timer = 0.3f + 0.5f * LifeRandom();
                        dest = pigeon.At;
                    }
                    // Under the step rule above, a move longer than 3 m happens exactly when the
                    // crumbs are more than 6 m away, and it becomes a flight with arc 2.2.
                    if (System.Numerics.Vector3.Distance(dest, pigeon.At) > 3f) { StartFlight(pigeon, new System.Numerics.Vector3(dest.X, SquareY, dest.Z), 2.2f); continue; }
                    to2 = dest;
                } else {
                    // A draw under 0.35 turns the bird by up to ±1.2 rad without moving it.
                    if (LifeRandom() < 0.35f) { pigeon.Facing += (LifeRandom() - 0.5f) * 2.4f; continue; }
                    float heading = pigeon.Facing + (LifeRandom() - 0.5f) * 1.6f;
                    float stride = 0.25f + 0.5f * LifeRandom();
                    to2 = pigeon.At + new System.Numerics.Vector3(MathF.Sin(heading), 0f, MathF.Cos(heading)) * stride;
                    // A step that leaves the allowed area is dropped, and the bird turns by π·(0.5
                    // + draw) instead.
                    if (!PigeonSpotOk(new System.Numerics.Vector2(to2.X, to2.Z))) { pigeon.Facing += MathF.PI * (0.5f + LifeRandom()); continue; }
                }
                to2.Y = SquareY; // pigeons stand at square level
                var f = to2 - pigeon.At;
                // A zero-length hop keeps the current facing.
                if (f.X * f.X + f.Z * f.Z > 0.0001f) pigeon.Facing = MathF.Atan2(f.X, f.Z);
                // These values make later passes run the ground-hop branch until T reaches 0.28 s.
                pigeon.From = pigeon.At; pigeon.To = to2; pigeon.T = 0f; pigeon.Duration = 0.28f; pigeon.Arc = 0.18f;
            }
        }
        /// <summary>
        /// Uses plan-local bounds slightly wider than the spot grid (x 49–80, z −15–15). The
        /// clearances are smaller too: 6.4 m from the centre, 0.2 m from benches, and post Radius
        /// plus 0.25 m.
        /// </summary>
        private bool PigeonSpotOk(System.Numerics.Vector2 world) {
            var local = world - new System.Numerics.Vector2(BrickRealTownPlan.OriginX, BrickRealTownPlan.OriginZ);
            float dCentre = System.Numerics.Vector2.Distance(local, new(64f, 0f));
            if (local.X < 49f || local.X > 80f || local.Y < -15f || local.Y > 15f || dCentre < 6.4f || InBench(local, 0.2f)) return false;
            // While crumbs are down, birds may also stand in the ring about 7.6 m from (64, 0).
            if (_lifeFeedTimer <= 0f && MathF.Abs(dCentre - 7.6f) < 0.8f) return false; // this ring is open only while there are crumbs
            foreach (var post in LifePosts()) if (System.Numerics.Vector2.Distance(local, post.At) < post.Radius + 0.25f) return false;
            return true;
        }
        /// <summary>
        /// Moves the startled bird and every standing bird within 4.5 m of it. The startled bird
        /// passes that test at distance zero. For each bird, 16 random cached spots are scored and
        /// the best one is kept.
        /// </summary>
        private void ScarePigeons(LifeActor scared, System.Numerics.Vector3 from) {
            foreach (var pigeon in _lifePigeons) {
                if (pigeon.State != 0 || System.Numerics.Vector3.DistanceSquared(pigeon.At, scared.At) > 4.5f * 4.5f) continue;
                var spots = PigeonSpots;
                var best = new System.Numerics.Vector2(pigeon.At.X, pigeon.At.Z); float bestScore = float.MinValue;
                for (int i = 0; i < 16; i++) {
                    // The modulo keeps the sampled index inside the list.
                    var w = spots[(int)(LifeRandom() * spots.Count) % spots.Count];
                    float awayF = System.Numerics.Vector2.Distance(w, new(from.X, from.Z));
                    float nearPigeon = System.Numerics.Vector2.Distance(w, new(pigeon.At.X, pigeon.At.Z));
                    // A spot 9 m from the scarer and 20 m from the bird scores 100 + 9 − 0.3·6 =
                    // 107.2. Any spot under 7 m from the scarer scores at most 7, so it loses to
                    // that.
                    float score = (awayF >= 7f ? 100f : 0f) + MathF.Min(awayF, 12f) - 0.3f * MathF.Max(0f, nearPigeon - 14f); // prefer a real flight of at least 7 m
                    if (score > bestScore) { bestScore = score; best = w; }
                }
                StartFlight(pigeon, new System.Numerics.Vector3(best.X, SquareY, best.Y), 2.5f + 3f * LifeRandom());
                // StartFlight set state 1; flockmates are switched to state 2, so each waits up to
                // 0.35·draw s and the flock lifts off staggered.
                if (!ReferenceEquals(pigeon, scared)) { pigeon.State = 2; pigeon.Timer = 0.35f * LifeRandom(); }
            }
        }
        // Arced flight: the duration grows with distance and the arc rises with it.
        private void StartFlight(LifeActor pigeon, System.Numerics.Vector3 to, float arc) {
            // A flight of 11 m lasts 0.9 + 11/5.5 = 2.9 s and, with arc 2.5, peaks 2.5 + 1.65 =
            // 4.15 m above the line.
            float d = System.Numerics.Vector2.Distance(new(pigeon.At.X, pigeon.At.Z), new(to.X, to.Z));
            pigeon.State = 1; pigeon.From = pigeon.At; pigeon.To = to; pigeon.T = 0f;
            pigeon.Duration = 0.9f + d / 5.5f; pigeon.Arc = arc + d * 0.15f;
        }
        /// <summary>
        /// Returns false and changes nothing unless some pigeon is within 30 m. Otherwise the
        /// crumbs last 25 s. Each standing bird in range picks a landing point 1.1 m plus 1.3·draw
        /// from the crumbs.
        /// </summary>
        public bool FeedTownPigeons(System.Numerics.Vector3 at) {
            EnsureRealTownLife();
            bool any = false;
            foreach (var pigeon in _lifePigeons) if (System.Numerics.Vector3.DistanceSquared(pigeon.At, at) < 30f * 30f) { any = true; break; }
            if (!any) return false;
            _lifeFeedAt = at; _lifeFeedTimer = 25f;
            foreach (var pigeon in _lifePigeons) {
                if (pigeon.State == 0 && System.Numerics.Vector3.DistanceSquared(pigeon.At, at) < 30f * 30f) {
                    float a = LifeRandom() * MathF.Tau, r = 1.1f + 1.3f * LifeRandom();
                    var to = new System.Numerics.Vector3(at.X + r * MathF.Sin(a), SquareY, at.Z + r * MathF.Cos(a));
                    // Birds within 3 m of their point are left for UpdatePigeons to walk in;
                    // farther birds fly after a staggered pause.
                    if (System.Numerics.Vector3.Distance(to, pigeon.At) > 3f) {
                        StartFlight(pigeon, to, 1.5f + LifeRandom());
                        pigeon.State = 2; pigeon.Timer = 0.6f * LifeRandom();
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Counts birds pausing before take-off (state 2) as flying too.
        /// </summary>
        public int TownPigeonsFlying { get { EnsureRealTownLife(); int n = 0; foreach (var p in _lifePigeons) if (p.State != 0) n++; return n; } }

        // ---- Duck pond ----
        static float DuckLoopLength => 213.42477f; // both straights plus both bends
        /// <summary>
        /// Maps arc length s to a world point and heading on a closed loop. The loop is a near
        /// straight heading +X, a half-circle bend of radius 1.5, a far straight heading −X, and a
        /// second bend. The whole loop is held at water height 34.94.
        /// </summary>
        static System.Numerics.Vector3 DuckLoopPoint(float s, out float facing) {
            const float run = 102f, r = 1.4999999f, arc = MathF.PI * r;
            // Wraps negative s too: s = −1 becomes period − 1.
            float period = 2 * run + 2 * arc; s = ((s % period) + period) % period;
            float x, z;
            // Facing uses the Atan2(x, z) convention, where π/2 is +X. In a bend the facing turns
            // by t, the angle swept so far.
            if (s < run) { x = DuckX0 + s; z = DuckNear; facing = MathF.PI / 2f; }
            else if (s < run + arc) { float t = (s - run) / r; x = DuckX1 + r * MathF.Sin(t); z = DuckNear + r - r * MathF.Cos(t); facing = MathF.PI / 2f - t; }
            else if (s < 2 * run + arc) { x = DuckX1 - (s - run - arc); z = DuckFar; facing = -MathF.PI / 2f; }
            else { float t = (s - 2 * run - arc) / r; x = DuckX0 - r * MathF.Sin(t); z = DuckFar - r + r * MathF.Cos(t); facing = -MathF.PI / 2f - t; }
            // The z value is added to Shore(x), so the loop follows the shoreline.
            return new System.Numerics.Vector3(BrickRealTownPlan.OriginX + x, 34.94f, BrickRealTownPlan.OriginZ + (BrickRealTownPlan.Shore(x) + z));
        }
        /// <summary>
        /// Moves the mother (_lifeDucks[0]), records her trail, then places the ducklings on it.
        /// While a call is active she circles the called spot; otherwise she follows _lifeDuckS.
        /// </summary>
        private void UpdateDucks(float dt) {
            if (_lifeDucks.Count == 0) return;
            var mother = _lifeDucks[0];
            if (_lifeDuckVisit > 0f) {
                _lifeDuckVisit -= dt;
                float t = _lifeClock * 0.6f; // circle lazily around the called spot
                // Her target circles 1.3 m around the called spot as the clock advances.
                var rest = _lifeDuckVisitAt + new System.Numerics.Vector3(1.3f * MathF.Sin(t), 0f, 1.3f * MathF.Cos(t)) - mother.At; rest.Y = 0f;
                // She swims at 1.4 m/s when more than 3 m off and 0.7 m/s when closer, clamped so
                // she never overshoots.
                float rl = rest.Length(); if (rl > 0.02f) { mother.At += rest / rl * MathF.Min(rl, (rl > 3f ? 1.4f : 0.7f) * dt); mother.Facing = TurnAngle(mother.Facing, MathF.Atan2(rest.X, rest.Z), dt * 4f); }
                // When the call expires, she rejoins the loop at its nearest sample instead of
                // where she left it.
                if (_lifeDuckVisit <= 0f) _lifeDuckS = NearestDuckLoop(mother.At);
            } else {
                var target = DuckLoopPoint(_lifeDuckS, out float aim); var to = target - mother.At; to.Y = 0f;
                float dist = to.Length();
                // When she is more than 0.5 m off the loop, s stays put while she swims back at
                // 1.1 m/s. Once she is on the loop, s advances at 0.55 m/s and she is snapped to
                // it.
                if (dist > 0.5f) { mother.At += to / dist * MathF.Min(dist, 1.1f * dt); mother.Facing = TurnAngle(mother.Facing, MathF.Atan2(to.X, to.Z), dt * 4f); }
                else { _lifeDuckS += 0.55f * dt; mother.At = DuckLoopPoint(_lifeDuckS, out aim); mother.Facing = TurnAngle(mother.Facing, aim, dt * 4f); }
            }
            mother.At.Y = 34.94f + 0.02f * MathF.Sin(_lifeClock * 2.1f); // swim bob
            // A trail point is added only after she moves more than 0.15 m. Only the newest 400
            // are kept, which covers at least 60 m of path. The first pass always adds one, so
            // PlaceDucklings never sees an empty trail.
            if (_lifeDuckTrail.Count == 0 || System.Numerics.Vector3.Distance(_lifeDuckTrail[_lifeDuckTrail.Count - 1], mother.At) > 0.15f) {
                _lifeDuckTrail.Add(mother.At);
                if (_lifeDuckTrail.Count > 400) _lifeDuckTrail.RemoveRange(0, _lifeDuckTrail.Count - 400);
            }
            PlaceDucklings();
        }
        /// <summary>
        /// Samples every 1 m from s = 0 to 213 and keeps the first closest sample.
        /// </summary>
        private float NearestDuckLoop(System.Numerics.Vector3 at) {
            float best = float.MaxValue, bestS = 0f;
            for (float s = 0f; s < DuckLoopLength; s += 1f) {
                var p = DuckLoopPoint(s, out _); float d = System.Numerics.Vector3.DistanceSquared(p, at);
                if (d < best) { best = d; bestS = s; }
            }
            return bestS;
        }
        private void PlaceDucklings() {
            for (int k = 1; k < _lifeDucks.Count; k++) {
                var child = _lifeDucks[k];
                // Trail points are at least 0.15 m apart, so dividing a follow distance by 0.15
                // gives at most that many entries back. Each later duckling sits a further
                // 0.7 m behind. The count is clamped so a short trail puts every duckling
                // on its oldest point.
                int back = System.Math.Min(_lifeDuckTrail.Count - 1, (int)((0.8f + 0.7f * (k - 1)) / 0.15f));
                int place = System.Math.Max(0, _lifeDuckTrail.Count - 1 - back);
                child.At = _lifeDuckTrail[place];
                // Each duckling faces the trail point two entries newer, clamped to the newest
                // point.
                var ahead = _lifeDuckTrail[System.Math.Min(_lifeDuckTrail.Count - 1, place + 2)] - child.At;
                if (ahead.X * ahead.X + ahead.Z * ahead.Z > 0.0001f) child.Facing = MathF.Atan2(ahead.X, ahead.Z);
                // The phase offset k keeps the ducklings from bobbing in unison.
                child.At.Y = 34.96f + 0.015f * MathF.Sin(_lifeClock * 2.6f + k);
            }
        }
        // The waterside: from 5 m ashore to 3 m out.
        public static bool AtTownWaterside(System.Numerics.Vector3 feet) {
            // Outside local x −40..320 the answer is false. With shore 10, z must lie strictly
            // between 5 and 13.
            float x = feet.X - BrickRealTownPlan.OriginX, z = feet.Z - BrickRealTownPlan.OriginZ;
            if (x < -40f || x > 320f) return false;
            float shore = BrickRealTownPlan.Shore(x); return z > shore - 5f && z < shore + 3f;
        }
        /// <summary>
        /// The caller must stand at the waterside within 70 m of the mother. She then circles a
        /// point on the near swim line at the caller's x for 22 s.
        /// </summary>
        public bool CallTownDucks(System.Numerics.Vector3 feet) {
            EnsureRealTownLife();
            if (_lifeDucks.Count == 0 || !AtTownWaterside(feet)) return false;
            if (System.Numerics.Vector3.DistanceSquared(_lifeDucks[0].At, feet) > 70f * 70f) return false;
            float x = feet.X - BrickRealTownPlan.OriginX;
            _lifeDuckVisitAt = new System.Numerics.Vector3(feet.X, 34.94f, BrickRealTownPlan.OriginZ + BrickRealTownPlan.Shore(x) + DuckNear);
            _lifeDuckVisit = 22f;
            return true;
        }
        public System.Numerics.Vector3 TownDuckPosition { get { EnsureRealTownLife(); return _lifeDucks.Count > 0 ? _lifeDucks[0].At : default; } }

        // Balloons: while one is held the walker sets the hand every frame; once released it drifts away for 30 s.
        public bool HasTownBalloon(int slot) { return slot >= 1 && slot <= 4 && _lifeBalloonHeld[slot]; }
        /// <summary>
        /// Slots 1–4 index the per-slot arrays directly, while _lifeBalloons is zero-based, hence
        /// slot − 1. Giving fails when the slot is out of range, has no actor, or is already held.
        /// </summary>
        public bool GiveTownBalloon(int slot) {
            EnsureRealTownLife();
            if (slot < 1 || slot > 4 || slot > _lifeBalloons.Count || _lifeBalloonHeld[slot]) return false;
            _lifeBalloonHeld[slot] = true; _lifeBalloonFree[slot] = 0f;
            // The balloon appears at the last stored hand position until the next
            // SetTownBalloonHand.
            var actor = _lifeBalloons[slot - 1]; actor.Hidden = false; actor.At = _lifeBalloonHand[slot];
            return true;
        }
        public bool ReleaseTownBalloon(int slot) {
            if (!HasTownBalloon(slot)) return false;
            // Giving the slot again resets the drift timer to 0.
            _lifeBalloonHeld[slot] = false; _lifeBalloonFree[slot] = 30f; return true;
        }
        /// <summary>
        /// Out-of-range slots are ignored, and a hand position is stored even when no balloon is
        /// held.
        /// </summary>
        public void SetTownBalloonHand(int slot, System.Numerics.Vector3 hand, float yaw) {
            if (slot < 1 || slot > 4) return;
            _lifeBalloonHand[slot] = hand; _lifeBalloonYaw[slot] = yaw;
        }
        private void UpdateBalloons(float dt) {
            for (int slot = 1; slot <= 4 && slot <= _lifeBalloons.Count; slot++) {
                var actor = _lifeBalloons[slot - 1];
                if (_lifeBalloonHeld[slot]) {
                    var bob = new System.Numerics.Vector3(0.06f * MathF.Sin(_lifeClock * 1.7f + slot), 0.04f * MathF.Sin(_lifeClock * 2.3f), 0.06f * MathF.Cos(_lifeClock * 1.3f + slot));
                    // A held balloon sits at the hand plus a bob of up to 6 cm, and its yaw sways
                    // by ±0.3 rad.
                    actor.At = _lifeBalloonHand[slot] + bob; actor.Facing = _lifeBalloonYaw[slot] + 0.3f * MathF.Sin(_lifeClock * 0.7f); actor.Hidden = false;
                } else if (_lifeBalloonFree[slot] > 0f) {
                    _lifeBalloonFree[slot] -= dt;
                    // It rises at 1.3 m/s, about 39 m over the 30 s drift.
                    actor.At += new System.Numerics.Vector3(0.4f * MathF.Sin(_lifeClock * 0.4f + slot), 1.3f, 0.25f) * dt; // drifts up and away on the breeze
                    // It hides on the pass its timer reaches zero and then stays hidden in the
                    // branch below.
                    actor.Facing += dt * 0.5f; actor.Hidden = _lifeBalloonFree[slot] <= 0f;
                } else actor.Hidden = true;
            }
        }

        // The nearest actor one can turn to within reach.
        public bool TryFindTownLifeActor(System.Numerics.Vector3 feet, float reach, out int index, out TownLifeActor actor) {
            EnsureRealTownLife(); index = -1; actor = default;
            // Starting best at reach squared rejects anything beyond reach. The per-axis ring adds
            // the 2.2 m ice-cream allowance.
            float best = reach * reach, ring = reach + 2.2f + 0.01f; // skip distant actors early
            for (int i = 0; i < _life.Count; i++) {
                var candidate = _life[i];
                if (MathF.Abs(candidate.At.X - feet.X) > ring || MathF.Abs(candidate.At.Z - feet.Z) > ring) continue;
                // The Rider-through-Pigeon range test depends on the order of the enum values.
                if (candidate.Hidden || candidate.Info.Role is >= TownLifeRole.Rider and <= TownLifeRole.Pigeon or TownLifeRole.Ball) continue;
                // Ice-cream actors count as 2.2 m nearer, floored at 0; one at 3.0 m with reach
                // 1.5 scores 0.8 and is found.
                float d = System.MathF.Max(0f, System.Numerics.Vector2.Distance(new(candidate.At.X, candidate.At.Z), new(feet.X, feet.Z)) - (candidate.Info.Role == TownLifeRole.IceCream ? 2.2f : 0f));
                // The actor must also be within 2 m vertically. The index returned is the actor's
                // own Index field.
                if (d * d < best && System.MathF.Abs(candidate.At.Y - feet.Y) < 2f) { best = d * d; index = candidate.Index; actor = candidate.Info; }
            }
            return index >= 0;
        }
        public (TownLifeActor Info, System.Numerics.Vector3 At, bool Hidden, int Flags) TownLifeActorState(int index) {
            // Out-of-range indices return the default tuple rather than throwing.
            EnsureRealTownLife(); if (index < 0 || index >= _life.Count) return default;
            var a = _life[index]; return (a.Info, a.At, a.Hidden, a.Flags);
        }
        public int TownLifeActorCount { get { EnsureRealTownLife(); return _life.Count; } }
        // Which colliders reject this feet position - tuning aid, answers "why is this spot blocked".
        public string TownLifeBoxesAt(System.Numerics.Vector3 feet) {
            EnsureRealTownColliders();
            var lines = new System.Collections.Generic.List<string>();
            // The probe is a 0.6 m square column from 0.3 m to 2.1 m above the feet.
            var min = new System.Numerics.Vector3(feet.X - 0.3f, feet.Y + 0.3f, feet.Z - 0.3f);
            var max = new System.Numerics.Vector3(feet.X + 0.3f, feet.Y + 2.1f, feet.Z + 0.3f);
            if (!NearRealTown(min, max)) return "";
            foreach (int i in TownCandidates(min, max)) {
                var b = _townBoxes[i];
                // Strict comparisons mean a box that only touches the probe does not count.
                if (min.X < b.Max.X && max.X > b.Min.X && min.Y < b.Max.Y && max.Y > b.Min.Y && min.Z < b.Max.Z && max.Z > b.Min.Z)
                    lines.Add($"{BrickRealTownPlan.Buildings[b.Building].Model}#{b.Instance} door {b.Door} passable {Passable(b)} {b.Min - new System.Numerics.Vector3(BrickRealTownPlan.OriginX, 0, BrickRealTownPlan.OriginZ)}..{b.Max - new System.Numerics.Vector3(BrickRealTownPlan.OriginX, 0, BrickRealTownPlan.OriginZ)}");
            }
            // Bounds are printed plan-local; an empty string means no box overlaps.
            return string.Join(" | ", lines);
        }
        // Lane names, lengths and runs.
        public string TownLifeLaneSummary() {
            EnsureRealTownLife();
            var parts = new System.Collections.Generic.List<string>();
            foreach (var lane in LifeLanes) {
                var leg = new System.Collections.Generic.List<string>();
                // Each run is printed as half its point-index span. Non-loop lanes also get a
                // local x range, with End clamped to the last point. Invariant culture keeps the
                // text the same in every locale.
                foreach (var run in lane.Runs) leg.Add(((run.End - run.Start) * 0.5f).ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                    + (lane.Loop ? "" : " [" + (lane.Points[run.Start].X - BrickRealTownPlan.OriginX).ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                        + ".." + (lane.Points[System.Math.Min(run.End, lane.Points.Length - 1)].X - BrickRealTownPlan.OriginX).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "]"));
                parts.Add($"{lane.Name}{(lane.Loop ? " (loop)" : "")} {lane.Length.ToString("0", System.Globalization.CultureInfo.InvariantCulture)} m: {string.Join("+", leg)}");
            }
            return string.Join("; ", parts);
        }
        public float TownLifeActorFacing(int index) { EnsureRealTownLife(); return index < 0 || index >= _life.Count ? 0f : _life[index].Facing; }
        /// <summary>Who a town life actor is: its roster entry (name, role, lane, job).</summary>
        public bool TryGetTownLifeActor(int index, out TownLifeActor actor) { EnsureRealTownLife(); actor = index < 0 || index >= _life.Count ? default : _life[index].Info; return index >= 0 && index < _life.Count; }
        // Is a feet spot free of the known furniture sets?
        public bool TownLifeClearOfSets(System.Numerics.Vector3 feet) {
            EnsureRealTownColliders();
            // Converts to plan-local x/z and checks a 0.3 m radius at the feet height.
            return LifeClear(new System.Numerics.Vector2(feet.X-BrickRealTownPlan.OriginX, feet.Z-BrickRealTownPlan.OriginZ), feet.Y, new(), 0.3f);
        }
        // Plaza chat: the one spoken to waves and looks at the speaker, a dog hops, and a child's dog
        // looks over too. Returns the line counter before it advances.
        public int TalkToTownLife(int index, System.Numerics.Vector3 from) {
            EnsureRealTownLife(); if (index < 0 || index >= _life.Count) return 0;
            var actor = _life[index];
            actor.Talk = actor.Info.Role == TownLifeRole.Child ? 6f : 4f; // children chat longer
            // The wave lasts 1.8 s; UpdateFixedFolk turns the actor toward LookAt while Talk is
            // above zero.
            actor.Wave = 1.8f; actor.LookAt = from; actor.Pause = 0f;
            // Dogs get a hop and a 3 s talk that overrides the value just set.
            if (actor.Info.Role == TownLifeRole.Dog) { actor.Hop = 1f; actor.Talk = 3f; }
            // The child's dog index is bounds-checked, so a child without a dog is skipped.
            if (actor.Info.Role == TownLifeRole.Child && actor.Info.Dog >= 0 && actor.Info.Dog < _lifeDogs.Count) {
                var pet = _lifeDogs[actor.Info.Dog];
                pet.Talk = 3f; pet.LookAt = from;
            }
            // Post-increment: the first call returns 0, the next 1.
            return actor.Line++;
        }

        // Block party: the musician plays; a requested mini concert takes precedence, otherwise nearby folk dance.
        public int PlayTownMusic(float seconds) {
            EnsureRealTownLife();
            // Returns 0 when no visible musician stands among the fixed folk.
            var musician = _lifeFixed.Find(a => a.Info.Role == TownLifeRole.Musician);
            if (musician == null || musician.Hidden) return 0;
            if (RequestMiniConcert(musician, seconds, out int audience)) return audience;
            // UpdateFixedFolk counts _lifeMusic down while it updates the musician.
            _lifeMusic = seconds; return StartTownMusicDancers(musician, seconds);
        }
        // ---------------------------------------------------------------- mini-games: music and dance steps
        private int StartTownMusicDancers(LifeActor musician, float seconds) {
            int n = 0;
            foreach (var a in _life) {
                // Talk is cleared and LookAt points at the musician; the returned count is the
                // number of dancers started.
                if (a == musician || a.Hidden || a.Info.Role is not (TownLifeRole.Child or TownLifeRole.GuitarGirl
                        or TownLifeRole.GuitarBoy or TownLifeRole.BigGirl)) continue;
                if (System.Numerics.Vector3.DistanceSquared(a.At, musician.At) > 15f * 15f) continue;
                a.Dance = seconds; a.LookAt = musician.At; a.Talk = 0f; n++; // dancers within 15 m
            }
            return n;
        }
        public bool TownMusicPlaying { get { return _lifeMusic > 0f || _miniRequestedMusicPlaying; } }

        /// <summary>Publishes the rendered characters: one world-space pose per actor; hidden
        /// ones are parked far below the town.</summary>
        private void PublishLife() {
            // The list is rebuilt each call with one pose per actor in _life order, hidden actors
            // included.
            _lifePoses.Clear();
            foreach (var actor in _life) {
                // A newly visible actor seeds its gait where it stands, so no jump is counted.
                if (!actor.GaitKnown && !actor.Hidden) { actor.GaitAt = actor.At; actor.GaitKnown = true; }
                if (actor.Hidden) {
                    actor.GaitSpeed = 0f;
                    actor.GaitKnown = false;
                    // Hidden actors keep x and z but sit at y −1000 with their home yaw and no
                    // flags. Clearing GaitKnown makes them reseed once visible.
                    _lifePoses.Add(new RealTownLifePose(actor.Building, actor.Vehicle, new(actor.At.X, -1000f, actor.At.Z), actor.HomeYaw, TownLifeFlags.None) { Distance = (float)actor.GaitDistance, });
                    continue;
                }
                float facing = actor.Facing - MathF.PI, c = MathF.Cos(facing), s = MathF.Sin(facing);
                var o = new System.Numerics.Vector3(actor.Info.OX, actor.Info.OY, actor.Info.OZ);
                // The offset is rotated by the pose angle; at π/2 (c 0, s 1), the offset (1, 0, 0)
                // lands at (0, 0, −1).
                var world = actor.At + new System.Numerics.Vector3(o.X * c + o.Z * s, o.Y, -o.X * s + o.Z * c);
                _lifePoses.Add(new RealTownLifePose(actor.Building, actor.Vehicle, world, facing + actor.HomeYaw, actor.Flags) {
                    Distance = (float)actor.GaitDistance,
                    Speed = (actor.Flags & TownLifeFlags.Walking) != 0 ? actor.GaitSpeed : 0f,
                });
            }
            // Bumped every call so readers can tell new poses were published.
            RealTownLifeRevision++;
        }
        private void AdvanceLifeGaits(float dt) {
            foreach (var actor in _life) {
                var delta = actor.At - actor.GaitAt;
                bool known = actor.GaitKnown;
                // GaitAt is refreshed and GaitSpeed zeroed before any skip, so a skipped pass
                // leaves no stale delta or speed.
                actor.GaitAt = actor.At; actor.GaitKnown = !actor.Hidden; actor.GaitSpeed = 0f;
                if (!known || actor.Hidden || (actor.Flags & TownLifeFlags.Walking) == 0 || actor.Hop > 0f || actor.Info.Role is TownLifeRole.Pigeon or TownLifeRole.Duck or TownLifeRole.Balloon)
                    continue; // not walking, hopping, or wings do the leg work
                // Frames with a non-finite, zero or negative dt, or one longer than 0.25 s, are
                // skipped instead of yielding huge speeds.
                if (!float.IsFinite(dt) || dt <= 0f || dt > 0.25f) continue;
                float d = new System.Numerics.Vector2(delta.X, delta.Z).Length();
                // Any teleport is a new surface; small vertical movement is normal leveling and stairs.
                if (!float.IsFinite(d) || d > 1.5f || !float.IsFinite(delta.Y) || MathF.Abs(delta.Y) > 0.65f) actor.GaitDistance = 0;
                else if (d >= 0.0001f) {
                    // Distance wraps at 140, so 139.9 plus 0.3 gives 0.2. Speed is per pass: 0.02
                    // m in 1/60 s is 1.2 m/s.
                    actor.GaitDistance = (actor.GaitDistance + d) % 140d; actor.GaitSpeed = d / dt;
                }
            }
        }
        /// When true, the street goal actors are left out.
        public static bool TownLifeGoalsLeftOut { get; set; }
        /// <summary>
        /// Calls add once per goal model, pairing StreetLifeGoalModels[g] with
        /// StreetLifeGoalActors[g].
        /// </summary>
        private void AddLifeGoalActors(System.Action<string, TownLifeActor[]> add) {
            // Goal state is cleared before the left-out check, so leaving goals out also leaves
            // these collections empty.
            _lifeGoals.Clear(); _lifeGoalOf.Clear(); _footballPlayers.Clear(); _fetchesDone.Clear(); _goalQueues.Clear();
            if (TownLifeGoalsLeftOut) return;
            for (int g = 0; g < BrickRealTownPlan.StreetLifeGoalModels.Length; g++)
                add(BrickRealTownPlan.StreetLifeGoalModels[g], BrickRealTownPlan.StreetLifeGoalActors[g]);
        }
    }
}
