/*
 * Runs the button-operated activities at brick-edition attractions: bowling, archery, shop
 * counters, disco, ski slalom and race cars, with stations above 13 handed to the friends-set
 * helpers. A station number maps to an attraction id and a local offset, which is rotated into the
 * world by the site's quarter turns. Each frame, HandleBrickActivityFrame turns a press near an
 * in-reach button into an action. A LAN client queues that action as a request, while the host
 * runs TryBrickActivityAction itself with peer 1. Balls and arrows live in _brickShots until
 * UpdateBrickActivityShots scores them into _brickActivityResults, and ski runs are kept in
 * _brickSkiers under (peer, local) keys.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Returns a fresh array sorted by station, so callers get a snapshot that later result updates
    /// do not change.
    /// </summary>
    public IReadOnlyList<BrickActivityResult> BrickActivityResults => _brickActivityResults.Values.OrderBy(r => r.Station).ToArray();
    /// <summary>
    /// The key's first part is the LAN slot on a client and 1 otherwise, the same peer number the
    /// host uses for its own players.
    /// </summary>
    public bool IsBrickSkiing(int local = 1) => _brickSkiers.TryGetValue((LanClientActive ? LanLocalSlot : 1, local), out var course) && course.Active;
    public bool IsBrickActivityCar(int index) => WorldEditions.UsesBrickParts(Edition) && index >= FigureCatalog.CarsStart && index < 32 && _worldAttractions.Any(s => s.Id == "brickrace");
    /// <summary>
    /// Bumper cars are the two top brick activity car indices, 30 and 31, because
    /// IsBrickActivityCar already caps the index below 32.
    /// </summary>
    private bool IsBrickBumperCar(int index) => IsBrickActivityCar(index) && index >= 30;
    /// <summary>
    /// Linear search that returns the first site with the id, or null when the attraction is not
    /// placed in this world.
    /// </summary>
    private WorldAttractionSite? BrickActivitySite(string id)
    {
        foreach (var s in _worldAttractions) if (s.Id == id) return s;
        return null;
    }
    /// <summary>
    /// Stations 1–3 are bowling lanes, 4–6 are archery spots, 7–10 are shop counters, 11 is the
    /// disco and 12 is the ski start; any other number goes to FriendsStationSite.
    /// </summary>
    private static string BrickStationSite(byte station)
        => station >= 1 && station <= 3 ? "brickbowling" : station >= 4 && station <= 6 ? "brickarchery"
            : station >= 7 && station <= 10 ? "brickshops" :
            station switch { 11 => "brickdisco", 12 => "brickski", _ => FriendsStationSite(station) };
    /// <summary>
    /// These are button positions relative to the site origin. Lanes sit 8 apart (station 1 →
    /// (-8,1,12)) and archery spots sit 10 apart. Shops 7/8 are at x=-8 and 9/10 at x=8, with odd
    /// stations at z=4 and even at z=-12. Station 13 has no button and gets zero.
    /// </summary>
    private static Vector3 BrickStationLocal(byte station) => station switch
    {
        >= 1 and <= 3 => new Vector3((station - 2) * 8, 1, 12),
        >= 4 and <= 6 => new Vector3((station - 5) * 10, 1, 9),
        >= 7 and <= 10 => new Vector3(station <= 8 ? -8 : 8, 1, station % 2 == 1 ? 4 : -12),
        11 => new Vector3(0, 1, 9), 12 => new Vector3(5, 14, -19),
        >= 14 and <= 28 => new Vector3(0, 1, 9), _ => Vector3.Zero
    };
    /// <summary>
    /// Offsets are measured from the centre of the site's origin column, hence the +0.5 on X and Z.
    /// </summary>
    private static Vector3 BrickWorldPoint(WorldAttractionSite site, Vector3 p) =>
        new Vector3(site.X + 0.5f, site.BaseY, site.Z + 0.5f) + RotateRideVector(p, site.QuarterTurns);
    /// <summary>
    /// Exact inverse of BrickWorldPoint: it removes the same origin and rotates back by the negated
    /// quarter turns.
    /// </summary>
    private static Vector3 BrickLocalPoint(WorldAttractionSite site, Vector3 p) =>
        RotateRideVector(p - new Vector3(site.X + 0.5f, site.BaseY, site.Z + 0.5f), -site.QuarterTurns);
    /// <summary>
    /// A block the world already knows wins, but it only counts when in bounds. Otherwise the
    /// attraction's rotated shape supplies the block at the integer site-relative offset, and a
    /// cell outside the shape returns false.
    /// </summary>
    private bool TryBrickActivityBlock(WorldAttractionSite site, int x, int y, int z, out BlockType block)
    {
        if (World.TryGetKnownBlock(x, y, z, out block)) return World.InBounds(x, y, z);
        var shape = GetAttractionShape(site.Id, site.QuarterTurns);
        return shape.Cells.TryGetValue((x - site.X, y - site.BaseY, z - site.Z), out block);
    }
    /// <summary>
    /// Returns false for an unknown cell or when nothing would change. An unloaded cell gets a load
    /// edit, and its change event is raised by hand so listeners still see it.
    /// </summary>
    private bool SetBrickActivityBlock(WorldAttractionSite site, int x, int y, int z, BlockType block)
    {
        if (!TryBrickActivityBlock(site, x, y, z, out var old) || old == block) return false;
        if (World.TryGetKnownBlock(x, y, z, out _)) return World.SetKnownCircuitBlock(x, y, z, block);
        World.LoadEdit(x, y, z, block); World.OnBlockChanged?.Invoke(x, y, z, block); return true;
    }
    /// <summary>
    /// Voxel grid walk that visits each cell the ray crosses in order. It returns false when the
    /// ray leaves the world or reaches a cell neither loaded nor in the shape. It returns true with
    /// hit.Hit set at the first selectable non-air block, or true without a hit once the travelled
    /// length passes the distance.
    /// </summary>
    private bool TryBrickActivityRay(WorldAttractionSite site, Vector3 origin, Vector3 direction, float distance, out RayHit hit)
    {
        hit = default;
        // Rejects non-finite input, distances outside 0–100 and near-zero directions, so
        // normalising below can't divide by zero.
        if (!FiniteRideVector(origin) || !FiniteRideVector(direction) || !float.IsFinite(distance) || distance < 0 || distance > 100f || direction.LengthSquared() < 1e-6f) return false;
        direction = Vector3.Normalize(direction);
        int x = (int)MathF.Floor(origin.X), y = (int)MathF.Floor(origin.Y), z = (int)MathF.Floor(origin.Z);
        int stepX = Math.Sign(direction.X), stepY = Math.Sign(direction.Y), stepZ = Math.Sign(direction.Z);
        // delta is the ray length needed to cross one whole cell on that axis, and it is infinite
        // for an axis the ray does not move along.
        float deltaX = stepX == 0 ? float.PositiveInfinity : MathF.Abs(1 / direction.X), deltaY = stepY == 0 ? float.PositiveInfinity : MathF.Abs(1 / direction.Y), deltaZ = stepZ == 0 ? float.PositiveInfinity : MathF.Abs(1 / direction.Z);
        // max is the ray length to the first cell boundary. For example, origin x=2.3 moving +X
        // gives (3-2.3)*1 = 0.7.
        float maxX = stepX == 0 ? float.PositiveInfinity : (stepX > 0 ? x + 1 - origin.X : origin.X - x) * deltaX, maxY = stepY == 0 ? float.PositiveInfinity : (stepY > 0 ? y + 1 - origin.Y : origin.Y - y) * deltaY, maxZ = stepZ == 0 ? float.PositiveInfinity : (stepZ > 0 ? z + 1 - origin.Z : origin.Z - z) * deltaZ;
        float travelled = 0;
        // The starting cell is tested first, so an origin inside a selectable block hits at once.
        // The 512-step cap bounds the work even for long diagonal rays.
        for (int step = 0; step < 512 && travelled <= distance; step++) {
            if (!World.InBounds(x, y, z) || !TryBrickActivityBlock(site, x, y, z, out var block)) return false;
            if (block != BlockType.Air && BlockRegistry.Get(block).Selectable) { hit = new RayHit { Hit = true, X = x, Y = y, Z = z, Block = block }; return true; }
            // Steps along whichever axis reaches its next boundary soonest. On ties, X is
            // preferred over Y, and Y over Z.
            if (maxX <= maxY && maxX <= maxZ) { x += stepX; travelled = maxX; maxX += deltaX; }
            else if (maxY <= maxZ) { y += stepY; travelled = maxY; maxY += deltaY; }
            else { z += stepZ; travelled = maxZ; maxZ += deltaZ; }
        }
        // The step cap ran out or the distance was covered without meeting a selectable block.
        return true;
    }
    /// <summary>
    /// The player's body point (feet + 0.65) must be within 3.6 of a point 0.4 above the button.
    /// The button cell must be a loaded Knop or KnopIngedrukt block. The optional sight check casts
    /// from eye height and accepts either a clear path or a path whose first hit is the button
    /// itself.
    /// </summary>
    private bool BrickStationInReach(byte station, Vector3 feet, bool lineOfSight = true) {
        if (!WorldEditions.UsesBrickParts(Edition) || !FriendsEditionStation(station) || !FiniteRideVector(feet) || BrickActivitySite(BrickStationSite(station)) is not { } site) return false;
        var point = BrickWorldPoint(site, BrickStationLocal(station) + new Vector3(0, .4f, 0));
        if (Vector3.DistanceSquared(feet + new Vector3(0, .65f, 0), point) > 3.6f * 3.6f) return false;
        var cell = BrickSiteCell(site, (int)BrickStationLocal(station).X, (int)BrickStationLocal(station).Y, (int)BrickStationLocal(station).Z);
        if (!World.TryGetKnownBlock(cell.X, cell.Y, cell.Z, out var block) || block is not (BlockType.Knop or BlockType.KnopIngedrukt)) return false;
        if (!lineOfSight) return true;
        // When the eye is practically at the button point there is no direction to cast, so reach
        // is granted.
        var eye = feet + new Vector3(0, 1.74f, 0); var direction = point - eye; var length = direction.Length(); if (length < .01f) return true;
        return TryBrickActivityRay(site, eye, direction / length, length + .02f, out var hit) && (!hit.Hit || (hit.X == cell.X && hit.Y == cell.Y && hit.Z == cell.Z));
    }
    /// <summary>
    /// Returns 0 when the local slot is invalid or the player is inactive, driving, in a figure
    /// car, riding or seated. Otherwise it returns the in-reach station closest to the player, and
    /// on equal distances the lower station wins because of the strict comparison.
    /// </summary>
    private byte NearestBrickStation(int local) {
        if (local is < 1 or > 4 || !IsLocalPlayerActive(local) || LocalVehicleIndex(local) >= 0 || FigureCarForLocal(local) >= 0 || IsThemeParkRider(local) || IsLocalPlayerSeated(local)) return 0;
        byte best = 0; var bestDistance = float.MaxValue;
        for (byte station = 1; station <= 28; station++) {
            // Station 13 is skipped because it is only used as the stop-slalom request code and
            // has no button.
            if (station == 13 || !BrickStationInReach(station, LocalPlayer(local).Position)) continue;
            // Safe to dereference, since BrickStationInReach has just confirmed that the site
            // exists.
            var site = BrickActivitySite(BrickStationSite(station))!.Value;
            var distance = Vector3.DistanceSquared(LocalPlayer(local).Position, BrickWorldPoint(site, BrickStationLocal(station)));
            if (distance < bestDistance) { best = station; bestDistance = distance; }
        }
        return best;
    }
    /// <summary>
    /// Live states come first: a running disco, the race counters and any active slalom. Next come
    /// the recorded results for that site, joined in station order. The last fallback is the fixed
    /// instruction for the id, or a brick world set's instruction.
    /// </summary>
    public string BrickActivityStatus(string id) {
        if (!WorldEditions.UsesBrickParts(Edition)) return "";
        var results = _brickActivityResults.Values.Where(r => BrickStationSite(r.Station) == id).OrderBy(r => r.Station).ToArray();
        if (id == "brickdisco" && _brickDiscoRemaining > 0) return $"Dansfeest · nog {Math.Ceiling(_brickDiscoRemaining)} s · loop de dansvloer op";
        if (id == "brickrace") { var laps = BrickRaceLaps; return laps <= 0 && _brickBumperHits <= 0 ? "Vier raceauto’s en twee botsauto’s · X instappen · C camera" : $"{laps} ronden · {_brickBumperHits} botsingen · vier raceauto’s en twee botsauto’s"; }
        if (id == "brickski" && BrickSkiersActive > 0) return "Slalom bezig · volg de drie poorten naar beneden";
        if (results.Length > 0) return string.Join(" · ", results.Select(r => r.Message));
        return id switch { "brickbowling" => "Drie banen · mik met je camera en werp met X", "brickarchery" => "Drie schietplekken · mik op de roos en schiet met X", "brickshops" => "Vier proefwinkels · druk X bij een balie", "brickdisco" => "X bij de DJ-knop: muziek, dansen en een lichtshow", "brickski" => "Beklim de zijtrap · X bovenaan start de slalom", "brickheli" => "Echte helikopter · X instappen · C camera", _ => BrickWorldSets.Find(id)?.Instruction ?? "" } ?? "";
    }
    public string BrickActivityHint(int local = 1) {
        if (!WorldEditions.UsesBrickParts(Edition) || local is < 1 or > 4) return "";
        // The gate number is capped at 3 for display, so a course past its last gate still reads
        // 3/3.
        if (IsBrickSkiing(local)) { var course = _brickSkiers[(LanClientActive ? LanLocalSlot : 1, local)]; return $"Ski-slalom · poort {Math.Min(3, course.Gate)}/3 · {course.Elapsed:0.0} s · A/D sturen · X stoppen"; }
        var car = FigureCarForLocal(local);
        if (IsBrickActivityCar(car)) return IsBrickBumperCar(car) ? $"Botsauto · {_brickBumperHits} botsingen · W/S gas/rem · A/D sturen · C camera · X na stoppen" : $"Racebaan · W/S gas/rem · A/D sturen · C camera · X na stoppen · {BrickRaceLaps} ronden gereden";
        var station = NearestBrickStation(local); if (station == 0) return "";
        // Appends the station's last result message, if any, to the bowling, archery, shop and
        // friends hints.
        var result = _brickActivityResults.TryGetValue(station, out var rec) ? " · " + rec.Message : "";
        return station switch
        {
            >= 1 and <= 3 => $"Bowlingbaan {station} · kijk naar de kegels, mik links/rechts · X werpen · volgende X zet kegels terug{result}",
            >= 4 and <= 6 => "Boogschieten · mik met het kruisje op de gekleurde roos · X schiet · kijk iets omhoog voor de boog" + result,
            >= 7 and <= 10 => "Proefwinkel · X: " + (station % 2 == 1 ? "een echte taart op de balie" : "fruit in de afhaalmand") + " · gratis · neem eerst je bestelling mee" + result,
            11 => "Disco · X: start muziek en dans · loop op de gekleurde dansvloer · vrienden dansen mee",
            12 => "Ski-slalom · X: start bovenaan · A/D sturen · volg de drie gele poorten · X stopt",
            >= 14 => FriendsActivityHint(station) + result,
            _ => ""
        };
    }
    /// <summary>
    /// Each frame handles the X press (MountToggle) for one local player. While skiing, X ends the
    /// run locally, and a LAN client also sends request 13 so the host stops its copy. Otherwise
    /// the skier advances. Flying, breaking and placing are suppressed for the whole run.
    /// </summary>
    private void HandleBrickActivityFrame(int local, ref FrameInput input, float dt) {
        if (!WorldEditions.UsesBrickParts(Edition) || local is < 1 or > 4 || AnyOverlayOpen) return;
        if (IsBrickSkiing(local)) { if (input.MountToggle) { _brickSkiers[(LanClientActive ? LanLocalSlot : 1, local)].Active = false; input.MountToggle = false; if (LanClientActive) { var skiCam = LocalCamera(local); QueueBrickActivityRequest(local, 13, LocalPlayer(local).Position, skiCam.Yaw, skiCam.Pitch); } LastCraft = "Slalom gestopt. Beklim de trap voor een nieuwe poging."; } else AdvanceBrickSkier(local, input, dt); input.ToggleFly = input.Break = input.Place = false; return; }
        // A 0.35 s per-player cooldown, stored at index local-1, stops a held or repeated press
        // from firing several actions.
        if (!input.MountToggle || _brickActivityLocalCooldown[local - 1] > 0) return;
        var station = NearestBrickStation(local); if (station == 0) return;
        // The press is consumed so the same X does not also mount or break anything this frame.
        input.MountToggle = false; input.Break = input.Place = false; _brickActivityLocalCooldown[local - 1] = .35f;
        var camera = LocalCamera(local);
        if (station == 11 || station is 17 or 18 or 25) DoEmoteFor(local, Emote.Dance);
        if (LanClientActive) QueueBrickActivityRequest(local, station, LocalPlayer(local).Position, camera.Yaw, camera.Pitch);
        else TryBrickActivityAction(1, local, station, LocalPlayer(local).Position, camera.Yaw, camera.Pitch);
    }
    /// <summary>
    /// Authoritative action that only runs off a LAN client. Peer and local name the acting player.
    /// The button is pressed and counted before any station-specific check, so a throw that is then
    /// refused still lights the button.
    /// </summary>
    private bool TryBrickActivityAction(int peer, int local, byte station, Vector3 feet, float yaw, float pitch)
    {
        if (station == 13) { if (LanClientActive || !_brickSkiers.TryGetValue((peer, local), out var stopping)) return false; stopping.Active = false; return true; }
        // The pitch limit of 1.57 is about a quarter turn, so a view straight up or down can't be
        // sent.
        if (LanClientActive || !BrickStationInReach(station, feet) || !float.IsFinite(yaw) || !float.IsFinite(pitch) || MathF.Abs(pitch) > 1.57f) return false;
        var site = BrickActivitySite(BrickStationSite(station))!.Value;
        var cell = BrickSiteCell(site, (int)BrickStationLocal(station).X, (int)BrickStationLocal(station).Y, (int)BrickStationLocal(station).Z);
        World.SetKnownCircuitBlock(cell.X, cell.Y, cell.Z, BlockType.KnopIngedrukt);
        // Keeps the pressed button state for 1.25 s under its packed position.
        _buttonTimers[PackPos(cell.X, cell.Y, cell.Z)] = 1.25f;
        FurnitureInteractions++;
        if (station >= 14) return TryFriendsActivityAction(peer, local, station, site);
        if (station <= 6) {
            // Only one ball or arrow may be in flight per lane, and at most 12 shots overall.
            if (_brickShots.Any(s => s.Lane == station)) { LastCraft = "Wacht even tot deze worp klaar is."; return false; }
            if (_brickShots.Count >= 12 || _nextBrickShotId == int.MaxValue) return false;
            // Yaw 0, pitch 0 points along +Z. The site-local Z must be at most -0.15, because pins
            // and targets lie toward negative local Z.
            var direction = new Vector3(MathF.Sin(yaw) * MathF.Cos(pitch), MathF.Sin(pitch), MathF.Cos(yaw) * MathF.Cos(pitch));
            if (RotateRideVector(direction, -site.QuarterTurns).Z > -.15f) { LastCraft = "Kijk naar de kegels of de roos voordat je X drukt."; return false; }
            if (station <= 3) {
                // The first press after a scored throw only re-sets the pins, and the next press
                // throws.
                if (_brickBowlingNeedsReset.Remove(station)) {
                    ResetBrickBowlingPins(site, station);
                    LastCraft = "Kegels opnieuw gezet. Mik en druk X voor de volgende worp."; return true;
                }
                // Bowling balls roll flat. The facing check above guarantees a horizontal part of
                // at least 0.15, so this normalise is safe.
                direction = Vector3.Normalize(new Vector3(direction.X, 0, direction.Z));
            }
            // Balls start from a fixed spot on the lane, while arrows start half a unit ahead of
            // the eye along the aim.
            var origin = station <= 3 ? BrickWorldPoint(site, new Vector3((station - 2) * 8, 1.4f, 10)) : feet + new Vector3(0, 1.74f, 0) + direction * .5f;
            _brickShots.Add(new BrickShot { Id = _nextBrickShotId++, Kind = (byte)(station <= 3 ? 1 : 2), Lane = station, Position = origin, Velocity = direction * (station <= 3 ? 11 : 28) });
            LastCraft = station <= 3 ? "De bal rolt!" : "Pijl onderweg!"; RefreshBrickProjectileViews(); return true;
        }
        if (station is >= 7 and <= 10) {
            // The counter drop cell sits at height 2, three units toward -Z from the station
            // button. It must be empty, so an uncollected order blocks a new one.
            var floor = BrickSiteCell(site, (int)BrickStationLocal(station).X, 2, (int)BrickStationLocal(station).Z - 3);
            if (!TryBrickActivityBlock(site, floor.X, floor.Y, floor.Z, out var current) || current != BlockType.Air) { LastCraft = "Neem eerst de bestelling op de balie mee; je nieuwe bestelling blijft bewaard."; return false; }
            // Odd stations place a cake block. Even stations spawn three grounded, fully grown
            // fruits 0.25 apart, unless fruit still lies within 1.5 of the basket or the fruit
            // count or id would pass its limit.
            if (station % 2 == 1) SetBrickActivityBlock(site, floor.X, floor.Y, floor.Z, BlockType.FruitCake);
            else { var center = new Vector3(floor.X + .5f, floor.Y, floor.Z + .5f); if (_fruitDrops.Values.Any(f => Vector3.DistanceSquared(f.Pos, center) < 1.5f * 1.5f)) { LastCraft = "Raap eerst het fruit van de afhaalmand op. Daarna kun je opnieuw bestellen."; return false; } if (_fruitDrops.Count + 3 > 512 || _nextFruitId > int.MaxValue - 3) return false; for (var slot = 0; slot < 3; slot++) { var id = _nextFruitId++; _fruitDrops[id] = new FruitState { Id = id, Item = (byte)(station == 8 ? 20 : 21), Slot = slot, Site = 0, Pos = new Vector3(floor.X + .25f + slot * .25f, floor.Y + FruitLogistics.FullScale((byte)(station == 8 ? 20 : 21)), floor.Z + .5f), Age = FruitLogistics.GrowSeconds, Grounded = true }; } RefreshFruitViews(); }
            SetBrickResult(station, 1, 1, station % 2 == 1 ? "Taart klaar · rechtsklik eten · Shift+rechtsklik meenemen" : "Drie vruchten klaar · loop naar de mand om ze op te rapen"); LastCraft = _brickActivityResults[station].Message; return true;
        }
        // Starts a 24 s disco with the beat counter reset and the dance party centred at local
        // (0,1,-3).
        if (station == 11) { _brickDiscoRemaining = 24f; _brickDiscoBeat = 0; StartDanceParty(BrickWorldPoint(site, new Vector3(0, 1, -3))); SetBrickResult(11, 1, 1, "Disco gestart"); return true; }
        // Every peer gets a course entry, but only peer 1 is moved and has its camera set here.
        if (station == 12) { var course = new BrickCourse { Active = true }; _brickSkiers[(peer, local)] = course; if (peer == 1) StartBrickSkier(local, site); LastCraft = "Slalom gestart! A/D sturen, volg de drie poorten naar de finish."; return true; }
        return false;
    }
    /// <summary>
    /// Attempts grow from the previous entry and stop at 999999, and Best keeps the higher of the
    /// old best and the new score.
    /// </summary>
    private void SetBrickResult(byte station, int score, int maximum, string message) { var old = _brickActivityResults.GetValueOrDefault(station); _brickActivityResults[station] = new BrickActivityResult(station, Math.Min(999999, old.Attempts + 1), score, Math.Max(old.Best, score), message); }
    /// <summary>
    /// Refills the ten-pin triangle for a lane. Row r holds r+1 pins at x = centre - r + 2i and z =
    /// -11 - 2r, each with white wool at y1 and red wool at y2. Only air cells are refilled, so
    /// standing pins stay as they are.
    /// </summary>
    private void ResetBrickBowlingPins(WorldAttractionSite site, byte station)
    {
        for (var r = 0; r < 4; r++) for (var i = 0; i <= r; i++) { var pin = BrickSiteCell(site, (station - 2) * 8 - r + i * 2, 1, -11 - r * 2); if (World.TryGetKnownBlock(pin.X, pin.Y, pin.Z, out var cur) && cur == BlockType.Air) World.SetKnownCircuitBlock(pin.X, pin.Y, pin.Z, BlockType.WoolWhite); if (World.TryGetKnownBlock(pin.X, pin.Y + 1, pin.Z, out cur) && cur == BlockType.Air) World.SetKnownCircuitBlock(pin.X, pin.Y + 1, pin.Z, BlockType.WoolRed); }
    }
    /// <summary>
    /// The view list is rebuilt completely from the live shots, so removed shots vanish from it.
    /// </summary>
    private void RefreshBrickProjectileViews() { _brickProjectileViews.Clear(); foreach (var shot in _brickShots) _brickProjectileViews.Add(new BrickActivityProjectile(shot.Id, shot.Kind, shot.Lane, shot.Position, shot.Velocity)); }
    /// <summary>
    /// Iterates over a copy so finished shots can be removed mid-loop, and drops a shot whose site
    /// no longer exists.
    /// </summary>
    private void UpdateBrickActivityShots(float dt)
    {
        foreach (var shot in _brickShots.ToArray()) {
            if (BrickActivitySite(BrickStationSite(shot.Lane)) is not { } site) { _brickShots.Remove(shot); continue; }
            // Splits the frame into sub-steps of at most 0.2 units. At dt 1/60 a ball (speed 11)
            // needs 1 step and an arrow (speed 28) needs 3.
            var finished = false; int score = 0; var speed = shot.Velocity.Length(); var steps = Math.Max(1, (int)MathF.Ceiling(speed * dt / .2f)); var stepDt = dt / steps;
            for (var step = 0; step < steps && !finished; step++) {
            // Arrows lose 2 units/s of vertical speed each second, while balls keep their flat
            // velocity.
            var old = shot.Position; shot.Position += shot.Velocity * stepDt; shot.Age += stepDt; if (shot.Kind == 2) shot.Velocity.Y -= 2 * stepDt; var p = BrickLocalPoint(site, shot.Position);
            if (shot.Kind == 1) {
                var firstBack = (shot.Lane - 2) * 8;
                for (var row = 0; row < 4; row++) for (var i = 0; i <= row; i++) {
                    // A pin is struck when the ball centre comes within 1.25 of it horizontally
                    // and the pin is still white wool and not yet recorded.
                    var pinX = firstBack - row + i * 2; var pinZ = -11 - row * 2; if (shot.HitPins.Contains((pinX, pinZ)) || Vector2.DistanceSquared(new Vector2(p.X, p.Z), new Vector2(pinX, pinZ)) > 1.25f * 1.25f) continue;
                    var pin = BrickSiteCell(site, pinX, 1, pinZ); if (!World.TryGetKnownBlock(pin.X, pin.Y, pin.Z, out var block) || block != BlockType.WoolWhite) continue;
                    // A ball within 0.65 of the lane centre sweeps 3 columns, otherwise 1, taking
                    // that pin and every later-row pin within the sweep. A centre hit on the head
                    // pin fells all 10 pins; an off-centre hit on the head pin fells 6.
                    var sweep = MathF.Abs(p.X - firstBack) < .65f ? 3 : 1;
                    for (var r = row; r < 4; r++) for (var k = 0; k <= r; k++) { var x = firstBack - r + k * 2; var z = -11 - r * 2; if (Math.Abs(x - pinX) > sweep || !shot.HitPins.Add((x, z))) continue; var s = BrickSiteCell(site, x, 1, z); if (World.TryGetKnownBlock(s.X, s.Y, s.Z, out var top) && top == BlockType.WoolWhite) { World.SetKnownCircuitBlock(s.X, s.Y, s.Z, BlockType.Air); shot.Pins++; } if (World.TryGetKnownBlock(s.X, s.Y + 1, s.Z, out top) && top == BlockType.WoolRed) World.SetKnownCircuitBlock(s.X, s.Y + 1, s.Z, BlockType.Air); }
                }
                // The ball stops on leaving the world, hitting a selectable block, passing local z
                // -19, drifting 3.7 off the lane centre, or after 4 s. The score is the pin count
                // so far.
                finished = !TryBrickActivityRay(site, old, shot.Position - old, Vector3.Distance(old, shot.Position) + .01f, out var ballHit) || ballHit.Hit || p.Z < -19 || MathF.Abs(p.X - firstBack) > 3.7f || shot.Age > 4f;
                score = shot.Pins;
            } else {
                var hitDistance = Vector3.Distance(old, shot.Position) + .01f; var hitRay = TryBrickActivityRay(site, old, shot.Position - old, hitDistance, out var target); if (!hitRay) finished = true;
                // Only a hit cell whose centre lies within 1.1 of the target plane at local z -11
                // scores, ringed by XY distance from ((lane-5)*10, 3.5). For example, a hit 1.0
                // from the centre is under 1.6 and scores 6.
                if (hitRay && target.Hit) { finished = true; var local = BrickLocalPoint(site, new Vector3(target.X + .5f, target.Y + .5f, target.Z + .5f)); if (MathF.Abs(local.Z + 11) < 1.1f) { var distance = Vector2.Distance(new Vector2(local.X, local.Y), new Vector2((shot.Lane - 5) * 10, 3.5f)); score = distance < .8f ? 10 : distance < 1.6f ? 6 : distance < 2.4f ? 3 : distance < 3.3f ? 1 : 0; } }
                // Arrows also stop after 3 s, below local y 0, past |x| 24 or beyond local z -15.
                if (shot.Age > 3 || p.Y < 0 || MathF.Abs(p.X) > 24 || p.Z < -15) finished = true;
            }
            }
            // Records the result out of 10 and numbers archery targets 1–3 from lanes 4–6. A
            // bowling lane is flagged so its next button press re-sets the pins.
            if (finished) { var message = shot.Kind == 1 ? $"Baan {shot.Lane}: {score}/10 kegels{(score == 10 ? " · strike!" : "")}" : $"Doel {shot.Lane - 3}: {score}/10 punten{(score == 10 ? " · roos!" : "")}"; SetBrickResult(shot.Lane, score, 10, message); if (shot.Kind == 1) _brickBowlingNeedsReset.Add(shot.Lane); LastCraft = message; _brickShots.Remove(shot); }
		}
        RefreshBrickProjectileViews();
	}
    /// <summary>
    /// Spawns the player on the ground at the top of the slope, local (-5,15,-18). The camera yaw
    /// matches the site's rotation and the pitch tilts slightly downward, and the camera is written
    /// through the ride camera path.
    /// </summary>
    private void StartBrickSkier(int local, WorldAttractionSite site) { var player = LocalPlayer(local); player.Spawn(BrickWorldPoint(site, new Vector3(-5, 15, -18))); player.OnGround = true; player.Flying = false; var camera = LocalCamera(local); camera.Yaw = -site.QuarterTurns * MathF.PI * .5f; camera.Pitch = -.2f; camera.Eye = player.Eye; WriteThemeParkRideCamera(local, camera); Planetary?.AdoptCompatibilityAction(local); }
}
