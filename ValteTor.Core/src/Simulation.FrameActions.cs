/*
 * Turns one frame's input flags into gameplay and settings actions for the local UI player.
 * DispatchLocalUiInput runs a fixed sequence of handlers, and each one tests its own flag and does
 * nothing when it is unset, so several actions can fire in one frame, in that order. Handlers
 * report results through the shared LastCraft status string, so when more than one fires in a
 * frame the last writer's message is the one left. Settings changes set SettingsDirty, and the
 * party, whistle and snowball handlers only act while their cooldown field is at or below zero,
 * and they reset it when they fire.
 */
using System;
using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// Individual frame-input action handlers (split out of <see cref="Simulation.Update"/>).
/// </summary>
public sealed partial class Simulation
{
    /// <summary>Run the per-interaction UI blocks for the local (shared/split) player.</summary>
    /// <remarks>The local actor's synthetic input already carries every UI edge (F, J,
    /// R, B, M, N, I, G, K, L, X, Tab), so this is its only source during LAN play.</remarks>
    public void DispatchLocalUiInput(FrameInput inp)
    {
        if (inp.ToggleBuildAssist) ToggleBuildAssistMode();
        if (inp.BuildRotate) RotateBuildAssistMarker();
        if (inp.BuildUndo) UndoLastBuild();
        if (inp.ShooFriends) ShooFriendsAway();
        if (inp.QuickBuildHouse) QuickBuildHouse();
        if (inp.WarpHome) WarpLocalUiActorHome();
        DispatchUiCraft(inp);
        DispatchUiWaypoint(inp);
        DispatchUiSleep(inp);
        DispatchUiTimeShift(inp);
        DispatchUiWeatherCycle(inp);
        DispatchUiTimeCycle(inp);
        DispatchUiWeatherLockToggle(inp);
        DispatchUiWeatherStrengthCycle(inp);
        DispatchUiDayLengthCycle(inp);
        DispatchUiTimeSpeed(inp);
        DispatchUiTame(inp);
        DispatchUiUntame(inp);
        DispatchUiShooAnimals(inp);
        DispatchUiStartHunt(inp);
        DispatchUiParty(inp);
        DispatchUiPetWhistle(inp);
        DispatchUiThrowSnowball(inp);
        DispatchUiFish(inp);
        DispatchUiPaint(inp);
        DispatchUiPhotoTaken(inp);
        DispatchUiTreasureMap(inp);
        DispatchUiToggleMagicWand(inp);
    }

    /// <summary>Crafting-picker (F) — werkbank, op voet-camera, or close.</summary>
    private bool DispatchUiCraft(FrameInput inp)
    {
        // A slot of zero or below falls back to player 1, so viewer is always at least 1.
        int viewer = _localUiSlot > 0 ? _localUiSlot : 1;
        // In the Parts edition, pressing F on foot away from a workbench toggles the foot camera
        // instead of showing the bench hint, and returns false.
        if (inp.Craft && !NearWerkbank && Edition == WorldEdition.Parts && OnFootFor(viewer))
        {
            ToggleFootCamera(viewer);
            return false;
        }
        // wantOpen is true only for a press away from a bench, which is the case that shows the
        // hint below; it becomes the return value.
        bool wantOpen = inp.Craft && !NearWerkbank;

        if (inp.Craft)
        {
            if (!NearWerkbank)
            {
                LastCraft = "🛠 Loop naar een WERKBANK om te combineren! (Plaats er een uit je inventaris)";
                // a failed open used to silently reset the last combine panel · the result
                // card always spells out why the bench wouldn't open.
                CraftFxIngredientA = ""; CraftFxIngredientB = ""; CraftFxResult = "";
                // The failed-card fields are set together: empty ingredients, Failed true, a
                // display time of 4, and a bumped CraftFxVersion so a reader comparing versions
                // sees a new result even when the strings match the previous one.
                CraftFxBrandNew = false; CraftFxFailed = true; CraftFxTime = 4f; CraftFxVersion++;
            }
            else
            {
                // At a bench the same key toggles the picker, so a second press closes it.
                CraftPickerOpen = !CraftPickerOpen;
                CraftPickerDirty = true; // reset the top-pick highlight to the safe default
                // Opening clears both picker selections to -1, meaning nothing chosen; closing
                // leaves them as they were.
                if (CraftPickerOpen) { CraftPickerA = -1; CraftPickerB = -1; }
            }
        }
        return wantOpen;
    }

