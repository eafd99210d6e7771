using System;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>When set, player one's camera eye sits this far from the player's own eye.</summary>
    public Vector3? DebugCameraEye { get; set; }

    /// <summary>When set, player one's camera eye sits at this world point; it wins over DebugCameraEye.</summary>
    public Vector3? DebugCameraEyeAbsolute { get; set; }

    /// <summary>When set, player one's camera looks along this direction.</summary>
    public Vector3? DebugCameraLook { get; set; }

    /// <summary>
    /// Puts player one's camera at the observer eye and direction set above. It runs after the
    /// frame's own camera work, so the observer view is what the frame shows.
    /// </summary>
    private void ApplyDebugCamera()
    {
        if (DebugCameraEyeAbsolute is { } eye) Camera.Eye = eye;
        else if (DebugCameraEye is { } offset) Camera.Eye = Player.Eye + offset;
        if (DebugCameraLook is { } look && look.LengthSquared() > 1e-8f)
        {
            Camera.Yaw = MathF.Atan2(look.X, look.Z);
            Camera.Pitch = MathF.Atan2(look.Y, new Vector2(look.X, look.Z).Length());
        }
    }
}
