using System;
using System.Collections.Generic;
using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Render;

/// <summary>
/// Sky and cloud geometry shared by the Windows renderer and the browser capture. Everything is
/// written as quads: into a vertex list (two triangles per quad, ready to draw) and/or into a
/// float list with the 15-float quad stride (two half-extents, an offset added to one corner, the
/// centre, the tile, the light and the local light). Sky quads sit around the camera eye; cloud
/// quads sit in world space.
/// </summary>
public sealed class SceneSkyGeometry
{
    const float SkyDistance = 400f;
    const int StarCount = 180;
    const float CloudCell = 64f;
    const float CloudDrift = 1.2f;
    const float NearCloudRange = 420f;
    const int FlockSize = 7;

    readonly TextureAtlas _atlas;
    readonly Vector3[] _stars = new Vector3[StarCount];
    readonly Dictionary<SpaceBody, SpaceDestinationSurface> _destinations = new();

    public SceneSkyGeometry(TextureAtlas atlas)
    {
        _atlas = atlas ?? throw new ArgumentNullException(nameof(atlas));
        // Stars keep fixed directions on the upper dome, spread by a fixed hash so every frame
        // and every renderer sees the same sky.
        for (int i = 0; i < StarCount; i++)
        {
            float azimuth = Hash(i, 11) * MathF.Tau;
            float height = 0.08f + Hash(i, 23) * 0.92f;
            float flat = MathF.Sqrt(1f - height * height);
            _stars[i] = new Vector3(MathF.Cos(azimuth) * flat, height, MathF.Sin(azimuth) * flat);
        }
    }

    /// <summary>Animation clock for twinkling, meteors, cloud drift and the bird flock.</summary>
    public float TimeSeconds { get; set; }
    /// <summary>Draw the destination bodies (moon and Mars regions) as globes in the sky.</summary>
    public bool ShowPlanarDestinations { get; set; } = true;
    /// <summary>Draw clouds beyond the near range, out to the far plane.</summary>
    public bool FarClouds { get; set; } = true;
    /// <summary>Body and altitude to judge the sky by when the camera is not the simulation's.</summary>
    public SpaceBody? BodyOverride { get; set; }
    public float? AltitudeOverride { get; set; }
    /// <summary>View axes for facing quads when the camera frame is not the simulation's.</summary>
    public Vector3? ForwardOverride { get; set; }
    public Vector3? RightOverride { get; set; }
    /// <summary>Direction of the meteor crossing the sky in the last EmitSky, or zero.</summary>
    public Vector3 MeteorDirection { get; private set; }
    public int LastFarCloudQuads { get; private set; }
    public int LastFlockBirds { get; private set; }
    public Vector3 LastFlockPos { get; private set; }