    /// <summary>Waypoint place / clear toggle.</summary>
    private void DispatchUiWaypoint(FrameInput inp)
    {
        if (inp.Waypoint)
        {
            // a manual waypoint stops following a live world target (boat,
            // builder, mission) — pressing the key always wins over autopilot.
            WaypointFollowAlbumTreasure = false;
            WaypointFollowVehicle = -1;
            WaypointFollowQuestTarget = false;
            WaypointFollowMiniGameTarget = false;
            WaypointFollowRemoteSlot = -1;
            // With a waypoint already set, the press clears it; otherwise it places one. The
            // follow flags above are cleared in both cases.
            if (Waypoint != null) { Waypoint = null; LastCraft = "Markering gewist"; }
            else
            {
                // X and Z snap to the centre of the block column the player stands in, while Y is
                // kept exactly: X 3.7 becomes 3.5, and X -0.2 floors to -1 and becomes -0.5.
                Waypoint = new Vector3(MathF.Floor(Player.Position.X) + 0.5f, Player.Position.Y,
                    MathF.Floor(Player.Position.Z) + 0.5f);
                _waypointArmed = false; // armed only after leaving the spot
                _waypointNearAnnounced = false;
                SparkleBurst(Waypoint.Value + new Vector3(0, 1.2f, 0));
                LastCraft = "📍 Markering geplaatst";
            }
        }
    }

    /// <summary>Sleep / nap.</summary>
    private void DispatchUiSleep(FrameInput inp)
    {
        // Pressing again while already asleep is ignored.
        if (inp.Sleep && !_sleeping)
        {
            // Day is a fraction of the cycle, and night means before 0.1 or after 0.65: 0.05 and
            // 0.8 count as night, 0.5 does not.
            bool night = Time.Day < 0.1f || Time.Day > 0.65f;
            bool onWool = false;
            int bx = (int)MathF.Floor(Player.Position.X);
            // by is the block under the feet, one below the floored Y; the by >= 0 test keeps the
            // lookup off negative rows.
            int by = (int)MathF.Floor(Player.Position.Y) - 1;
            int bz = (int)MathF.Floor(Player.Position.Z);
            if (by >= 0 && World != null && World.InBounds(bx, by, bz))
            {
                BlockType under = World.Get(bx, by, bz);
                // Wool blocks, WoolWhite up to WoolPink, are allowed for a
                // daytime nap.
                if (under >= BlockType.WoolWhite && under <= BlockType.WoolPink) onWool = true;
            }
            // When more than one sleeper is needed at night, the player must be near a bed, and
            // sleeping goes through RequestSleep; the diary entry is added only when that call
            // returns true.
            if (night && SleepersNeeded > 1)
            {
                if (!NearABed())
                {
                    LastCraft = "🛏\uFE0F Ga in een bed liggen — samen slapen kan alleen vanuit bed.";
                    return;
                }
                if (RequestSleep(LocalSleepActorId)) AppendDiaryEntry();
            }
            else if (night)
            {
                _sleeping = true;
                _sleepClock = 0f;
                LastCraft = "💤 Goedemorgen!";
                AppendDiaryEntry();
            }
            else if (onWool)
            {
                _sleeping = true;
                _sleepClock = 0f;
                LastCraft = "😴 Even een dutje op de slaapzak…";
                AppendDiaryEntry();
                SparkleBurst(Player.Position + new Vector3(0, 0.5f, 0));
            }
            else LastCraft = "Het is geen nacht om te slapen — sta op een wol-blok om te dutten";
        }
    }

    /// <summary>Time shift by a step of the day.</summary>
    private void DispatchUiTimeShift(FrameInput inp)
    {
        // TimeShift counts hours, so dividing by 24 gives a day fraction; adding 1 before % 1
        // keeps the result non-negative, because C# % keeps the dividend's sign. Day 0.02 shifted
        // by -1 gives 0.02 - 0.0417 + 1 = 0.978.
        if (inp.TimeShift != 0) { Time.Day = (Time.Day + inp.TimeShift / 24f + 1f) % 1f; SettingsDirty = true; }
    }

