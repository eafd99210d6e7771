// Native soft clouds (WorldRenderer.DrawNativeClouds): drawn over the sky with the sky
// gradient's full-screen vertex shader and alpha blending. The view ray is marched through a
// flat cloud layer above the eye; the cloud field (t0, two channels, wrapping) gives the large
// cloud cover in red and the small detail in green.
Texture2D<float2> CloudField : register(t0);
SamplerState CloudSampler : register(s0);

cbuffer SkyCB : register(b3)
{
    float4 Right;     // camera right * tan(fov/2) * aspect
    float4 Up;        // camera up * tan(fov/2)
    float4 Forward;
    float4 SunDir;    // xyz sun direction, w sun-halo strength
    float4 WorldUp;   // xyz physical up
    float4 Horizon;   // rgb display colour at the horizon
    float4 Zenith;    // rgb display colour straight up
    float4 GlowColour;
};

cbuffer CloudConstants : register(b5)
{
    float4 Eye;     // xy the eye's place in the cloud field (m, wrapped), z height above the cloud base, w cover threshold
    float4 State;   // x march steps, y density, z radians per pixel, w visibility
    float4 Pattern; // x layer thickness, y metres of the large field, z metres of the small field, w field side in texels
    float4 AxisX;   // the field's x axis in world space
    float4 AxisZ;   // the field's z axis in world space
    float4 Sun;     // the sun in the field's frame: x, up, z
};

struct VSOut { float4 pos : SV_POSITION; float2 ndc : TEXCOORD0; };

static const float CloudFarthest = 30000;

// Cloud density (0..1) at a point of the layer (xz in the field, y above the cloud base).
float CloudDensity(float3 p, float distance)
{
    float height = p.y / max(Pattern.x, 1);
    if (height <= 0 || height >= 1) return 0;
    // Mip levels follow the pixel footprint at this distance, so far clouds do not shimmer.
    float footprint = max(distance * State.z, .001);
    float largeLevel = log2(max(footprint * Pattern.w / max(Pattern.y, 1), 1));
    float smallLevel = log2(max(footprint * Pattern.w / max(Pattern.z, 1), 1));
    float cover = CloudField.SampleLevel(CloudSampler, p.xz / Pattern.y, largeLevel).r;
    float detail = CloudField.SampleLevel(CloudSampler, p.xz / Pattern.z, smallLevel).g;
    // Rounded bottoms and thinning tops.
    float profile = smoothstep(0, .18, height) * (1 - smoothstep(.5, 1, height));
    return saturate((cover * .75 + detail * .25 - Eye.w) * 4) * profile;
}

float4 PS(VSOut i) : SV_TARGET
{
    float3 world = normalize(Forward.xyz + Right.xyz * i.ndc.x + Up.xyz * i.ndc.y);
    float3 up = normalize(cross(AxisX.xyz, AxisZ.xyz));
    float3 ray = float3(dot(world, AxisX.xyz), dot(world, up), dot(world, AxisZ.xyz));
    float3 eye = float3(Eye.x, Eye.z, Eye.y);
    // Where the ray enters and leaves the layer between the cloud base and its top.
    float enter = 0, leave = 0;
    if (abs(ray.y) < 1e-4)
    {
        if (eye.y <= 0 || eye.y >= Pattern.x) discard;
        enter = 0; leave = CloudFarthest;
    }
    else
    {
        float a = -eye.y / ray.y, b = (Pattern.x - eye.y) / ray.y;
        enter = max(min(a, b), 0);
        leave = min(max(a, b), CloudFarthest);
    }
    if (leave <= enter || State.w <= 0) discard;
    int steps = (int)clamp(State.x, 1, 8);
    float span = (leave - enter) / steps;
    float sunUp = saturate(Sun.y * 1.5 + .25);
    float silver = pow(saturate(dot(ray, normalize(Sun.xyz))), 8);
    float3 shadowColour = lerp(Horizon.rgb, Zenith.rgb, .35) * .78;
    float3 litColour = lerp(float3(.82, .84, .88), float3(1, 1, 1), sunUp) + GlowColour.rgb * silver * .5;
    float transmittance = 1;
    float3 colour = 0;
    [loop] for (int k = 0; k < 8; k++)
    {
        if (k >= steps) break;
        float along = enter + span * (k + .5);
        float3 p = eye + ray * along;
        float density = CloudDensity(p, along) * State.y;
        if (density <= 0) continue;
        float alpha = 1 - exp(-density * span * 4 / max(Pattern.x, 1));
        // Tops catch the sun; bottoms and thick cores are in their own shadow.
        float light = lerp(.45, 1, saturate(p.y / max(Pattern.x, 1))) * lerp(.6, 1, sunUp);
        colour += transmittance * alpha * lerp(shadowColour, litColour, light);
        transmittance *= 1 - alpha;
    }
    float coverage = 1 - transmittance;
    if (coverage <= .001) discard;
    // Thin out towards the far end of the layer, where the ray grazes the horizon.
    float fade = 1 - smoothstep(CloudFarthest * .5, CloudFarthest, enter);
    return float4(saturate(colour / coverage), saturate(coverage * fade * State.w));
}