    /// <summary>
    /// Sunset and moon pillars first, then the moon, the stars, a passing meteor and the
    /// destination globes. Returns how many leading vertices (or quads, when only quads are
    /// written) are pillars, which are drawn with linear filtering.
    /// </summary>
    public int EmitSky(Simulation sim, Camera cam, List<Vertex>? vertices, List<float>? quads = null)
    {
        ArgumentNullException.ThrowIfNull(sim);
        MeteorDirection = Vector3.Zero;
        var atmosphere = SceneAtmosphere.Capture(sim, BodyOverride, AltitudeOverride);
        SpaceBody body = BodyOverride ?? sim.World.SpaceBodyAt(cam.Eye.X, cam.Eye.Z);
        Axes(cam, out Vector3 right, out Vector3 up);
        Vector3 eye = cam.Eye;
        int startVertices = vertices?.Count ?? 0, startQuads = quads?.Count ?? 0;

        // Pillars: a tall soft glow standing on the horizon below a low sun, and a paler one
        // below a low moon, only where there is air to scatter the light.
        bool air = body == SpaceBody.Earth && atmosphere.Space < 0.5f && !atmosphere.Submerged;
        if (air)
        {
            Pillar(atmosphere.SunDirection, 1.25f);
            Pillar(atmosphere.MoonDirection, 0.55f * atmosphere.Night);
        }
        int pillars = vertices != null ? vertices.Count - startVertices : (quads!.Count - startQuads) / RealTownPack.ShellQuadStride;

        // The moon disc shows whenever it is above the horizon at night or from space.
        float dark = MathF.Max(atmosphere.Night, atmosphere.Space);
        if (atmosphere.MoonDirection.Y > -0.05f && dark > 0.05f)
            Quad(vertices, quads, eye + atmosphere.MoonDirection * SkyDistance, right * 16f, up * 16f, Tile.Moon, 0.4f + 0.6f * dark, 1f);

        // Stars fade in with the night (always on in space or without air) and twinkle slowly.
        float starLight = body == SpaceBody.Earth ? dark : 1f;
        if (starLight > 0.02f && !atmosphere.Submerged)
            for (int i = 0; i < StarCount; i++)
            {
                float twinkle = 0.75f + 0.25f * MathF.Sin(TimeSeconds * (1.3f + Hash(i, 37)) + i);
                float size = 1.1f + Hash(i, 41) * 1.4f;
                Quad(vertices, quads, eye + _stars[i] * SkyDistance, right * size, up * size, Tile.Star, starLight * twinkle, starLight);
            }

        // One meteor every 23 seconds at night: a bright streak crossing for 1.5 seconds.
        if (starLight > 0.5f)
        {
            int meteor = (int)MathF.Floor(TimeSeconds / 23f);
            float age = TimeSeconds - meteor * 23f;
            if (age < 1.5f)
            {
                float azimuth = Hash(meteor, 53) * MathF.Tau;
                var start = Vector3.Normalize(new Vector3(MathF.Cos(azimuth), 0.55f + Hash(meteor, 59) * 0.35f, MathF.Sin(azimuth)));
                var travel = Vector3.Normalize(new Vector3(-MathF.Sin(azimuth), -0.35f, MathF.Cos(azimuth)));
                var direction = Vector3.Normalize(start + travel * (age / 1.5f) * 0.6f);
                MeteorDirection = direction;
                var along = Vector3.Normalize(travel - direction * Vector3.Dot(travel, direction));
                Quad(vertices, quads, eye + direction * SkyDistance, along * 14f, Vector3.Normalize(Vector3.Cross(along, direction)) * 0.9f,
                    Tile.Star, 1.6f, 1f);
            }
        }

        if (ShowPlanarDestinations) EmitDestinations(sim, cam, body, vertices, quads);
        return pillars;

        void Pillar(Vector3 direction, float strength)
        {
            // Only a body near the horizon stands a pillar: it grows from 0.35 above down to the
            // horizon and fades out 0.12 below it.
            float height = direction.Y;
            if (strength <= 0.01f || height > 0.35f || height < -0.12f) return;
            float fade = height >= 0 ? 1f - height / 0.35f : 1f + height / 0.12f;
            var flat = new Vector3(direction.X, 0, direction.Z);
            if (flat.LengthSquared() < 1e-6f) return;
            flat = Vector3.Normalize(flat);
            var across = Vector3.Normalize(Vector3.Cross(Vector3.UnitY, flat));
            Quad(vertices, quads, eye + flat * SkyDistance + Vector3.UnitY * SkyDistance * 0.12f,
                across * SkyDistance * 0.07f, Vector3.UnitY * SkyDistance * 0.22f, Tile.SkyZenith, strength * fade, strength * fade);
        }
    }

