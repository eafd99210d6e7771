using System.Text.Json;
using System.Numerics;
using System.Buffers;
using System.Collections.Concurrent;

namespace ValteTor.Core;
// ValteTor's headless multiplayer simulation. It deliberately contains no Raylib
// or UI dependencies so commands, ghosts and round-trip tests share exactly the same code.
public sealed partial class Simulation
{
    void DispatchUiPaint(FrameInput inp) { if (inp.Paint)
        { if (!Target.Hit) { LastCraft = "🎨 Wijs een blok aan om te verven"; return; }
            // Painting only accepts the wool colours, ordered from WoolWhite to WoolPink.
            if (Selected.Block < BlockType.WoolWhite || Selected.Block > BlockType.WoolPink) { LastCraft = "🎨 Kies eerst een wol-kleur in je balk, dan verf je met de '.'-toets"; return; }
            if (PaintBlock(Target.X, Target.Y, Target.Z, Selected.Block)) { LastNoteHz = 523.25f; NoteHits++; LastCraft = "🎨 Geverfd!"; HandSwing = 1f; }
            else LastCraft = "🎨 Dat blok kun je niet verven"; } }
    void DispatchUiPhotoTaken(FrameInput inp) { if (inp.PhotoTaken) { PhotosTaken++; StatsDirty = true; LightningFlash = System.MathF.Max(LightningFlash, 0.85f); LastCraft = "📸 Klik! Foto opgeslagen";
            // Photos taken while the day fraction is between 0.52 and 0.79 earn a star as sunset
            // photos.
            if (Time.Day >= 0.52f && Time.Day <= 0.79f) { Stars++; SunsetPhotos++; SparkleBurst(this.Player.Position + new Vector3(0, 1.4f, 0)); LastCraft = "🌅📸 Mooie zonsondergang-foto! +1 ⭐"; }
            StoryMissionPhotoTaken(); } }
    void DispatchUiTreasureMap(FrameInput inp) { if (inp.TreasureMap) StartTreasureMap(); }
    void DispatchUiToggleMagicWand(FrameInput inp) { if (inp.ToggleMagicWand) { MagicWand = !MagicWand; LastCraft = MagicWand ? "✨ Toverstaf AAN — rechtermuis maakt 5 blokken tegelijk" : "Toverstaf uit"; } }

    public bool LegacyMiniGameResultVisible => _legacyMiniGameResult.Length > 0 && !AnyMiniGameActive;
    public string LegacyMiniGameResultText => _legacyMiniGameResult;

    void RememberLegacyMiniGameResult(string gameId, string text)
    {
        if (string.IsNullOrEmpty(text))
            return;
        LegacyMiniGameResultId = gameId;
        _legacyMiniGameResult = text;
        GamesDirty = PauseDirty = true;
        // The result is mirrored into the multiplayer result only when this game id matches the
        // current competitive round kind.
        if (gameId == LegacyCompetitiveGameId(_multiplayerRoundKind))
        {
            _multiplayerResult = text;
            _multiplayerWasActive = false;
        }
    }

    void ClearLegacyMiniGameResult()
    {
        LegacyMiniGameResultId = "";
        _legacyMiniGameResult = "";
        GamesDirty = PauseDirty = true;
    }

    void CaptureLegacyMiniGameFinish(string gameId, bool wasActive, bool active)
    {
        // A result is saved only on the active to inactive edge, using the last status message as
        // its text.
        if (wasActive && !active)
            RememberLegacyMiniGameResult(gameId, LastCraft);
    }

    bool TryDismissLegacyMiniGameResult(FrameInput input)
    {
        // Dismissal needs a fresh X press, a visible result and no open overlay.
        if (!input.MountToggle || !LegacyMiniGameResultVisible || AnyOverlayOpen)
            return false;
        EndActiveMiniGames();
        LastCraft = "Uitslag gesloten · veel plezier in de stad!";
        return true;
    }

    static string LegacyCompetitiveGameId(NetMiniGameKind kind) => kind switch
    {
        NetMiniGameKind.Tag => "tag",
        NetMiniGameKind.Hide => "hide",
        NetMiniGameKind.Parcours => "parcours",
        NetMiniGameKind.Top => "top",
        NetMiniGameKind.Collect => "collect",
        NetMiniGameKind.King => "king",
        NetMiniGameKind.Build => "build",
        _ => ""
    };

