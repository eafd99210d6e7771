/*
 * Holds a particle's position, velocity, life, size, tile and lift. Both constructors start Life
 * equal to MaxLife and clear Flat, and the shorter one uses lift 0.
 */
using System.Numerics;

namespace ValteTor.Core
{
    // ---------- particles ----------
    public struct ParticleP
    {
        public Vector3 Pos, Vel;
        public float Life, MaxLife, Size;
        public Tile Tile;
        public float Lift;
        public ParticleP(Vector3 p, Vector3 v, float life, float size, Tile t) : this(p, v, life, size, t, 0f) { }
        public ParticleP(Vector3 p, Vector3 v, float life, float size, Tile t, float lift)
        { Pos = p; Vel = v; Life = MaxLife = life; Size = size; Tile = t; Lift = lift; Flat = false; }

        public bool Flat;
    }
}