    /// <summary>
    /// Drifting cloud clusters on a world grid around the camera, thicker in rain and snow, out to
    /// the near range or (with far clouds) the far plane, plus a small bird flock by day.
    /// </summary>
    public void EmitClouds(Simulation sim, Camera cam, List<Vertex>? vertices, List<float>? quads = null)
    {
        ArgumentNullException.ThrowIfNull(sim);
        LastFarCloudQuads = 0;
        LastFlockBirds = 0;
        Vector3 eye = cam.Eye;
        SpaceBody body = BodyOverride ?? sim.World.SpaceBodyAt(eye.X, eye.Z);
        if (body != SpaceBody.Earth) return;
        var weather = sim.Weather.State;
        float wet = weather is Weather.Kind.Rain or Weather.Kind.Snow ? Math.Clamp(sim.Weather.Strength, 0f, 1f) : 0f;
        // Half the cells carry a cluster in fair weather, nearly all of them in full rain.
        float cover = 0.45f + 0.5f * wet;
        float light = (0.55f + 0.45f * sim.Time.DayLight()) * (1f - 0.35f * wet);
        float layer = MathF.Max(sim.World.Height + 24f, 110f);
        float range = FarClouds ? MathF.Max(NearCloudRange, MathF.Min(cam.Far, 1200f)) : MathF.Min(cam.Far, NearCloudRange);
        float drift = TimeSeconds * CloudDrift;
        int first = (int)MathF.Floor((eye.X - drift - range) / CloudCell), last = (int)MathF.Floor((eye.X - drift + range) / CloudCell);
        int front = (int)MathF.Floor((eye.Z - range) / CloudCell), back = (int)MathF.Floor((eye.Z + range) / CloudCell);
        for (int cx = first; cx <= last; cx++)
            for (int cz = front; cz <= back; cz++)
            {
                if (Hash(cx * 7919 + cz, 3) > cover) continue;
                var centre = new Vector3(cx * CloudCell + CloudCell * Hash(cx, cz) + drift, layer + 18f * Hash(cz, cx), cz * CloudCell + CloudCell * Hash(cz, cx + 5));
                float distance = Vector2.Distance(new Vector2(centre.X, centre.Z), new Vector2(eye.X, eye.Z));
                if (distance > range) continue;
                bool far = distance > NearCloudRange;
                int puffs = 3 + (int)(Hash(cx, cz + 9) * 4);
                for (int p = 0; p < puffs; p++)
                {
                    var at = centre + new Vector3((Hash(p, cx + cz) - 0.5f) * 28f, (Hash(p, cz) - 0.5f) * 4f, (Hash(p, cx) - 0.5f) * 18f);
                    float length = 9f + Hash(p + 3, cx) * 9f, width = 5f + Hash(p + 5, cz) * 5f;
                    Quad(vertices, quads, at, Vector3.UnitX * length, Vector3.UnitZ * width, Tile.Cloud, light, 0f);
                    if (far) LastFarCloudQuads++;
                }
            }

        // A small flock circles ahead of the camera by day in dry weather.
        if (sim.Time.Night() < 0.5f && wet <= 0f)
        {
            Axes(cam, out Vector3 right, out Vector3 up);
            var ahead = new Vector3(cam.Forward.X, 0, cam.Forward.Z);
            ahead = ahead.LengthSquared() > 1e-6f ? Vector3.Normalize(ahead) : Vector3.UnitZ;
            float turn = TimeSeconds * 0.15f;
            var centre = eye + ahead * 70f + new Vector3(MathF.Cos(turn) * 30f, 32f, MathF.Sin(turn) * 30f);
            LastFlockPos = centre;
            for (int b = 0; b < FlockSize; b++)
            {
                int side = b % 2 == 0 ? 1 : -1, row = (b + 1) / 2;
                var heading = new Vector3(-MathF.Sin(turn), 0, MathF.Cos(turn));
                var across = new Vector3(heading.Z, 0, -heading.X);
                float flap = MathF.Sin(TimeSeconds * 9f + b) * 0.3f;
                var at = centre - heading * (row * 2.2f) + across * (side * row * 1.8f) + Vector3.UnitY * flap;
                Quad(vertices, quads, at, right * 0.9f, up * 0.9f, Tile.Bird, light, 0f);
                LastFlockBirds++;
            }
        }
    }

