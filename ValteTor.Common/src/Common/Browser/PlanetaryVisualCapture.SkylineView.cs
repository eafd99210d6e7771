using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Common.Browser;

public sealed partial class PlanetaryVisualCapture
{
    /// <summary>
    /// The view that one authored-skyline pass works in (see CaptureAuthoredSkyline): the capture,
    /// the eye in original space and its forward, the view cone, the regions that must show and
    /// those waiting for compaction, the byte budget, and the viewer being served.
    /// </summary>
    private sealed partial class SkylineView
    {
        public PlanetaryVisualCapture capture;
        public Vector3 original;
        public Vector3 forward;
        public float cone;
        public HashSet<(int X, int Z)> mandatory;
        public HashSet<(int X, int Z)> compact;
        public long workingBudget;
        public int local;
        public Viewer viewer;
        public SpaceBody body;
        public Simulation sim;
        public BrickPartWorld parts;
    }
}
