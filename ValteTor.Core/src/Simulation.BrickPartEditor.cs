/*
 * Keeps brick-part editor state for up to four local players in per-slot arrays indexed by local
 * minus one: the chosen part, colour and quarter turns, an undo history, and prefab and town-set
 * choices. Selection methods check their input before writing these arrays, and GetPartSelection
 * reads them back. HandleBrickPartBuilding runs once per player per frame. It counts down a tool
 * cooldown, applies hotbar scrolls, number keys and rotation, then performs one of undo, break,
 * pick or place. It acts either locally, pushing undo batches, or by queueing a LAN request.
 * Placement targets come from TownTarget or PartTarget, which turn a ray hit into stud and
 * sub-plate grid coordinates before the part world is asked whether the part fits.
 */
using System;
using System.Collections.Concurrent;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using System.Net.Sockets;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
namespace ValteTor.Core;
public sealed partial class Simulation
{
    /// <summary>
    /// Resets all four slots, not only one, to part "3003", colour 1 and no turn, with empty undo
    /// stacks and no prefab or town set. The handler calls it lazily when a slot's part id is still
    /// null.
    /// </summary>
    public void InitializeBrickPartEditor()
    {
        for (int local = 0; local < 4; local++)
        {
            _partIds[local] = "3003";
            _partColours[local] = 1;
            _partTurns[local] = 0;
            _partUndo[local] = new Stack<BrickPartEdit[]>();
            ClearBrickPrefabSelection(local + 1);
        }
    }
    /// <summary>
    /// Out-of-range locals get default. A stored colour of 0 is reported as 1. Odd quarter turns
    /// swap the footprint: a part with StudX 2 and StudZ 4 at one turn reports width 4 and depth 2.
    /// </summary>
    public BrickPartSelection GetPartSelection(int local = 1)
    {
        if (local < 1 || local > 4) return default;
        string partId = _partIds[local - 1] ?? "3003";
        var part = BrickPartCatalog.GetPart(partId);
        int turns = _partTurns[local - 1];
        return new BrickPartSelection(partId, _partColours[local - 1] == 0 ? 1 : _partColours[local - 1], turns, part.Name, (turns & 1) == 0 ? part.StudX : part.StudZ, (turns & 1) == 0 ? part.StudZ : part.StudX, part.HeightPlates);
    }
    /// <summary>
    /// Builds the window of up to nine parts that number keys 1–9 select, taken from the active
    /// part's group and placed so the active part sits fifth where possible. With 20 parts and
    /// active index 10, start is max(0, min(6, 11)) = 6, covering 6..14. With active index 2, start
    /// clamps to 0. A group of five gives start 0 and count 5. Each choice keeps the active colour
    /// if the part supports it, else its first allowed colour.
    /// </summary>
    public IReadOnlyList<BrickPartSelection> GetVisiblePartChoices(int local = 1)
    {
        if (World.PartWorld == null || local < 1 || local > 4 || !IsLocalPlayerActive(local))
            return Array.Empty<BrickPartSelection>();
        var active = GetPartSelection(local);
        var parts = BrickPartCatalog.BuildGroupForPart(active.PartId).Parts;
        int activeIndex = 0;
        // If the active part is not in the group, activeIndex stays 0 and the window starts at the
        // front.
        for (int i = 0; i < parts.Count; i++) if (parts[i].PartId == active.PartId) { activeIndex = i; break; }
        int start = Math.Max(0, Math.Min(activeIndex - 4, parts.Count - 9));
        int count = Math.Min(9, parts.Count - start);
        var result = new BrickPartSelection[count];
        for (int i = 0; i < count; i++)
        {
            var part = parts[start + i];
            int colour = part.SupportsColour(active.Colour) ? active.Colour : part.AllowedColours[0].LegoColourId;
            result[i] = new BrickPartSelection(part.PartId, colour, active.QuarterTurns, part.Name,
                (active.QuarterTurns & 1) == 0 ? part.StudX : part.StudZ,
                (active.QuarterTurns & 1) == 0 ? part.StudZ : part.StudX, part.HeightPlates);
        }
        return result;
    }
    /// <summary>
    /// Every check runs before any state is written, so a rejected call leaves the current
    /// selection untouched. A successful call drops any prefab or town-set choice and the crafted
    /// hand, so the loose part becomes what is built.
    /// </summary>
    public bool SelectBrickPart(int local, string partId, int colour, int quarterTurns = 0)
    {
        if (World.PartWorld == null || local < 1 || local > 4 || !IsLocalPlayerActive(local) ||
            quarterTurns is < 0 or > 3 || !BrickPartCatalog.TryGetPart(partId, out var part) ||
            !part.SupportsColour(colour) || !BrickPartCollision.Supports(part)) return false;
        ClearBrickPrefabSelection(local);
        _partIds[local - 1] = partId; _partColours[local - 1] = colour; _partTurns[local - 1] = quarterTurns;
        ClearCraftedHand(); ResumeBuilding(local);
        return true;
    }
    /// <summary>
    /// Rotation goes to the town set first, then the prefab, and only then the loose part. (turns +
    /// 1) &amp; 3 wraps 3 back to 0. It goes through SelectBrickPart, so it fails for an inactive
    /// player.
    /// </summary>
    public bool RotateBrickPart(int local = 1)
    {
        if (SelectedTownSet(local).Model != null) return RotateTownSet(local);
        if (!string.IsNullOrEmpty(SelectedBrickPrefab(local).Id)) return RotateBrickPrefab(local);
        var s = GetPartSelection(local);
        return SelectBrickPart(local, s.PartId, s.Colour, (s.QuarterTurns + 1) & 3);
    }
    /// <summary>
    /// Prefabs are refused with a message. For a loose part the same part is reselected with the
    /// new colour, which fails if the part does not allow that colour.
    /// </summary>
    public bool SetBrickPartColour(int local, int colour)
    {
        if (!string.IsNullOrEmpty(SelectedBrickPrefab(local).Id))
        {
            LastCraft = "Deze minibouw heeft vaste kleuren. Kies een los onderdeel om de kleur te wisselen.";
            return false;
        }
        var s = GetPartSelection(local);
        return SelectBrickPart(local, s.PartId, colour, s.QuarterTurns);
    }
    public int PartUndoAvailable(int local = 1)
        => local is >= 1 and <= 4 ? LanClientActive ? _partRemoteUndoCounts[local - 1] : _partUndo[local - 1]?.Count ?? 0 : 0;
    public BrickPartRayHit PartAim(int local = 1)
    {
        if (World.PartWorld == null || local < 1 || local > 4) return default;
        var c = LocalCamera(local);
        // The ray length comes from World.SurfaceChartRayLength for this eye, direction and Reach,
        // so parts beyond it are not hit.
        return World.PartWorld.Raycast(c.Eye, c.Forward, World.SurfaceChartRayLength(c.Eye, c.Forward, Reach));
    }
    public World.RealTownRayHit TownAim(int local = 1)
    {
        if (World.PartWorld == null || local < 1 || local > 4) return default;
        var c = LocalCamera(local);
        float maxDistance = World.SurfaceChartRayLength(c.Eye, c.Forward, Reach);
        var town = World.RaycastRealTown(c.Eye, c.Forward, maxDistance);
        if (!town.Hit) return default;
        var part = PartAim(local);
        // A building is only targeted when no loose part is in front of it. A part hit within 0.01
        // of the town distance still wins, so ties go to the part.
        return part.Hit && Vector3.Distance(c.Eye, part.Point) <= town.Distance + 0.01f ? default : town;
    }
    private static bool IsTownUndo(BrickPartEdit edit)
        => edit.Part == null && edit.Id< TownSetUndoBase;
    private BrickPartBuildTarget TownTarget(BrickPartSelection selection, World.RealTownRayHit hit)
    {
        // Rejections keep the hit point and turns but zero grid coordinates, so callers only trust
        // the coordinates when Valid is true.
        BrickPartBuildTarget invalid(string reason) => new(false, hit.Point, reason, 0, 0, 0, 0, selection.QuarterTurns);
        var part = BrickPartCatalog.GetPart(selection.PartId);
        int w = selection.WidthStuds, d = selection.DepthStuds;
        float bodyHeight = (float)part.BodyHeightWorld;
        // One stud is half a world unit, so world X times 2 gives studs. Subtracting half the
        // footprint centres the part on the hit: X 3.0 with width 2 gives round(6 − 1) = 5.
        int baseStud = (int)MathF.Round(hit.Point.X * 2f - w * .5f), baseStudZ = (int)MathF.Round(hit.Point.Z * 2f - d * .5f);
        float origin;
        // Top faces seat the part on the surface, and bottom faces hang it below by its body
        // height. Side faces centre it vertically on the hit and butt it against the face. For +X
        // the near edge uses Ceiling, and for −X the far edge uses Floor minus the width. The 0.01
        // tolerance stops a hit lying exactly on a stud line from shifting one stud away.
        if (hit.Normal.Y > .5f) origin = hit.Point.Y;
        else if (hit.Normal.Y < -.5f) origin = hit.Point.Y - bodyHeight;
        else
        {
            origin = hit.Point.Y - bodyHeight * .5f;
            if (hit.Normal.X > .5f) baseStud = (int)MathF.Ceiling(hit.Point.X * 2f - .01f);
            else if (hit.Normal.X < -.5f) baseStud = (int)MathF.Floor(hit.Point.X * 2f + .01f) - w;
            else if (hit.Normal.Z > .5f) baseStudZ = (int)MathF.Ceiling(hit.Point.Z * 2f - .01f);
            else baseStudZ = (int)MathF.Floor(hit.Point.Z * 2f + .01f) - d;
        }
        // Heights use sub-plate steps of 0.025. On top faces Ceiling with a −0.05 tolerance keeps
        // the part at or above the surface: origin 0.1 gives 4 − 0.05 = 3.95, which rounds up to
        // 4. Other faces round to the nearest step.
        int subPlateY = hit.Normal.Y > .5f ? (int)MathF.Ceiling(origin / 0.025f - .05f) : (int)MathF.Round(origin / 0.025f);
        if (subPlateY < 0) return invalid("Onder de bodem kun je niet bouwen.");
        // Eight sub-plates make one plate: subPlateY 19 becomes plate 2, sub 3.
        int baseY = subPlateY / 8;
        byte sub = (byte)(subPlateY % 8);
        // A push-out direction exists only for side hits. Top and bottom hits get 0, so the loop
        // below runs a single attempt.
        int dirX = hit.Normal.Y > .5f || hit.Normal.Y < -.5f ? 0 : (int)MathF.Round(hit.Normal.X);
        int dirZ = hit.Normal.Y > .5f || hit.Normal.Y < -.5f ? 0 : (int)MathF.Round(hit.Normal.Z);
        BrickPartPlacement placement = default; bool success = false; string reason = "";
        // Up to three attempts, each one stud further out along the side normal. An attempt must
        // pass CanPlace and also keep its bounds, shrunk by 0.04 on every side, clear of the town
        // geometry.
        for (int attempt = 0; attempt < 3 && !success; attempt++)
        {
            placement = new BrickPartPlacement(1, selection.PartId, selection.Colour,
                baseStud + dirX * attempt, baseY, baseStudZ + dirZ * attempt, selection.QuarterTurns, sub);
            success = World.PartWorld!.CanPlace(placement, out reason);
            var box = placement.Bounds;
            if (success && World.OverlapsRealTown(box.Min + new Vector3(.04f), box.Max - new Vector3(.04f))) { success = false; reason = "Hier zit al een stuk van het gebouw. Bouw er tegenaan."; }
            if (dirX == 0 && dirZ == 0) break;
        }
        // When every attempt fails, the reported coordinates are those of the last attempt.
        baseStud = placement.StudX; baseStudZ = placement.StudZ;
        // The player-overlap test runs only after the grid and town checks have passed.
        if (success && PartTrapsPlayer(placement)) { success = false; reason = "Hier staat iemand. Bouw iets naast jullie."; }
        return new(success, placement.ModelOrigin,
            success ? "Plaats: echt onderdeel · F3 draaien · middelste muisknop kiest onderdeel" : reason,
            baseStud, baseY, baseStudZ, sub, selection.QuarterTurns);
    }
    /// <summary>
    /// Each active local player is a box HalfW wide around their position and BodyHeight tall.
    /// Remote players use a fixed 1.8 height. Any overlap rejects the placement.
    /// </summary>
    private bool PartTrapsPlayer(BrickPartPlacement part)
    {
        for (int i = 1; i <= LocalPlayers; i++)
            if (IsLocalPlayerActive(i))
            {
                var p = LocalPlayer(i); var q = p.Position;
                if (BrickPartCollision.Overlaps(part, new(q.X - Player.HalfW, q.Y, q.Z - Player.HalfW), new(q.X + Player.HalfW, q.Y + p.BodyHeight, q.Z + Player.HalfW), true))
                    return true;
            }
        foreach (var m in RemotePlayers)
        {
            const float ghostBody = 1.8f; var q = m.Pos;
            if (BrickPartCollision.Overlaps(part, new(q.X - Player.HalfW, q.Y, q.Z - Player.HalfW), new(q.X + Player.HalfW, q.Y + ghostBody, q.Z + Player.HalfW), true))
                return true;
        }
        return false;
    }
    public BrickPartBuildTarget GetPartTarget(int local = 1)
    {
        if (ArcadeActive) return default;
        var realTown = TownAim(local);
        // Returns default in arcade mode. TownAim already returns default when a loose part is
        // closer, so the town target is only used for an unobstructed building.
        return realTown.Hit ? TownTarget(GetPartSelection(local), realTown) : PartTarget(local, PartAim(local));
    }
    private BrickPartBuildTarget PartTarget(int local, BrickPartRayHit hit)
        => PartTarget(GetPartSelection(local), hit);
    private BrickPartBuildTarget PartTarget(BrickPartSelection selection, BrickPartRayHit hit)
    {
        // Rejections carry the hit part id so it can be shown even when placement fails.
        BrickPartBuildTarget invalid(string reason) => new(false, hit.Point, reason, 0, 0, 0, 0, selection.QuarterTurns, hit.PartId);
        if (World.PartWorld == null) return invalid("Deze wereld gebruikt geen losse onderdelen.");
        if (!hit.Hit || !World.PartWorld.TryGet(hit.PartId, out var neighbour))
            return invalid("Richt op een onderdeel dichtbij om eraan vast te bouwen.");
        var part = BrickPartCatalog.GetPart(selection.PartId);
        int w = selection.WidthStuds, d = selection.DepthStuds;
        // Coordinates start centred on the hit point. Only the axis chosen below is then snapped
        // to the neighbour.
        int baseStud = (int)MathF.Round(hit.Point.X * 2f - w * .5f), baseStudZ = (int)MathF.Round(hit.Point.Z * 2f - d * .5f);
        float origin = neighbour.ModelOrigin.Y;
        // A hit at or above the neighbour's top (0.001 tolerance) or on an upward face stacks the
        // new part on it. A downward face hangs the part under it by the new part's height.
        // Otherwise the larger normal axis decides the side, and the part sits flush with the
        // neighbour's studs. With neighbour StudX 10 and width 2, a +X hit gives 12, and a −X hit
        // with width 4 gives 6.
        if (hit.Point.Y >= neighbour.ModelOrigin.Y + (float)neighbour.Definition.BodyHeightWorld - .001f || hit.Normal.Y > .45f) origin += (float)neighbour.Definition.BodyHeightWorld;
        else if (hit.Normal.Y < -.45f) origin -= (float)part.BodyHeightWorld;
        else if (Math.Abs(hit.Normal.X) >= Math.Abs(hit.Normal.Z)) baseStud = hit.Normal.X > 0 ? neighbour.StudX + neighbour.WidthStuds : neighbour.StudX - w;
        else baseStudZ = hit.Normal.Z > 0 ? neighbour.StudZ + neighbour.DepthStuds : neighbour.StudZ - d;
        // Unlike TownTarget, height is always rounded to the nearest sub-plate.
        int subPlateY = (int)MathF.Round(origin / 0.025f);
        if (subPlateY < 0) return invalid("Onder de bodem kun je niet bouwen.");
        int baseY = subPlateY / 8;
        byte sub = (byte)(subPlateY % 8);
        var placement = new BrickPartPlacement(1, selection.PartId, selection.Colour, baseStud, baseY, baseStudZ, selection.QuarterTurns, sub);
        // When the neighbour stands in a surface chart, the whole new part must also fit inside
        // that chart.
        if (World.TryGetSurfaceChart(neighbour.ModelOrigin.X, neighbour.ModelOrigin.Z, out var chart) && !chart.Contains(placement.Bounds.Min, placement.Bounds.Max, World.Height))
            return invalid("Dit onderdeel valt buiten de lokale maanbouwplek. Kies een plek dichterbij het midden.");
        string reason = ""; bool success = World.PartWorld.CanPlace(placement, out reason);
        if (success && PartTrapsPlayer(placement)) { success = false; reason = "Hier staat iemand. Bouw iets naast jullie."; }
        return new(success, placement.ModelOrigin,
            success ? "Plaats: echt onderdeel · F3 draaien · middelste muisknop kiest onderdeel" : reason,
            baseStud, baseY, baseStudZ, sub, selection.QuarterTurns, hit.PartId);
    }
    private void PushPartUndo(int local, BrickPartEdit edit)
        => PushPartUndoBatch(local, new[] { edit });
    private void PushPartUndoBatch(int local, BrickPartEdit[] edits)
    {
        // The stack is created here if this slot was never initialised.
        var stack = _partUndo[local - 1] ??= new Stack<BrickPartEdit[]>();
        // When the history reaches 32 entries, only the newest 31 are kept. Take
        // enumerates from the top of the stack, so Reverse restores the push order before the
        // entries are pushed again.
        if (stack.Count >= 32)
        {
            BrickPartEdit[][] keep = stack.Take(31).Reverse().ToArray();
            stack.Clear();
            foreach (var old in keep) stack.Push(old);
        }
        stack.Push(edits);
    }
    /// <summary>
    /// The top batch is peeked and popped only after it is undone, so a refused undo stays
    /// available for another try.
    /// </summary>
    private bool UndoPartBuilding(int local)
    {
        var stack = _partUndo[local - 1];
        if (stack == null || !stack.TryPeek(out var batch))
        {
            LastCraft="Nog geen onderdeelbouw om ongedaan te maken.";
            return false;
        }
        if (batch.Length==1 && IsTownUndo(batch[0]))
        {
            // Town entries store TownUndoBase plus a key that packs the building above bit 24 and
            // the instance in the low 24 bits. A value of (3 << 24) | 5 restores building 3,
            // instance 5.
            long value=batch[0].Id-TownUndoBase;
            World.RestoreRealTownPart((int)(value>>24),(int)(value&0xffffffL));
            stack.Pop();LastCraft="Het stuk zit weer in het gebouw.";return true;
        }
        if (batch.Length==1 && (IsTownSetUndo(batch[0]) || IsTownSetRestore(batch[0])))
        {
            bool ok=UndoTownSetAction(batch[0]);
            if(ok) stack.Pop();
            return ok;
        }
        // An edit carrying a Part records a removed part that undo will put back. That is refused
        // while a player stands where it would reappear.
        foreach (var edit in batch) if (edit.Part!=null && PartTrapsPlayer(edit.Part.Value))
        {
            LastCraft="Loop eerst naast de oude bouwplek, dan kan het onderdeel terug.";
            return false;
        }
        if (!World.PartWorld!.TryUndoBatch(batch, out string result))
        {
            // A failed batch is dropped only when every edit is a placement whose part is already
            // gone, so nothing remains to remove. Otherwise it stays on the stack.
            if (batch.All(e => e.Part == null && !World.PartWorld!.TryGet(e.Id, out _))) stack.Pop();
            LastCraft=result; return false;
        }
        stack.Pop(); LastCraft = result; return true;
    }
    /// <summary>
    /// Only groups that contain parts take part. An unknown current group counts as index 0. Scroll
    /// is clamped to ±20 and wrapped so negative steps work: with 5 groups, index 1 and step −3, (1
    /// − 3 + 5) % 5 = 3. A category scroll lands on the new group's first part. A part scroll moves
    /// within the current group.
    /// </summary>
    private void CycleBrickPart(int local, int scroll, bool category)
    {
        var current = GetPartSelection(local);
        var groups = BrickPartCatalog.BuildGroups.Where(group => group.Parts.Count > 0).ToArray();
        if (groups.Length == 0) return;
        int groupIndex = Math.Max(0, Array.FindIndex(groups, group => group.Id == BrickPartCatalog.BuildGroupForPart(current.PartId).Id));
        int steps = Math.Clamp(scroll, -20, 20);
        if (category) groupIndex = (groupIndex + steps % groups.Length + groups.Length) % groups.Length;
        var parts = groups[groupIndex].Parts;
        int partIndex = parts.ToList().FindIndex(p => p.PartId == current.PartId);
        partIndex = category ? 0 : (Math.Max(0, partIndex) + steps % parts.Count + parts.Count) % parts.Count;
        var next = parts[partIndex];
        SelectBrickPart(local, next.PartId,
            next.SupportsColour(current.Colour) ? current.Colour : next.AllowedColours[0].LegoColourId,
            current.QuarterTurns);
    }
    /// <summary>
    /// Prefab colours cannot be cycled. A current colour missing from the allowed list counts as
    /// index 0, and the step wraps as in CycleBrickPart.
    /// </summary>
    private void CycleBrickPartColour(int local, int scroll)
    {
        if (!string.IsNullOrEmpty(SelectedBrickPrefab(local).Id))
        {
            LastCraft = "Dit bouwmodel heeft vaste kleuren. Kies een los onderdeel om de kleur te wisselen.";
            return;
        }
        var current = GetPartSelection(local);
        var colours = BrickPartCatalog.GetPart(current.PartId).AllowedColours;
        if (colours.Count == 0) return;
        int index = colours.ToList().FindIndex(c => c.LegoColourId == current.Colour);
        int start = Math.Max(0, index), steps = Math.Clamp(scroll, -20, 20);
        index = (start + steps % colours.Count + colours.Count) % colours.Count;
        SetBrickPartColour(local, colours[index].LegoColourId);
    }
    public bool CanAcceptPartToolInput(int local = 1)
        => World.PartWorld != null && local is >= 1 and <= 4 && IsLocalPlayerActive(local)
        && _partToolCooldown[local - 1] <= 0 && (!LanClientActive || _partEditorInputs[local - 1].Sequence <= _partEditorRepliesReceived[local - 1]);
    private void HandleBrickPartBuilding(int local, ref FrameInput input, float dt, bool lookAlreadyApplied = false)
    {
        if (World.PartWorld == null || local < 1 || local > 4 || !IsLocalPlayerActive(local)) return;
        // While mounted, or with a non-legacy planetary actor, building is blocked. This early
        // return skips the input clearing at the end, leaving only Place reset.
        if (Planetary != null && (Planetary.Actor(local).Mounted || !Planetary.Actor(local).IsLegacyCompatible))
        {
            if (input.Place) LastCraft = "Bouw echte onderdelen in je lokale maan- of Marswerkplek bij de eerste landing (64 × 64 meter).";
            input.Place = false;
            return;
        }
        // This lazily resets all four slots the first time any player builds.
        if (_partIds[local - 1] == null) InitializeBrickPartEditor();
        // Every tool action has the same cadence, including undo, so a held
        // key does not repeat on every simulated frame.
        _partToolCooldown[local - 1] = Math.Max(0, _partToolCooldown[local - 1] - Math.Clamp(float.IsFinite(dt) ? dt : 0, 0, .25f));
        if (!AnyOverlayOpen) // the picker owns the wheel while it is open
        {
            if (input.HotbarScroll != 0) CycleBrickPart(local, input.HotbarScroll, false);
            if (input.HotbarCategoryScroll != 0) CycleBrickPart(local, input.HotbarCategoryScroll, true);
            if (input.HotbarColourScroll != 0) CycleBrickPartColour(local, input.HotbarColourScroll);
            // Key n selects slot n − 1 of the same nine-part window that GetVisiblePartChoices
            // builds. Keys past the window's end do nothing.
            if (input.HotbarNumberKey is >= 1 and <= 9)
            {
                var choices = GetVisiblePartChoices(local);
                int slot = input.HotbarNumberKey - 1;
                if (slot < choices.Count) { var c = choices[slot]; SelectBrickPart(local, c.PartId, c.Colour, c.QuarterTurns); }
            }
            if (input.BuildRotate) RotateBrickPart(local);
            // In a vehicle, figure car, ride or seat, no look, aim or tool action runs here.
            // Hotbar changes above still apply.
            if (LocalVehicleIndex(local) >= 0) {} else if (FigureCarForLocal(local) >= 0) {} else if (IsThemeParkRider(local)) {} else if (IsLocalPlayerSeated(local)) {} else
        {
            var cam = LocalCamera(local); if (!lookAlreadyApplied) cam.AddLook(input.LookYaw, input.LookPitch);
            // Raycasts run only when an action needs them, and town aim is never needed for Pick.
            var aim = input.Place || input.Break || input.Pick ? PartAim(local) : default;
            var realTownAim = input.Place || input.Break ? TownAim(local) : default;
            // Carried cake, cake and fruit handling may consume Place before any brick is built.
            if (input.Place)
            {
                RayHit blockAim = VoxelRay.Cast(World, cam.Eye, cam.Forward, Reach);
                if (HasCarriedCake(local) && aim.Hit && !CakeEating.IsEdible(blockAim.Block))
                {
                    var support = World.PartWorld.TryGet(aim.PartId, out var landedOn) ? landedOn : default;
                    // Cake lands only on an upward face of a part. The block height is the part's
                    // top minus a tiny epsilon, rounded up, so a top at exactly 2.0 gives 2.
                    if (support.Id != 0 && aim.Normal.Y > .45f)
                        TryPlaceCarriedCake((int)MathF.Floor(aim.Point.X), (int)MathF.Ceiling(support.ModelOrigin.Y + (float)support.Definition.BodyHeightWorld - 0.0001f), (int)MathF.Floor(aim.Point.Z), local);
                    else LastCraft = "Richt bovenop een vrije tafel of ondergrond. Je houdt de taart vast.";
                    input.Place = false;
                }
                else if (HandleCakeCarryPlace(blockAim, local, input.Sprint || input.Crouch) || HandleCakePlace(blockAim, local) || HandleFruitPlace(blockAim, local)) input.Place = false;
            }
            // Picking copies the aimed part's id, colour and turns into the selection through
            // SelectBrickPart's checks.
            if (input.Pick && aim.Hit && World.PartWorld.TryGet(aim.PartId, out var chosen))
                SelectBrickPart(local, chosen.PartId, chosen.Colour, chosen.QuarterTurns);
            if (EmptyHandsForLocal(local)) input.Place = false;
            bool actionReady = CanAcceptPartToolInput(local);
            // Priority is undo, then breaking a town piece, then breaking a part, then placing. At
            // most one runs per frame, and each starts the 0.18 s cooldown.
            if (input.BuildUndo && actionReady)
            {
                // LAN requests use kind 3 for undo, 2 for break and 1 for place.
                if (LanClientActive) QueuePartEditorRequest(local, 3, default, 0, cam);
                else UndoPartBuilding(local);
                _partToolCooldown[local - 1] = 0.18f;
            }
            else if (input.Break && realTownAim.Hit && actionReady)
            {
                if (LanClientActive)
                    LastCraft = "Samen op het netwerk kun je de huizen van de stad nog niet slopen.";
                else if(input.Crouch && World.IsPlacedTownSetBuilding(realTownAim.Building))TakeAwayPlacedTownSet(local,realTownAim.Building);
                else if (World.IsRealTownGroundPlate(realTownAim.Building, realTownAim.Instance))
                    LastCraft = "Dit is de bouwplaat onder het huis: die blijft liggen.";
                else if (World.RemoveRealTownPart(realTownAim.Building, realTownAim.Instance))
                {
                    // The stored Id is decoded back into building and instance by
                    // UndoPartBuilding.
                    PushPartUndo(local, new BrickPartEdit(TownUndoBase + World.TownPartKey(realTownAim.Building, realTownAim.Instance), null));
                    BreakCount++; LastCraft = "Stukje uit het gebouw gehaald · Ctrl+Z: terugzetten";
                }
                _partToolCooldown[local - 1] = 0.18f;
            }
            else if (input.Break && aim.Hit && actionReady)
            {
                if (LanClientActive) QueuePartEditorRequest(local, 2, default, aim.PartId, cam);
                else if (World.PartWorld.TryRemove(aim.PartId, out var removed))
                {
                    // The removed part is kept in the entry so undo can place it again.
                    PushPartUndo(local, new BrickPartEdit(removed.Id, removed));
                    BreakCount++; LastCraft = removed.Definition.Name + " weggehaald · Ctrl+Z: ongedaan";
                }
                else if (World.PartsTerrainSource?.IsLandscapePart(aim.PartId) == true) LastCraft = "Dit is je landschap. Verander het met Bouwen.";
                else if (aim.PartId < 0) LastCraft = "Dit is de onderste laag van de ondergrond: dieper graven kan hier niet.";
                _partToolCooldown[local - 1] = 0.18f;
            }
            else if (input.Place && actionReady)
            {
                // A selected town set outranks a prefab, and both outrank the loose part.
                var selectedTownSet = SelectedTownSet(local);
                if (selectedTownSet.Model != null) { TryPlaceTownSet(local, out _); _partToolCooldown[local - 1] = 0.18f; }
                // A selected building model outranks a loose part.
                else if (!string.IsNullOrEmpty(SelectedBrickPrefab(local).Id)) { TryPlaceBrickPrefab(local, out _); _partToolCooldown[local - 1] = 0.18f; }
            else
            {
                var s = GetPartSelection(local);
                // A building hit from TownAim is used when present, otherwise the part hit.
                var target = realTownAim.Hit ? TownTarget(s, realTownAim) : PartTarget(local, aim);
                if (!target.Valid) LastCraft = target.Reason;
                else if (LanClientActive)
                {
                    // No local undo entry is pushed on the network path.
                    QueuePartEditorRequest(local, 1, new BrickPartPlacement(0, s.PartId, s.Colour,
                        target.StudX, target.PlateY, target.StudZ, target.QuarterTurns, target.SubPlateY), target.HitPartId, cam);
                }
                else if (World.PartWorld.TryPlace(s.PartId, s.Colour, target.StudX, target.PlateY,
                    target.StudZ, target.QuarterTurns, out var placed, out string result,
                    recordUndo: true, subPlateY: target.SubPlateY))
                {
                    // An entry with a null Part means undo removes the part with this id.
                    PushPartUndo(local, new BrickPartEdit(placed.Id, null));
                    PlaceCount++;
                    RecordLocalBuildContestPart(local, placed);
                    LastCraft = placed.Definition.Name + " geplaatst · F3 draaien · Ctrl+Z ongedaan";
                }
                else LastCraft = result;
                _partToolCooldown[local - 1] = 0.18f;
            }
            }
        }
        }
        // Consumed build and hotbar fields are reset so later readers of this input see no pending
        // build action, and HotbarSet becomes −1.
        input.HotbarScroll = input.HotbarCategoryScroll = input.HotbarColourScroll = input.HotbarNumberKey = 0;
        input.HotbarSet = -1;
        input.Place = input.Break = input.Pick = input.BuildRotate = false;
        input.BuildUndo = input.Paint = input.QuickBuildHouse = false;
    }
    /// <summary>
    /// Default is returned when no prefab id is stored or the catalogue does not know it. Odd turns
    /// swap width and depth, as for loose parts.
    /// </summary>
    public BrickPartPrefabSelection SelectedBrickPrefab(int local=1)
    {
        BrickPartPrefabDefinition d;
        if(local<1||local>4||(d=BrickPartPrefabCatalog.Find(_brickPrefabIds[local-1]))==null)return default;
        int t=_brickPrefabTurns[local-1];
        return new(d.Id,d.Name,t,(t&1)==0?d.WidthStuds:d.DepthStuds,(t&1)==0?d.DepthStuds:d.WidthStuds,d.HeightPlates,d.PartCount);
    }
    /// <summary>
    /// The loose-part choice is left as it is, so clearing the prefab later returns to that part.
    /// The cached prefab data and any town set are dropped.
    /// </summary>
    public bool SelectBrickPrefab(int local,string id,int quarterTurns=0)
    {
        if(World.PartWorld==null||local<1||local>4||!IsLocalPlayerActive(local)||quarterTurns is <0or>3||BrickPartPrefabCatalog.Find(id)==null)return false;
        _brickPrefabIds[local-1]=id;_brickPrefabTurns[local-1]=quarterTurns;
        _brickPrefabCaches[local-1]=null;
        _townSetIds[local-1] = null;
        ClearCraftedHand();
        ResumeBuilding(local);
        LastCraft="Bouwmodel: "+BrickPartPrefabCatalog.Find(id).Name+" · richt op een vlakke bouwplek · F3 draaien · Ctrl+Z ongedaan";
        return true;
    }
    /// <summary>
    /// Clears this slot's prefab, its cache and its town set. Out-of-range locals are ignored, and
    /// the loose part stays selected.
    /// </summary>
    public void ClearBrickPrefabSelection(int local=1){if(local>=1&&local<=4){_brickPrefabIds[local-1]=null;_brickPrefabCaches[local-1]=null;
            _townSetIds[local-1] = null;}}
}