    /// <summary>Cycle the weather forecast while the settings menu is open.</summary>
    private void DispatchUiWeatherCycle(FrameInput inp)
    {
        if (SettingsOpen && inp.WeatherCycle != 0)
        {
            // Adding 4 keeps a backward step in range: index 0 with a step of -1 gives (0 - 1 + 4)
            // % 4 = 3. Indices 0 to 3 are cast directly to Weather.Kind.
            WeatherSel = (WeatherSel + inp.WeatherCycle + 4) % 4;
            Weather.ForceState((Weather.Kind)WeatherSel);
            SettingsDirty = true;
        }
    }
    /// <summary>Quick-pick a part of the day (dawn / noon / sunset / night) from the settings menu.</summary>
    public void SetDayPart(int part)
    {
        // The double modulo maps any int, negatives included, into 0 to 3: a part of -1 gives (-1
        // % 4 + 4) % 4 = 3, the night preset.
        TimeSel = (part % 4 + 4) % 4;
        // The four presets are day fractions 0.3, 0.5, 0.72 and 0.9; DispatchUiTimeCycle repeats
        // the same table, so both must change together.
        Time.Day = TimeSel switch { 0 => 0.3f, 1 => 0.50f, 2 => 0.72f, _ => 0.90f };
        SettingsDirty = true;
    }

    /// <summary>Cycle the time-of-day sky setting while the settings menu is open.</summary>
    private void DispatchUiTimeCycle(FrameInput inp)
    {
        if (SettingsOpen && inp.TimeCycle != 0)
        {
            // This uses the same wrap as the weather cycle, so a step of -1 from 0 lands on preset
            // 3.
            TimeSel = (TimeSel + inp.TimeCycle + 4) % 4;
            Time.Day = TimeSel switch { 0 => 0.3f, 1 => 0.50f, 2 => 0.72f, _ => 0.90f };
            SettingsDirty = true;
        }
    }

    /// <summary>Weather lock toggle while the settings menu is open.</summary>
    private void DispatchUiWeatherLockToggle(FrameInput inp)
    {
        // Any nonzero value flips the lock once per frame, whatever its sign or size.
        if (SettingsOpen && inp.WeatherLockToggle != 0)
        {
            Weather.Locked = !Weather.Locked;
            LastCraft = Weather.Locked ? "Weer staat nu VAST" : "Weer gaat weer vanzelf";
            SettingsDirty = true;
        }
    }

    /// <summary>Weather strength cycle while the settings menu is open.</summary>
    private void DispatchUiWeatherStrengthCycle(FrameInput inp)
    {
        if (SettingsOpen && inp.WeatherStrengthCycle != 0)
        {
            // The value only steps forward through 0, 1, 2 and back to 0; the sign of
            // WeatherStrengthCycle is ignored.
            WeatherStrengthSel = (WeatherStrengthSel + 1) % 3;
            // The three strength multipliers are 0.45, 1 and 1.6.
            Weather.StrengthMul = WeatherStrengthSel switch { 0 => 0.45f, 1 => 1f, _ => 1.6f };
            LastCraft = WeatherStrengthSel == 0 ? "Weer: zacht" : WeatherStrengthSel == 1 ? "Weer: normaal" : "Weer: heel hard";
            SettingsDirty = true;
        }
    }

    /// <summary>Day-length cycle while the settings menu is open.</summary>
    private void DispatchUiDayLengthCycle(FrameInput inp)
    {
        if (SettingsOpen && inp.DayLengthCycle != 0)
        {
            // This steps forward through the three presets like the strength cycle, ignoring the
            // input's sign.
            DayLengthSel = (DayLengthSel + 1) % 3;
            // The three presets are 180, 480 and 1200.
            Time.DayLength = DayLengthSel switch { 0 => 180f, 1 => 480f, _ => 1200f };
            LastCraft = DayLengthSel == 0 ? "Dag-lengte: kort" : DayLengthSel == 1 ? "Dag-lengte: normaal" : "Dag-lengte: lang";
            SettingsDirty = true;
        }
    }

