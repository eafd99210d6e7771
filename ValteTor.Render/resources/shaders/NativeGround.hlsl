// Native ground presentation, placed in front of the world shader (Shaders.World).
// It declares the maps the renderer binds for the ground and the functions the world,
// planet-coverage and town shaders call: the shoreline and its water (t7, t8), the far
// land colour and slope maps (t9 to t12), the road height mask (t13) and their linear
// sampler (s3). The constant buffers of the world shader are declared after this file,
// so everything here takes its values as arguments.

// Water maps, 256 x 256, R32G32_Float: x is the signed distance to the shoreline in metres
// (positive in water, negative on land), y the water depth in metres.
Texture2D<float2> NativeFineWater : register(t7);
Texture2D<float2> NativeCoarseWater : register(t8);
// Far land maps, 512 x 512 with mips: colour (rgb display colour, a coverage) and the
// upward face normal's x and z packed into 0..1.
Texture2D NativeLandFineColour : register(t9);
Texture2D<float2> NativeLandFineSlope : register(t10);
Texture2D NativeLandCoarseColour : register(t11);
Texture2D<float2> NativeLandCoarseSlope : register(t12);
// Road mask, RGBA8: r and g the road height in centimetres over two bytes (offset by
// 327.68 m), b the road coverage.
Texture2D RoadHeightMask : register(t13);
SamplerState NativeWaterSampler : register(s3);

// The shoreline and depth when no water map covers a point: open water, well away from any
// coast.
static const float2 NativeOpenWater = float2(45, 3);
// Half the size of one atlas tile in texture coordinates (the atlas is 8 tiles wide and 32
// tiles high), slightly inset.
static const float2 NativeHalfTile = float2(.0625, .015625) * .98;

float NativeHash(float2 p)
{
    p = frac(p * float2(127.1, 311.7));
    p += dot(p, p.yx + 34.45);
    return frac((p.x + p.y) * p.x);
}

float NativeNoise(float2 p)
{
    float2 cell = floor(p), f = frac(p);
    f = f * f * (3 - 2 * f);
    return lerp(lerp(NativeHash(cell), NativeHash(cell + float2(1, 0)), f.x),
        lerp(NativeHash(cell + float2(0, 1)), NativeHash(cell + float2(1, 1)), f.x), f.y);
}

// Map coordinates of a mesh-local point: box.xy is the map corner relative to the mesh
// origin and box.z one over the map's side in metres.
float2 NativeMapUv(float2 xz, float4 box) { return (xz - box.xy) * box.z; }

// How far a point lies inside the map, in map units (negative outside).
float NativeMapInside(float2 uv) { return min(min(uv.x, 1 - uv.x), min(uv.y, 1 - uv.y)); }

// Signed shoreline distance and depth at a point: the 2 m map near the camera, the 16 m map
// farther out, open water where neither is ready.
float2 NativeShore(float2 xz, float4 fineBox, float4 coarseBox, float distance)
{
    float2 fine = NativeMapUv(xz, fineBox), coarse = NativeMapUv(xz, coarseBox);
    float fineInside = NativeMapInside(fine), coarseInside = NativeMapInside(coarse);
    float2 shore = NativeOpenWater;
    if (coarseBox.w > .5 && coarseInside > 0)
        shore = NativeCoarseWater.SampleLevel(NativeWaterSampler, coarse, 0);
    if (fineBox.w > .5 && fineInside > 0 && distance < 400)
    {
        float2 close = NativeFineWater.SampleLevel(NativeWaterSampler, fine, 0);
        // Fade into the coarse map over the last 4 % of the fine map and past 300 m.
        float weight = saturate(fineInside * 25) * (1 - smoothstep(300, 400, distance));
        shore = coarseBox.w > .5 && coarseInside > 0 ? lerp(shore, close, weight) : close;
    }
    return shore;
}

// Water colour in linear light: light turquoise in the shallows near the coast, deep blue
// where the water is far from the shore or deep. reach is the distance (m) of the change.
float3 NativeWaterColour(float2 shore, float reach)
{
    float deep = saturate(max(shore.x, shore.y * 6) / max(reach, 1));
    deep = deep * deep * (3 - 2 * deep);
    return lerp(float3(.10, .42, .46), float3(.015, .10, .26), deep);
}

float2 NativeWave(float2 p, float2 direction, float wavelength, float speed, float height, float time)
{
    float k = 6.2831853 / wavelength;
    return direction * (height * k * cos(k * dot(direction, p) - speed * k * time));
}

