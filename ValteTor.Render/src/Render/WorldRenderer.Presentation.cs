using System.Numerics;
using Vortice.Direct3D11;
using ValteTor.Core;

namespace ValteTor.Render;

/// <summary>The native presentation constants (shader register b4): the look from presentation.json,
/// refreshed once a frame, and the per-mesh ground mode and origin bound before each draw.</summary>
public sealed partial class WorldRenderer
{
    /// <summary>Takes this frame's presentation: switches, grade, tone, water and terrain looks, the
    /// water and ground swatches of the atlas and the volcano of the landscape.</summary>
    void BeginNativePresentation(Simulation sim)
    {
        var presentation = NativeWorldPresentation.Current;
        bool enabled = presentation.Enabled && WorldEditions.UsesBrickParts(sim.Edition);
        float seconds = (float)(double.IsFinite(NativeAnimationSeconds) ? NativeAnimationSeconds : _nativeLookClock.Elapsed.TotalSeconds);
        _presentation.Profile = new Vector4(enabled ? 1 : 0, seconds, 0, enabled && presentation.GroundEnabled ? 1 : 0);
        _presentation.Grade = presentation.Grade;
        _presentation.Tone = presentation.Tone;
        _presentation.Water = presentation.Water;
        _presentation.Terrain = presentation.Terrain;
        var atlas = _gd.Atlas;
        atlas.GetUV(Tile.Water, out float u0, out float v0, out float u1, out float v1);
        _presentation.WaterSwatch = new Vector4((u0 + u1) * .5f, (v0 + v1) * .5f, u1 - u0, v1 - v0);
        var brickWater = TileCentre(atlas, BrickPalette.TileForColour(23));
        _presentation.TerrainExtra = new Vector4(presentation.TerrainExtra.X, presentation.TerrainExtra.Y, brickWater.X, brickWater.Y);
        // Ground kinds by their top swatch: grass, sand, paving and moss.
        var grass = TileCentre(atlas, BrickPalette.TileForColour(28));
        var sand = TileCentre(atlas, BrickPalette.TileForColour(5));
        var paving = TileCentre(atlas, BrickPalette.TileForColour(194));
        var moss = TileCentre(atlas, BrickPalette.TileForColour(141));
        _presentation.GroundSwatches = new Vector4(grass.X, grass.Y, sand.X, sand.Y);
        _presentation.GroundSwatches2 = new Vector4(paving.X, paving.Y, moss.X, moss.Y);
        _presentation.RoadMaterialInfo = new Vector4(presentation.RoadPaint.X, presentation.RoadPaint.Y, 0, 0);
        if (sim.World.Landscape?.StarterVolcano is { } volcano)
        {
            _nativeVolcano = new Vector4(volcano.X, volcano.Z, volcano.Radius, volcano.CraterRadius);
            _nativeVolcanoHeight = sim.World.Landscape.Cell((int)volcano.X, (int)volcano.Z).Height;
        }
        else
        {
            _nativeVolcano = default;
            _nativeVolcanoHeight = 0;
        }
        UpdateNativeWater(sim);
        BindNativePresentation(default, false, false);
    }

    static Vector2 TileCentre(TextureAtlas atlas, Tile tile)
    {
        atlas.GetUV(tile, out float u0, out float v0, out float u1, out float v1);
        return new Vector2((u0 + u1) * .5f, (v0 + v1) * .5f);
    }

    /// <summary>
    /// Binds the presentation for one mesh. The origin is the original-space position of the mesh
    /// anchor; the maps, road mask and volcano are given relative to it. Profile.z is the ground
    /// mode: 0 no native ground, 1 near ground, 2 near ground with studs, -1 far ground, -2 a
    /// ground page.
    /// </summary>
    unsafe void BindNativePresentation(Vector3 origin, bool ground, bool studs, bool far = false, bool page = false)
    {
        _presentation.Profile.Z = !ground ? 0 : page ? -2 : far ? -1 : studs ? 2 : 1;
        _presentation.Origin = new Vector4(origin, NativeRoadDiagnostic ? 3 : NativeTerrainDiagnostic ? 1 : 0);
        _presentation.WaterFineBox = NativeWaterBox(_nativeFineWater, origin, _nativeFineWaterUploaded != 0);
        _presentation.WaterCoarseBox = NativeWaterBox(_nativeCoarseWater, origin, _nativeCoarseWaterUploaded != 0);
        _presentation.LandFineBox = _nativeLandFine?.Box(origin) ?? default;
        _presentation.LandCoarseBox = _nativeLandCoarse?.Box(origin) ?? default;
        _presentation.Volcano = _nativeVolcano.Z > 0
            ? new Vector4(_nativeVolcano.X - origin.X, _nativeVolcano.Y - origin.Z, _nativeVolcano.Z, _nativeVolcano.W) : default;
        _presentation.VolcanoInfo = new Vector4(_nativeVolcanoHeight - origin.Y, _presentation.TerrainExtra.X, _presentation.Profile.Y,
            _nativeVolcano.Z > 0 ? 1 : 0);
        if (_nativeRoadMask is { } road)
        {
            // Road coordinates are relative to the street map's own anchor.
            var offset = origin - _townCentre - _nativeRoadAnchor.RelativeTo(_townAnchor);
            _presentation.RoadMaterialBox = new Vector4(road.Box.X - offset.X, road.Box.Y - offset.Z, road.Box.Z, road.Box.W);
            _presentation.RoadMaterialInfo.Z = offset.Y;
            _presentation.RoadMaterialInfo.W = road.Cell;
        }
        else
        {
            _presentation.RoadMaterialBox = default;
            _presentation.RoadMaterialInfo.Z = _presentation.RoadMaterialInfo.W = 0;
        }
        _presentationBuffer ??= _gd.Device.CreateBuffer(new BufferDescription((uint)sizeof(PresentationConstants),
            BindFlags.ConstantBuffer, ResourceUsage.Default));
        var constants = _presentation;
        _gd.Ctx.UpdateSubresource(_presentationBuffer, 0, null, (nint)(&constants), 0, 0);
        _gd.Ctx.VSSetConstantBuffer(4, _presentationBuffer);
        _gd.Ctx.PSSetConstantBuffer(4, _presentationBuffer);
        _gd.Ctx.PSSetShaderResource(13, _nativeRoadView);
    }
}