    bool MiniGameContactVisible(Vector3 feet, Vector3 target) =>
        MiniGameLineClear(feet + Vector3.UnitY * 0.9f, target);
    bool MiniGameLineClear(Vector3 from, Vector3 to, bool glassIsTransparent = false)
    {
        var delta = to - from;
        float length = delta.Length();
        // A non-finite distance, for example from NaN positions, is treated as blocked rather than
        // risking a divide or an endless walk.
        if (!float.IsFinite(length)) return false;
        // Points closer than 5 cm count as visible, which also avoids dividing by a near-zero
        // length.
        if (length < 0.05f) return true;
        var direction = delta / length;
        if (World.PartWorld != null)
        {
            // The cast stops 0.02 short of the target so the part or block that the target stands
            // on or touches is not reported as an obstruction.
            float maximum = MathF.Max(0, length - 0.02f);
            bool realHit = glassIsTransparent
                ? World.RaycastRealTownSight(from, direction, maximum).Hit
                : World.RaycastRealTown(from, direction, maximum).Hit;
            // In the part world both the real-town raycast and the part raycast must miss. The
            // glass flag switches each one to its sight or opaque variant.
            return !realHit && !(glassIsTransparent
                ? World.PartWorld.RaycastOpaque(from, direction, maximum).Hit
                : World.PartWorld.Raycast(from, direction, maximum).Hit);
        }
        // Dense-block fallback samples about four points per metre and skips both endpoints, so
        // the source and target cells never count as blockers. For example, a 2.3 m line gives
        // ceil(9.2) = 10 samples and tests fractions 0.1 to 0.9.
        int samples = Math.Max(1, (int)MathF.Ceiling(length * 4f));
        for (int sample = 1; sample < samples; sample++)
        {
            var point = from + delta * (sample / (float)samples);
            int sx = (int)MathF.Floor(point.X), sy = (int)MathF.Floor(point.Y), sz = (int)MathF.Floor(point.Z);
            var obstruction = World.Get(sx, sy, sz);
            if (!BlockRegistry.IsSolid(obstruction)) continue;
            // A solid block blocks sight unless the caller asked for see-through glass and this
            // block is glass. Glass still blocks when glassIsTransparent is false.
            if (!glassIsTransparent || obstruction != BlockType.Glass) return false;
        }
        return true;
    }
    // Legacy prepared cities keep using dense blocks. The new town uses this same
    // geometry-part surface contract for every mini-game floor selection.
    bool TryMiniGameSurfaceAt(int x, int z, float feetY, out float surface, float maximumHeightDifference = float.NaN)
    {
        surface = feetY;
        if (World == null || !World.InBounds(x, 1, z) || !float.IsFinite(feetY)) return false;
        if (World.PartWorld != null) return TryMiniGamePartSurfaceAt(x + 0.5f, z + 0.5f, feetY, out surface, maximumHeightDifference);
        World.EnsureArea(x, z, x, z);
        // The search starts one below the feet and is clamped so that the y-1 support and y+1
        // headroom reads stay inside the world.
        int start = Math.Clamp((int)MathF.Floor(feetY) - 1, 0, World.Height - 3);
        // The default reach is 4 blocks up or down, or the full world height while the player
        // flies. An explicit maximumHeightDifference overrides both.
        float limit = float.IsNaN(maximumHeightDifference) ? (Player.Flying ? World.Height : 4f) : maximumHeightDifference;
        int radius = Math.Min(World.Height, (int)MathF.Ceiling(limit));
        bool supported(int y, out float standY)
        {
            standY = feetY;
            // Standable means a solid block below and two free, non-water cells for the body. The
            // range check keeps y-1 and y+1 in bounds.
            if (y < 1 || y > World.Height - 3 || World.Get(x, y, z) == BlockType.Water
                || !BlockRegistry.IsSolid(World.Get(x, y - 1, z)) || BlockRegistry.IsSolid(World.Get(x, y, z))
                || BlockRegistry.IsSolid(World.Get(x, y + 1, z))) return false;
            standY = y;
            return true;
        }
        for (int offset = 0; offset <= radius; offset++)
        {
            // Rows are searched outward from the start row in both directions. Offset 0 is tested
            // only once, as "above", so the same row is not checked twice.
            float above = feetY, below = feetY; bool hasAbove = supported(start + offset, out above), hasBelow = offset > 0 && supported(start - offset, out below);
            if (hasAbove || hasBelow)
            {
                // When both directions hit at the same offset, the one nearer the feet wins, and a
                // tie goes to the row above.
                surface = hasAbove && (!hasBelow || MathF.Abs(above - feetY) <= MathF.Abs(below - feetY)) ? above : below;
                return true;
            }
        }
        return false;
    }
    // Park counters and the LEGO map supply arbitrary-height floors, so the
    // movement physics is checked against the actual supporting part.
    bool TryMiniGamePartSurfaceAt(float x, float z, float feetY, out float surface,
        float maximumHeightDifference = float.NaN)
    {
        surface = feetY;
        float limit = float.IsNaN(maximumHeightDifference)
            ? (Player.Flying ? World.Height : 4f)
            : maximumHeightDifference;
        // The pad half-width doubles as a border margin, so the whole footprint must lie inside
        // the world before part geometry is queried. NaN or negative limits are rejected.
        if (!float.IsFinite(feetY) || !float.IsFinite(limit) || limit < 0 ||
            x < Player.HalfW || z < Player.HalfW || x + Player.HalfW > World.SizeX ||
            z + Player.HalfW > World.SizeZ)
            return false;
        var xz = new Vector2(x, z);
        var minimum = xz - new Vector2(Player.HalfW);
        var maximum = xz + new Vector2(Player.HalfW);
        // The support is searched from at most 1.05 above the feet, about a step, down to the full
        // limit below. This way a tall overhang cannot count as the floor.
        float? top = World.PartSupportHeight(
            minimum, maximum, feetY + MathF.Min(1.05f, limit), feetY - limit);
        if (top is not { } height || !float.IsFinite(height) ||
            MathF.Abs(height - feetY) > limit)
            return false;
        // The small lift above the support, with the 0.001 trim on a 1.8 tall body box, keeps the
        // overlap test from hitting the floor the player stands on.
        float standY = height + 0.003f;
        var volumeMinimum = new Vector3(minimum.X, standY, minimum.Y);
        var volumeMaximum = new Vector3(
            maximum.X,
            standY + 1.8f - 0.001f,
            maximum.Y);
        // Both part geometry and circuit devices must leave the body volume empty, or the floor is
        // rejected.
        if (World.OverlapsPartGeometry(volumeMinimum, volumeMaximum) ||
            World.IntersectsCircuitDevices(volumeMinimum, volumeMaximum, TownUndoBase))
            return false;
        surface = standY;
        return true;
    }
    // Simon’s side pads are optional poses rather than the centre pad’s
    // placement guarantee: use a nearby real floor at the exact sampled angle,
    // never three points projected through a wall or onto a silently teleporting
    // one-block cliff. Returns the first complete three-pad direction.
    // Finds a real, standable surface near a desired gameplay point. Consumers can
    // reject the candidate before its logical datum coordinates are committed, so a
    // blocked row/pad never has to move afterwards or be forced through a wall.
    bool TryMiniGameFloorNear(float x, float z, float feetY, out Vector3 floor,
        IReadOnlyList<Vector3> occupied = null,
        float maximumHeightDifference = float.NaN)
    {
        floor = default;
        Vector3 candidate = default;
        bool TryAt(int cx, int cz, float px, float pz)
        {
            if (occupied != null)
                foreach (var o in occupied)
                    if ((o.X - px) * (o.X - px) + (o.Z - pz) * (o.Z - pz) < 0.8f * 0.8f)
                        return false;
            if (World.PartWorld != null)
            {
                if (!TryMiniGamePartSurfaceAt(
                    px, pz, feetY, out float partY, maximumHeightDifference))
                    return false;
                candidate = new Vector3(px, partY, pz);
                return true;
            }
            if (!TryMiniGameSurfaceAt(cx, cz, feetY, out float ty, maximumHeightDifference)) return false;
            candidate = new Vector3(px, ty, pz);
            return true;
        }
        int cx0 = (int)MathF.Floor(x), cz0 = (int)MathF.Floor(z);
        if (TryAt(cx0, cz0, x, z)) { floor = candidate; return true; }
        // The search walks square rings of growing radius up to 8 cells and tests only each ring's
        // border. Inner cells were already covered by smaller rings. Ring candidates use cell
        // centres, and only the first exact try uses the requested x and z.
        for (int r = 1; r <= 8; r++)
            for (int dx = -r; dx <= r; dx++)
                for (int dz = -r; dz <= r; dz++)
                    if ((Math.Abs(dx) == r || Math.Abs(dz) == r) && TryAt(cx0 + dx, cz0 + dz,
                        cx0 + dx + 0.5f, cz0 + dz + 0.5f)) { floor = candidate; return true; }
        return false;
    }
    bool MiniGameWalkableLine(Vector3 from, Vector3 to)
    {
        // The dense-block world has no such check and always counts as walkable.
        if (World.PartWorld == null) return true;
        float dx = to.X - from.X, dz = to.Z - from.Z;
        float currentY = from.Y;
        // The path is sampled about every 0.4 m, and each step may climb or drop at most 1.05, so
        // a single stair is fine but a cliff breaks the line.
        int steps = (int)MathF.Ceiling(MathF.Sqrt(dx * dx + dz * dz) / 0.4f);
        for (int i = 1; i <= steps; i++)
        {
            float t = i / (float)steps;
            if (!TryMiniGamePartSurfaceAt(from.X + dx * t, from.Z + dz * t,
                currentY, out float nextY,
                1.05f)) return false;
            currentY = nextY;
        }
        // The final walked height must also lie within a step of the candidate's own height.
        return MathF.Abs(currentY - to.Y) <= 1.05f;
    }
    bool TryMiniGameRingFloor(Vector3 centre, float angle, float radius, float feetY,
        IReadOnlyList<Vector3> occupied, out Vector3 floor,
        float maximumHeightDifference = float.NaN)
    {
        floor = default;
        float bestDifference = float.MaxValue;
        foreach (float turn in MiniGameHeadingTurns)
        {
            foreach (float factor in MiniGameRingFactors)
            {
                // If this venue did not add global obstacle checks, never override the
                // legacy converted town's old fixed column-based target selection.
                if (World.PartWorld == null && (turn != 0 || (factor != 1 && float.IsNaN(maximumHeightDifference))))
                    continue;
                float distance = radius * factor;
                float x = centre.X + MathF.Cos(angle + turn) * distance;
                float z = centre.Z + MathF.Sin(angle + turn) * distance;
                if (!TryMiniGameFloorNear(x, z, feetY, out var candidate, occupied, maximumHeightDifference) ||
                    !MiniGameWalkableLine(centre, candidate)) continue;
                float difference = MathF.Abs(candidate.Y - feetY);
                if (difference < bestDifference) { bestDifference = difference; floor = candidate; }
                // A floor within 2.5 of the feet is accepted at once. Otherwise the best candidate
                // for the heading is kept, and it still ends the search before the next turn.
                if (bestDifference <= 2.5f) return true;
            }
            if (bestDifference < float.MaxValue) return true;
        }
        return false;
    }
    bool TryWalkableSimonPads(Vector3 forward, List<Vector3> pads)
    {
        var origin = Player.Position;
        // Keep the three-pad arc but let the whole contract try all four
        // cardinal frames until a complete route is available.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            var heading = attempt switch
            {
                1 => new Vector3(forward.Z, 0, -forward.X),
                2 => -forward,
                3 => new Vector3(-forward.Z, 0, forward.X),
                _ => forward
            };
            // The side axis is the heading rotated a quarter turn, and the pads sit at -1, 0 and
            // +1 times the spacing along it.
            var side = new Vector3(heading.Z, 0, -heading.X);
            pads.Clear();
            for (int index = 0; index < 3; index++)
            {
                var desired = origin + heading * 5f + side * ((index - 1) * 3.5f);
                if (!TryMiniGameFloorNear(desired.X, desired.Z, origin.Y, out var floor, pads) ||
                    !MiniGameWalkableLine(origin, floor)) break;
                pads.Add(floor);
            }
            if (pads.Count == 3) return true;
        }
        return false;
    }
    void RefuseMiniGamePlacement()
    {
        EndActiveMiniGames();
        LastCraft = "Hier is te weinig vrije speelruimte. Ga naar een open plek en start het spel opnieuw.";
    }
    float MiniGameCeilingAt(float x, float z, float floor, float maximum)
    {
        int ix = (int)MathF.Floor(x), iz = (int)MathF.Floor(z);
        if (World == null || !World.InBounds(ix, 1, iz)) return maximum;
        if (World.PartWorld != null)
        {
            var eye = new Vector3(x, floor + 0.05f, z);
            float distance = MathF.Max(0, maximum - eye.Y);
            // With no room above the eye, the caller's maximum is returned unchanged.
            if (distance <= 0) return maximum;
            float ceiling = maximum;
            var partHit = World.PartWorld.Raycast(eye, Vector3.UnitY, distance);
            // Each hit is lowered by 0.35 for clearance. The result is never below floor + 0.05,
            // even when something hangs directly over the floor.
            if (partHit.Hit) ceiling = MathF.Min(ceiling, eye.Y + partHit.Distance - 0.35f);
            var realHit = World.RaycastRealTown(eye, Vector3.UnitY, distance);
            if (realHit.Hit) ceiling = MathF.Min(ceiling, realHit.Point.Y - 0.35f);
            return MathF.Max(floor + 0.05f, ceiling);
        }
        int top = Math.Min(World.Height - 1, (int)MathF.Ceiling(maximum));
        // Dense fallback returns 0.35 below the first solid block above the floor in this column,
        // capped at the maximum.
        for (int y = Math.Max(1, (int)MathF.Ceiling(floor)); y <= top; y++)
            if (World.IsSolid(ix, y, iz)) return MathF.Min(maximum, y - 0.35f);
        return MathF.Min(maximum, World.Height - 0.35f);
    }
    public IReadOnlyList<GameVenue> GetGameVenues()
    {
        // Venues are cached per world and area-frame revision; rebuilding them
        // every frame was unnecessary overhead.
        if (ReferenceEquals(_gameVenueWorld, World) && _gameVenues != null &&
            _gameVenueFramesRevision == World.AreaFramesRevision)
            return _gameVenues;
        _gameVenueFramesRevision = World.AreaFramesRevision;
        if (World.CustomLandscape)
        {
            _gameVenueWorld = World;
            return _gameVenues = World.HasAreaFrames ? FramedGameVenues() : Array.Empty<GameVenue>();
        }
        // 21 is only the starting list capacity.
        var venues = new List<GameVenue>(21);
        var origin = Gen.Spawn();
        for (int index = 0; index < LegacyVenueKinds.Length; index++)
        {
            var kind = LegacyVenueKinds[index];
            var p = HasPermanentArcadeArenas
                ? new Vector3(BrickRealTownPlan.OriginX + 174 + 6.5f * index, 41.2f, BrickRealTownPlan.OriginZ - 44)
                : new Vector3(origin.X + (index % 6 - 2) * 5, origin.Y, origin.Z + 10 + index / 6 * 5);
            if (!HasPermanentArcadeArenas) p.Y = Gen.GroundAt((int)p.X, (int)p.Z);
            venues.Add(new GameVenue(kind.id, kind.label + " · startplek",
                p, kind.partnerNeeded));
        }
        venues.Add(new GameVenue("lane-runner", "Sterrenrunner · startpoort", ArcadeRunnerStation, false));
        venues.Add(new GameVenue("kart-time-trial", "Karttijdrit · startpoort", ArcadeKartStation, false));
        if (HasBoardGameVenues)
        {
            venues.Add(new GameVenue("draughts", "Dammen · speeltafel", BoardGameStation(BoardGameKind.Draughts), false));
            venues.Add(new GameVenue("four-in-row", "Vier op een rij · speeltafel", BoardGameStation(BoardGameKind.FourInRow), false));
            venues.Add(new GameVenue("chess", "Levensgroot schaken · startplek", ChessVenuePlan.Station, false));
        }
        if (HasGardenVenues)
            foreach (var venue in GardenVenuePlan.All)
                venues.Add(new GameVenue(venue.Id, venue.StationName, venue.Station, false));
        // _gameVenueIds is keyed by display name, so two venues sharing a name would make Add
        // throw.
        _gameVenueIds.Clear();
        foreach (var venue in venues)
            _gameVenueIds.Add(venue.Name, venue.Id);
        _gameVenueWorld = World;
        return _gameVenues = venues.ToArray();
    }
    GameVenue[] FramedGameVenues()
    {
        var venues = new List<GameVenue>(LegacyVenueKinds.Length);
        for (int i = 0; i < LegacyVenueKinds.Length; i++)
        {
            // Keep the converted central square clear and use the same
            // north-side arcade row as the legacy venues.
            float localX = 174f + 6.5f * i, localZ = -44;
            // Venues whose arena slot has no area frame are skipped, so the framed list can be
            // shorter than LegacyVenueKinds.
            if (!World.TryAreaFrame(localX, localZ, out var frame)) continue;
            float x = BrickRealTownPlan.OriginX + localX + frame.ShiftX;
            float z = BrickRealTownPlan.OriginZ + localZ + frame.ShiftZ;
            var kind = LegacyVenueKinds[i];
            venues.Add(new GameVenue(kind.id, kind.label + " · startplek",
                new Vector3(x, CityLandTop(x, z) + 0.2f, z), kind.partnerNeeded));
        }
        _gameVenueIds.Clear();
        foreach (var venue in venues) _gameVenueIds.Add(venue.Name, venue.Id);
        return venues.ToArray();
    }
    public string GameIdForVenueName(string name)
        => GetGameVenues() is { } && name != null &&
            _gameVenueIds.TryGetValue(name, out var id) ? id : "";
    public bool FollowGameVenue(string id)
    {
        // Board, arcade and garden venues are checked before the active-game guard, so their own
        // follow routines apply their own rules.
        if (id == "draughts") return FollowBoardGameVenue(BoardGameKind.Draughts);
        if (id == "four-in-row") return FollowBoardGameVenue(BoardGameKind.FourInRow);
        if (id == "chess") return FollowChessVenue();
        if (id == "lane-runner") return FollowArcadeVenue(ArcadeGameKind.LaneRunner);
        if (id == "kart-time-trial") return FollowArcadeVenue(ArcadeGameKind.KartTimeTrial);
        if (GardenVenuePlan.ForId(id) is { } garden) return FollowGardenVenue(garden);
        if (AnyMiniGameActive)
        {
            LastCraft = "Stop eerst het huidige spel. Daarna kun je naar een andere startplek lopen.";
            return false;
        }
        foreach (var venue in GetGameVenues())
            if (venue.Id == id)
            {
                if (!ChoosePointOfInterest(new PointOfInterest(venue.Name, venue.Position, PoiKind.Nature, -1)))
                    return false;
                LastCraft = $"Volg de pijl naar {venue.Name}. Druk daar op X om te spelen." +
                    (venue.PartnerNeeded ? " Neem je medespeler mee naar de startplek." : "");
                GamesDirty = true;
                return true;
            }
        return false;
    }
    // Refuse a mini-game venue point while a game runs or when its venue
    // cannot be started.
    bool GameVenueRefusesChoice(PointOfInterest poi)
    {
        if (poi.Kind != PoiKind.MiniGame) return false;
        string id = GameIdForVenueName(poi.Name);
        if (id.Length == 0) return false;
        if (AnyMiniGameActive) return true;
        return id switch
        {
            "draughts" or "four-in-row" => !CanStartBoardGame,
            "chess" => !HasChessVenue,
            "lane-runner" or "kart-time-trial" => !CanStartArcade,
            _ when GardenVenuePlan.IsGardenId(id) => !CanStartGardenGame,
            _ => false,
        };
    }
    bool VehicleInGameVenueReach()
    {
        int index = NearestBoardableVehicle(Player.Position, out float distance);
        // 5.76 is 2.4 squared. It is the same reach used for venue pads, so a nearby vehicle's
        // mount takes priority over starting a game.
        return index >= 0 && distance <= 5.76f;
    }
    bool TryStartGameVenue(FrameInput input)
        => input.MountToggle && !VehicleInGameVenueReach() && TryStartNearbyGameVenue(input);
    bool TryStartNearbyGameVenue(FrameInput input)
    {
        bool Refuse(string reason)
        {
            if (!TryDismissLegacyMiniGameResult(input)) LastCraft = reason;
            // Refuse still returns true, which consumes the X press so that no other mount action
            // runs on it. If a legacy result is showing, that press only dismisses it.
            return true;
        }
        if (!input.MountToggle || AnyMiniGameActive || AnyOverlayOpen || GameVenueActorBusy(CurrentLocalUiSlot)) return false;
        foreach (var venue in GetGameVenues())
        {
            // The dedicated permanent arenas retain their established multi-pad
            // geometry; only unambiguous single-pad starts use this guarded path.
            string id = venue.Id;
            // Permanent arenas have their own start paths and are never started from here.
            if (id is "lane-runner" or "kart-time-trial" or "draughts" or "four-in-row") continue;
            if (venue.Id == "chess" ? !ChessVenuePlan.AtBoard(Player.Position) :
                Vector3.DistanceSquared(Player.Position, venue.Position) > 5.76f) continue;
            // A split LAN host has secondary slots without a local avatar. Local
            // players start the round; no active venue occupant may be teleported
            // into the menu. Their remote owner can press X again from a ready
            // roster. The roster remains localhost-only through CanStart*.
            bool splitLanHost = LanHostActive && CurrentLocalUiSlot > 1 && venue.Id != "chess";
            if (venue.PartnerNeeded || splitLanHost)
            {
                GatherMiniGameParticipants(_miniGameParticipantScratch);
                foreach (var (_, position) in _miniGameParticipantScratch)
                    if (Vector3.DistanceSquared(position, venue.Position) > 12f * 12f)
                        return Refuse("Verzamel eerst alle spelers bij deze startplek (binnen 12 meter). Niemand wordt verplaatst.");
                if (venue.PartnerNeeded && _miniGameParticipantScratch.Count < 2)
                    return Refuse("Dit spel heeft minstens twee spelers nodig. Neem je medespeler mee naar de startplek.");
                for (int player = 1; player <= LocalPlayers; player++)
                    if (player != CurrentLocalUiSlot && IsLocalPlayerActive(player) && GameVenueActorBusy(player))
                        return Refuse($"Wacht tot {LocalPlayerName(player)} op de grond bij {venue.Name} staat: niet vliegend, zittend of in een voertuig.");
            }
            // Only the starting player's own floor is checked here, and no position is changed.
            if (!TryMiniGameFloorNear(Player.Position.X, Player.Position.Z, Player.Position.Y,
                out _)) return Refuse("Deze startplek is geblokkeerd. Maak de vloer en ruimte naast het bord vrij.");
            // World-owned planned minigames have only generic prepared pads.
            // Starting the legacy block minigame below would run its street map
            // on top of the big procedural town. Remain near the pad instead.
            if (GardenVenuePlan.ForId(venue.Id) is { } gardenVenue)
            {
                if (!CanStartGardenGame)
                    return Refuse("Dit spel speel je in de LEGO-stad, tegen de computer of samen op één computer of in een online kamer; niet via een Windows-LAN.");
                StartGardenGame(gardenVenue, CurrentLocalUiSlot);
            }
            else
            switch (venue.Id)
            {
                case "parcours": StartParcours(6); break;
                case "top": StartTopRace(); break;
                case "collect": StartCollectRace(18); break;
                case "king": StartKingOfHill(); break;
                case "sprint": StartStarSprint(NextSprintSize()); break;
                case "leaf": StartLeafCatch(NextLeafSize()); break;
                case "balloon": StartBalloonPop(NextBalloonSize()); break;
                case "hop": StartHopPath(NextHopSize()); break;
                case "firefly": StartFireflyHunt(NextFireflySize()); break;
                case "treasure": StartTreasureHunt(); break;
                case "simon": StartSimon(NextSimonSize()); break;
                case "coop": StartCoopCollect(12, 100f); break;
                case "race": StartRace(); break;
                case "hide": StartHideSeek(150f); break;
                case "build": StartBuildContest(); break;
                case "tag": StartTag(90f); break;
                case "switches": StartCoopSwitchChallenge(); break;
                case "chess": StartLifeSizeChess(); break;
            }
            // The treasure hunt keeps its own waypoint logic. Clearing a waypoint that points at
            // this venue makes the player walk to the gift area.
            if (AnyMiniGameActive && venue.Id != "treasure")
                ChooseAdventure(2);
            else if (TreasureHuntActive && Waypoint is { } pending &&
                Vector3.DistanceSquared(pending, venue.Position) < 0.01f)
                Waypoint = null; // physically walk to the gift area
            return true;
        }
        return false;
    }
    // Per-local venue start for the host's own player slots. X must be newly
    // pressed and the actor must not be busy riding something; only one venue
    // round runs per process, so this rides its existing cross-player guards.
    bool TryStartGameVenueForLocal(int slot, FrameInput input)
        => input.MountToggle && IsLocalPlayerActive(slot)
            && RunForLocalUi(slot, () => TryStartGameVenue(input) || TryDismissLegacyMiniGameResult(input));
    // Bicycle/PlayerVelocity/Flying are per-local (slot 1 aliases the lead), so the venue
    // checks need only a local-aware seated/pet test: no vehicle, not flying/swimming, and
    // neither this player's own seat nor a LAN seat is busy.
    bool GameVenueActorBusy(int actor) =>
        LocalVehicleIndex(actor) >= 0 || InTownVehicleFor(actor) || OnTownRideFor(actor) ||
        LocalPlayer(actor).Flying || LocalPlayer(actor).Swimming ||
        IsLocalPlayerSeated(actor) || IsLocalPetMounted(actor) || IsThemeParkRider(actor) || IsBrickSkiing(actor) ||
        Planetary is { } planetary && planetary.Actor(actor) is { IsLegacyCompatible: false } or { Mounted: true };
    void RefreshGameVenueHint()
    {
        if (LifeSizeChessActive)
        {
            if (!AnyOverlayOpen) RefreshChessHint(CurrentLocalUiSlot);
            return;
        }
        if (AnyMiniGameActive || AnyOverlayOpen || GameVenueActorBusy(CurrentLocalUiSlot) || VehicleInGameVenueReach())
            return;
        var venues = GetGameVenues();
        for (int i = 0; i < venues.Count; ++i)
        {
            var v = venues[i];
            // The permanent arena setups route through their dedicated mount
            // branches above; everything else is a simple X action.
            string id = v.Id;
            if (id is "lane-runner" or "kart-time-trial" or "draughts" or "four-in-row") continue;
            if (v.Id == "chess" ? ChessVenuePlan.AtBoard(Player.Position) :
                Vector3.DistanceSquared(Player.Position, v.Position) <= 5.76f)
            {
                InteractHint = $"{v.Name} · [X] Spelen{(v.PartnerNeeded ? " met je medespeler" : "")} · F1: uitleg";
                return;
            }
        }
    }
    void AppendGameVenuePointsOfInterest(List<PointOfInterest> list)
    {
        foreach (var venue in GetGameVenues())
        {
            string id = venue.Id;
            // Permanent arenas already belong to the explicit Spelen/arrow destinations.
            if (id is "lane-runner" or "kart-time-trial" or "draughts" or "four-in-row")
            {
                continue;
            }
            list.Add(new PointOfInterest(venue.Name, venue.Position, PoiKind.MiniGame, -1));
        }
    }
    // Networked follower: mini-games are hosted and advanced by the authoritative
    // city (MiniGameTick is skipped while a LAN session is active), so unlike a
    // race/boat — where the losing side has its own simulation — a follower has
    // no local game to step. It learns the outcome from the round id + winner the
    // host advances onto the wire, exactly as it does for the race.
    public bool NetworkMiniGameControlled => _networkMiniGameControlled;
    // The host's monotonically increasing competition round. A LAN client also accepts a
    // lower id after reconnect, because the new host process necessarily restarts at its
    // first round while the client still retains the old session's counter.
    public int MultiplayerMiniGameRoundId => _multiplayerRoundId;
    public NetMiniGameKind MultiplayerMiniGameKind => _multiplayerRoundKind;
    public int ParcoursProgressForLocal(int local) => _parcoursProgress.GetValueOrDefault(
        MiniGameLocalId(Math.Clamp(local, 1, 4)));
    public void ObserveInactiveRaceState(NetSnapshot snapshot)
    {
        // A client has no host-owned race. Mirror only a concluded race that
        // is not older than the one already known.
        if (!LanClientActive || snapshot.RaceActive || snapshot.RaceRoundId < RaceRoundId) return;
        RaceRoundId = snapshot.RaceRoundId;
        RaceWinner = snapshot.RaceWinner;
        RaceActive = false;
        RaceNetworkControlled = false;
    }
    /// <summary>
    /// Examples: the host's local 1 gives 1 and local 3 gives 103, while peer 2 local 1 gives 1008.
    /// Clamping keeps peers at most 256 and locals between 1 and 4, so the ranges never overlap.
    /// </summary>
    public static int MiniGameParticipantId(int peer, int local) => peer > 1
        ? 1000 + Math.Clamp(peer, 2, 256) * 4 + Math.Clamp(local, 1, 4) - 1
        : local > 1 ? 100 + Math.Clamp(local, 2, 4) : 1;
    int MiniGameLocalId(int local) => MiniGameParticipantId(
        LanClientActive ? LanLocalSlot : 1, local);
}