// Surface slope (d height / dx, d height / dz) of the water: small ripples and a swell that
// grows with swell; waves finer than the pixel footprint (m) fade out so far water stays calm.
float2 WaterSlope(float2 p, float time, float swell, float footprint)
{
    float2 slope = NativeWave(p, float2(.8, .6), 7.3, 1.3, .020 + .050 * swell, time)
        + NativeWave(p, float2(-.45, .89), 4.1, 1.0, .012 + .030 * swell, time)
        + NativeWave(p, float2(.97, -.24), 2.3, .8, .006, time)
        + NativeWave(p, float2(-.71, -.71), 1.3, .6, .003, time);
    return slope * (1 - smoothstep(.3, 3, footprint));
}

// Foam along the coast: a band up to 2.5 m into the water whose lines run in with the waves.
float NativeWaterFoam(float2 p, float shore, float time, float footprint)
{
    if (shore < 0) return 0;
    float band = 1 - smoothstep(0, 2.5, shore);
    float lines = .5 + .5 * sin(shore * 3.2 - time * 1.7 + NativeNoise(p * .35) * 4);
    float grain = NativeNoise(p * 1.7 + time * .15);
    return saturate(band * smoothstep(.35, .9, lines * .7 + grain * .5)) * (1 - smoothstep(2, 8, footprint));
}

// The far land maps at a point: rgb the display colour of the ground there, a how much of
// it to show, and slope the x and z of the land's upward normal. retention keeps that much
// of the mesh's own colour; scale widens the footprint used to pick the map's mip level.
float4 NativeLandAt(float3 world, float2 place, float distance, float retention, float scale,
    float4 fineBox, float4 coarseBox, out float2 slope)
{
    slope = float2(0, 0);
    float4 colour = 0;
    // About 1.5 mrad per pixel: the ground seen at this distance spans that many metres.
    float footprint = max(distance * .0015 * scale, .001);
    float2 coarse = NativeMapUv(world.xz, coarseBox);
    if (coarseBox.w > .5 && NativeMapInside(coarse) > 0)
    {
        float level = log2(max(footprint * 512 * coarseBox.z, 1));
        colour = NativeLandCoarseColour.SampleLevel(NativeWaterSampler, coarse, level);
        slope = NativeLandCoarseSlope.SampleLevel(NativeWaterSampler, coarse, level) * 2 - 1;
    }
    float2 fine = NativeMapUv(world.xz, fineBox);
    float inside = NativeMapInside(fine);
    if (fineBox.w > .5 && inside > 0)
    {
        float level = log2(max(footprint * 512 * fineBox.z, 1));
        float4 close = NativeLandFineColour.SampleLevel(NativeWaterSampler, fine, level);
        float2 closeSlope = NativeLandFineSlope.SampleLevel(NativeWaterSampler, fine, level) * 2 - 1;
        float weight = saturate(inside * 16) * saturate(close.a * 4);
        colour = lerp(colour, close, weight);
        slope = lerp(slope, closeSlope, weight);
    }
    // Mips average covered and empty cells: undo that so a half-covered cell keeps its colour.
    colour.rgb /= max(colour.a, .001);
    colour.a = saturate(colour.a) * (1 - saturate(retention));
    colour.rgb = saturate(colour.rgb);
    return colour;
}

// The road under a point: x the coverage, y the road height in the mask's own frame.
float2 NativeRoadAt(float3 world, float4 box, float4 info)
{
    if (box.z <= 0 || info.w <= 0) return float2(0, 0);
    float2 uv = (world.xz - box.xy) * box.zw;
    if (any(uv < 0) || any(uv > 1)) return float2(0, 0);
    float4 road = RoadHeightMask.SampleLevel(NativeWaterSampler, uv, 0);
    float height = dot(road.rg, float2(65280, 255)) / max(road.b, .001) * .01 - 327.68;
    return float2(road.b, height);
}

// True where the pixel lies on a road surface, kerbs included: the far land colour must not
// paint over asphalt and road paint. info.z lifts mesh heights into the mask's frame.
bool NativeRoadColourProtected(float3 world, float4 box, float4 info)
{
    float2 road = NativeRoadAt(world, box, info);
    float local = world.y + info.z;
    return road.x > .55 && local > road.y - .35 && local < road.y + .6;
}

// Road diagnostic colour: green on the road surface, yellow under or over a road at another
// height, grey off the roads.
float3 NativeRoadDebug(float3 world, float4 box, float4 info)
{
    float2 road = NativeRoadAt(world, box, info);
    if (road.x <= .55) return float3(.25, .27, .3);
    return NativeRoadColourProtected(world, box, info) ? float3(0, 1, 0) : float3(1, .85, 0);
}