    /// <summary>
    /// Each destination region of the flat world is shown as a globe projected into the sky
    /// (see <see cref="SpaceSkyProjection"/>), wrapped in a 16 by 16 sample of that region's
    /// surface blocks. The body under the camera is not shown.
    /// </summary>
    void EmitDestinations(Simulation sim, Camera cam, SpaceBody current, List<Vertex>? vertices, List<float>? quads)
    {
        foreach (var region in sim.World.SpaceRegions)
        {
            if (!SpaceWorlds.IsDestination(region.Body) || region.Body == current) continue;
            var target = new Vector3(region.CenterX + .5f, sim.Gen.GroundAt(region.CenterX, region.CenterZ) + 1, region.CenterZ + .5f);
            if (!SpaceSkyProjection.TryProject(cam, region.Body, target, out var projection)) continue;
            if (!_destinations.TryGetValue(region.Body, out var surface) || surface.Region != region ||
                surface.EditRevision != sim.World.EditRevision)
                _destinations[region.Body] = surface = new SpaceDestinationSurface(sim.World, sim.Gen, region);
            int cells = SpaceDestinationSurface.Cells;
            for (int lat = 0; lat < cells; lat++)
                for (int lon = 0; lon < cells; lon++)
                {
                    Vector3 Point(float la, float lo)
                    {
                        float polar = (la / cells - 0.5f) * MathF.PI, around = lo / cells * MathF.Tau;
                        return projection.Center + new Vector3(MathF.Cos(polar) * MathF.Cos(around),
                            MathF.Sin(polar) * projection.VerticalScale, MathF.Cos(polar) * MathF.Sin(around)) * projection.Radius;
                    }
                    Vector3 a = Point(lat, lon), b = Point(lat + 1, lon), c = Point(lat + 1, lon + 1), d = Point(lat, lon + 1);
                    var centre = (a + b + c + d) * 0.25f;
                    // The quad spans half the cell's edges from its centre; the fourth corner is
                    // pulled onto the globe with the offset.
                    var du = (d + c - a - b) * 0.25f;
                    var dv = (b + c - a - d) * 0.25f;
                    var offset = c - (centre + du + dv);
                    Quad(vertices, quads, centre, du, dv, surface.Tiles[lat * cells + lon], projection.Visibility, 0f, offset);
                }
        }
    }

    void Axes(Camera cam, out Vector3 right, out Vector3 up)
    {
        Vector3 forward = ForwardOverride ?? cam.Forward;
        right = RightOverride ?? cam.Right;
        up = Vector3.Cross(forward, right);
        up = up.LengthSquared() > 1e-8f ? Vector3.Normalize(up) : Vector3.UnitY;
        if (up.Y < 0) up = -up;
        right = right.LengthSquared() > 1e-8f ? Vector3.Normalize(right) : Vector3.UnitX;
    }

    void Quad(List<Vertex>? vertices, List<float>? quads, Vector3 centre, Vector3 du, Vector3 dv, Tile tile,
        float light, float localLight, Vector3 offset = default)
    {
        if (quads != null)
        {
            quads.Add(du.X); quads.Add(du.Y); quads.Add(du.Z);
            quads.Add(dv.X); quads.Add(dv.Y); quads.Add(dv.Z);
            quads.Add(offset.X); quads.Add(offset.Y); quads.Add(offset.Z);
            quads.Add(centre.X); quads.Add(centre.Y); quads.Add(centre.Z);
            quads.Add((int)tile); quads.Add(light); quads.Add(localLight);
        }
        if (vertices == null) return;
        _atlas.GetUV(tile, out float u0, out float v0, out float u1, out float v1);
        Vector3 a = centre - du - dv, b = centre - du + dv, c = centre + du + dv + offset, d = centre + du - dv;
        vertices.Add(new Vertex(a, new Vector2(u0, v1), light, default, localLight));
        vertices.Add(new Vertex(b, new Vector2(u0, v0), light, default, localLight));
        vertices.Add(new Vertex(c, new Vector2(u1, v0), light, default, localLight));
        vertices.Add(new Vertex(a, new Vector2(u0, v1), light, default, localLight));
        vertices.Add(new Vertex(c, new Vector2(u1, v0), light, default, localLight));
        vertices.Add(new Vertex(d, new Vector2(u1, v1), light, default, localLight));
    }

    /// <summary>Stable pseudo-random value in [0, 1) for a pair of integers.</summary>
    static float Hash(int a, int b)
    {
        uint h = (uint)a * 0x9E3779B1u ^ (uint)b * 0x85EBCA77u;
        h ^= h >> 15; h *= 0x2C1B3C6Du; h ^= h >> 12; h *= 0x297A2D39u; h ^= h >> 15;
        return (h & 0xFFFFFF) / 16777216f;
    }
}