    /// <summary>Fast-forward the day/night cycle toggle (3 presets: 1×, 2×, 3×).</summary>
    private void DispatchUiTimeSpeed(FrameInput inp)
    {
        if (inp.TimeSpeed)
        {
            // Unlike the cycles above, this does not require SettingsOpen. Index 0 gives 1×, 1
            // gives 2× and 2 gives 3×.
            TimeSpeedSel = (TimeSpeedSel + 1) % 3;
            Time.SpeedMul = TimeSpeedSel == 0 ? 1f : TimeSpeedSel == 1 ? 2f : 3f;
            LastCraft = $"⏩ Tijd loopt nu {Time.SpeedMul:0}× zo snel";
            SettingsDirty = true;
        }
    }

    /// <summary>Make a friend — tame the nearest animal, or wave at a person.</summary>
    private void DispatchUiTame(FrameInput inp)
    {
        // Host-only: tamen is een origin-systeem.
        if (!inp.Tame || NetworkEntitiesControlled) return;
        // Animals and people are tracked separately, each keeping its own nearest candidate and
        // best squared distance.
        Entity? targetAnimal = null;
        // bestD is a squared horizontal distance, so 25 means animals within 5 m; the 8 * 8 for
        // people means 8 m.
        float bestD = 25f;
        Entity? targetNpc = null;
        float bestN = 8f * 8f;
        Vector3 here = Player.Position;
        foreach (var e in Entities)
        {
            // Null or model-less entities, vehicles, stationary or unanimated models and swimmers
            // are never candidates.
            if (e == null || e.Model == null || IsVehicle(e.Model) || e.Stationary || !e.Model.Animated || e.Model.Behavior == Behavior.Swim) continue;
            float dx = e.Pos.X - here.X, dz = e.Pos.Z - here.Z;
            float d = dx * dx + dz * dz;
            float dy = MathF.Abs(e.Pos.Y - here.Y);
            // Workers, "Kind" models and world figures count as people, with a 4 m height limit;
            // everything else is an animal candidate only if it is untamed and within 3 m
            // vertically.
            if (e.Model.Worker || e.Model.Name == "Kind" || Models.IsWorldFigure(e.Model))
            { if (d < bestN && dy < 4f) { bestN = d; targetNpc = e; } }
            else if (!e.Tamed && d < bestD && dy < 3f) { bestD = d; targetAnimal = e; }
        }
        // An animal in range wins over a person even when the person is closer.
        if (targetAnimal != null)
        {
            // The species is checked before Add, so firstOfSpecies reflects the set as it was
            // before this tame.
            bool firstOfSpecies = !_uniqueTamedSpecies.Contains(targetAnimal.Model.Name);
            targetAnimal.Tamed = true;
            _uniqueTamedSpecies.Add(targetAnimal.Model.Name);
            string tamedName = GetPetName(targetAnimal);
            LastCraft = $"💕 {tamedName} de {targetAnimal.Model.Name} is nu jouw vriendje!";
            SparkleBurst(targetAnimal.Pos + new Vector3(0, 0.6f, 0));
            // hp sits above the animal's head, scaled by its size: a scale of 1 gives 1.6 up.
            Vector3 hp = targetAnimal.Pos + new Vector3(0, 1.2f * targetAnimal.Scale + 0.4f, 0);
            // Six pink particles go out at 60° steps on a ring of speed 1.4.
            for (int i = 0; i < 6; i++)
            {
                float a = i / 6f * MathF.PI * 2f;
                Spawn(hp, new Vector3(MathF.Cos(a) * 1.4f, 1f, MathF.Sin(a) * 1.4f), 1.8f, 0.18f, Tile.WoolPink);
            }
            if (firstOfSpecies)
            {
                Stars += 1;
                FanfareEvents++;
                // This replaces the plain tame message set above.
                LastCraft = $"💕✨ Eerste {targetAnimal.Model.Name}-vriendje! {tamedName} +1 ⭐";
                // 🎊 first of a kind → small fanfare burst
                Tile[] ffPal = PartyPalette;
                for (int i = 0; i < 30; i++)
                {
                    float a = Rnd() * MathF.PI * 2f;
                    Vector3 v = new(MathF.Cos(a) * 2.6f, 2.2f + Rnd() * 1.4f, MathF.Sin(a) * 2.6f);
                    // The product is truncated to an index, and the modulo keeps it in range even
                    // if it reaches the palette length.
                    Spawn(hp, v, 1.6f, 0.18f, ffPal[(int)(Rnd() * ffPal.Length) % ffPal.Length]);
                }
                // Max keeps a stronger shake that is already running.
                CamShake = MathF.Max(CamShake, 0.4f);
            }
            // 🦄 THE legendary one-of-one: a rainbow unicorn (only ever one exists).
            if (targetAnimal.Model.Name == "RegenboogEenhoorn" && RainbowUnicornsTamed == 0)
            {
                // RainbowUnicornsTamed works as a once-only flag, so the +20 stars are granted
                // only the first time; they add to the +1 first-of-species star when both apply.
                RainbowUnicornsTamed = 1;
                Stars += 20;
                FanfareEvents += 3;
                CamShake = MathF.Max(CamShake, 0.9f);
                LastCraft = "🦄✨ DE LEGENDARISCHE eenhoorn! +20 ⭐";
                Tile[] rainbow = new[] { Tile.WoolRed, Tile.WoolOrange, Tile.WoolYellow, Tile.WoolGreen, Tile.WoolBlue, Tile.WoolPurple, Tile.WoolPink };
                for (int i = 0; i < 100; i++)
                {
                    float a = Rnd() * MathF.PI * 2f;
                    Rnd();
                    Vector3 v = new(MathF.Cos(a) * 4f, 3f + Rnd() * 4f, MathF.Sin(a) * 4f);
                    Spawn(hp, v, 2.5f, 0.25f, rainbow[(int)(Rnd() * rainbow.Length) % rainbow.Length]);
                }
            }
        }
        else if (targetNpc != null)
        {
            // With no animal in range, the nearest person gets a wave.
            DoEmote(Emote.Wave);
            LastCraft = "👋 Je zwaait naar " + targetNpc.Model.Name + "!";
            SparkleBurst(Player.Position + new Vector3(0, 1.6f, 0));
            // Max keeps a longer dance that is already running from being cut short.
            targetNpc.DanceTimer = MathF.Max(targetNpc.DanceTimer, 1.5f);
            Spawn(targetNpc.Pos + new Vector3(0, 1.6f * targetNpc.Scale, 0),
                new Vector3((Rnd() - 0.5f) * 0.4f, 0.7f, (Rnd() - 0.5f) * 0.4f), 1.2f, 0.2f, Tile.WoolYellow);
            NpcWavesBack++;
            // Chat opens only for workers and "Kind" models, not for world figures.
            if (!Models.IsWorldFigure(targetNpc.Model)) OpenChatWith(targetNpc);
        }
        else LastCraft = "Geen dier of mens in de buurt — loop er dichterbij";
    }

