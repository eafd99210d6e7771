/*
 * Lets local split-screen players ride tamed pets: it finds a mountable pet nearby, builds the
 * prompt hint, drives the ridden pet each frame and handles getting off. Per-slot state lives in
 * _localPetMounts and _petMountReturnPositions, indexed 1 to 4; for slot 1, MountedIndex and
 * _primaryPetIndex mirror the mount and are reset or set wherever that mount changes.
 * HandleLocalPetMountFrame processes mount toggles for slots 2 to 4 and then calls
 * UpdateLocalPetRide, which moves the pet by throttle, pins the player's eye 1.2 above it, and
 * refreshes that slot's camera and target.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Ends the mount for slot 1 to 4 with no condition and places the player at a figure-car
    /// dismount spot if one is found, else at the stored return position if it is safe to stand on,
    /// else at Gen.Spawn(). Slot 1 with no stored pet falls back to Entities[MountedIndex], and
    /// out-of-range slots are ignored.
    /// </summary>
    public void ClearLocalPetMount(int slot)
    {
        if (slot < 1 || slot > 4) return;
        var pet = _localPetMounts[slot];
        if (slot == 1 && pet == null && MountedIndex >= 0 && MountedIndex < Entities.Count)
            pet = Entities[MountedIndex];
        _localPetMounts[slot] = null;
        // The slot 1 indices are reset before the null check, so that state is cleared even when
        // there is no pet.
        if (slot == 1) MountedIndex = _primaryPetIndex = -1;
        if (pet == null) return;
        pet.Moving = false;
        Vector3 stand = TryFigureCarDismountSpot(pet, out var vehicleSpot) ? vehicleSpot :
            (IsSafeStandingPosition(_petMountReturnPositions[slot]) ? _petMountReturnPositions[slot] : Gen.Spawn());
        var pl = PlayerByIndex(slot);
        pl.ClearSeatedPose();
        pl.Position = stand;
        pl.Velocity = Vector3.Zero;
        pl.Flying = false;
        SetLocalPetCamera(slot, pl.Eye);
    }

    /// <summary>Bereden vriendje veilig laten landen · spelers en huizen worden niet verplaatst.</summary>
    private bool TryDismountLocalPet(int slot)
    {
        // Unlike ClearLocalPetMount, this refuses when there is no dismount spot and leaves the
        // player mounted, returning false; with no pet it clears the slot and reports success.
        var pet = GetLocalPetMount(slot);
        if (pet == null) { ClearLocalPetMount(slot); return true; }
        if (!TryFigureCarDismountSpot(pet, out var spot))
        {
            LastCraft = "Geen vrije plek om af te stappen · rijd eerst naar een open plek";
            return false;
        }
        _localPetMounts[slot] = null;
        if (slot == 1) MountedIndex = _primaryPetIndex = -1;
        pet.Moving = false;
        var pl = PlayerByIndex(slot);
        pl.ClearSeatedPose();
        pl.Position = spot;
        pl.Velocity = Vector3.Zero;
        pl.Flying = false;
        SetLocalPetCamera(slot, pl.Eye);
        LastCraft = "🐾 Veilig afgestapt";
        return true;
    }

    /// <summary>
    /// Returns the index of the nearest tamed, non-flying, non-swimming pet not occupied for this
    /// slot, within 4 m in 3D (squared 16), with a clear sight line and room for the rider's body
    /// 1.2 above it; returns -1 if none qualifies.
    /// </summary>
    private int NearbyLocalPet(int slot)
    {
        var p = PlayerByIndex(slot).Position;
        int best = -1;
        float bd = 16f;
        for (int i = 0; i < Entities.Count; i++)
        {
            var e = Entities[i];
            if (!e.Tamed || e.Model.Behavior == Behavior.Fly || e.Model.Behavior == Behavior.Swim) continue;
            if (PetOccupied(e, slot)) continue;
            float d = Vector3.DistanceSquared(e.Pos, p);
            if (d < bd && FigureSightLineClear(p, e) &&
                PlayerBodyIsClear(e.Pos + Vector3.UnitY * 1.2f))
            { best = i; bd = d; }
        }
        return best;
    }

    /// <summary>Dierenvriend-hint voor lokale SplitScreen-spelers.</summary>
    public string LocalPetInteractionHint(int slot = 1)
    {
        // An empty string means no hint; LAN clients and inactive slots never get one.
        if (slot < 1 || slot > 4 || !IsLocalPlayerActive(slot) || LanClientActive) return "";
        var mount = GetLocalPetMount(slot);
        if (mount != null)
            return $"🐾 {mount.Model.Name} · vooruit/achteruit: rijden · {SplitControls.InteractKeyFor(slot)}: afstappen";
        // Any vehicle, seat or ride option suppresses the pet hint, matching the conditions
        // HandleLocalPetMountFrame checks before mounting.
        if (LocalVehicleIndex(slot) >= 0 || FigureCarForLocal(slot) >= 0 || IsLocalPlayerSeated(slot) ||
            IsThemeParkRider(slot) || CanMountThemeParkRide(slot) ||
            NearestBoardableVehicle(PlayerByIndex(slot).Position, out _) >= 0 || NearbyBoardableFigureCar(slot) >= 0) return "";
        int i = NearbyLocalPet(slot);
        if (i >= 0)
            return $"🐾 {SplitControls.InteractKeyFor(slot)}: rijden op je {Entities[i].Model.Name}";
        // This is reached only when no free pet is close, and it tells the player that a nearby
        // pet is already taken.
        foreach (var e in Entities)
            if (e.Tamed && Vector3.DistanceSquared(e.Pos, PlayerByIndex(slot).Position) < 16f && PetOccupied(e, slot))
                return $"🐾 {e.Model.Name} wordt al bereden · zoek een ander vriendje";
        return "";
    }

    /// <summary>Spelers 2-4 rijden op een getemd vriendje.</summary>
    private bool HandleLocalPetMountFrame(int slot, ref FrameInput input, float dt)
    {
        // Slot 1 is not handled here; this returns false for it.
        if (slot < 2 || slot > 4) return false;
        if (!IsLocalPlayerActive(slot) || LanClientActive) return false;
        // A theme park ride takes the toggle before any pet does.
        if (IsThemeParkRider(slot) || (input.MountToggle && CanMountThemeParkRide(slot))) return false;

        bool mounted = IsLocalPetMounted(slot);
        // WarpHome force-clears the mount, with no check for a free spot.
        if (input.WarpHome) { ClearLocalPetMount(slot); return false; }
        // The toggle is consumed so later handlers in the frame ignore it, and the result reports
        // whether the player is still mounted, since dismounting can fail.
        if (input.MountToggle && mounted) { TryDismountLocalPet(slot); input.MountToggle = false; return IsLocalPetMounted(slot); }
        if (!mounted && input.MountToggle && LocalVehicleIndex(slot) < 0 && FigureCarForLocal(slot) < 0 && !IsLocalPlayerSeated(slot) &&
            NearestBoardableVehicle(PlayerByIndex(slot).Position, out _) < 0 &&
            NearbyBoardableFigureCar(slot) < 0)
        {
            int pi = NearbyLocalPet(slot);
            if (pi >= 0)
            {
                BindLocalPetMount(slot, Entities[pi]);
                input.MountToggle = false;
            }
        }

        // This runs even when nothing is mounted, and then returns false.
        return UpdateLocalPetRide(slot, in input, dt, addLook: true);
    }

    private bool UpdateLocalPetRide(int slot, in FrameInput input, float dt, bool addLook = false)
    {
        var pet = GetLocalPetMount(slot);
        if (pet == null)
        {
            // Leftover state is cleared when the bound pet is gone.
            if (_localPetMounts[slot] != null || (slot == 1 && MountedIndex >= 0)) ClearLocalPetMount(slot);
            return false;
        }

        if (slot == 1)
        {
            _localPetMounts[1] = pet;
            // The slot 1 mirrors follow the pet's current index in Entities.
            MountedIndex = _primaryPetIndex = Entities.IndexOf(pet);
        }

        var pl = PlayerByIndex(slot);
        var cam = LocalCamera(slot);
        if (addLook) cam.AddLook(input.LookYaw, input.LookPitch);
        // Non-finite dt becomes 0, and the rest is clamped to 0 to 0.05: a 0.2 lag spike is
        // treated as 0.05, so one full-throttle step moves at most 4.5 × 0.05 = 0.225.
        dt = float.IsFinite(dt) ? Math.Clamp(dt, 0f, 0.05f) : 0f;

        // andere menselijke lichamen zijn vaste hindernissen (bug 660 / 94)
        int po = 0;
        // The obstacle buffer is filled with other active local players first, then remote players
        // until the buffer is full, and po is the count passed on.
        for (int i = 1; i <= 4; i++) if (i != slot && IsLocalPlayerActive(i)) _petRideObstacles[po++] = PlayerByIndex(i).Position;
        foreach (var rp in RemotePlayers) if (po < _petRideObstacles.Length) _petRideObstacles[po++] = rp.Pos;
        pet.SetPlayerObstacles(_petRideObstacles, po, false);

        // The position, yaw and phase are snapshotted so a move that leaves no room for the rider
        // can be rolled back.
        Vector3 safePos = pet.Pos;
        float safeYaw = pet.Yaw;
        float safePhase = pet.Phase;
        float throttle = float.IsFinite(input.MoveF) ? Math.Clamp(input.MoveF, -1f, 1f) : 0f;
        pet.Moving = throttle != 0f && pet.Model.Behavior != Behavior.Fly && pet.Model.Behavior != Behavior.Swim &&
                     pet.TryMoveOnDryGround(World, cam.FlatForward * (4.5f * throttle * dt),
                                            2f, 4f, false, false);
        var mountedEye = pet.Pos + Vector3.UnitY * 1.2f;
        // If the rider's body would not fit at the new spot, the pet returns to the snapshot and
        // stops; the phase is then advanced from safePhase.
        if (!PlayerBodyIsClear(mountedEye))
        {
            pet.Pos = safePos;
            pet.Yaw = safeYaw;
            pet.Moving = false;
            mountedEye = safePos + Vector3.UnitY * 1.2f;
        }
        if (pet.Moving) pet.Phase += dt * 9f * pet.PhaseSpeed;
        pet.AdvanceGroundWalkingPhase(World, safePos, safePhase, dt);
        pet.FollowTarget = pet.Pos;
        pl.ClearSeatedPose();
        pl.Position = mountedEye;
        pl.Velocity = Vector3.Zero;
        pl.Swimming = pl.Flying = false;
        cam.Eye = pl.Eye;
        // The target ray is recast from the new eye so block targeting follows the moving pet.
        var hit = VoxelRay.Cast(World, cam.Eye, cam.Forward, Reach);
        switch (slot)
        {
            case 1: Camera = cam; Target = hit; break;
            case 2: Camera2 = cam; Target2 = hit; break;
            case 3: Camera3 = cam; Target3 = hit; break;
            case 4: Camera4 = cam; Target4 = hit; break;
        }
        return true;
    }

    private void SetLocalPetCamera(int slot, Vector3 eye)
    {
        switch (slot)
        {
            case 1: Camera.Eye = eye; break;
            case 2: Camera2.Eye = eye; break;
            case 3: Camera3.Eye = eye; break;
            case 4: Camera4.Eye = eye; break;
        }
    }
}
