/*
 * Groups a simulation, a separate observer camera, the renderer with its surface, a start
 * position, and captured frames, each with its file, pixels, screen point and flip value.
 */
using System.Numerics;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct FlipRig
    {
        public Simulation sim;
        public Camera observer;
        public WorldRenderer renderer;
        public OffscreenSurface surface;
        public List<(string File, byte[] Pixels, Vector2 Screen, float Flip)> frames;
        public Vector3 start;
    }
}
