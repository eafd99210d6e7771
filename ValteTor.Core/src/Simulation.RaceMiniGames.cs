/*
 * Runs the host-side logic for several mini-games: a hide-and-seek search, a checkpoint parcours
 * race, a summit race, a gem-collect race, king of the hill and a shared co-op gem hunt. Each
 * Start method sends a request and returns on a LAN client. Otherwise it ends other games, resets
 * this game's maps and lists, places its targets, begins a countdown and announces the game to the
 * network. Each Update method returns early while inactive or on a LAN client, waits out the
 * countdown, then lowers a timer. It gathers positions into the reused _racerScratch list and
 * tests reach plus a line-of-sight check, and finally settles winners with stars or a
 * participation award. The games share LastCraft, LastNoteHz and NoteHits for messages and sounds,
 * and a network peer can overwrite the co-op state through ApplyNetworkCoopState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core;
public sealed partial class Simulation
    {
        /// <summary>Zorg-speurtocht: kind zoekt verstopte spelertjes (sluippad zonder aanval).</summary>
        private void UpdateHideSeek(float dt)
        {
            // Only the simulation that owns the round advances it; a LAN client returns here and
            // keeps whatever state the host mirrors to it.
            if (!HideSeekActive || LanClientActive)
            {
                return;
            }
            // While CountingDown reports true, the round timer, the hints and the search all stay
            // frozen for this frame.
            if (CountingDown(dt))
            {
                return;
            }
            HideSeekTimer -= dt;
            CheckGameTimeWarning(HideSeekTimer);

            // Krimpende speelzone: begrensde tijd houdt het eindig beheersbaar.
            float elapsed = _hideSeekTotalTime > 0f ? Math.Clamp(1f - HideSeekTimer / _hideSeekTotalTime, 0f, 1f) : 0f;
            // The zone shrinks linearly with the elapsed fraction. For example, with a total of
            // 120 s and 90 s left, elapsed is 0.25, so the radius has covered a quarter of the way
            // from the start radius to the minimum. When the total is not positive, elapsed is 0
            // and the radius stays at its start value.
            HideSeekArenaRadius = _hideSeekArenaStart + (_hideSeekArenaMin - _hideSeekArenaStart) * elapsed;
            // Sets the wait between hints, which falls linearly from 12 s to 3 s over the round;
            // at elapsed 0.25 it is 12 - 9 * 0.25 = 9.75 s.
            float hideChance = 12f + (3f - 12f) * elapsed;
            _hideSeekHintClock += dt;
            // The hint alternates between two states. It stays on for a fixed 3 s, then stays off
            // until the clock reaches hideChance, and each switch restarts the clock.
            if (HideSeekHintOn)
            {
                if (_hideSeekHintClock >= 3f)
                {
                    HideSeekHintOn = false;
                    _hideSeekHintClock = 0f;
                }
            }
            else if (_hideSeekHintClock >= hideChance)
            {
                HideSeekHintOn = true;
                _hideSeekHintClock = 0f;
            }
            // Refills the shared scratch list with hider ids and positions, so it must not be read
            // from an earlier game's contents.
            GatherHiders(_racerScratch);
            // Without a seeker pose the frame ends here, after the timer has already dropped, and
            // the win and time-out checks are skipped until a pose is available again.
            if (!TryMiniGamePose(HideSeekSeekerId, out Vector3 seeker, out Vector3 p, out Vector3 forward))
            {
                return;
            }
            // best holds the squared horizontal distance of the nearest unfound hider outside the
            // zone, and bestNear holds the nearest unfound hider overall.
            float best = float.MaxValue;
            float bestNear = float.MaxValue;
            Vector3 hint = default;
            Vector3 near = default;
            bool outside = false;
            bool anyNear = false;
            foreach ((int id, Vector3 w) in _racerScratch)
            {
                // A hider that has been found no longer builds view time and is never picked as a
                // hint target.
                if (_hideSeekFound.Contains(id))
                {
                    continue;
                }
                // Aims at 0.9 above the feet, which is also the lower of the two heights
                // HideSeekPlayerVisible tests.
                Vector3 toP = w + new Vector3(0, 0.9f, 0) - p;
                float dist = toP.Length();
                // Echt beeld: speler in de kijkkegel en niet verborgen achter blokken.
                bool inSight = dist > 0.5f && dist < 55f && Vector3.Dot(toP / dist, forward) > 0.94f && HideSeekPlayerVisible(p, w);
                // A hider with no entry starts at 0 seconds in view.
                _hideSeekInView.TryGetValue(id, out float held);
                if (inSight)
                {
                    // Plays a cue when a whole second is crossed. For example, when held goes from
                    // 0.98 to 1.01, before is 0 and nowInt is 1, giving 683.25 Hz; at 2 s the cue
                    // is 843.25 Hz. The third second is left to the found branch because of nowInt
                    // < 3.
                    int before = (int)held;
                    held += dt;
                    int nowInt = (int)held;
                    if (nowInt > before && nowInt < 3)
                    {
                        LastNoteHz = 523.25f + nowInt * 160f;
                        NoteHits++;
                        LastCraft = nowInt >= 2 ? "🔍 Bijna! Blijf kijken…" : "🔍 Iemand in beeld — blijf kijken!";
                    }
                    _hideSeekInView[id] = held;
                    // Three accumulated seconds count as found. The continue skips the hint
                    // bookkeeping, so a hider found this frame cannot become the hint target.
                    if (held >= 3f)
                    {
                        _hideSeekFound.Add(id);
                        HideSeekFound++;
                        SparkleBurst(w + new Vector3(0, 1.2f, 0));
                        LastNoteHz = 660f;
                        NoteHits++;
                        LastCraft = HideSeekFound >= HideSeekTotal
                            ? $"🔍🏆 Iedereen gevonden! {MiniGamePlayerName(HideSeekSeekerId)} is de kampioen-zoeker!"
                            : $"🔍 Gevonden! ({HideSeekFound}/{HideSeekTotal})";
                        continue;
                    }
                }
                else
                {
                    // even uit beeld: opbouw lekt langzaam weg, flikkeren telt niet door
                    _hideSeekInView[id] = MathF.Max(0f, held - dt * 1.5f);
                }
                // Richtingshint: dichtstbijzijnde buiten de krimpende zone, anders echt dichtstbijzijnde.
                float dx = w.X - HideSeekArenaCenter.X, dz = w.Z - HideSeekArenaCenter.Z;
                // Squared horizontal distances avoid a square root, and height is ignored both for
                // the zone test and for the distance to the seeker.
                bool outsideZone = dx * dx + dz * dz > HideSeekArenaRadius * HideSeekArenaRadius;
                float dxS = w.X - seeker.X, dzS = w.Z - seeker.Z;
                float sd = dxS * dxS + dzS * dzS;
                // Only hiders outside the shrinking zone compete for best, and that candidate
                // takes priority below.
                if (outsideZone && sd < best)
                {
                    best = sd;
                    hint = w;
                    outside = true;
                }
                if (sd < bestNear)
                {
                    bestNear = sd;
                    near = w;
                    anyNear = true;
                }
            }
            // Chooses the hint target in order of priority. A hider outside the zone is always
            // pointed at; otherwise the nearest hider is shown only while the timed hint window is
            // on; otherwise there is no target.
            if (outside)
            {
                HideSeekHintTarget = hint;
            }
            else if (HideSeekHintOn && anyNear)
            {
                HideSeekHintTarget = near;
            }
            else
            {
                HideSeekHintTarget = null;
            }
            // The distance is only refreshed when a target exists, so after the target clears it
            // keeps its last value.
            if (HideSeekHintTarget.HasValue)
            {
                float hx = HideSeekHintTarget.Value.X - seeker.X, hz = HideSeekHintTarget.Value.Z - seeker.Z;
                HideSeekHintDistance = MathF.Sqrt(hx * hx + hz * hz);
            }
            // Requiring a positive total stops a round with zero hiders from counting as won at
            // once, since 0 >= 0. Stars go only to a seeker this simulation owns.
            if (HideSeekFound >= HideSeekTotal && HideSeekTotal > 0)
            {
                HideSeekActive = false;
                if (OwnsMiniGameParticipant(HideSeekSeekerId)) { Stars += 3; }
                GameWinBurst(OwnsMiniGameParticipant(HideSeekSeekerId));
                return;
            }
            // The time-out is tested after the win, so finding the last hider in the final frame
            // still counts as a win.
            if (HideSeekTimer <= 0f)
            {
                HideSeekActive = false;
                LastCraft = $"⏰ Tijd om! Je vond {HideSeekFound}/{HideSeekTotal} spelers — probeer 't nog eens!";
                ShowPlayAgainHint();
            }
        }

        /// <summary>
        /// Is de speler te zien? Test de zichtlijn naar twee lichaamshoogtes boven de voeten.
        /// </summary>
        private bool HideSeekPlayerVisible(Vector3 eye, Vector3 feet)
        {
            // Tests two sight targets, 0.9 and 1.55 above the feet; the first clear line is enough
            // for the player to count as visible.
            ReadOnlySpan<float> heights = [0.9f, 1.55f];
            for (int i = 0; i < heights.Length; i++)
            {
                if (MiniGameLineClear(eye, feet + new Vector3(0f, heights[i], 0f), true))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>Eigen voortgang in de parcours-race (0..totaal checkpoints).</summary>
        public int MyParcoursProgress => _parcoursProgress.TryGetValue(MiniGameLocalId(1), out int v) ? v : 0;

        /// <summary>Aantal deelnemers aan de huidige race (alle spelers, host + gasten).</summary>
        public int RacerCount()
        {
            // Counts every gathered participant without the round filter that GatherRacers
            // applies.
            GatherMiniGameParticipants(_miniGameParticipantScratch);
            return _miniGameParticipantScratch.Count;
        }

        /// <summary>Eigen positie in de parcours-ranglijst (1 = voorop), netjes bij gelijke stand.</summary>
        public int MyParcoursRank
        {
            get
            {
                // Rank is 1 plus the number of other entries with strictly more progress, so tied
                // players share a rank. For example, with mine at 3 and others at 5, 3 and 1, the
                // rank is 2.
                int rank = 1;
                int mine = MyParcoursProgress;
                foreach (KeyValuePair<int, int> p in _parcoursProgress)
                {
                    // Skips the local player's own entry by its id, so that entry never counts
                    // against itself.
                    if (p.Key != MiniGameLocalId(1) && p.Value > mine)
                    {
                        rank++;
                    }
                }
                return rank;
            }
        }

        /// <summary>Eigen positie (1 = voorop) in de verzamelrace.</summary>
        public int MyCollectRaceRank
        {
            get
            {
                // Uses the same strict-greater counting as the parcours rank, applied to collect
                // scores.
                int rank = 1;
                int mine = MyCollectRaceScore;
                foreach (KeyValuePair<int, int> p in _collectRaceScore)
                {
                    if (p.Key != MiniGameLocalId(1) && p.Value > mine)
                    {
                        rank++;
                    }
                }
                return rank;
            }
        }

        /// <summary>Eigen positie (1 = voorop) in Koning van de heuvel.</summary>
        public int MyKingRank
        {
            get
            {
                // Uses the same strict-greater counting, applied to seconds held in the circle.
                int rank = 1;
                float mine = MyKingTime;
                foreach (KeyValuePair<int, float> p in _kingTime)
                {
                    if (p.Key != MiniGameLocalId(1) && p.Value > mine)
                    {
                        rank++;
                    }
                }
                return rank;
            }
        }

        /// <summary>
        /// The local participant is shown as "jij" instead of a player name.
        /// </summary>
        private string RacerName(int id) => id == MiniGameLocalId(1) ? "jij" : MiniGamePlayerName(id);

        private void GatherRacers(List<(int Id, Vector3 Pos)> outList)
        {
            GatherMiniGameParticipants(outList);
            // An empty round participant set means no filter is applied: everyone gathered races.
            if (_miniGameParticipants.Count > 0)
            {
                outList.RemoveAll(player => !_miniGameParticipants.Contains(player.Id));
            }
        }

        /// <summary>Parcours-race: achtervolg elkaar door vaste checkpoints — wie komt als eerste binnen?</summary>
        public void StartParcours(int checkpoints = 6)
        {
            // A client only asks the host to start the race; it sets up no checkpoints of its own.
            if (LanClientActive)
            {
                RequestNetworkMiniGame(NetMiniGameKind.Parcours);
                return;
            }
            EndActiveMiniGames();
            // Clamps the checkpoint count to 3 through 12. The timer then grows with the count, so
            // the default of 6 gives 20 + 6 * 20 = 140 s.
            checkpoints = Math.Clamp(checkpoints, 3, 12);
            ParcoursCheckpoints.Clear();
            _parcoursProgress.Clear();
            ParcoursActive = true;
            ParcoursWinnerId = 0;
            ParcoursTotal = checkpoints;
            // nooit minder dan ~20s plus 20s per checkpoint, ongeacht het deelnemersaantal
            ParcoursTimer = 20f + checkpoints * 20f;
            BeginGameCountdown();
            // Starts the last known rank at 1, so the first change reported is measured against
            // leading the race.
            _parcoursLastRank = 1;
            // Parcours-routes zijn begaanbaar: opvolgende checkpoints krijgen een loopbare lijn
            // (TryMiniGameFloorNear/MiniGameWalkableLine).
            Vector3 from = Player.Position;
            // Gives the route a random start direction. Each checkpoint then turns by up to ±0.6
            // rad and lies 8 to 12 units from the previous one.
            float heading = Rnd() * MathF.PI * 2f;
            Vector3 previous = from;
            for (int i = 0; i < checkpoints; i++)
            {
                heading += (Rnd() - 0.5f) * 1.2f;
                float reach = 8f + Rnd() * 4f;
                bool placed = false;
                // Eerst de gekozen afstand en richting, daarna andere ringen en draaiingen.
                foreach (float factor in MiniGameRingFactors)
                {
                    // When PartWorld is null, only ring factor 1 with no extra turn is tried, so
                    // each checkpoint gets a single attempt.
                    if (World.PartWorld == null && factor != 1f)
                    {
                        break;
                    }
                    foreach (float extra in MiniGameHeadingTurns)
                    {
                        // Zonder gegenereerde wereld leveren andere draaiingen niets nieuws op.
                        if (World.PartWorld == null && extra != 0f)
                        {
                            break;
                        }
                        float r = reach * factor;
                        float x = previous.X + MathF.Cos(heading + extra) * r;
                        float z = previous.Z + MathF.Sin(heading + extra) * r;
                        // A candidate is accepted when a floor is found near (x, z) at the
                        // previous height, with the placed checkpoints passed along, and when a
                        // walkable line joins the previous point to it. Adding extra to heading
                        // carries the successful turn into the following checkpoints.
                        if (TryMiniGameFloorNear(x, z, previous.Y, out Vector3 next, ParcoursCheckpoints) &&
                            MiniGameWalkableLine(previous, next))
                        {
                            previous = next;
                            heading += extra;
                            placed = true;
                            break;
                        }
                    }
                    if (placed)
                    {
                        break;
                    }
                }
                // One checkpoint that cannot be placed refuses the whole race instead of leaving a
                // shorter route.
                if (!placed)
                {
                    RefuseMiniGamePlacement();
                    return;
                }
                // Each checkpoint is stored one unit above the floor point that was found.
                ParcoursCheckpoints.Add(previous + Vector3.UnitY);
            }
            LastCraft = $"🏁 Parcours-race! Ren via alle {checkpoints} checkpoints in volgorde — wie is 't eerst?";
            BeginMultiplayerMiniGame(NetMiniGameKind.Parcours);
        }

        private void UpdateParcours(float dt)
        {
            if (!ParcoursActive || LanClientActive)
            {
                return;
            }
            if (CountingDown(dt))
            {
                return;
            }
            ParcoursTimer -= dt;
            CheckGameTimeWarning(ParcoursTimer);
            // Rank messages only make sense with more than one racer.
            if (RacerCount() > 1)
            {
                int myRank = MyParcoursRank;
                if (myRank != _parcoursLastRank)
                {
                    // A larger rank number means the local player has fallen back.
                    if (myRank > _parcoursLastRank)
                    {
                        LastCraft = $"👀 Ingehaald! Je staat nu {myRank}e — gassen!";
                        LastNoteHz = 392f;
                        NoteHits++;
                    }
                    else if (myRank == 1)
                    {
                        LastCraft = "🥇 Jij leidt de race!";
                        LastNoteHz = 880f;
                        NoteHits++;
                    }
                    else
                    {
                        LastCraft = $"⬆️ Ingehaald! Je staat nu {myRank}e.";
                        LastNoteHz = 698f;
                        NoteHits++;
                    }
                    _parcoursLastRank = myRank;
                }
            }
            // Each racer is tested only against its own next checkpoint, which enforces the route
            // order.
            GatherRacers(_racerScratch);
            foreach ((int id, Vector3 p) in _racerScratch)
            {
                int prog;
                prog = _parcoursProgress.TryGetValue(id, out int existing) ? existing : 0;
                if (prog >= ParcoursTotal)
                {
                    continue;
                }
                Vector3 d = ParcoursCheckpoints[prog] - p;
                // A checkpoint is reached within 3.5 units of height and 3 units horizontally (9
                // squared), with a visible contact between racer and checkpoint.
                if (MathF.Abs(d.Y) < 3.5f && d.X * d.X + d.Z * d.Z < 9f &&
                    MiniGameContactVisible(p, ParcoursCheckpoints[prog]))
                {
                    prog++;
                    _parcoursProgress[id] = prog;
                    // Sound, sparkle, speed boost and progress text are given only for id 1.
                    if (id == 1)
                    {
                        // The pitch rises 40 Hz per checkpoint, so the first checkpoint plays
                        // 563.25 Hz.
                        LastNoteHz = 523.25f + prog * 40f; // C5 oplopend per checkpoint
                        NoteHits++;
                        SparkleBurst(ParcoursCheckpoints[prog - 1]);
                        SpeedBoostTimer = 2.5f; // rennende boost per checkpoint
                        int left = ParcoursTotal - prog;
                        if (left >= 1)
                        {
                            // Chooses the progress message. With 1 checkpoint left it urges a
                            // sprint; once prog * 2 reaches the total (for example 3 of 6) it
                            // reports past halfway; otherwise it cheers with the count.
                            LastCraft = left == 1
                                ? $"🏁 Nog 1 checkpoint — sprinten!"
                                : (prog * 2 >= ParcoursTotal
                                ? $"🏁 Over de helft! Nog {left}."
                                : $"🏁 {NextCheer()} Checkpoint {prog} — nog {left} te gaan.");
                        }
                    }
                    // The winner id guard keeps a later racer in the same loop from replacing the
                    // first finisher, although that racer's progress is still recorded.
                    if (prog >= ParcoursTotal && ParcoursWinnerId == 0)
                    {
                        ParcoursWinnerId = id;
                        ParcoursActive = false;
                        GameWinBurst(OwnsMiniGameParticipant(id));
                        LastCraft = OwnsMiniGameParticipant(id)
                            ? $"🏁🏆 {RacerName(id)} wint de parcours-race! +3 ⭐"
                            : $"🏁 {RacerName(id)} wint de parcours-race!";
                        // The 3 stars go to a winner this simulation owns; when someone else wins,
                        // a participation award is given instead.
                        if (OwnsMiniGameParticipant(id))
                        {
                            Stars += 3;
                        }
                        else
                        {
                            AwardParticipation();
                        }
                    }
                }
            }
            // The time-out only fires while the race is still active, so a win in this frame does
            // not also report that time ran out.
            if (ParcoursActive && ParcoursTimer <= 0f)
            {
                ParcoursActive = false;
                LastCraft = "⏰ Parcours-tijd om! Niemand haalde alle checkpoints — probeer 't nog eens!";
                ShowPlayAgainHint();
            }
        }

        /// <summary>Top-Race: als eerste bij het gouden baken op de top.</summary>
        public void StartTopRace()
        {
            if (LanClientActive)
            {
                RequestNetworkMiniGame(NetMiniGameKind.Top);
                return;
            }
            EndActiveMiniGames();
            Vector3 from = Player.Position;
            // Puts the goal 22 units up and within ±4 units horizontally of the player, then
            // clamps it into the world. For example, a player at Y 30 in a world of Height 48 gets
            // 52 clamped to 46.2.
            TopGoal = new Vector3(
                from.X + (Rnd() - 0.5f) * 8f,
                from.Y + 22f,
                from.Z + (Rnd() - 0.5f) * 8f);
            TopGoal.X = Math.Clamp(TopGoal.X, 0.3f, World.SizeX - 0.3f);
            TopGoal.Z = Math.Clamp(TopGoal.Z, 0.3f, World.SizeZ - 0.3f);
            TopGoal.Y = Math.Clamp(TopGoal.Y, 1f, World.Height - 1.8f);
            TopRaceActive = true;
            TopRaceWinnerId = 0;
            // The summit race uses a fixed 120 s, independent of the player count.
            TopRaceTimer = 120f;
            BeginGameCountdown();
            LastCraft = "⛰️ Sprint naar de top! Klim of bouw omhoog en raak als eerste het gouden baken!";
            BeginMultiplayerMiniGame(NetMiniGameKind.Top);
        }

        private void UpdateTopRace(float dt)
        {
            if (!TopRaceActive || LanClientActive)
            {
                return;
            }
            if (CountingDown(dt)) return;
            TopRaceTimer -= dt;
            CheckGameTimeWarning(TopRaceTimer);
            GatherRacers(_racerScratch);
            foreach ((int id, Vector3 p) in _racerScratch)
            {
                // A racer wins within 3 units in full 3D (9 squared) with a visible contact. If
                // several racers arrive in the same frame, the first in list order wins.
                if ((p - TopGoal).LengthSquared() < 9f && MiniGameContactVisible(p, TopGoal))
                {
                    TopRaceWinnerId = id;
                    TopRaceActive = false;
                    GameWinBurst(OwnsMiniGameParticipant(id));
                    LastCraft = OwnsMiniGameParticipant(id)
                        ? $"⛰️🏆 {RacerName(id)} is als eerste boven! +3 ⭐"
                        : $"⛰️ {RacerName(id)} is als eerste boven!";
                    if (OwnsMiniGameParticipant(id))
                    {
                        Stars += 3;
                    }
                    else
                    {
                        AwardParticipation();
                    }
                    // Returning here skips the time-out check for this final frame.
                    return;
                }
            }
            if (TopRaceTimer <= 0f)
            {
                TopRaceActive = false;
                LastCraft = "⏰ Niemand haalde de top op tijd — probeer 't nog eens!";
                ShowPlayAgainHint();
            }
        }

        /// <summary>Eigen score in de verzamelrace.</summary>
        public int MyCollectRaceScore => _collectRaceScore.TryGetValue(MiniGameLocalId(1), out int v) ? v : 0;

        /// <summary>Verzamelrace: als eerste zoveel mogelijk pikbare edelsteen-deeltjes in 90s.</summary>
        public void StartCollectRace(int items = 18)
        {
            if (LanClientActive)
            {
                RequestNetworkMiniGame(NetMiniGameKind.Collect);
                return;
            }
            EndActiveMiniGames();
            // The item count is clamped from below to 6 and from above to 40.
            items = Math.Clamp(items, 6, 40);
            CollectRaceItems.Clear();
            _collectRaceScore.Clear();
            CollectRaceActive = true;
            CollectRaceTimer = 90f;
            CollectRaceWinnerId = 0;
            // Verspreid over bereikbare grond rond de speler.
            BeginGameCountdown();
            // Every gem is placed around a floor point found near the player; without such a point
            // the race is refused.
            if (!TryMiniGameFloorNear(Player.Position.X, Player.Position.Z, Player.Position.Y,
                    out Vector3 center))
            {
                RefuseMiniGamePlacement();
                return;
            }
            float ground = center.Y;
            // Elk deeltje krijgt een eigen hoek in een ring rond het midden.
            for (int i = 0; i < items; i++)
            {
                // Spreads the angles evenly with up to 0.4 rad of jitter. With 18 items the
                // spacing is about 0.349 rad, and the reach runs from 8 to 22 units.
                float angle = i * (MathF.PI * 2f / items) + Rnd() * 0.4f;
                float reach = 8f + Rnd() * 14f;
                // Passes the gems already placed along. A single failed placement refuses the
                // whole race.
                if (!TryMiniGameRingFloor(center, angle, reach, ground, CollectRaceItems, out Vector3 pos))
                {
                    RefuseMiniGamePlacement();
                    return;
                }
                // Each gem sits one unit above its floor point.
                CollectRaceItems.Add(pos + Vector3.UnitY);
            }
            LastCraft = "💎 Verzamelrace! Pak zoveel mogelijk edelsteentjes — de meeste wint!";
            BeginMultiplayerMiniGame(NetMiniGameKind.Collect);
        }

        private void FinishCollectRace()
        {
            CollectRaceActive = false;
            int winner = 0;
            // Starting best at -1 lets the first entry become the leader even with a score of 0.
            int best = -1;
            foreach (KeyValuePair<int, int> p in _collectRaceScore)
            {
                if (p.Value > best)
                {
                    best = p.Value;
                    winner = p.Key;
                }
            }
            // Ties are only counted when the best score is positive; when no scores exist at all,
            // the winner stays 0.
            int tied = 0;
            foreach (KeyValuePair<int, int> p in _collectRaceScore)
            {
                if (p.Value == best && best > 0)
                {
                    tied++;
                }
            }
            // Any tie for first clears the winner, so a tied round gives out neither stars nor a
            // participation award.
            if (tied > 1)
            {
                winner = 0;
            }
            CollectRaceWinnerId = winner;
            if (winner != 0)
            {
                GameWinBurst(OwnsMiniGameParticipant(winner));
            }
            else
            {
                ShowPlayAgainHint();
            }
            // Checks the message cases in order: a tie, then a winner this simulation owns, then
            // no winner, then a winner owned elsewhere.
            LastCraft = tied > 1 ? $"💎 Gelijkspel! {tied} spelers verzamelden elk {best} edelstenen."
                : OwnsMiniGameParticipant(winner) ? $"💎🏆 {RacerName(winner)} wint de verzamelrace met {best}! +3 ⭐"
                : winner == 0 ? "💎 Verzamelrace klaar — niemand pakte iets."
                : $"💎 {RacerName(winner)} wint de verzamelrace met {best}!";
            if (RacerCount() > 1)
            {
                // Builds a leaderboard from a copy sorted by score, highest first. Tied entries
                // keep the medal of the first entry with that value. For example, scores 5, 5, 3
                // give gold, gold and then bronze, because rank jumps to index 2.
                List<KeyValuePair<int, int>> ranking = new(_collectRaceScore);
                ranking.Sort((a, b) => b.Value.CompareTo(a.Value));
                string[] medals = ["🥇", "🥈", "🥉"];
                string board = "";
                int rank = 0;
                for (int i = 0; i < ranking.Count && i < 3; i++)
                {
                    if (i > 0 && ranking[i].Value != ranking[i - 1].Value) rank = i;
                    board += (i > 0 ? " · " : "") + medals[rank] + " " + RacerName(ranking[i].Key) + " " + ranking[i].Value;
                }
                if (board.Length > 0)
                {
                    LastCraft += "   " + board;
                }
            }
            // A personal best is only saved and announced for a positive score.
            if (MyCollectRaceScore > CollectRaceBest && MyCollectRaceScore > 0)
            {
                CollectRaceBest = MyCollectRaceScore;
                LastCraft += "   🏆 Nieuw record!";
            }
            if (OwnsMiniGameParticipant(winner)) { Stars += 3; }
            else if (winner != 0) { AwardParticipation(); }
        }

        private void UpdateCollectRace(float dt)
        {
            if (!CollectRaceActive || LanClientActive)
            {
                return;
            }
            if (CountingDown(dt))
            {
                return;
            }
            CollectRaceTimer -= dt;
            CheckGameTimeWarning(CollectRaceTimer);
            GatherRacers(_racerScratch);
            // Walks backwards so RemoveAt does not shift gems that have not been checked yet.
            for (int i = CollectRaceItems.Count - 1; i >= 0; i--)
            {
                Vector3 item = CollectRaceItems[i];
                foreach ((int id, Vector3 p) in _racerScratch)
                {
                    Vector3 d = item - p;
                    // Alleen oppakken als de rechte lijn vrij is van terrein en bouwwerken.
                    if (MathF.Abs(d.Y) < 3f && d.X * d.X + d.Z * d.Z < 2.6f * 2.6f && MiniGameContactVisible(p, item))
                    {
                        // A gem goes to the first racer in list order that reaches it, and the
                        // break stops anyone else claiming the same gem.
                        CollectRaceItems.RemoveAt(i);
                        _collectRaceScore[id] = (_collectRaceScore.TryGetValue(id, out int s) ? s : 0) + 1;
                        if (id == 1)
                        {
                            // The pitch cycles every 8 gems; a score of 3 plays 523.25 + 3 * 45 =
                            // 658.25 Hz.
                            LastNoteHz = 523.25f + (MyCollectRaceScore % 8) * 45f;
                            NoteHits++;
                            SparkleBurst(item);
                            // Om de vijf verzamelde deeltjes een aanmoediging.
                            if (MyCollectRaceScore % 5 == 0)
                            {
                                LastCraft = $"💎 {NextCheer()} {MyCollectRaceScore} verzameld!";
                            }
                        }
                        break;
                    }
                }
            }
            // Collecting every gem and running out of time both settle through FinishCollectRace.
            // That method clears CollectRaceActive, so settlement happens once.
            if (CollectRaceItems.Count == 0 || CollectRaceTimer <= 0f)
            {
                // Alles verzameld of tijd om: beide gevallen ronden hier af.
                FinishCollectRace();
            }
        }

        /// <summary>Eigen score (seconden) in Koning van de heuvel.</summary>
        public float MyKingTime => _kingTime.TryGetValue(MiniGameLocalId(1), out float v) ? v : 0f;

        /// <summary>
        /// Koning van de heuvel: blijf zo lang mogelijk in de gouden cirkel.
        /// </summary>
        public void StartKingOfHill()
        {
            if (LanClientActive)
            {
                RequestNetworkMiniGame(NetMiniGameKind.King);
                return;
            }
            EndActiveMiniGames();
            // Kleine vaste speelruimte vlak bij je, met een loopbare lijn ernaartoe.
            Vector3 from = Player.Position;
            // First tries a spot 6 units along both X and Z, roughly 8.5 units diagonally from the
            // player, which must have a floor and a walkable line to it.
            float zoneX = from.X + 6f;
            float zoneZ = from.Z + 6f;
            Vector3 zone;
            if (!TryMiniGameFloorNear(zoneX, zoneZ, from.Y, out zone) ||
                !MiniGameWalkableLine(from, zone))
            {
                // Anders een plek op een ring van 8.5 m rond de speler.
                if (!TryMiniGameRingFloor(from, MathF.PI / 4f, 8.5f, from.Y, null, out zone))
                {
                    RefuseMiniGamePlacement();
                    return;
                }
            }
            // The circle's centre is lifted half a unit above the floor point.
            KingZone = zone + Vector3.UnitY * 0.5f;
            KingActive = true;
            // King of the hill runs for a fixed 60 s.
            KingTimer = 60f;
            KingWinnerId = 0;
            BeginGameCountdown();
            _kingTime.Clear();
            _kingWasInZone.Clear();
            LastCraft = "👑 Koning van de heuvel! Blijf zo lang mogelijk in de gouden cirkel — de langste wint!";
            BeginMultiplayerMiniGame(NetMiniGameKind.King);
        }

        private void UpdateKingOfHill(float dt)
        {
            if (!KingActive || LanClientActive)
            {
                return;
            }
            if (CountingDown(dt))
            {
                return;
            }
            KingTimer -= dt;
            CheckGameTimeWarning(KingTimer);
            GatherRacers(_racerScratch);
            foreach ((int id, Vector3 p) in _racerScratch)
            {
                Vector3 d = p - KingZone;
                // In the zone means a height difference under 4, a squared horizontal distance
                // under 16, and a clear line.
                bool inZone = MathF.Abs(d.Y) < 4f && d.X * d.X + d.Z * d.Z < 16f &&
                    MiniGameContactVisible(p, KingZone);
                // Every player inside the circle gains dt in the same frame, so several players
                // can build time at once.
                if (inZone)
                {
                    _kingTime[id] = _kingTime.TryGetValue(id, out float t) ? t + dt : dt;
                }
                // The tick clock only runs while the local player is inside and is not reset on
                // leaving, so a part-second carries over to the next visit.
                if (inZone && id == 1)
                {
                    // Zacht ticken terwijl je in de cirkel staat — opbouwend gevoel zonder teveel geluid.
                    _kingCueClock += dt;
                    if (_kingCueClock >= 1f)
                    {
                        _kingCueClock = 0f;
                        SparkleBurst(Player.Position + new Vector3(0, 1.4f, 0));
                        LastNoteHz = 587.33f;
                        NoteHits++;
                    }
                }
                // Another player is announced once per entry. Leaving removes them from the set,
                // so entering again is announced again.
                if (id != 1)
                {
                    bool was = _kingWasInZone.Contains(id);
                    if (inZone && !was)
                    {
                        _kingWasInZone.Add(id);
                        LastCraft = $"👀 {RacerName(id)} pakt de cirkel — snel erheen!";
                        LastNoteHz = 440f;
                        NoteHits++;
                    }
                    else if (!inZone && was)
                    {
                        _kingWasInZone.Remove(id);
                    }
                }
            }
            // Settles the same way as the collect race: the leader first, then a tie count. Floats
            // count as equal within 0.0001 s.
            if (KingTimer <= 0f)
            {
                KingActive = false;
                int bestId = 0;
                float best = -1f;
                foreach (KeyValuePair<int, float> p in _kingTime)
                {
                    if (p.Value > best)
                    {
                        best = p.Value;
                        bestId = p.Key;
                    }
                }
                int tied = 0;
                foreach (KeyValuePair<int, float> p in _kingTime)
                {
                    if (MathF.Abs(p.Value - best) < 0.0001f && best > 0f)
                    {
                        tied++;
                    }
                }
                if (tied > 1)
                {
                    bestId = 0;
                }
                KingWinnerId = bestId;
                if (bestId != 0)
                {
                    GameWinBurst(OwnsMiniGameParticipant(bestId));
                }
                else
                {
                    ShowPlayAgainHint();
                }
                LastCraft = tied > 1 ? $"👑 Gelijkspel! {tied} spelers stonden even lang in de cirkel ({best:0}s)."
                    : !OwnsMiniGameParticipant(bestId) ? (bestId == 0 ? "👑 Niemand stond in de cirkel — probeer 't nog eens!" : $"👑 {RacerName(bestId)} is de koning van de heuvel!")
                    : $"👑🏆 {RacerName(bestId)} wint met {best:0}s in de cirkel! +3 ⭐";
                if (RacerCount() > 1)
                {
                    List<KeyValuePair<int, float>> ranking = new(_kingTime);
                    ranking.Sort((a, b) => b.Value.CompareTo(a.Value));
                    string[] medals = ["🥇", "🥈", "🥉"];
                    string board = "";
                    int rank = 0;
                    for (int i = 0; i < ranking.Count && i < 3; i++)
                    {
                        // Unlike the collect leaderboard, each entry is compared with the first
                        // entry of the current medal group, not with the previous entry.
                        if (i > 0 && MathF.Abs(ranking[i].Value - ranking[rank].Value) >= 0.0001f) rank = i;
                        board += (i > 0 ? " · " : "") + medals[rank] + " " + RacerName(ranking[i].Key) + $" {ranking[i].Value:0}s";
                    }
                    if (board.Length > 0)
                    {
                        LastCraft += "   " + board;
                    }
                }
                // The record is only kept for a positive time and only when it beats KingBestTime.
                if (MyKingTime > KingBestTime && MyKingTime > 0f)
                {
                    KingBestTime = MyKingTime;
                    LastCraft += "   🏆 Nieuw record!";
                }
                if (OwnsMiniGameParticipant(bestId)) { Stars += 3; }
                else if (bestId != 0) { AwardParticipation(); }
            }
        }

        /// <summary>
        /// Samen verzamelen: het hele team vult één gedeelde teller; elke speler kan een
        /// juweel oppakken, en samen moet het doel voor het einde van de tijd gehaald worden.
        /// </summary>
        private void UpdateCoopCollect(float dt)
        {
            // Nothing runs unless a co-op round is active.
            if (!CoopChallengeActive)
            {
                return;
            }
            // LAN guests mirror the host's gems, timer and progress; their own Update
            // must not run the host-authoritative settlement below.
            if (LanClientActive)
            {
                return;
            }
            GatherTeamPositions();
            // On a LAN host, the round stops when any player who started it is missing from the
            // participant scratch list as GatherTeamPositions leaves it.
            if (LanHostActive && _coopRoundParticipants.Any(id => !_miniGameParticipantScratch.Any(player => player.Id == id)))
            {
                CoopChallengeActive = false;
                CoopGems.Clear();
                CoopWon = false;
                LastCraft = "Samen verzamelen gestopt: een speler is vertrokken. Start samen een nieuwe ronde.";
                return;
            }
            // The co-op timer has no countdown guard and starts dropping on the first active
            // frame.
            CoopTimer -= dt;
            // Samen verzamelen is een échte samen-coöp: een juweel dat níemand kan bereiken telt hier niet.
            for (int i = CoopGems.Count - 1; i >= 0; i--)
            {
                Vector3 g = CoopGems[i];
                bool picked = false;
                // Any team position within reach picks the gem, and the search stops at the first
                // one that does.
                for (int s = 0; s < _coopTeamPos.Count && !picked; s++)
                {
                    Vector3 d = g - _coopTeamPos[s];
                    if (MathF.Abs(d.Y) < 3f && d.X * d.X + d.Z * d.Z < 2.6f * 2.6f && MiniGameContactVisible(_coopTeamPos[s], g))
                    {
                        picked = true;
                    }
                }
                if (picked)
                {
                    CoopGems.RemoveAt(i);
                    CoopCollected++;
                    // The pitch cycles every 8 gems, in the same way as in the collect race.
                    LastNoteHz = 523.25f + (CoopCollected % 8) * 45f;
                    NoteHits++;
                    int togo = CoopGoal - CoopCollected;
                    // Chooses the message by gems still needed: 1 left, 2 or 3 left, or otherwise
                    // the running count, which also covers the moment the goal is reached.
                    LastCraft = togo == 1 ? "🤝 Nog 1! Kom op team!"
                        : togo <= 3 && togo > 0 ? $"🤝 Nog {togo}! Bijna samen gehaald!"
                        : $"💎 {CoopCollected}/{CoopGoal} samen verzameld!";
                    // Bursts 14 particles in random horizontal directions, alternating between two
                    // tiles.
                    for (int k = 0; k < 14; k++)
                    {
                        float a = Rnd() * MathF.PI * 2f;
                        Spawn(g + new Vector3(0, 0.6f, 0), new Vector3(MathF.Cos(a) * 1.8f, 1.4f + Rnd() * 1.3f, MathF.Sin(a) * 1.8f), 1.0f, 0.15f, k % 2 == 0 ? Tile.LampAanTile : Tile.Leaves);
                    }
                }
            }
            // The goal is tested before the timer, so reaching it in the final frame wins and
            // earns 5 stars.
            if (CoopCollected >= CoopGoal)
            {
                CoopChallengeActive = false;
                CoopWon = true;
                CoopCompletions++;
                CoopGems.Clear();
                Stars += 5;
                GameWinBurst(true);
                LastCraft = "🤝🏆 Samen gehaald! Geweldig teamwork! +5 ⭐";
                RememberLegacyMiniGameResult("coop", LastCraft);
            }
            else if (CoopTimer <= 0f)
            {
                CoopChallengeActive = false;
                CoopGems.Clear();
                LastCraft = $"⏰ Tijd om! Samen {CoopCollected}/{CoopGoal} verzameld — probeer 't nog eens samen!";
                RememberLegacyMiniGameResult("coop", LastCraft);
            }
        }
        /// <summary>
        /// Refuses to start while any mini-game is running and reports whether a round actually
        /// began.
        /// </summary>
        public bool StartCoopCollectFromNetwork()
        {
            if (AnyMiniGameActive)
            {
                return false;
            }
            int players = RacerCount();
            // The goal grows with team size: 3 racers give 6 + 9 = 15 gems, and the count is at
            // least 1, giving 9 gems in 100 s.
            StartCoopCollect(6 + 3 * Math.Max(1, players),
                100f);
            return CoopChallengeActive;
        }

        public void ApplyNetworkCoopState(bool active, int goal, int collected, float timer, bool won, List<Vector3>? gems)
        {
            bool wasActive = CoopChallengeActive;
            // A round only counts as started on the change from inactive to active. Other games
            // are ended first, and ChooseAdventure runs after the mirrored state is copied in.
            bool startedRound = active && !CoopChallengeActive;
            if (startedRound)
            {
                EndActiveMiniGames();
            }
            CoopChallengeActive = active;
            CoopGoal = goal;
            CoopCollected = collected;
            CoopTimer = timer;
            // The mirrored gem list replaces the local one completely; a null list leaves it
            // empty.
            CoopGems.Clear();
            if (gems != null)
            {
                CoopGems.AddRange(gems);
            }
            if (startedRound)
            {
                ChooseAdventure(2);
            }
            // CoopWon makes the reward happen once: repeated won states from the network add no
            // further stars.
            if (won && !CoopWon)
            {
                CoopWon = true;
                CoopCompletions++;
                Stars += 5;
                GameWinBurst(true);
                LastCraft = "🤝🏆 Samen gehaald! Geweldig teamwork! +5 sterren.";
            }
            else if (!won)
            {
                CoopWon = false;
                // On the change from active to inactive, a timer at or below 0 means time ran out;
                // anything else means the round was stopped.
                if (wasActive && !active)
                {
                    LastCraft = timer <= 0f
                        ? $"Tijd om! Samen {collected}/{goal} verzameld. Probeer samen opnieuw!"
                        : "Samen verzamelen is gestopt. Vraag de host om een nieuwe ronde.";
                }
            }
            // The result is remembered on every change from active to inactive, whether the round
            // was won or lost.
            if (wasActive && !active)
            {
                RememberLegacyMiniGameResult("coop", LastCraft);
            }
        }
        /// <summary>Vloer-hoogte per blad (zelfde volgorde als Positions).</summary>
        public IReadOnlyList<float> LeafFloors => _leafFloor;

        /// <summary>Vallen er nog bladeren?</summary>
        public bool LeafActive => FallingLeaves.Count > 0;
        public int NextLeafSize()
        {
            // The leaf count grows by one per completion and is capped at 15: 0 completions give
            // 10, and 7 give 15.
            return 10 + Math.Min(5, LeafCompletions);
        }

    }
