/*
 * Runs the brick-edition activities of the simulation: a slalom ski run, a disco floor, race-track
 * laps, bumper-car collisions, ambient particle effects and the switch panels on brick world sets.
 * UpdateBrickActivities is the per-tick entry point. It advances the shared activity clock and the
 * local cooldowns, then drives the disco. On anything but a LAN client it then runs shots and race
 * scoring. Coordinates are site-relative and rotate by each site's quarter turns, through
 * BrickSiteCell and BrickLocalPoint. BeginBrickActivitiesLoad resets all activity state before a
 * load, and WriteBrickActivitiesLines and ReadBrickActivitiesLine save and restore it as key=value
 * lines.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Steers one local player down the slalom. The course record is keyed by (LAN slot or 1,
    /// local), so each split-screen player on each machine has its own run.
    /// </summary>
    private void AdvanceBrickSkier(int local, in FrameInput input, float dt)
    {
        if (BrickActivitySite("brickski") is not { } site) return;
        var course = _brickSkiers[(LanClientActive ? LanLocalSlot : 1, local)];
        var player = LocalPlayer(local);
        // NaN or infinite dt becomes 0, and long frames are capped at 0.1 s so one step cannot
        // carry the skier a long way past a gate.
        dt = float.IsFinite(dt) ? Math.Clamp(dt, 0f, 0.1f) : 0f;
        // Forward is always site +Z and steering only adds sideways drift. MoveS = 1 gives (0.65,
        // 0, 1) before normalising, so the skier never turns back uphill.
        var ride = RotateRideVector(new(input.MoveS * .65f, 0, 1), site.QuarterTurns);
        player.Flying = player.Swimming = false;
        // The 2.2 boost applies only to this Update call; the previous boost is restored right
        // after.
        float old = player.SpeedBoost;
        player.SpeedBoost = 2.2f;
        player.Update(World, Vector3.Normalize(ride), false, false, false, false, dt);
        player.SpeedBoost = old;
        var camera = LocalCamera(local);
        // Look input is applied here only for locals 2 to 4; local 1's camera is not turned in
        // this method.
        if (local > 1) camera.AddLook(input.LookYaw, input.LookPitch);
        camera.Eye = player.Eye;
        WriteThemeParkRideCamera(local, camera);
        course.Elapsed += dt;
        // The gate, finish and bounds tests below all use this site-relative point, so they hold
        // for any site rotation.
        var point = BrickLocalPoint(site, player.Position);
        // Gates must be passed in order. Gate n counts only once the skier is beyond Z = -10 + n ×
        // 10, inside the corridor from X -12 to 2.
        if (course.Gate < 3 && point.Z >= -10 + course.Gate * 10 && point.X >= -12 && point.X <= 2) course.Gate++;
        // Finish line at local Z 16. Best keeps the shortest Elapsed, with 0 meaning no run yet,
        // and it is updated even when a gate was missed.
        if (point.Z >= 16f) {
            course.Active = false;
            bool clear = course.Gate == 3;
            course.Best = course.Best == 0 ? course.Elapsed : Math.Min(course.Best, course.Elapsed);
            string line = clear ? $"Slalom klaar in {course.Elapsed:0.0} s · alle 3 poorten!" : "Poort gemist · probeer de slalom nog eens";
            // Only a non-client writes the station result. The score is 3 when clear and otherwise
            // the number of gates passed, out of 3.
            if (!LanClientActive) SetBrickResult((byte)BrickStation.Ski, clear ? 3 : course.Gate, 3, line);
            LastCraft = line;
        }
        // Leaving X -15..5, dropping below Z -24 or taking over 90 s ends the run. This check runs
        // after the finish test, so its message replaces the finish message on the same frame.
        if (point.X < -15 || point.X > 5 || point.Z < -24 || course.Elapsed > 90) { course.Active = false; LastCraft = "Naast de piste. Beklim de zijtrap en probeer opnieuw."; }
    }
    /// <summary>
    /// Per-tick driver for the brick activities. The disco visuals and emotes run on every machine,
    /// while shots and race scoring run only when not a LAN client.
    /// </summary>
    private void UpdateBrickActivities(float dt)
    {
        // Non-brick editions and non-positive or non-finite dt skip the whole tick; dt is then
        // capped at 0.25 s.
        if (!WorldEditions.UsesBrickParts(Edition) || !float.IsFinite(dt) || dt <= 0) return;
        dt = Math.Clamp(dt, 0f, 0.25f);
        _brickActivityClock += dt;
        // Four per-local cooldowns count down and are floored at zero.
        for (int i = 0; i < 4; i++) _brickActivityLocalCooldown[i] = MathF.Max(0, _brickActivityLocalCooldown[i] - dt);
        // The disco runs only while time remains and a disco site exists.
        if (_brickDiscoRemaining > 0 && BrickActivitySite("brickdisco") is { } disco)
        {
            _brickDiscoRemaining = MathF.Max(0, _brickDiscoRemaining - dt);
            _brickDiscoBeat -= dt;
            for (int p = 1; p <= LocalPlayers; p++)
            {
                var point = BrickLocalPoint(disco, LocalPlayer(p).Position);
                // Dance zone: |X| < 11, Z between -13 and 7, and Y within 3 of 1, all
                // site-relative.
                if (Math.Abs(point.X) < 11 && point.Z > -13 && point.Z < 7 && Math.Abs(point.Y - 1) < 3)
                {
                    // Player 1 goes through DoEmoteFor, which is called only when not already
                    // dancing; players 2 to 4 set their fields directly. Holding each timer at 0.6
                    // s or more keeps the dance going while the player stays in the zone.
                    if (p == 1) { if (ActiveEmote != Emote.Dance) DoEmoteFor(1, Emote.Dance); EmoteTimer = MathF.Max(EmoteTimer, .6f); }
                    else if (p == 2) { Player2ActiveEmote = Emote.Dance; Player2EmoteTimer = MathF.Max(Player2EmoteTimer, .6f); }
                    else if (p == 3) { Player3ActiveEmote = Emote.Dance; Player3EmoteTimer = MathF.Max(Player3EmoteTimer, .6f); }
                    else { Player4ActiveEmote = Emote.Dance; Player4EmoteTimer = MathF.Max(Player4EmoteTimer, .6f); }
                }
            }
            // A beat fires every 0.5 s. It plays one melody note, counts a note hit and recolours
            // the floor.
            if (_brickDiscoBeat <= 0)
            {
                _brickDiscoBeat = .5f;
                // The note index comes from the remaining time: 3.2 s left gives index 6, wrapped
                // by the melody length.
                LastNoteHz = FurnitureMelody[(int)(_brickDiscoRemaining * 2) % FurnitureMelody.Length];
                NoteHits++;
                // step moves the colour pattern one place per half second of remaining time.
                int step = (int)MathF.Ceiling(_brickDiscoRemaining * 2);
                // A host-only grid of x = -8..8 and z = -10..2 in steps of 4, giving 5 × 4 = 20
                // floor cells.
                if (!LanClientActive) for (int x = -8; x <= 8; x += 4) for (int z = -10; z <= 2; z += 4)
                        {
                            var cell = BrickSiteCell(disco, x, 0, z);
                            // Only cells that are still red wool or inside the WoolWhite..WoolPink
                            // range are recoloured, so other blocks on the floor stay. Colour is
                            // (x+z+step) % 3, and C# keeps the sign of a negative sum. For
                            // example, x -8, z -10, step 6 gives 0 (yellow), while x -8, z -6,
                            // step 6 gives -2, which falls to red.
                            if (World.TryGetKnownBlock(cell.X, cell.Y, cell.Z, out var old) && old is BlockType.WoolRed or >= BlockType.WoolWhite and <= BlockType.WoolPink)
                                World.SetKnownCircuitBlock(cell.X, cell.Y, cell.Z, ((x + z + step) % 3) switch { 0 => BlockType.WoolYellow, 1 => BlockType.WoolBlue, _ => BlockType.WoolRed });
                        }
            }
        }
        // LAN clients stop here; shots and lap scoring are left to the host.
        if (LanClientActive) return;
        UpdateBrickActivityShots(dt);
        UpdateBrickRaceCourses(dt);
    }
    /// <summary>
    /// Places the helicopter and six race cars once per load. force repeats the placement, and LAN
    /// clients never place.
    /// </summary>
    private void InitializeBrickActivityVehicles(bool force = false)
    {
        if (!WorldEditions.UsesBrickParts(Edition) || LanClientActive || (_brickActivityVehiclesPlaced && !force)) return;
        // The helicopter goes to site-local (0, 1, -6) on the heli pad, and only while it is
        // alive.
        if (BrickActivitySite("brickheli") is { } heliPad && HelicopterAlive) PlaceFlyingVehicleNear(0, BrickWorldPoint(heliPad, new(0, 1, -6)));
        if (BrickActivitySite("brickrace") is { } race)
        {
            for (int i = 0; i < 6; i++)
            {
                // The six activity cars sit at consecutive figure indices starting at
                // FigureCatalog.CarsStart. Cars that are missing or occupied are left alone.
                int index = FigureCatalog.CarsStart + i;
                var entity = FigureEntity(index);
                if (entity is null || IsFigureCarOccupied(index)) continue;
                // Cars 0 to 3 stand in a row at X -16, -12, -8, -4 and Z 15; car 4 goes to (20,
                // -4) and car 5 to (20, 4).
                entity.Pos = BrickWorldPoint(race, i < 4 ? new(-16 + i * 4, 1, 15) : new(20, 1, i == 4 ? -4 : 4));
                // The yaw cancels the site's rotation. Cars 0 to 3 and car 5 get an extra half
                // turn, and car 4 keeps the base heading.
                entity.Yaw = -race.QuarterTurns * MathF.PI / 2 + (i < 4 || i == 5 ? MathF.PI : 0);
                entity.Moving = false;
                // Snapping to the surface happens only for the Parts edition with layout version 2
                // or later.
                if (Edition == WorldEdition.Parts && PartsLayoutVersion >= 2) entity.SnapGroundedEntityToSurface(World);
                // Records the new spot as the car's home and sets its bit in the placed mask.
                _figureHomes[index] = entity.Pos;
                _figureHuntPlacedMask |= 1ul << index;
            }
            FigureCollectionDirty = true;
        }
        _brickActivityVehiclesPlaced = true;
    }
    /// <summary>
    /// Scores laps for piloted activity cars, leaving bumper cars out. Each car must pass four
    /// gates in order, and passing all four completes a lap.
    /// </summary>
    private void UpdateBrickRaceCourses(float dt)
    {
        if (BrickActivitySite("brickrace") is not { } site) return;
        foreach (var pilot in _figureCarPilots.Values)
        {
            if (!IsBrickActivityCar(pilot.Index) || IsBrickBumperCar(pilot.Index)) continue;
            var car = FigureEntity(pilot.Index);
            if (car is null) continue;
            var point = BrickLocalPoint(site, car.Pos);
            // Creates a course record the first time a car is seen.
            var course = _brickRacers.TryGetValue(pilot.Index, out var c) ? c : _brickRacers[pilot.Index] = new();
            course.Elapsed += dt;
            // Gate 0 is X < -24 near Z -5, gate 1 is Z < -20 near X -10, gate 2 is X > 4 near Z -5
            // and gate 3 is Z > 10 near X -10. Near means within 8.
            bool gate = course.Gate switch { 0 => point.X < -24 && MathF.Abs(point.Z + 5) < 8, 1 => point.Z < -20 && MathF.Abs(point.X + 10) < 8, 2 => point.X > 4 && MathF.Abs(point.Z + 5) < 8, _ => point.Z > 10 && MathF.Abs(point.X + 10) < 8 };
            if (!gate) continue;
            // After gate 3 the count resets and a lap is added. Best keeps the shortest lap, with
            // 0 meaning none yet, and Elapsed restarts for the next lap.
            if (++course.Gate >= 4)
            {
                course.Gate = 0;
                course.Laps++;
                course.Best = course.Best == 0 ? course.Elapsed : Math.Min(course.Best, course.Elapsed);
                course.Elapsed = 0;
                LastCraft = $"Race-ronde {course.Laps} klaar!";
            }
        }
    }
    /// <summary>
    /// Reverses direction with at least 1.8 speed, or 60% of the incoming speed if larger. Incoming
    /// 5 gives -3, incoming -2 gives 1.8, and incoming 0, which is not negative, gives -1.8.
    /// </summary>
    private static float BrickBumperBounceSpeed(float incoming) => incoming < 0 ? MathF.Max(1.8f, MathF.Abs(incoming) * .6f) : -MathF.Max(1.8f, MathF.Abs(incoming) * .6f);
    /// <summary>
    /// Keeps a bumper car inside the arena and bounces it off other bumper cars, restoring its
    /// previous position when blocked.
    /// </summary>
    private void ResolveBrickBumperCollision(FigureCarPilot pilot, Entity car, Vector3 previous, float incomingSpeed)
    {
        if (!IsBrickBumperCar(pilot.Index) || BrickActivitySite("brickrace") is not { } site) return;
        var point = BrickLocalPoint(site, car.Pos);
        // Arena bounds in site coordinates are X 14.8..27.2 and Z -14.2..8.2.
        bool blocked = point.X < 14.8f || point.X > 27.2f || point.Z < -14.2f || point.Z > 8.2f;
        // For 0.4 s after a bounce the car is not checked at all, even outside the bounds, so two
        // cars do not bounce back and forth every frame.
        if (_brickBumperBounceUntil.TryGetValue(pilot.Index, out float bounce) && bounce > _brickActivityClock) return;
        foreach (var other in _figureCarPilots.Values)
        {
            if (ReferenceEquals(other, pilot) || !IsBrickBumperCar(other.Index)) continue;
            var entity = FigureEntity(other.Index);
            // 12.25 is 3.5 squared, a horizontal-only distance check.
            if (entity is null || Vector2.DistanceSquared(new(car.Pos.X, car.Pos.Z), new(entity.Pos.X, entity.Pos.Z)) >= 12.25f) continue;
            blocked = true;
            // The car that gets hit also bounces and gets its own 0.4 s cooldown.
            other.Speed = BrickBumperBounceSpeed(other.Speed);
            _brickBumperBounceUntil[other.Index] = _brickActivityClock + .4f;
        }
        if (!blocked) return;
        car.Pos = previous;
        pilot.Speed = BrickBumperBounceSpeed(incomingSpeed);
        _brickBumperBounceUntil[pilot.Index] = _brickActivityClock + .4f;
        // Bump count is capped at 999999, the same limit the loader accepts.
        _brickBumperHits = Math.Min(999999, _brickBumperHits + 1);
    }
    /// <summary>
    /// Clears all activity state before a load. Resetting the placed flag lets
    /// InitializeBrickActivityVehicles place the vehicles again.
    /// </summary>
    private void BeginBrickActivitiesLoad()
    { _brickActivityVehiclesPlaced = false; _brickShots.Clear(); _brickProjectileViews.Clear(); _brickActivityResults.Clear(); _brickSkiers.Clear(); _brickRacers.Clear(); _brickBowlingNeedsReset.Clear(); _brickBumperBounceUntil.Clear(); _brickBumperHits = 0; _brickSavedRaceLaps = _brickReceivedSkiers = 0; _brickActivityClock = _brickDiscoRemaining = _brickDiscoBeat = 0; Array.Clear(_brickActivityLocalCooldown); ResetBrickActivityNetwork(); }
    /// <summary>
    /// Writes the placed flag, the park totals and one score line per station, with numbers in
    /// invariant format.
    /// </summary>
    private void WriteBrickActivitiesLines(List<string> lines)
    { if (!WorldEditions.UsesBrickParts(Edition)) return; lines.Add($"brickActivityVehicles={(_brickActivityVehiclesPlaced ? 1 : 0)}"); lines.Add(FormattableString.Invariant($"brickActivityPark={BrickRaceLaps}|{BrickBumperHits}")); foreach (var result in _brickActivityResults.Values) lines.Add(FormattableString.Invariant($"brickActivityScore={result.Station}|{result.Attempts}|{result.Score}|{result.Best}")); }
    /// <summary>
    /// The keys tested here are lower case while the writer emits camel case, so the caller must
    /// pass a lower-cased key. Returns false only for keys this method does not own.
    /// </summary>
    private bool ReadBrickActivitiesLine(string key,string value)
    {
        if (key=="brickactivityvehicles") { _brickActivityVehiclesPlaced=value=="1"; return true; }
        // Park totals are accepted only when both fields parse in 0..999999; bad values are
        // ignored but the line still counts as handled. Laps go to the saved-laps field, not to
        // live racers.
        if (key=="brickactivitypark") { var park=value.Split('|'); if(park.Length==2 && int.TryParse(park[0],out int laps) && laps>=0 && laps<=999999 && int.TryParse(park[1],out int hits) && hits>=0 && hits<=999999){_brickSavedRaceLaps=laps;_brickBumperHits=hits;} return true; }
        if (key!="brickactivityscore") return false; var fields=value.Split('|'); if(fields.Length!=4) return true;
        // A station is accepted when it is in BowlingLane1..28, is not SkiStop and passes
        // FriendsEditionStation. Attempts must be 0..999999, score 0..10 and best between score
        // and 10. The result text is rebuilt, and bowling stations up to 3 with attempts get
        // flagged for a reset.
        if (byte.TryParse(fields[0],out var station)&&station>=(byte)BrickStation.BowlingLane1&&station<=28&&station!=(byte)BrickStation.SkiStop&&FriendsEditionStation(station)&&int.TryParse(fields[1],out int attempts)&&attempts>=0&&attempts<=999999&&int.TryParse(fields[2],out int score)&&score>=0&&score<=10&&int.TryParse(fields[3],out int pins)&&pins>=score&&pins<=10){_brickActivityResults[station]=new(station,attempts,score,pins,$"Beste score {pins} · {attempts} pogingen");if(station<=3&&attempts>0)_brickBowlingNeedsReset.Add(station);}return true;
    }
    /// <summary>
    /// Rotates each wheel contact by yaw around the position and samples the surface below it. It
    /// is grounded only if every contact finds a surface above 0, highest is the tallest surface
    /// found and water is set if any contact touched water.
    /// </summary>
    private bool PartAirplaneWheelSupport(Vector3 position,float yaw,float maximumY,out float highest,out bool water)
    {
        highest=0; water=false; bool grounded=true; float cos=MathF.Cos(yaw),sin=MathF.Sin(yaw); var contact=new FlyingHull(.1f,-.25f,.25f,0,0);
        foreach(var point in BrickAircraftProfile.PlaneWheelContacts)
        { var sample=new Vector3(position.X+point.X*cos+point.Y*sin,position.Y,position.Z+point.Y*cos-point.X*sin); float y=PartVehicleSurface(sample,yaw,contact,maximumY,out bool touchedWater); grounded&=y>0; highest=MathF.Max(highest,y); water|=touchedWater; }
        return grounded;
    }
    private void PreparePartAirplaneGroundAttitude(float previousYaw,float previousPitch,float previousRoll,float dt)
    {
        // A position counts as clear when it fits the surface chart, or no chart exists, and the
        // hull overlaps nothing.
        bool Clear(Vector3 position,FlyingHull hull)=>(!TryVehicleSurfaceChart(position,out var chart)||SurfaceChartVehicleFits(chart,position,AirplaneYaw,hull,true))&&PartVehicleHullIsClear(position,AirplaneYaw,hull);
        if (Edition!=WorldEdition.Parts||World?.PartWorld==null) return;
        // Nothing to do when the attitude is unchanged and the plane is not descending.
        if(AirplaneYaw==previousYaw&&AirplanePitch==previousPitch&&AirplaneRoll==previousRoll&&AirplaneVelocity.Y>=0) return;
        var before=AircraftHull(5,previousPitch,previousRoll);
        var contact=AirplaneCollisionHull;
        float modelY=AirplanePos.Y+before.MinY;
        PartAirplaneWheelSupport(AirplanePos,AirplaneYaw,modelY+.1f,out float highest,out _);
        // A descending plane whose hull will reach the wheel support within this step, with 0.015
        // of slack, levels out to zero pitch and roll, provided the parked hull fits.
        if(highest>0&&AirplaneVelocity.Y<0&&AirplanePos.Y+AirplaneVelocity.Y*dt+contact.MinY<=highest+.015f&&Clear(AirplanePos,AirplaneParkedHull)) { AirplanePitch=AirplaneRoll=0; return; }
        var support=AirplanePos;
        float supportError=highest-contact.MinY-AirplanePos.Y;
        // A plane resting within 0.1 of its support and not sinking is lifted by up to 0.6. For
        // highest 10.3, MinY -0.5 and Y 10.5, the error is 0.3 and Y becomes 10.8.
        if(highest>0&&modelY>=highest-.1f&&modelY<=highest+.1f&&AirplaneVelocity.Y>=0&&supportError>0&&supportError<=.6f)support.Y+=supportError;
        // If the resulting pose collides, the new yaw, pitch and roll are rolled back to the
        // previous values.
        if(Clear(support,contact))AirplanePos=support;
        else { AirplaneYaw=previousYaw;AirplanePitch=previousPitch;AirplaneRoll=previousRoll; }
    }
    /// <summary>
    /// A counter-based integer hash. Each call advances the counter and returns 24 random bits
    /// scaled into [0, 1).
    /// </summary>
    private float FxRand(){uint v=unchecked(++_brickFxCounter*2654435761u+2654435769u);v=(v^(v>>16))*2146121005u;v=(v^(v>>15))*2221713035u;return((v^(v>>16))&16777215)/16777216f;}
    /// <summary>
    /// Nothing spawns while an overlay is open or when 3200 particles already exist.
    /// </summary>
    private void SpawnFx(Vector3 at,Vector3 velocity,float life,float size,Tile tile,float lift,bool flat=false){if(AnyOverlayOpen||Particles.Count>=3200)return;Particles.Add(new ParticleP(at,velocity,life,size,tile,lift){Flat=flat});}
    private Vector3 FxEye=>Camera.Eye;
    /// <summary>
    /// Ambient particle effects on four independent timers: night lanterns, vehicle trails, coaster
    /// confetti and park fireworks.
    /// </summary>
    private void BrickAtmosphereEffects(float dt)
    {
        if(Edition!=WorldEdition.Parts||dt<=0||ReducedMotion||AnyOverlayOpen)return;
        var eye=FxEye;float night=Time.Night();
        _brickFxLantern-=dt;
        // Lanterns refresh every 0.1 s once night passes 0.25. Up to 32 city lights are collected
        // in a 68 × 36 × 68 box around the eye, and only the first 12 are used.
        if(_brickFxLantern<=0&&night>.25f&&World.PartsTerrainSource is { } brickFxSource){
            _brickFxLantern=.1f;Span<BrickCityLight> lights=stackalloc BrickCityLight[32];
            int found=brickFxSource.CollectCityLights(eye-new Vector3(34,18f,34),eye+new Vector3(34,18f,34),lights);
            // amount ramps from 0 at night 0.25 to 1 at 0.7. Night 0.475 gives 0.5, so each light
            // sparks with chance 0.19.
            float amount=Math.Clamp((night-.25f)/.45f,0,1);
            for(int i=0;i<found&&i<12;i++)
            {
                if(FxRand()>.38f*amount)continue;
                var p=lights[i].Position;
                SpawnFx(p+new Vector3((FxRand()-.5f)*.5f,-.15f+FxRand()*0.3f,(FxRand()-.5f)*.5f),new Vector3((FxRand()-.5f)*.35f,.45f+FxRand()*.4f,(FxRand()-.5f)*.35f),2.2f+FxRand()*1.6f,.1f+FxRand()*.07f,FxRand()<0.3f?Tile.LampAanTile:Tile.WoolYellow,10.2f);
            }
        }
        _brickFxTrail-=dt;
        // Every 0.14 s the ambient figures within 260 of the eye are recollected. The coaster
        // timer below reuses this same list until the next refresh.
        if(_brickFxTrail<=0){_brickFxTrail=.14f;_brickFxPoses.Clear();CollectAmbientLife(eye,260f,_brickFxPoses);
            // back is the horizontal direction opposite the yaw; yaw 0 gives (0, 0, -1).
            foreach(var p in _brickFxPoses){var back=new Vector3(-MathF.Sin(p.Yaw),0,-MathF.Cos(p.Yaw));switch(p.Kind){
            case AmbientLifeKind.Airplane:if(p.Moving)SpawnFx(p.Position+back*3.2f,back*.6f+new Vector3(0,.15f,0),3.6f,1.05f+FxRand()*.5f,Tile.Cloud,11);break;
            case AmbientLifeKind.Helicopter:if(p.Moving)SpawnFx(p.Position+back*1.8f+new Vector3(0,0.3f,0),back*.5f,2.6f,0.75f+FxRand()*.4f,Tile.Cloud,11);break;
            // Balloons emit three sparks each refresh, whether moving or not.
            case AmbientLifeKind.Balloon:for(int i=0;i<3;i++)SpawnFx(p.Position+new Vector3((FxRand()-.5f)*.4f,3.4f,(FxRand()-.5f)*.4f),new Vector3((FxRand()-.5f)*.6f,1.4f+FxRand()*1.2f,(FxRand()-.5f)*.6f),0.8f+FxRand()*.5f,.14f+FxRand()*.1f,FxRand()<.5f?Tile.LampAanTile:Tile.WoolYellow,9);break;
            case AmbientLifeKind.Skier:if(p.Moving)for(int i=0;i<2;i++)SpawnFx(p.Position+back*.6f+new Vector3(0,.15f,0),new Vector3((FxRand()-.5f)*1.2f,0.8f+FxRand()*0.8f,(FxRand()-.5f)*1.2f)+back*0.8f,1.1f,0.3f+FxRand()*.2f,Tile.SnowTop,9.5f);break;}}
        }
        _brickFxCoaster-=dt;
        if(_brickFxCoaster<=0){_brickFxCoaster=.09f;foreach(var p in _brickFxPoses)if(p.Kind==AmbientLifeKind.CoasterRider&&p.Moving)SpawnFx(p.Position+new Vector3(0,.9f,0),new Vector3((FxRand()-.5f)*3,1.2f+FxRand()*2,(FxRand()-.5f)*3),1.2f+FxRand()*0.8f,.16f+FxRand()*.1f,ConfettiTiles[(int)(FxRand()*ConfettiTiles.Length)%ConfettiTiles.Length],7);}
        _brickFxPark-=dt;
        if(_brickFxPark<=0)
        {
            // Fireworks come every 3.2 to 5.2 s after night 0.3, and every 7 to 11 s otherwise.
            _brickFxPark=night>0.3f?3.2f+FxRand()*2:7+FxRand()*4f;
            foreach(var site in WorldAttractions)if(site.Id=="brickpark")
            {
                var center=new Vector3(site.X+.5f,site.BaseY,site.Z+.5f);
                // A park more than 190 from the eye, or a burst point within 44 horizontally of
                // it, cancels the whole pass through the site list.
                if(Vector3.DistanceSquared(center,eye)>190*190)break;
                var at=center+new Vector3((FxRand()-.5f)*56,38+FxRand()*14,(FxRand()-.5f)*56);
                var h=new Vector2(at.X-eye.X,at.Z-eye.Z);if(h.LengthSquared()<44*44)break;
                var color=FireworkTiles[(int)(FxRand()*FireworkTiles.Length)%FireworkTiles.Length];
                var second=FireworkTiles[(int)(FxRand()*FireworkTiles.Length)%FireworkTiles.Length];
                // 44 sparks fly in directions spread evenly over a sphere, with y uniform in -1..1
                // and the angle uniform. Every third spark takes the second colour.
                for(int i=0;i<44;i++)
                {
                    float y=FxRand()*2-1,a=FxRand()*MathF.PI*2,r=MathF.Sqrt(MathF.Max(0,1-y*y));
                    var direction=new Vector3(r*MathF.Cos(a),y,r*MathF.Sin(a));
                    SpawnFx(at,direction*(6.5f+FxRand()*3),1.5f+FxRand()*0.7f,0.24f+FxRand()*.14f,i%3==0?second:color,8.5f);
                }
            }
        }
    }

    public WorldEdition NewWorldEditionRequested { get; set; }
    public IReadOnlyList<int> AvailableHotbarItems(int category) => BrickEditionPlaceables.CategoryItems(category, Edition);
    public bool EditionAllowsPlaceable(int index) => BrickEditionPlaceables.AvailableInEdition(index, Edition);
    public string EditionPlaceableName(Placeable p) => WorldEditions.UsesBrickParts(Edition) ? BrickEditionPlaceables.Label(p) : p.Name;
    /// <summary>
    /// Fallback item: the registry index of white wool.
    /// </summary>
    private int FirstBrickItem() => PlaceableRegistry.IndexOfBlock(BlockType.WoolWhite);
    /// <summary>
    /// Steps the hotbar selection within the items of the current edition.
    /// </summary>
    private int BrickStep(int index, int steps, bool category)
    {
        // An index that is not available is first replaced by the fallback item.
        if (!BrickEditionPlaceables.Available(index)) index = FirstBrickItem();
        if (steps == 0) return index;
        int current = PlaceableRegistry.HotbarCategoryOf(index);
        if (category)
        {
            // Category mode moves up to 16 categories in the direction of steps, skipping empty
            // ones, and lands on the first item of the result. If every category is empty, the
            // index is unchanged.
            for (int i = 0; i < Math.Min(Math.Abs(steps), 16); i++)
                for (int a = 0; a < PlaceableRegistry.HotbarCategoryNames.Length; a++)
                {
                    current = (current + Math.Sign(steps) + PlaceableRegistry.HotbarCategoryNames.Length) % PlaceableRegistry.HotbarCategoryNames.Length;
                    var items = AvailableHotbarItems(current); if (items.Count > 0) { index = items[0]; break; }
                }
            return index;
        }
        var list = AvailableHotbarItems(current); int found = 0;
        for (int i = 0; i < list.Count; i++) if (list[i] == index) { found = i; break; }
        // Item mode wraps inside the current category, and an index not in the list counts as
        // position 0. With 5 items, position 1 and steps -3, the result is ((1-3)%5+5)%5 = 3.
        return list.Count == 0 ? FirstBrickItem() : list[((found + steps) % list.Count + list.Count) % list.Count];
    }
    private static (int X, int Y, int Z) BrickSiteCell(WorldAttractionSite site, int x, int y, int z)
    {
        (x, z) = (site.QuarterTurns & 3) switch { 1 => (-z, x), 2 => (-x, -z), 3 => (z, -x), _ => (x, z) };
        return (site.X + x, site.BaseY + y, site.Z + z);
    }
    /// <summary>
    /// A set counts as done when the cell at site-local (1, 1, Front) of the first site with this
    /// id is yellow wool.
    /// </summary>
    public bool BrickSetCompleted(string id)
    {
        if (!WorldEditions.UsesBrickParts(Edition) || BrickWorldSets.Find(id) is not { } set) return false;
        foreach (var site in _worldAttractions) if (site.Id == id)
            {
                var cell = BrickSiteCell(site, 1, 1, set.Front);
                return World.TryGetKnownBlock(cell.X, cell.Y, cell.Z, out var block) && block == BlockType.WoolYellow;
            }
        return false;
    }
    /// <summary>
    /// Scans the sites once per set of the edition, so it costs sets × sites.
    /// </summary>
    public int BrickPassportCount
    { get { int n = 0; foreach (var set in BrickWorldSets.ForEdition(Edition)) if (BrickSetCompleted(set.Id)) n++; return n; } }
    private bool TryBrickControl(int local, out WorldAttractionSite site, out BrickWorldSet set)
    {
        site = default; set = null;
        // Controls are refused while the player is in a vehicle, on a ride, in a figure car,
        // seated or on a pet.
        if (!WorldEditions.UsesBrickParts(Edition) || local < 1 || local > 4 || !IsLocalPlayerActive(local)
            || LocalVehicleIndex(local) >= 0 || IsThemeParkRider(local) || FigureCarForLocal(local) >= 0 || IsLocalPlayerSeated(local) || IsLocalPetMounted(local)) return false;
        var player = LocalPlayer(local);
        // 9.61 is 3.1 squared. best shrinks with each match, so the nearest reachable switch wins.
        float best = 9.61f;
        foreach (var candidate in _worldAttractions)
        {
            var candidateSet = BrickWorldSets.FindForWorld(candidate.Id, Edition, this.PartsLayoutVersion);
            if (candidateSet is null) continue;
            var cell = BrickSiteCell(candidate, 0, 1, candidateSet.Front);
            float dist = Vector3.DistanceSquared(player.Position, new(cell.X + .5f, cell.Y, cell.Z + .5f));
            if (dist >= best) continue;
            var block = World.Get(cell.X, cell.Y, cell.Z);
            // Only cells holding a switch, whether off or on, qualify.
            if (block is not (BlockType.Schakelaar or BlockType.SchakelaarAan)) continue;
            var eye = player.Eye;
            var toBlock = new Vector3(cell.X + .5f, cell.Y + .5f, cell.Z + .5f) - eye;
            if (toBlock.LengthSquared() < .01f) continue;
            // Line of sight from the eye: the candidate is skipped when the ray hits any cell
            // other than the switch. A ray that hits nothing still qualifies.
            var ray = VoxelRay.Cast(World, eye, Vector3.Normalize(toBlock), toBlock.Length() + .05f);
            if (ray.Hit && (ray.X != cell.X || ray.Y != cell.Y || ray.Z != cell.Z)) continue;
            best = dist; site = candidate; set = candidateSet;
        }
        return set is not null;
    }
    public string BrickEditionInteractionHint(int local = 1)
    {
        if (!TryBrickControl(local, out var site, out var set)) return null;
        var cell = BrickSiteCell(site, 0, 1, set.Front);
        // The action offered is the opposite of the switch's current state. The set name has a
        // fixed prefix stripped, and the hint ends with completed sets over the edition's set
        // count.
        bool on = World.Get(cell.X, cell.Y, cell.Z) == BlockType.SchakelaarAan;
        return $"X: {set.Name.Replace("LEGO ", "")} {(on ? "uit" : "aan")} · {set.Instruction} · Bouwpaspoort {BrickPassportCount}/{BrickWorldSets.ForEdition(Edition).Count}";
    }
}
