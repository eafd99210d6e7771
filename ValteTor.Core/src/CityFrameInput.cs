namespace ValteTor.Core;

/// <summary>
/// Frame-local input values used by the city camera state.
/// </summary>
public readonly record struct CityFrameInput(
    float? ZoomTarget,
    float ZoomDelta,
    float PanRight,
    float PanForward,
    float Orbit,
    float Tilt,
    bool HasPointer,
    float PointerX,
    float PointerY,
    float PointerAspect,
    float PointerFov,
    bool Tap,
    bool StrokeHeld,
    bool PointerUp,
    bool HasZoomAt = false,
    float ZoomAtX = 0f,
    float ZoomAtY = 0f,
    float ZoomAtAspect = 1f,
    float ZoomAtFov = 70f);