    /// <summary>Untame the nearest tamed animal.</summary>
    private void DispatchUiUntame(FrameInput inp)
    {
        if (inp.Untame)
        {
            Entity? target = null;
            // 36 is a squared horizontal distance, so 6 m, and unlike taming there is no height
            // limit.
            float bestD = 36f;
            Vector3 here = Player.Position;
            foreach (var e in Entities)
            {
                if (e == null || e.Model == null || !e.Tamed || IsVehicle(e.Model)) continue;
                float dx = e.Pos.X - here.X, dz = e.Pos.Z - here.Z;
                float d = dx * dx + dz * dz;
                if (d < bestD) { bestD = d; target = e; }
            }
            if (target != null)
            {
                target.Tamed = false;
                // The pet name is read after untaming, just before the goodbye message.
                string oldname = GetPetName(target);
                LastCraft = $"🕊️ {oldname} de {target.Model.Name} is weer vrij — dag lief vriendje!";
                Vector3 p = target.Pos + new Vector3(0, 0.6f, 0);
                for (int i = 0; i < 10; i++)
                {
                    float a = i / 10f * MathF.PI * 2f;
                    Spawn(p, new Vector3(MathF.Cos(a) * 1.0f, 1.6f + Rnd() * 0.6f, MathF.Sin(a) * 1.0f), 1.6f, 0.14f, Tile.WoolWhite);
                }
            }
            else LastCraft = "Geen vriendje vlakbij om los te laten — loop dichter naar je dier";
        }
    }

