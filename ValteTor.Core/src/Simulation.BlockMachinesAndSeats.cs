/*
 * Runs interactive blocks, machines and world extras inside the simulation. These cover guidance
 * for the two-pad co-op puzzle, bombs, surprise rocks, switches, buttons, trapdoors, ovens, music
 * boxes, beds and seats, and the conveyors, fans, springpads, lifts and note pads that act on the
 * player each tick. Positions used as dictionary keys for bomb fuses and button timers are packed
 * into one long by PackPos, 21 bits per axis, and UnpackPos reverses the packing. Most
 * interactions change a block through World.Set, raise shared counters and post feedback through
 * LastCraft, whose setter stamps a version and resets the age that LastCraftVisible reads.
 * UpdateMachinesUnderPlayer and UpdateScorePulse count their timers down by the dt they receive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>The cooperative-puzzle pad this player must travel to right now, if any.</summary>
    public Vector3? CoopSwitchTargetFor(int localSlot = 1)
    {
        // With no active puzzle there is no target, so callers get null rather than a pad.
        if (!CoopSwitchActive) return null;
        // Stages 0 to 2 are the three gates. Any stage of 3 or more points at the shared finish
        // circle instead of a pad pair.
        if (CoopSwitchStage >= 3) return CoopSwitchFinish;
        // Pads are stored in pairs per stage, orange at the even index and blue at the next one.
        // For example, stage 1 reads pads 2 and 3.
        Vector3 orange = _coopSwitchPads[CoopSwitchStage * 2];
        Vector3 blue = _coopSwitchPads[(CoopSwitchStage * 2) + 1];
        Vector3 own = PlayerByIndex(localSlot).Position;
        // A player already standing on a pad keeps that pad as the target, so the guidance arrow
        // does not jump away while they hold it.
        if (CoopSwitchOnPad(own, orange, CoopSwitchPadRadius)) return orange;
        if (CoopSwitchOnPad(own, blue, CoopSwitchPadRadius)) return blue;
        // When exactly one colour is taken by someone else, the player is steered to the free
        // colour so the two players end up on different pads.
        if (CoopSwitchOrangeOccupied && !CoopSwitchBlueOccupied) return blue;
        if (CoopSwitchBlueOccupied && !CoopSwitchOrangeOccupied) return orange;
        // With both pads free or both taken, the nearer pad wins. Squared distances avoid a square
        // root, and a tie goes to orange because of the <= comparison.
        return Vector3.DistanceSquared(own, orange) <= Vector3.DistanceSquared(own, blue) ? orange : blue;
    }

    /// <summary>Short Dutch guidance for the local player in the co-op puzzle.</summary>
    public string CoopSwitchInstructionFor(int localSlot = 1)
    {
        // An empty string means there is no instruction to show while the puzzle is inactive.
        if (!CoopSwitchActive) return "";
        if (CoopSwitchWaitingForPartner) return "Wacht op je maatje · de tijd staat stil · er zijn twee spelers nodig";
        if (CoopSwitchStage >= 3) return "Loop SAMEN in de gouden finishcirkel · wacht daar op elkaar";
        Vector3 orange = _coopSwitchPads[CoopSwitchStage * 2];
        Vector3 blue = _coopSwitchPads[(CoopSwitchStage * 2) + 1];
        Vector3 own = PlayerByIndex(localSlot).Position;
        // These branches mirror CoopSwitchTargetFor. Standing on a pad picks the text, and the
        // other pad's occupancy decides between "hold together" and "your partner goes to the
        // other colour".
        if (CoopSwitchOnPad(own, orange, CoopSwitchPadRadius))
            return CoopSwitchBlueOccupied
                ? "Jij: oranje · allebei blijven staan tot 3 seconden!"
                : "Jij: oranje · blijf staan; je maatje gaat op BLAUW";
        if (CoopSwitchOnPad(own, blue, CoopSwitchPadRadius))
            return CoopSwitchOrangeOccupied
                ? "Jij: blauw · allebei blijven staan tot 3 seconden!"
                : "Jij: blauw · blijf staan; je maatje gaat op ORANJE";
        // The fallback text covers a player on neither pad, which matches the arrow logic that
        // steers them to a free or nearer pad.
        return "Ieder op een ANDERE kleur · volg de pijl · houd samen 3 seconden vast";
    }

    /// <summary>
    /// The HUD line shows the waiting state, then gate progress with the occupancy flags, the hold
    /// time and the remaining timer rounded up to whole seconds, then the finish phase after gate
    /// 3.
    /// </summary>
    public string CoopSwitchProgressText => CoopSwitchWaitingForPartner
        ? "Samen schakelen · wacht op tweede speler"
        : CoopSwitchStage < 3
            ? $"Samen schakelen · poort {CoopSwitchStage + 1}/3 · oranje {(CoopSwitchOrangeOccupied ? "JA" : "—")} · blauw {(CoopSwitchBlueOccupied ? "JA" : "—")} · {CoopSwitchHold:0.0}/3s · {MathF.Ceiling(CoopSwitchTimer):0}s"
            : $"Samen schakelen · 3/3 poorten · samen finishen · {MathF.Ceiling(CoopSwitchTimer):0}s";
    public int ActiveBombCount => _activeBombs.Count;

    public int ActiveButtonCount => _buttonTimers.Count;

    /// <summary>
    /// Lights a bomb only if the block really is an unlit bomb. The block becomes the burning
    /// variant and its fuse time is stored under the packed position, so lighting it again needs a
    /// fresh unlit bomb.
    /// </summary>
    public bool LightBomb(int x, int y, int z, float fuseSec = 3f)
    {
        if (!World.InBounds(x, y, z)) return false;
        if (World.Get(x, y, z) != BlockType.Bom) return false;
        World.Set(x, y, z, BlockType.BomBrandend);
        // The indexer overwrites any existing fuse at the same key instead of throwing on a
        // duplicate.
        _activeBombs[PackPos(x, y, z)] = fuseSec;
        LastCraft = "💣 Bom aangestoken — rennen!";
        return true;
    }

    public void OpenSurpriseRock(int x, int y, int z)
    {
        // The counter is raised before the jackpot check, so the 5th, 10th, 15th and later
        // openings are jackpots. Going from 4 to 5 gives +5 stars, and other openings give +2.
        SurprisesOpened++;
        Vector3 center = new(x + 0.5f, y + 0.6f, z + 0.5f);
        bool jackpot = SurprisesOpened % 5 == 0;
        int bonus = jackpot ? 5 : 2;
        Stars += bonus;
        PlayMelody(jackpot
            ? new[] { 523.25f, 659.25f, 783.99f, 1046.5f }     // C-E-G-C
            : new[] { 659.25f, 880.00f });                     // E-A arpeggio
        Tile[] palette = PartyPalette;
        int puffs = jackpot ? 26 : 12;
        for (int i = 0; i < puffs; i++)
        {
            float a = Rnd() * MathF.PI * 2f;
            // Each puff goes out at a random angle on a horizontal circle of speed 1.3 with an
            // upward speed of at least 1.8. The modulo keeps the palette index below
            // palette.Length even if the product reaches the length.
            Spawn(center, new Vector3(MathF.Cos(a) * 1.3f, 1.8f + Rnd() * 1.8f, MathF.Sin(a) * 1.3f),
                2f, 0.14f, palette[(int)(Rnd() * palette.Length) % palette.Length]);
        }
        LastSurprise = jackpot
            ? $"🎁 JACKPOT! Een grote verrassing: +{bonus} ⭐"
            : $"🎁 Een verrassing zat erin: +{bonus} ⭐";
        LastCraft = LastSurprise;
    }

    /// <summary>Hide some surprise rocks in the stone near a point.</summary>
    private void HideSurpriseRocks(Vector3 around, int count = 14)
    {
        // Without a loaded world there is no stone to convert, so nothing is counted.
        if (World == null) return;
        int cx = (int)around.X, cz = (int)around.Z;
        int done = 0;
        // Attempts are capped at count * 40, which is 560 for the default 14, so a region with
        // little stone ends the loop instead of spinning forever.
        for (int i = 0; i < count * 40 && done < count; i++)
        {
            // The offset is (Rnd() - 0.5) * 120. For Rnd() values between 0 and 1 this spreads the
            // column about 60 blocks either side of the centre.
            int wx = cx + (int)((Rnd() - 0.5f) * 120f);
            int wz = cz + (int)((Rnd() - 0.5f) * 120f);
            int surf = World.GroundHeight(wx, wz);
            // The depth is 2 plus a random 0 to 9 blocks below the ground height, so the rocks
            // stay buried under the surface layer.
            int y = surf - 2 - (int)(Rnd() * 10f);
            // Rows below 2 are skipped, and only existing Stone is replaced, so air, water and
            // other blocks are never turned into surprise rocks.
            if (y < 2 || !World.InBounds(wx, y, wz)) continue;
            if (World.Get(wx, y, wz) != BlockType.Stone) continue;
            World.Set(wx, y, wz, BlockType.Verrassingssteen);
            done++;
        }
        SurpriseRocksHidden += done;
    }

    /// <summary>
    /// Tops up an existing world once with what newer versions added
    /// (an extra boat fleet and surprise rocks) and reports what was added.
    /// </summary>
    public void UpgradeExistingWorld()
    {
        if (World == null) return;
        // Custom landscapes are marked as upgraded right away, so they never get the extra fleet
        // or the rocks.
        if (World.CustomLandscape) WorldUpgradeLevel = 1;
        // WorldUpgradeLevel acts as a one-time flag. After the first successful run it is 1 and
        // later calls return here.
        if (WorldUpgradeLevel >= 1) return;
        var added = new List<string>();
        // A fleet is spawned only when a boat exists and none are docked. It is reported only if
        // spawning actually produced docked boats.
        if (BoatAlive && DockedBoats.Count == 0)
        {
            SpawnBoatFleet();
            if (DockedBoats.Count > 0) added.Add($"{DockedBoats.Count} extra boten");
        }
        // The rocks added are measured as the change in SurpriseRocksHidden, because
        // HideSurpriseRocks may place fewer than requested.
        int rocksBefore = SurpriseRocksHidden;
        HideSurpriseRocks(Player.Position);
        if (SurpriseRocksHidden > rocksBefore) added.Add($"{SurpriseRocksHidden - rocksBefore} verrassingsstenen");
        WorldUpgradeLevel = 1;
        // The message is posted only when something was added. The level is set to 1 either way,
        // so an empty upgrade still counts as done.
        if (added.Count > 0)
        {
            LastWorldUpgrade = string.Join(" en ", added);
            LastCraft = "✨ Je wereld is bijgewerkt: " + LastWorldUpgrade + " erbij!";
        }
    }

    /// <summary>
    /// A set UI actor takes precedence over the primary player, so every use of Player in this
    /// class acts on that actor while it is set.
    /// </summary>
    public Player Player => _uiActor ?? _primaryPlayer;
    public Weather Weather { get; private set; }
    public ChunkGen Gen { get; private set; }
    public bool NetworkWorldEffectsControlled { get; private set; }
    public bool NetworkEntitiesControlled { get; private set; }
    /// <summary>Animals that belong to the world, not just to one player's companion slot.</summary>
    public bool IsPersistentAnimal(Entity entity) => entity != null && entity.NetworkId > 0
        && PersistentAnimalIds.Contains(entity.NetworkId);

    /// <summary>
    /// Gives the entity a network id if it lacks one, then records the id as persistent. Ids that
    /// are already positive are reused as they are.
    /// </summary>
    private void MarkAnimalPersistent(Entity entity)
    {
        if (entity == null) return;
        if (entity.NetworkId <= 0)
        {
            // The scan moves past non-positive values and past any id held by another entity, so
            // the new id is positive and unique among Entities at this moment.
            while (_nextEntityNetworkId <= 0 || Entities.Exists(other =>
                       !ReferenceEquals(other, entity) && other != null && other.NetworkId == _nextEntityNetworkId))
                _nextEntityNetworkId++;
            entity.NetworkId = _nextEntityNetworkId++;
        }
        PersistentAnimalIds.Add(entity.NetworkId);
    }

    public int Score
    {
        get
        {
            // The score is a weighted sum. For example, 10 stars, 2 discoveries, 1 encounter, 1
            // unique tame, 0 achievements, 3 fish, 1 photo and 1 treasure give 10+6+2+5+0+3+1+4 =
            // 31.
            return Stars
                 + (Discovered.Count * 3)
                 + (Encountered.Count * 2)
                 + (UniqueAnimalsTamedCount * 5)
                 + (Achieved.Count * 10)
                 + FishCaught + PhotosTaken + (TreasuresCollected.Count * 4);
        }
    }
    /// <summary>
    /// Reverses the packing with 21 bits per axis. Each field is masked out and read as a 21-bit
    /// two's complement value.
    /// </summary>
    public void UnpackPos(long key, out int x, out int y, out int z)
    {
        uint ux = (uint)(key & 0x1FFFFFL);
        uint uy = (uint)((key >> 21) & 0x1FFFFFL);
        uint uz = (uint)((key >> 42) & 0x1FFFFFL);
        // Fields at or above 2^20 are negative. For example, 0x1FFFFF becomes 2097151 - 2097152 =
        // -1.
        x = (int)ux; if (x >= 1 << 20) x -= 1 << 21;
        y = (int)uy; if (y >= 1 << 20) y -= 1 << 21;
        z = (int)uz; if (z >= 1 << 20) z -= 1 << 21;
    }
    public IEnumerable<string> UniqueTamedSpeciesNames => _uniqueTamedSpecies;
    public void AddUniqueTamed(string speciesName) => _uniqueTamedSpecies.Add(speciesName);
    public void ClearUniqueTamed() => _uniqueTamedSpecies.Clear();
    /// <summary>
    /// Turns score increases into a popup amount and a glow that fades over about 1.3 seconds of
    /// dt.
    /// </summary>
    private void UpdateScorePulse(float dt)
    {
        int now = Score;
        // A negative _scorePrev marks the first call. It only records the current score, so the
        // starting score does not trigger a popup.
        if (_scorePrev < 0) _scorePrev = now;
        else if (now > _scorePrev) { ScorePop = now - _scorePrev; ScoreGlow = 1.3f; _scorePrev = now; }
        else _scorePrev = now;
        if (ScoreGlow > 0f) ScoreGlow = MathF.Max(0f, ScoreGlow - dt);
    }
    /// <summary>
    /// A message counts as visible for 5 seconds after it last changed, as tracked by LastCraftAge.
    /// </summary>
    public bool LastCraftVisible => !string.IsNullOrEmpty(_lastCraftMsg) && LastCraftAge < 5f;
    /// <summary>Shows a message to the player, the same way any other LastCraft message shows.</summary>
    public void ShowMessage(string message) => LastCraft = message;

    public string LastCraft
    {
        get => _lastCraftMsg;
        set
        {
            // Assigning the same text again does nothing, so a repeated identical message neither
            // restarts the 5-second display nor raises LastCraftVersion.
            if (value != _lastCraftMsg)
            {
                _lastCraftMsg = value;
                LastCraftVersion++;
                LastCraftAge = 0f;
            }
        }
    }

    /// <summary>
    /// Places x in bits 0 to 20, y from bit 21 and z from bit 42. For example, (3, 2, 1) packs to 3
    /// | 2&lt;&lt;21 | 1&lt;&lt;42.
    /// </summary>
    public static long PackPos(int x, int y, int z)
    {
        return (uint)x | ((long)(uint)y << 21) | ((long)(uint)z << 42);
    }

    /// <summary>
    /// Applies the machine block directly under the player's feet, then checks air columns for fans
    /// and lifts further down.
    /// </summary>
    private void UpdateMachinesUnderPlayer(float dt)
    {
        // Flooring turns the position into block coordinates. The block under the feet is the one
        // at floor(Y) - 1.
        int bx = (int)MathF.Floor(Player.Position.X);
        int byy = (int)MathF.Floor(Player.Position.Y);
        int bz = (int)MathF.Floor(Player.Position.Z);
        if (!World.InBounds(bx, byy - 1, bz)) return;
        BlockType underFoot = World.Get(bx, byy - 1, bz);
        // A conveyor that is not powered returns here. That also skips the cooldown countdowns
        // below for this frame.
        if (IsConveyor(underFoot) && !ConveyorRunning(bx, byy - 1, bz)) return;

        // Conveyors move the player at 3.5 blocks per second. At dt = 0.02 that is 0.07 blocks per
        // frame.
        float shift = 3.5f * dt;
        switch (underFoot)
        {
            case BlockType.BandNoord:
                // The move happens only if the shifted body box is free, so a belt pushes the
                // player against a wall without moving them through it.
                if (CanMoveTo(Player.Position.X, Player.Position.Y, Player.Position.Z + shift))
                    Player.Position.Z += shift;
                MachineKicks++;
                break;
            case BlockType.BandZuid:
                if (CanMoveTo(Player.Position.X, Player.Position.Y, Player.Position.Z - shift))
                    Player.Position.Z -= shift;
                MachineKicks++; break;
            case BlockType.BandOost:
                if (CanMoveTo(Player.Position.X + shift, Player.Position.Y, Player.Position.Z))
                    Player.Position.X += shift;
                MachineKicks++; break;
            case BlockType.BandWest:
                if (CanMoveTo(Player.Position.X - shift, Player.Position.Y, Player.Position.Z))
                    Player.Position.X -= shift;
                MachineKicks++; break;
            case BlockType.Ventilator:
                // Math.Max only raises the upward speed, so a player already rising faster keeps
                // that speed.
                Player.Velocity.Y = MathF.Max(Player.Velocity.Y, 8.5f);
                MachineKicks++;
                if (Rnd() < 0.7f) Spawn(new Vector3(bx + 0.5f, byy - 0.4f + Rnd() * 0.6f, bz + 0.5f),
                    new Vector3((Rnd() - 0.5f) * 0.4f, 1.4f + Rnd() * 0.6f, (Rnd() - 0.5f) * 0.4f),
                    0.5f, 0.08f, Tile.Cloud);
                break;
            case BlockType.Springpad:
                // The 0.4-second cooldown stops the pad from firing on every frame while the
                // player stands on it.
                if (_springCooldown <= 0f)
                {
                    Player.Velocity.Y = MathF.Max(Player.Velocity.Y, 18.0f);
                    SpringpadBounces++;
                    _springCooldown = 0.4f;
                    LastCraft = "🌀 Boing! Springpad!";
                    for (int i = 0; i < 6; i++)
                        Spawn(new Vector3(bx + 0.5f + (Rnd() - 0.5f) * 0.6f, byy + 0.1f,
                            bz + 0.5f + (Rnd() - 0.5f) * 0.6f),
                            new Vector3((Rnd() - 0.5f) * 1.2f, 1f + Rnd() * 1.4f, (Rnd() - 0.5f) * 1.2f),
                            0.6f, 0.08f, Tile.Star);
                }
                MachineKicks++; break;
            case BlockType.Lift:
                Player.Velocity.Y = MathF.Max(Player.Velocity.Y, 4.5f);
                MachineKicks++; break;
            case BlockType.NotepadC:
            case BlockType.NotepadE:
            case BlockType.NotepadG:
                long padKey = PackPos(bx, byy - 1, bz);
                // A note sounds when the 0.25-second cooldown has passed or the player has stepped
                // onto a different pad. Running across pads plays each note at once, while
                // standing still repeats it at most four times a second.
                if (_noteCooldown <= 0f || padKey != _lastNotePad)
                {
                    float hz = underFoot == BlockType.NotepadC ? 261.63f
                             : underFoot == BlockType.NotepadE ? 329.63f : 392f;
                    LastNoteHz = hz; NoteHits++; _noteCooldown = 0.25f; _lastNotePad = padKey;
                    Spawn(new Vector3(bx + 0.5f, byy + 0.4f, bz + 0.5f),
                        new Vector3((Rnd() - 0.5f) * 0.3f, 1.2f + Rnd() * 0.4f, (Rnd() - 0.5f) * 0.3f),
                        0.8f, 0.1f, Tile.Star);
                }
                MachineKicks++; break;
        }
        // The cooldowns tick down after the switch, so a pad that fired this frame starts its full
        // cooldown on the next frame.
        if (_springCooldown > 0f) _springCooldown -= dt;
        if (_noteCooldown > 0f) _noteCooldown -= dt;

        // Fan column: air directly under us and a fan 1-4 blocks further down ->
        // a steady upward push, stronger the closer the fan is.
        if (underFoot == BlockType.Air)
            for (int k = 1; k <= 4; k++)
            {
                if (!World.InBounds(bx, byy - 1 - k, bz)) break;
                BlockType c = World.Get(bx, byy - 1 - k, bz);
                if (c == BlockType.Ventilator)
                {
                    // The push weakens with depth, 6 - 0.5k, giving 5.5 with the fan one block
                    // below the air and 4 with it four blocks below. The loop stops at the first
                    // fan or solid block.
                    Player.Velocity.Y = MathF.Max(Player.Velocity.Y, 6f - k * 0.5f);
                    if (Rnd() < 0.3f) Spawn(new Vector3(bx + 0.5f, byy - 0.4f + Rnd() * 1f, bz + 0.5f),
                        new Vector3(0f, 1.2f, 0f), 0.4f, 0.06f, Tile.Cloud);
                    break;
                }
                if (c != BlockType.Air) break;
            }

        // Lift: air directly below and a lift block 1-9 blocks further down ->
        // keep rising at lift speed.
        if (underFoot == BlockType.Air)
            for (int k = 1; k <= 9; k++)
            {
                // The lift column reaches 9 blocks and is blocked by any non-air block, just like
                // the fan column.
                if (!World.InBounds(bx, byy - 1 - k, bz)) break;
                BlockType c = World.Get(bx, byy - 1 - k, bz);
                if (c == BlockType.Lift)
                {
                    Player.Velocity.Y = MathF.Max(Player.Velocity.Y, 4.5f);
                    break;
                }
                if (c != BlockType.Air) break;
            }
    }

    public bool ConveyorRunning(int x, int y, int z)
        => CircuitConveyorRunning(x, y, z);

    public static bool IsConveyor(BlockType b) => b is BlockType.BandNoord or BlockType.BandZuid
                                                    or BlockType.BandOost or BlockType.BandWest;

    /// <summary>
    /// Tests a 0.6-wide body box at the given feet position. Circuit devices are checked first,
    /// then part geometry when it exists, and otherwise solid voxels.
    /// </summary>
    private bool CanMoveTo(float x, float y, float z)
    {
        const float half = 0.3f;
        Vector3 min = new(x - half, y, z - half);
        Vector3 max = new(x + half, y + Player.BodyHeight, z + half);
        if (World.IntersectsCircuitDevices(min, max, long.MinValue)) return false;
        // When a part world exists its geometry decides the result on its own. The box is lifted
        // by 0.002 so that standing on a surface is not counted as an overlap.
        if (World.PartWorld != null)
            return !World.OverlapsPartGeometry(new Vector3(x - half, y + 0.002f, z - half), max);

        // The voxel range covers 1.8 blocks of height. Each solid cell must also pass
        // CakeEating.Overlaps before it blocks movement.
        int x0 = (int)MathF.Floor(x - half), x1 = (int)MathF.Floor(x + half);
        int y0 = (int)MathF.Floor(y), y1 = (int)MathF.Floor(y + 1.8f - 0.001f);
        int z0 = (int)MathF.Floor(z - half), z1 = (int)MathF.Floor(z + half);
        for (int cx = x0; cx <= x1; cx++)
            for (int cy = y0; cy <= y1; cy++)
                for (int cz = z0; cz <= z1; cz++)
                    if (World.IsSolid(cx, cy, cz)
                        && CakeEating.Overlaps(World.Get(cx, cy, cz), cx, cy, cz, min, max))
                        return false;
        return true;
    }

    /// <summary>
    /// Flips a switch between off and on and reports true only for switch blocks.
    /// </summary>
    public bool ToggleSwitch(int x, int y, int z)
    {
        if (!World.InBounds(x, y, z)) return false;
        BlockType b = World.Get(x, y, z);
        if (b == BlockType.Schakelaar)
        {
            World.Set(x, y, z, BlockType.SchakelaarAan);
            LastCraft = "🔘 Schakelaar AAN";
            return true;
        }
        if (b == BlockType.SchakelaarAan)
        {
            World.Set(x, y, z, BlockType.Schakelaar);
            LastCraft = "🔘 Schakelaar UIT";
            return true;
        }
        return false;
    }

    public bool PressButton(int x, int y, int z)
    {
        if (!World.InBounds(x, y, z)) return false;
        BlockType b = World.Get(x, y, z);
        if (b != BlockType.Knop && b != BlockType.KnopIngedrukt) return false;
        World.Set(x, y, z, BlockType.KnopIngedrukt);
        // A button that is already pressed is accepted again, and its 1.25-second timer restarts
        // instead of stacking.
        _buttonTimers[PackPos(x, y, z)] = 1.25f;
        FurnitureInteractions++;
        LastCraft = "Drukknop ingedrukt - lampen en deuren reageren even.";
        return true;
    }

    public bool ApplyNetworkBlockDelta(NetBlockDelta delta)
    {
        // Out-of-bounds positions and block values of 251 or more are rejected before any edit is
        // applied.
        if (!World.InBounds(delta.X, delta.Y, delta.Z) || (int)delta.Block >= 251) return false;
        World.LoadEdit(delta.X, delta.Y, delta.Z, delta.Block, false);
        if (CircuitSettingsOpen) CircuitSettingsDirty = true;
        long key = PackPos(delta.X, delta.Y, delta.Z);
        // Button timers follow the remote block. A pressed button gets the same 1.25-second timer
        // as a local press, and a released one drops its timer.
        if (delta.Block == BlockType.KnopIngedrukt) _buttonTimers[key] = 1.25f;
        else if (delta.Block == BlockType.Knop) _buttonTimers.Remove(key);
        // Air or water arriving from the network can start or stop water flow, so flow is
        // re-evaluated at that cell.
        if (delta.Block == BlockType.Air || delta.Block == BlockType.Water)
            PokeWaterFlowAt(delta.X, delta.Y, delta.Z);
        return true;
    }

    /// <summary>
    /// Toggles a trapdoor. The message uses the block as it was before the change, so a closed
    /// hatch reports opening.
    /// </summary>
    public bool ToggleTrapdoor(int x, int y, int z)
    {
        if (!World.InBounds(x, y, z)) return false;
        BlockType b = World.Get(x, y, z);
        if (b == BlockType.Luik) World.Set(x, y, z, BlockType.LuikOpen);
        else if (b == BlockType.LuikOpen) World.Set(x, y, z, BlockType.Luik);
        else return false;
        TrapdoorsToggled++;
        FurnitureInteractions++;
        LastCraft = b == BlockType.Luik ? "Luik open." : "Luik dicht.";
        return true;
    }

    public bool ToggleOven(int x, int y, int z)
    {
        if (!World.InBounds(x, y, z)) return false;
        BlockType b = World.Get(x, y, z);
        if (b == BlockType.Oven) World.Set(x, y, z, BlockType.OvenAan);
        else if (b == BlockType.OvenAan) World.Set(x, y, z, BlockType.Oven);
        else return false;
        OvensToggled++;
        FurnitureInteractions++;
        // The tone depends on the old state: 392 Hz when the oven turns on and 220 Hz when it
        // turns off.
        LastNoteHz = b == BlockType.Oven ? 392f : 220f;
        NoteHits++;
        LastCraft = b == BlockType.Oven ? "Oven aan - hij geeft nu warmte en licht." : "Oven uit.";
        return true;
    }

    public bool PlayMusicBox(int x, int y, int z)
    {
        if (!World.InBounds(x, y, z) || World.Get(x, y, z) != BlockType.Muziekdoos) return false;
        // The note index is the play count modulo the melody length, so the melody loops.
        int note = MusicBoxPlays % FurnitureMelody.Length;
        LastNoteHz = FurnitureMelody[note];
        NoteHits++;
        MusicBoxPlays++;
        FurnitureInteractions++;
        // The hint appears on the second-to-last note. With a four-note melody, play 3 shows the
        // hint, play 4 plays the last note, the count becomes 4 and the party starts.
        bool partyNext = note == FurnitureMelody.Length - 2;
        LastCraft = "🎵 Muziekdoos: " + FurnitureNoteNames[note] + "."
                  + (partyNext ? "  (nog één keer voor een feestje!)" : "");
        if (MusicBoxPlays % FurnitureMelody.Length == 0)
            StartDanceParty(new Vector3(x + 0.5f, y + 0.8f, z + 0.5f));
        return true;
    }

    /// <summary>
    /// Starts an 8-second party with the melody, a capped camera shake, 24 confetti puffs and
    /// dancing for nearby tamed pets.
    /// </summary>
    public void StartDanceParty(Vector3 center)
    {
        DanceParties++;
        DancePartyTimer = 8f;
        PlayMelody(FurnitureMelody);
        CamShake = MathF.Max(CamShake, 0.25f);
        Tile[] palette = PartyPalette;
        for (int i = 0; i < 24; i++)
        {
            float a = Rnd() * MathF.PI * 2f;
            Spawn(center + new Vector3(0f, 0.5f, 0f),
                new Vector3(MathF.Cos(a) * 1.6f, 2.2f + Rnd() * 2f, MathF.Sin(a) * 1.6f),
                2.6f, 0.16f, palette[(int)(Rnd() * palette.Length) % palette.Length]);
        }
        CheerPetsAround(center, 14f, 8f);
        // Only the first party ever gives the 3-star bonus.
        if (DanceParties == 1)
        {
            Stars += 3;
            LastAchievement = "💃 Je eerste dansfeest! +3 ⭐";
        }
        // Dancers are counted after CheerPetsAround, so pets cheered just now are included in the
        // message.
        int dancers = Entities.Count(e => e != null && e.DanceTimer > 0f);
        LastCraft = dancers <= 0
            ? "💃 Dansfeest! Tem een dier en het danst mee 🎉"
            : $"💃 Dansfeest! {dancers} {(dancers == 1 ? "dier danst" : "dieren dansen")} mee 🎉";
    }

    /// <summary>
    /// Uses horizontal distance only, so pets on other floors inside the 14-block circle dance too.
    /// Math.Max never shortens a dance already running.
    /// </summary>
    private void CheerPetsAround(Vector3 center, float radius, float seconds)
    {
        if (Entities == null) return;
        foreach (Entity e in Entities)
        {
            if (e == null || !e.Tamed) continue;
            float dx = e.Pos.X - center.X;
            float dz = e.Pos.Z - center.Z;
            if (dx * dx + dz * dz < radius * radius)
                e.DanceTimer = MathF.Max(e.DanceTimer, seconds);
        }
    }

    public bool TryUseBed(int x, int y, int z)
    {
        if (!World.InBounds(x, y, z)) return false;
        BlockType b = World.Get(x, y, z);
        if (b != BlockType.BedHoofd && b != BlockType.BedVoet) return false;
        // A second use while asleep only repeats the message and changes no counters.
        if (_sleeping)
        {
            LastCraft = "Je ligt al in bed.";
            return true;
        }
        // Time.Day is read as a fraction of the day. Values below 0.1 or above 0.65 count as
        // night.
        bool night = Time.Day < 0.1f || Time.Day > 0.65f;
        BedsUsed++;
        FurnitureInteractions++;
        ActiveEmote = Emote.Sleep;
        EmoteTimer = 2.5f;
        // At night with more than one sleeper needed, sleep goes through RequestSleep. A diary
        // entry is added only if that request returns true, and local sleep is not started here.
        if (night && SleepersNeeded > 1)
        {
            if (RequestSleep(0)) AppendDiaryEntry();
            return true;
        }
        _sleeping = true;
        _sleepClock = 0f;
        _sleepDayBumped = false;
        LastCraft = night ? "Lekker slapen - tot morgenochtend." : "Even een dutje in je bed.";
        AppendDiaryEntry();
        return true;
    }

    public bool NearABed()
    {
        if (World == null) return false;
        int px = (int)MathF.Floor(Player.Position.X);
        int py = (int)MathF.Floor(Player.Position.Y);
        int pz = (int)MathF.Floor(Player.Position.Z);
        // Searches a box 7 blocks wide and deep and 5 blocks tall around the player's block for
        // either half of a bed.
        for (int dy = -2; dy <= 2; dy++)
            for (int dx = -3; dx <= 3; dx++)
                for (int dz = -3; dz <= 3; dz++)
                {
                    int wx = px + dx, wy = py + dy, wz = pz + dz;
                    if (!World.InBounds(wx, wy, wz)) continue;
                    BlockType b = World.Get(wx, wy, wz);
                    if (b == BlockType.BedHoofd || b == BlockType.BedVoet) return true;
                }
        return false;
    }

    /// <summary>
    /// Lists the block types treated as seats. Other seat code can use it to recognise sitting
    /// blocks.
    /// </summary>
    public static bool IsSeat(BlockType b) => b is BlockType.Stoel or BlockType.Bank or BlockType.Troon
                                            or BlockType.Kruk or BlockType.Schommelstoel or BlockType.Hangmat
                                            or BlockType.Zitzak or BlockType.Picknicktafel;

    public bool TryUseSeat(int x, int y, int z)
        => TrySitOnSeat(x, y, z, 1);

    /// <summary>
    /// Counts the seat use, then sends a throne to SitOnThrone and every other seat to
    /// StartResting.
    /// </summary>
    private void OnSeatAcquired(int x, int y, int z, BlockType b)
    {
        SeatsUsed++;
        FurnitureInteractions++;
        if (b == BlockType.Troon) { SitOnThrone(x, y, z); return; }
        StartResting(x, y, z, b);
    }
}
