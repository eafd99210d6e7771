/*
 * Lets each local player slot (1-4) pick up a cake from the voxel world, carry it and set it down
 * again, and lets players eat cakes one bite at a time. Carried cakes live in _cakeCarryBlocks,
 * indexed directly by slot number. The public TryPickUpCake and TryPlaceCarriedCake check the slot
 * and turn LAN clients into host requests; otherwise they call the internal ForCarry helpers,
 * which check reach, sight and collisions, write the world and verify the write before the cake
 * moves between hand and world. TryEatCake and the host-side ValidateNetworkCakeBite share
 * CakeVisibleFrom and the bite cooldown, and carry state round-trips through "cakeCarryN" save
 * lines.
 */
using System.Globalization;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>The cake carried by a local slot (1-4), or Air; writes go only through
    /// <see cref="SetCakeCarryBlockForLocal"/>.</summary>
    public BlockType CakeCarryBlockForLocal(int localSlot = 1) =>
        localSlot is >= 1 and <= 4 ? _cakeCarryBlocks[localSlot] : BlockType.Air;

    /// <summary>
    /// True only for a slot in 1-4 that holds a cake block; an empty hand or an out-of-range slot
    /// gives false.
    /// </summary>
    public bool HasCarriedCake(int localSlot = 1) => CakeEating.IsCake(CakeCarryBlockForLocal(localSlot));

    internal bool SetCakeCarryBlockForLocal(int localSlot, BlockType block)
    {
        // Air empties the hand and any cake block fills it; other blocks and slots outside 1-4 are
        // rejected without touching state. Slot numbers index the array directly, so index 0 is
        // not used here.
        if (localSlot is < 1 or > 4 || (block != BlockType.Air && !CakeEating.IsCake(block))) return false;
        _cakeCarryBlocks[localSlot] = block; return true;
    }

    /// <summary>Clears the carried cakes of all local slots without changing the voxel world.</summary>
    public void ResetCakeCarry() => Array.Clear(_cakeCarryBlocks);

    /// <summary>Takes a looked-at cake in the slot's empty hand. LAN clients request the removal
    /// from the host; hosts and solo change the simulation immediately. False when the pickup
    /// fails or the slot already carries one.</summary>
    public bool TryPickUpCake(int x, int y, int z, int localSlot = 1)
    {
        // The slot must be 1-4 and no higher than the clamped local player count: with
        // LocalPlayers 2, slot 3 is rejected, and with LocalPlayers 0 the clamp still allows slot
        // 1.
        if (localSlot is < 1 or > 4 || localSlot > Math.Clamp(LocalPlayers, 1, 4)) return false;
        // On a LAN client the result only says whether the request was queued, not whether the
        // cake was picked up.
        if (LanClientActive) return QueueCakeCarryRequest(CakeCarryAction.PickUp, x, y, z, localSlot);
        // The slot's array element is passed by ref so the helper writes the cake straight into
        // the hand, or leaves it as Air on failure.
        bool picked = TryPickUpCakeForCarry(x, y, z, PlayerByIndex(localSlot).Eye,
            ref _cakeCarryBlocks[localSlot], out string? error);
        LastCraft = picked
            ? $"Taart meegenomen · {CakeEating.Portions(_cakeCarryBlocks[localSlot])} stukjes. Rechtsklik op een vrije ondergrond om neer te zetten."
            : error;
        if (picked) CakeCarryHandSwing(localSlot);
        return picked;
    }

    /// <summary>Places the carried cake in the given cell. LAN clients request the placement from
    /// the host. Keeps the cake and returns false when the cell is not free, supported, visible
    /// or clear of players and devices.</summary>
    public bool TryPlaceCarriedCake(int x, int y, int z, int localSlot = 1)
    {
        if (localSlot is < 1 or > 4 || localSlot > Math.Clamp(LocalPlayers, 1, 4)) return false;
        if (LanClientActive) return QueueCakeCarryRequest(CakeCarryAction.Place, x, y, z, localSlot);
        // Read before placing, because a successful placement resets the hand to Air and the
        // message would then count the portions of Air.
        int portions = CakeEating.Portions(_cakeCarryBlocks[localSlot]);
        bool placed = TryPlaceCakeForCarry(x, y, z, PlayerByIndex(localSlot).Eye,
            ref _cakeCarryBlocks[localSlot], out string? error);
        LastCraft = placed
            ? $"Taart neergezet · {portions} stukjes. Rechtsklik: één stukje eten."
            : error;
        if (placed) CakeCarryHandSwing(localSlot);
        return placed;
    }

    /// <summary>
    /// Slots 2-4 swing their own hand; any other value, slot 1 included, swings the first player's
    /// hand.
    /// </summary>
    private void CakeCarryHandSwing(int localSlot)
    {
        switch (localSlot)
        {
            case 2: HandSwing2 = 1f; break;
            case 3: HandSwing3 = 1f; break;
            case 4: HandSwing4 = 1f; break;
            default: HandSwing = 1f; break;
        }
    }

    internal bool TryPickUpCakeForCarry(int x, int y, int z, Vector3 eye,
        ref BlockType carried, out string error)
    {
        // This default message stays for every later failure that sets no message of its own: out
        // of bounds, a non-finite eye, no cake, or a cake that isn't visible.
        error = "Richt op een taart dichtbij om haar mee te nemen.";
        // The occupied hand is checked first so that a held cake is never overwritten.
        if (carried != BlockType.Air) { error = "Je draagt al een taart. Zet die eerst neer met rechtsklik."; return false; }
        if (!World.InBounds(x, y, z) || !FruitFinite(eye)) return false;
        var block = World.Get(x, y, z);
        if (!CakeEating.IsCake(block) || !CakeVisibleFrom(x, y, z, block, eye)) return false;
        // The cake goes into the hand before the world write; if the cell still isn't Air
        // afterwards, the hand is reset and nothing is kept.
        carried = block;
        World.Set(x, y, z, BlockType.Air);
        // Verify the removal in the world before keeping the cake.
        if (World.Get(x, y, z) != BlockType.Air) { carried = BlockType.Air; return false; }
        // Undo records for the cell are forgotten only after a verified removal; a failed removal
        // leaves them as they were.
        _buildUndo.ForgetCell(x, y, z);
        ForgetNetworkCakeUndoCell(x, y, z);
        return true;
    }

    private bool CakeCarrySupportedAt(int x, int y, int z)
    {
        // Cells at y 0 or below have no cell underneath and never count as supported.
        if (y <= 0) return false;
        // When a part world exists, only brick part support decides; the voxel and bakery checks
        // below are skipped.
        if (World.PartWorld != null)
        {
            // Brick parts can support the cake without a solid voxel below.
            var baseCenter = new Vector2(x + 0.18f, z + 0.18f);
            // Asks for part support under the central square from 0.18 to 0.82 of the cell in x
            // and z, for heights between y+0.001 and y-1.001.
            return World.PartSupportHeight(baseCenter, new Vector2(x + 0.82f, z + 0.82f), y + 0.001f, y - 1.001f)
                .HasValue;
        }
        var block = World.Get(x, y - 1, z);
        // A solid block below supports the cake unless it is edible, an anchor or a circuit
        // device.
        if (BlockRegistry.IsSolid(block) && !CakeEating.IsEdible(block)
            && !FruitLogistics.IsAnchor(block) && block != BlockType.CircuitDevice) return true;
        // A bakery also supports a cake in the cell one up and one further in z from its stored
        // position, as long as that position still holds FruitBakkerij; a bakery at (5,3,7)
        // supports a cake at (5,4,8).
        foreach (var state in _fruitBakeries.Values)
            if (x == state.X && y == state.Y + 1 && z == state.Z + 1 &&
                World.Get(state.X, state.Y, state.Z) == BlockType.FruitBakkerij) return true;
        return false;
    }

    internal bool TryPlaceCakeForCarry(int x, int y, int z, Vector3 eye,
        ref BlockType carried, out string error)
    {
        error = "Je draagt geen taart.";
        // Without a cake in hand the first message is kept; after that the message switches to the
        // placement hint.
        if (!CakeEating.IsCake(carried)) return false;
        error = "Richt op een vrije ondergrond dichtbij. Je houdt de taart vast.";
        if (!World.InBounds(x, y, z) || !FruitFinite(eye)) return false;
        // Loads the 3x3 columns around the target, clamped to 0-16383, before the cell and the
        // block below it are read.
        World.EnsureArea(Math.Max(0, x - 1), Math.Max(0, z - 1),
            Math.Min(16383, x + 1), Math.Min(16383, z + 1));
        if (World.Get(x, y, z) != BlockType.Air || !CakeCarrySupportedAt(x, y, z)) return false;
        float baseHeight = World.CakeCarryBaseHeightAt(x, y, z);
        var dishBase = new Vector3(x, baseHeight, z);
        // The held point is the dish base plus the cake's bite target. Its distance from the eye
        // must be finite, within Reach and above 0.001.
        var held = dishBase + CakeEating.BiteTarget(carried) - eye;
        float heldDistance = held.Length();
        if (!float.IsFinite(heldDistance) || heldDistance > Reach || heldDistance < 0.001f) return false;
        // Validate sight and collisions before changing the world.
        World.EnsureArea(Math.Max(0, Math.Min(x, (int)MathF.Floor(eye.X)) - 1),
            Math.Max(0, Math.Min(z, (int)MathF.Floor(eye.Z)) - 1),
            Math.Min(16383, Math.Max(x, (int)MathF.Floor(eye.X)) + 1),
            Math.Min(16383, Math.Max(z, (int)MathF.Floor(eye.Z)) + 1));
        // The ray, cast through an area loaded to span both eye and target, stops 0.02 short of
        // the held point; any voxel hit before it blocks placement.
        if (VoxelRay.Cast(World, eye, held, MathF.Max(0f, heldDistance - 0.02f)).Hit) return false;
        // The return value is not checked; only the local bounds it yields are used to build the
        // dish box.
        CakeEating.TryBounds(carried, out var localMin, out var localMax);
        var dishMin = dishBase + localMin;
        var dishMax = dishBase + localMax;
        if (World.IntersectsCircuitDevices(dishMin, dishMax, long.MinValue)) return false;
        // The cell must also pass the check used when an undo would turn Air back into this cake.
        if (!CanRestoreBuildUndoBlock(carried, BlockType.Air, x, y, z)) return false;
        // Builds the placing player's body box from the feet (eye minus EyeH), raised by y minus
        // baseHeight; if the cake would overlap it, placement fails.
        var coreEye = eye - new Vector3(0f, Player.EyeH, 0f);
        var placedCore = new Vector3(0f, y - baseHeight, 0f);
        if (CakeEating.Overlaps(carried, x, y, z,
                coreEye - new Vector3(Player.HalfW, 0f, Player.HalfW) + placedCore,
                coreEye + new Vector3(Player.HalfW, Player.Height, Player.HalfW) + placedCore))
            return false;
        var placed = carried;
        World.Set(x, y, z, placed);
        // The hand is cleared only once the world is confirmed to hold the cake, so a rejected
        // write keeps the cake in hand.
        if (World.Get(x, y, z) != placed) return false;
        carried = BlockType.Air;
        _buildUndo.ForgetCell(x, y, z); ForgetNetworkCakeUndoCell(x, y, z);
        return true;
    }

    /// <summary>
    /// Returns true when the click was consumed by carrying, even if the action itself failed;
    /// false only when the slot holds no cake and the target isn't a cake to pick up.
    /// </summary>
    private bool HandleCakeCarryPlace(RayHit target, int localSlot, bool pickUp)
    {
        // While a LAN request for this slot is still pending, every click is consumed and only
        // shows the waiting message.
        if (CakeCarryAwaitingHost(localSlot))
        {
            LastCraft = "Even wachten: de host bevestigt jouw taart.";
            return true;
        }
        if (pickUp && target.Hit && CakeEating.IsCake(target.Block))
        {
            TryPickUpCake(target.X, target.Y, target.Z, localSlot);
            return true;
        }
        if (!HasCarriedCake(localSlot)) return false;
        // Places into the cell given by the hit's NX, NY and NZ rather than the hit cell itself.
        if (target.Hit) TryPlaceCarriedCake(target.NX, target.NY, target.NZ, localSlot);
        else LastCraft = "Richt op een vrije ondergrond dichtbij. Je houdt de taart vast.";
        return true;
    }

    /// <summary>
    /// Writes one line per slot that holds a cake, as the block's byte value; empty slots write
    /// nothing.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> SaveCakeCarryLines()
    {
        for (int slot = 1; slot <= 4; slot++)
        {
            var block = CakeCarryBlockForLocalSave(slot);
            if (CakeEating.IsCake(block))
                yield return new KeyValuePair<string, string>("cakeCarry" + slot,
                    ((byte)block).ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Key prefix is case-insensitive and 9 characters long; NumberStyles.None rejects signs and
    /// spaces, so "cakeCarry2" with "7" parses while "cakeCarry+2" fails. Types 0-250 pass here,
    /// and SetCakeCarryBlockForLocal makes the final Air-or-cake check.
    /// </summary>
    public bool ReadCakeCarryLine(string key, string value)
    {
        if (key == null || !key.StartsWith("cakeCarry", StringComparison.OrdinalIgnoreCase) ||
            !int.TryParse(key.AsSpan(9), NumberStyles.None, CultureInfo.InvariantCulture, out int slot) ||
            slot is < 1 or > 4 ||
            !int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int type) ||
            type is < 0 or >= 251) return false;
        return SetCakeCarryBlockForLocal(slot, (BlockType)type);
    }

    /// <summary>Number of cake bites eaten.</summary>
    public int CakeBites { get; private set; }

    /// <summary>
    /// Negative counts are clamped to 0.
    /// </summary>
    internal void RestoreCakeBiteCount(int bites) => CakeBites = Math.Max(0, bites);

    /// <summary>
    /// Ignores non-finite or non-positive dt. Only slot 1 moves _cakeClock, the time base for
    /// network bite cooldowns, so calls for other slots don't add to it again; each cooldown stops
    /// at 0.
    /// </summary>
    private void AdvanceCakeCooldown(int localSlot, float dt)
    {
        if (!float.IsFinite(dt) || dt <= 0f) return;
        if (localSlot == 1) _cakeClock += dt;
        _cakeCooldowns[localSlot] = MathF.Max(0f, _cakeCooldowns[localSlot] - dt);
    }

    /// <summary>Clears cake cooldowns and network bite bookkeeping without changing the voxel
    /// world or the bite count.</summary>
    public void ResetCakeEating()
    {
        // The network bite times are cleared together with the clock reset, so no stored time is
        // compared with a clock that restarted at 0.
        Array.Clear(_cakeCooldowns); _networkCakeBites.Clear();
        _currentCakeBite = null; _cakeClock = 0f;
    }

    /// <summary>True when the cake's bite target is within reach of the eye and the ray to it
    /// first hits the cake's cell.</summary>
    private bool CakeVisibleFrom(int x, int y, int z, BlockType block, Vector3 eye)
    {
        // Used only as a shape check; blocks without cake bounds are never visible.
        if (!CakeEating.TryBounds(block, out _, out _)) return false;
        Vector3 target = new(x, World.CakeCarryBaseHeightAt(x, y, z), z);
        target += CakeEating.BiteTarget(block);
        var direction = target - eye;
        float distance = direction.Length();
        // Fails when the target is out of reach or the eye sits practically on it.
        if (!float.IsFinite(distance) || distance > Reach || distance < 1e-5f) return false;
        World.EnsureArea(Math.Max(0, Math.Min(x, (int)MathF.Floor(eye.X)) - 1),
            Math.Max(0, Math.Min(z, (int)MathF.Floor(eye.Z)) - 1),
            Math.Min(16383, Math.Max(x, (int)MathF.Floor(eye.X)) + 1),
            Math.Min(16383, Math.Max(z, (int)MathF.Floor(eye.Z)) + 1));
        // The ray runs 0.02 past the target so it can reach the cake's cell; the cake counts as
        // visible only if that cell is the first hit, so a block in between gives false.
        var hit = VoxelRay.Cast(World, eye, direction, distance + 0.02f);
        return hit.Hit && hit.X == x && hit.Y == y && hit.Z == z;
    }

    /// <summary>Eats one bite of a looked-at cake or cupcake. False when on cooldown, out of reach,
    /// not visible or not edible.</summary>
    public bool TryEatCake(int x, int y, int z, int localSlot = 1)
    {
        if (localSlot is < 1 or > 4 || localSlot > Math.Clamp(LocalPlayers, 1, 4) ||
            !World.InBounds(x, y, z)) return false;
        var block = World.Get(x, y, z);
        var player = PlayerByIndex(localSlot);
        if (!CakeEating.IsEdible(block) || _cakeCooldowns[localSlot] > 0f ||
            !CakeVisibleFrom(x, y, z, block, player.Eye)) return false;
        var after = CakeEating.NextBite(block);
        // The bite is published while the world write runs, and the finally block clears it even
        // if the write throws.
        _currentCakeBite = (x, y, z, block, after, (byte)localSlot);
        try { World.Set(x, y, z, after); }
        finally { _currentCakeBite = null; }
        // Cooldown and count change only after the write; the count stops at int.MaxValue instead
        // of wrapping.
        _cakeCooldowns[localSlot] = CakeBiteCooldown;
        if (CakeBites < int.MaxValue) CakeBites++;
        switch (localSlot)
        {
            case 2: HandSwing2 = 1f; break;
            case 3: HandSwing3 = 1f; break;
            case 4: HandSwing4 = 1f; break;
            default: HandSwing = 1f; break;
        }
        var bite = CakeEating.BiteTarget(block);
        // Particles start 0.55 above the dish base at the bite's x and z.
        var note = new Vector3(x + bite.X, World.CakeCarryBaseHeightAt(x, y, z) + 0.55f, z + bite.Z);
        // Nine particles: i 0, 3 and 6 use the notepad tile and the other six use hearts.
        for (int i = 0; i < 9; i++)
            Spawn(note, new Vector3((Rnd() - .5f) * 1.8f, 0.6f + Rnd(), (Rnd() - .5f) * 1.8f), .6f, .055f,
                i % 3 == 0 ? Tile.NotepadCTile : Tile.Hartjes);
        LastNoteHz = 523.25f; NoteHits++;
        // Portions left after this bite. A cupcake always gets its own message, and 0 means the
        // last piece of cake was eaten.
        int remaining = CakeEating.Portions(after);
        LastCraft = block == BlockType.Cupcake
            ? "Mmm, cupcake opgegeten!"
            : remaining != 0 ? $"Mmm, een stukje taart! Nog {remaining} {(remaining == 1 ? "stukje" : "stukjes")}."
            : "Mmm, het laatste stukje taart! De taart is op.";
        return true;
    }

    /// <summary>Eats from the looked-at cake; the hit normal is ignored.</summary>
    private bool HandleCakePlace(RayHit target, int localSlot)
    {
        // Any edible target consumes the click, even when the bite itself fails, for example on
        // cooldown.
        if (!target.Hit || !CakeEating.IsEdible(target.Block)) return false;
        TryEatCake(target.X, target.Y, target.Z, localSlot);
        return true;
    }

    /// <summary>Checks a peer's conditional bite request: the expected block must be edible, the
    /// result its next bite, the cake visible from the peer's eye, and the peer's local slot off
    /// cooldown.</summary>
    internal bool ValidateNetworkCakeBite(NetBlockDelta requested, Vector3 feet, int peerSlot)
    {
        // Host-side check: the delta must be conditional and turn the expected edible block into
        // exactly its next bite, and the eye is rebuilt from the reported feet plus EyeH.
        if (!requested.IsConditional || !CakeEating.IsEdible(requested.ExpectedBlock) ||
            requested.Block != CakeEating.NextBite(requested.ExpectedBlock) ||
            !float.IsFinite(feet.X) || !float.IsFinite(feet.Y) || !float.IsFinite(feet.Z) ||
            !CakeVisibleFrom(requested.X, requested.Y, requested.Z, requested.ExpectedBlock,
                feet + new Vector3(0f, Player.EyeH, 0f))) return false;
        // One key per peer and local slot: peer 3, slot 2 gives 17. Keys stay distinct while
        // CakeLocalSlot is 0-4.
        int biter = peerSlot * 5 + requested.CakeLocalSlot;
        // Rejects a bite that comes sooner than CakeBiteCooldown after this biter's last accepted
        // bite, as measured on _cakeClock.
        if (_networkCakeBites.TryGetValue(biter, out float lastBite) && _cakeClock - lastBite < CakeBiteCooldown)
            return false;
        // The table holds at most 1024 biters; once full, new biters are refused while known ones
        // can still bite.
        if (_networkCakeBites.Count >= 1024 && !_networkCakeBites.ContainsKey(biter)) return false;
        _networkCakeBites[biter] = _cakeClock;
        return true;
    }
}
