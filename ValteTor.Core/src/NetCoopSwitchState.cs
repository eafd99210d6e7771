using System.Collections.Generic;
using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// Complete authoritative mini-game state. Pads hold an orange/blue plate pair per
/// activity; `Stage` runs from 0 to 3, and a won round ends on stage 3.
/// </summary>
public sealed class NetCoopSwitchState
{
    public int RoundId;
    public int Stage;
    public int Participants;
    public bool Active;
    public bool Won;
    public bool Waiting;
    public bool OrangeOccupied;
    public bool BlueOccupied;
    public float Hold;
    public float FinishHold;
    public float Timer;
    public Vector3 Finish;
    public readonly List<Vector3> Pads = new(6);

    public bool IsValid()
    {
        // Any single broken rule rejects the whole state. A won round is inactive and on stage 3,
        // and an active round needs a nonzero round id.
        if (RoundId < 0 ||
            (Stage is < 0 or > 3) || Participants is < 0 or > 260 ||
            (Active && (RoundId == 0 || Won)) || (Won && (Stage != 3 || Active)) ||
            !float.IsFinite(Hold) || Hold is < 0f or > 3f ||
            !float.IsFinite(FinishHold) || FinishHold is < 0f or > 1f ||
            !float.IsFinite(Timer) || Timer is < 0f or > 180f ||
            // A zero-length list is the compact reset encoding; otherwise every plate
            // must be present.
            (Pads.Count != 0 && Pads.Count != 6) ||
            (Active || Won) && Pads.Count != 6 ||
            // A waiting round is active with fewer than two participants and carries
            // no progress or occupancy.
            (Waiting && (!Active || Participants >= 2 || Hold != 0 || FinishHold != 0 || OrangeOccupied || BlueOccupied)) ||
            // An active round waits exactly when it has fewer than two participants.
            (Active && (Participants < 2) != Waiting) ||
            (Stage >= 3 ? Hold != 0 : FinishHold != 0) ||
            !ValidPosition(Finish))
        {
            return false;
        }

        // Pads are only checked once the scalar rules pass, so an empty reset list skips both
        // loops below.
        foreach(var p in Pads) if(!ValidPosition(p)) return false;
        // Every activity's orange/blue plates must remain genuinely separate.
        for (int activity = 0; activity < Pads.Count / 2; activity++)
        {
            // Squared distance 36 means plates closer than 6 units apart, for example 5 units
            // gives 25 and is rejected.
            if (Vector3.DistanceSquared(Pads[activity * 2], Pads[activity * 2 + 1]) < 36f)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Upper bounds are exclusive, so X of exactly 16384 or Y of exactly 600 is rejected; NaN and
    /// infinity fail the finite checks first.
    /// </summary>
    private static bool ValidPosition(Vector3 position) =>
        float.IsFinite(position.X) && float.IsFinite(position.Y) && float.IsFinite(position.Z) &&
        position.X is >= 0 and < 16384 && position.Z is >= 0 and < 16384 &&
        position.Y is >= 0 and < 600;
}
