/*
 * Keeps one smoothing track per remote player slot. SetTargets replaces the set of target
 * snapshots, and Update, called once per frame, eases each displayed pose toward its target and
 * returns the results sorted by slot. Seated players, sitting changes and jumps over 24 units snap
 * instead of easing.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace ValteTor.Core;

public sealed class RemotePlayerSmoother
{
    private sealed class Track
    {
        public NetRemotePlayer Current;
        public NetRemotePlayer Target;
    }

    private const float PositionResponseSeconds = 0.075f;
    private const float RotationResponseSeconds = 0.055f;
    private const float TeleportDistance = 24f;

    private readonly Dictionary<int, Track> _tracks = new();
    private readonly HashSet<int> _seen = new();
    private readonly List<int> _remove = new();
    private readonly List<NetRemotePlayer> _output = new();

    public int Count => _tracks.Count;

    /// <summary>
    /// Skips slots of 0 or below, any player whose slot or peer slot equals excludedSlot, and
    /// repeated slots, where the first one wins. A new slot starts with Current equal to Target, so
    /// it appears without easing. Slots absent from this call are dropped; they are collected first
    /// because the dictionary cannot change while it is being enumerated.
    /// </summary>
    public void SetTargets(IReadOnlyList<NetRemotePlayer> players, int excludedSlot = -1)
    {
        _seen.Clear();
        if (players is not null)
            for (int i = 0; i < players.Count; i++)
            {
                var player = players[i];
                if (player.Slot <= 0 || player.Slot == excludedSlot ||
                    player.PeerSlot == excludedSlot || !_seen.Add(player.Slot))
                    continue;
                if (_tracks.TryGetValue(player.Slot, out var track))
                    track.Target = player;
                else _tracks[player.Slot] = new Track { Current = player, Target = player };
            }
        _remove.Clear();
        foreach (var pair in _tracks)
            if (!_seen.Contains(pair.Key))
                _remove.Add(pair.Key);
        for (int i = 0; i < _remove.Count; i++)
            _tracks.Remove(_remove[i]);
    }

    public List<NetRemotePlayer> Update(float dt)
    {
        // Clamping limits a long stall to 0.25 s. The blend 1 - exp(-dt/τ) keeps easing
        // independent of frame rate; for example, dt = 0.075 gives about 0.632 for position.
        dt = Math.Clamp(dt, 0f, 0.25f);
        float positionBlend = 1f - MathF.Exp(-dt / PositionResponseSeconds);
        float rotationBlend = 1f - MathF.Exp(-dt / RotationResponseSeconds);
        const float maxDistanceSquared = TeleportDistance * TeleportDistance;
        _output.Clear();
        foreach (var pair in _tracks)
        {
            var track = pair.Value;
            // Starting from Target keeps every non-pose field current, and only Pos, Yaw and Pitch
            // are smoothed below.
            var displayed = track.Target;
            if (track.Current.Sitting != track.Target.Sitting ||
                track.Target.Sitting ||
                Vector3.DistanceSquared(track.Current.Pos, track.Target.Pos) > maxDistanceSquared)
            {
                displayed.Pos = track.Target.Pos;
                displayed.Yaw = track.Target.Yaw;
                displayed.Pitch = track.Target.Pitch;
            }
            else
            {
                displayed.Pos = Vector3.Lerp(track.Current.Pos, track.Target.Pos, positionBlend);
                displayed.Yaw = LerpAngle(track.Current.Yaw, track.Target.Yaw, rotationBlend);
                displayed.Pitch = track.Current.Pitch +
                    (track.Target.Pitch - track.Current.Pitch) * rotationBlend;
            }
            track.Current = displayed;
            _output.Add(displayed);
        }
        // The same list is returned every time and cleared on the next call, so callers must copy
        // anything they want to keep.
        _output.Sort((a, b) => a.Slot.CompareTo(b.Slot));
        return _output;
    }

    public void Clear()
    {
        _tracks.Clear();
        _seen.Clear();
        _remove.Clear();
        _output.Clear();
    }

    private static float LerpAngle(float from, float to, float amount)
    {
        // IEEERemainder wraps the difference into [-π, π], so going from 3.0 to -3.0 gives a delta
        // of about 0.283 and turns across the wrap instead of back through zero.
        float delta = MathF.IEEERemainder(to - from, MathF.PI * 2f);
        return from + delta * amount;
    }
}