// Which ground the atlas swatch under uv is: 2 grass, 3 sand, 4 paving, 5 moss, 0 anything
// else. The swatches hold the tile centres of grass and sand (first) and paving and moss
// (second).
float NativeGroundKind(float2 uv, float4 swatches, float4 swatches2)
{
    if (all(abs(uv - swatches.xy) < NativeHalfTile)) return 2;
    if (all(abs(uv - swatches.zw) < NativeHalfTile)) return 3;
    if (all(abs(uv - swatches2.xy) < NativeHalfTile)) return 4;
    if (all(abs(uv - swatches2.zw) < NativeHalfTile)) return 5;
    return 0;
}

// Rock on steep ground. terrain: x rock colour strength, y strata strength, z strata
// spacing (m); warmth turns the grey rock towards a warm sandstone.
float3 GroundRock(float3 base, float3 place, float up, float4 terrain, float warmth)
{
    float steep = 1 - smoothstep(.55, .85, up);
    if (steep <= 0 || terrain.x + terrain.y <= 0) return base;
    float3 rock = lerp(float3(.19, .18, .17), float3(.30, .22, .15), saturate(warmth));
    rock *= .85 + .3 * NativeNoise(place.xz * .21 + place.y * .13);
    base = lerp(base, rock, steep * saturate(terrain.x));
    float strata = .5 + .5 * sin(place.y * 6.2831853 / max(terrain.z, 1) + NativeNoise(place.xz * .05) * 2);
    return base * (1 - saturate(terrain.y) * .18 * steep * strata);
}

// Dark basalt on the flanks of the volcano. volcano: xz centre relative to the mesh origin,
// z radius, w crater radius; info.w tells whether there is one.
float3 NativeVolcanoRock(float3 base, float3 world, float4 volcano, float4 info)
{
    if (info.w < .5 || volcano.z <= 0) return base;
    float distance = length(world.xz - volcano.xy);
    float flank = 1 - smoothstep(volcano.w, volcano.z, distance);
    float3 basalt = float3(.045, .04, .04) * (.8 + .4 * NativeNoise(world.xz * .3));
    return lerp(base, basalt, flank * .75);
}

// Lava glow in the crater. info: x the crater height relative to the mesh origin, y the lava
// strength, z the animation time. Water does not glow.
float3 NativeVolcanoLight(float3 colour, float3 world, float4 volcano, float4 info, bool water)
{
    if (water || info.w < .5 || volcano.z <= 0 || info.y <= 0) return colour;
    float distance = length(world.xz - volcano.xy);
    float crater = 1 - smoothstep(volcano.w * .6, volcano.w, distance);
    float depth = 1 - smoothstep(info.x - 6, info.x + 2, world.y);
    float pulse = .8 + .2 * sin(info.z * 1.3 + distance * .4 + NativeNoise(world.xz * .2) * 6);
    return colour + float3(1.0, .33, .07) * (crater * depth * pulse * info.y * 2.2);
}

// The ordinary ground finish per kind (see NativeGroundKind): patchy grass, wet sand at the
// waterline, laid paving and mottled moss. Fades out with distance and on steep faces.
float3 GroundSurfaceColour(float3 base, float3 place, float shore, float kind, float distance, float up)
{
    float shown = (1 - smoothstep(120, 360, distance)) * smoothstep(.5, .8, up);
    if (shown <= 0) return base;
    float mottle = NativeNoise(place.xz * .11) * .65 + NativeNoise(place.xz * .47) * .35;
    float3 result = base;
    if (kind < 2.5)
    {
        // Grass: lighter, yellower patches and darker, greener hollows.
        result = base * lerp(float3(.86, .92, .86), float3(1.12, 1.1, .92), mottle);
    }
    else if (kind < 3.5)
    {
        // Sand: darker and wet within 3 m of the water, otherwise faint ripples.
        float wet = shore < 1 ? 1 - smoothstep(0, 3.5, -shore) : 0;
        result = base * (.94 + .1 * mottle);
        result = lerp(result, base * float3(.62, .6, .58), saturate(wet));
    }
    else if (kind < 4.5)
    {
        // Paving: each one-metre stone its own shade.
        result = base * (.93 + .14 * NativeHash(floor(place.xz)));
    }
    else
    {
        // Moss: darker mottles.
        result = base * lerp(.82, 1.08, mottle);
    }
    return lerp(base, result, shown);
}

// A gentle, large-scale variation of the ground's brightness so big fields do not read as
// one flat colour.
float3 GroundTone(float3 base, float3 place, float up)
{
    float tone = NativeNoise(place.xz * (1.0 / 37)) * .6 + NativeNoise(place.xz * (1.0 / 11)) * .4;
    return base * lerp(1, .93 + .12 * tone, smoothstep(.3, .7, up));
}