    /// <summary>Shoo animals away (selected radius, host-only).</summary>
    private void DispatchUiShooAnimals(FrameInput inp)
    {
        // Host-only.
        if (inp.ShooAnimals)
        {
            // A positive radius carried in the input takes priority over the selected radius.
            float radius = inp.ShooAnimalsRadius > 0f ? inp.ShooAnimalsRadius : SelectedAnimalShooRadius;
            // While entities are network-controlled, this handler only sets a message; no animals
            // are moved here.
            if (NetworkEntitiesControlled)
            {
                LastCraft = $"Aan de LAN-host gevraagd om dieren binnen {radius:0}m weg te sturen.";
                return;
            }
            ShooAnimalsInRadius(radius);
        }
    }

    /// <summary>Start a star-hunt.</summary>
    private void DispatchUiStartHunt(FrameInput inp)
    {
        // A new hunt starts only when no hunt target exists.
        if (inp.StartHunt && HuntTarget == null)
        {
            float a = Rnd() * MathF.PI * 2f;
            // The target lands in a ring from 22 m out to 38 m, at a random angle,
            // on the ground surface there.
            float d = 22f + Rnd() * 16f;
            // The int cast truncates toward zero, so -3.6 becomes -3.
            int hx = (int)(Player.Position.X + MathF.Cos(a) * d);
            int hz = (int)(Player.Position.Z + MathF.Sin(a) * d);
            int gy = World.GroundHeight(hx, hz);
            // The target sits at the centre of the chosen column, 0.4 above its ground height.
            HuntTarget = new Vector3(hx + 0.5f, gy + 0.4f, hz + 0.5f);
            LastCraft = "🌟 Stertocht gestart — volg het glittertje!";
        }
    }

    /// <summary>Celebration fireworks (OPTIONS).</summary>
    private void DispatchUiParty(FrameInput inp)
    {
        if (inp.Party && _partyCd <= 0f)
        {
            // A one-unit cooldown blocks repeat presses until it drops back to zero or below.
            _partyCd = 1.0f;
            Stars++;
            TriggerFireworks(3);
            Vector3 q = Player.Position + new Vector3(0, 1.4f, 0);
            Tile[] pt = PartyPalette; // reuse palette for sparks
            for (int i = 0; i < 60; i++)
            {
                float a = Rnd() * MathF.PI * 2f;
                Rnd();
                Vector3 v = new(MathF.Cos(a) * 3.4f, 2.6f + Rnd() * 3.2f, MathF.Sin(a) * 3.4f);
                Spawn(q, v, 1.2f + Rnd() * 0.7f, 0.2f, pt[(int)(Rnd() * pt.Length) % pt.Length]);
            }
            // Every tamed entity joins the party wherever it is, with a 5-unit dance, and partied
            // counts them for the message.
            int partied = 0;
            foreach (var p in Entities)
                if (p.Tamed) { SparkleBurst(p.Pos + new Vector3(0, 0.8f, 0)); p.DanceTimer = 5f; partied++; }
            // The plural suffix is added for any count other than 1.
            LastCraft = partied <= 0 ? "🎉 Feestje! +1 ⭐" : $"🎉 Feestje! Jij + {partied} vriendje{(partied == 1 ? "" : "s")}  +1 ⭐";
            CamShake = MathF.Max(CamShake, 0.6f);
            FanfareEvents++;
        }
    }

