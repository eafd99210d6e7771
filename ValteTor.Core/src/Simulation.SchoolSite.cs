using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>The school site a story prefers as its workplace; null when it has none.</summary>
    public Vector3? PreferredSchoolSite { get; set; }
}