    /// <summary>Pet whistle (calls nearby pets).</summary>
    private void DispatchUiPetWhistle(FrameInput inp)
    {
        if (inp.PetWhistle && _whistleCd <= 0f)
        {
            // tame pets that wandered far hop over to a free spot next to you
            _whistleCd = 1.0f;
            // near counts every tamed pet, not only the ones that get moved.
            int near = 0;
            foreach (var e in Entities)
                if (e.Tamed)
                {
                    near++;
                    float dx = e.Pos.X - Player.Position.X, dz = e.Pos.Z - Player.Position.Z;
                    // A pet is moved only if it is more than 8 m away horizontally, the player is
                    // not flying or in a vehicle, and the pet does not swim.
                    if (MathF.Sqrt(dx * dx + dz * dz) > 8f && !Player.Flying && !InAnyVehicle && e.Model.Behavior != Behavior.Swim)
                    {
                        float a = Rnd() * MathF.PI * 2f;
                        // The target point is on a 2.4 m circle around the player at a random
                        // angle; TryFindAnimalFloor then searches for a usable floor there.
                        float tx = Player.Position.X + MathF.Cos(a) * 2.4f;
                        float tz = Player.Position.Z + MathF.Sin(a) * 2.4f;
                        // If no floor is found, the pet stays where it is but still dances and
                        // gets a heart below.
                        if (TryFindAnimalFloor(e.Model, tx, tz, 3, out var floor, Player.Position, null, 8f, 3f, false, 3f, Player.Position.Y, null, 0f))
                        {
                            SparkleBurst(e.Pos + new Vector3(0, 0.6f, 0));
                            e.Pos = floor;
                            SparkleBurst(floor + new Vector3(0, 0.6f, 0));
                        }
                    }
                    e.DanceTimer = MathF.Max(e.DanceTimer, 1.2f);
                    Spawn(e.Pos + new Vector3(0, 1.2f * e.Scale + 0.3f, 0), new Vector3(0, 1.2f, 0), 1.2f, 0.2f, Tile.WoolPink);
                }
            Vector3 c = Player.Position + new Vector3(0, 1.6f, 0);
            for (int i = 0; i < 8; i++)
            {
                float a = i / 8f * MathF.PI * 2f;
                Spawn(c, new Vector3(MathF.Cos(a) * 1.6f, 0.8f, MathF.Sin(a) * 1.6f), 1.0f, 0.14f, (i % 2 == 0) ? Tile.WoolYellow : Tile.WoolPink);
            }
            LastCraft = near <= 0 ? "🎶 Fluit! (nog geen huisdieren)" : $"🎶 Fluit! {near} vriendje{(near == 1 ? "" : "s")} komt naar je toe";
            PetWhistles++;
        }
    }

    /// <summary>Throw snowball.</summary>
    private void DispatchUiThrowSnowball(FrameInput inp)
    {
        if (inp.ThrowSnowball && _snowballCd <= 0f)
        {
            // The ball starts half a unit ahead of the eye, moving at 18 along the view plus 1.5
            // upward.
            Vector3 dir = Camera.Forward;
            Vector3 origin = Camera.Eye + dir * 0.5f;
            Snowballs.Add(new Snowball(origin, dir * 18f + new Vector3(0f, 1.5f, 0f), 3.0f));
            HandSwing = 1.0f;
            SnowballsThrown++;
            // A 0.25 cooldown limits how quickly presses can throw.
            _snowballCd = 0.25f;
        }
    }

    /// <summary>Fishing — cast or reel in.</summary>
    private void DispatchUiFish(FrameInput inp)
    {
        if (inp.Fish)
        {
            // The same key casts the line when not fishing and reels it in while fishing.
            if (!Fishing)
            {
                // cast the line straight out in front; fish bite while it sits on the water
                Vector3 forward = Camera.FlatForward;
                // The bobber lands 3.5 to 6 ahead on the flat facing direction.
                float dist = 3.5f + Rnd() * 2.5f;
                Vector3 at = Player.Position + forward * dist + new Vector3(0, 0.4f, 0);
                int tx = (int)MathF.Floor(at.X), tz = (int)MathF.Floor(at.Z);
                bool onWater = TryWaterSurface(tx, tz, out int wy);
                // The bobber sits 0.5 above the water surface if one is found, otherwise 0.5 above
                // the ground height.
                at.Y = (onWater ? wy : World.GroundHeight(tx, tz)) + 0.5f;
                BobberPos = at; Fishing = true; FishBiting = false;
                // FishBiting starts false and the bite countdown is 2 to 5; a reel-in before
                // FishBiting is true counts as too early.
                FishCountdown = 2f + Rnd() * 3f;
                LastCraft = onWater ? "🎣 Lijntje uit op het water... wacht op een beet!" : "🎣 Lijntje uit... (tip: vissen lukt het best op een meer!)";
                HandSwing = 1f;
            }
            else
            {
                Fishing = false;
                if (FishBiting)
                {
                    // The catch is item id 0 to 19; the modulo keeps the id below 20 even if the
                    // product reaches 20.
                    int fish = (int)(Rnd() * 20f) % 20; // any catch is fun!
                    AddItem(fish);
                    SparkleBurst(BobberPos);
                    LastCraft = "🐟 Gevangen: 1× " + CraftingDb.ItemNames[fish] + "!";
                    Stars++; FishCaught++;
                }
                else LastCraft = "Te vroeg — wacht tot de dobber dipt 🎣";
                FishBiting = false;
                HandSwing = 1f;
            }
        }
    }
}
