// Native post-processing of the world image (WorldRenderer.RenderNativePost): focus, depth of
// field (circle of confusion, tile maximum, gather, filter), ambient occlusion, blur, bloom and
// the final compose into the output. Every pass draws one full-screen triangle.
//
// t0 the resolved scene (read through an sRGB view, so in linear light), t1 its depth,
// t2 the pass source, t3 a second source (tile maximum, or the occlusion in the compose),
// t4 the 1 x 1 focus distance, t5 the bloom (compose only). s0 linear, s1 point sampling.
Texture2D Scene : register(t0);
Texture2D<float> Depth : register(t1);
Texture2D Source : register(t2);
Texture2D Auxiliary : register(t3);
Texture2D<float> Focus : register(t4);
Texture2D Bloom : register(t5);
SamplerState Linear : register(s0);
SamplerState Nearest : register(s1);

cbuffer PostConstants : register(b3)
{
    float4 Texel;    // xy one over the output size
    float4 Viewport; // the viewport's first and last texel centres in output coordinates
    float4 Lens;     // near (negative: reversed depth), far, tan of half the field of view x and y
    float4 Shape;    // fixed focus distance (0: measure it), in-focus band, blur growth, near-side scale
    float4 Options;  // depth-of-field blend, occlusion strength, soft edges, farthest focus
    float4 Scale;    // xy one over the pass target size, z occlusion radius (m), w bloom strength
    float4 Frame;    // xy focus point (y up), z daylight, w finishing grade; passes reuse zw
};

float4 VS(uint vertex : SV_VertexID) : SV_POSITION
{
    float2 uv = float2((vertex << 1) & 2, vertex & 2);
    return float4(uv * float2(2, -2) + float2(-1, 1), 0, 1);
}

// Pass targets cover the viewport only: from a target coordinate to the output's, and back.
float2 ViewportOrigin() { return Viewport.xy - .5 * Texel.xy; }
float2 ViewportSize() { return Viewport.zw - Viewport.xy + Texel.xy; }
float2 ToScene(float2 uv) { return ViewportOrigin() + uv * ViewportSize(); }
float2 FromScene(float2 uv) { return (uv - ViewportOrigin()) / ViewportSize(); }
float2 TargetUv(float4 position) { return position.xy * Scale.xy; }

float3 ReadScene(float2 sceneUv) { return Scene.SampleLevel(Linear, clamp(sceneUv, Viewport.xy, Viewport.zw), 0).rgb; }

// Distance from the eye (m) of a stored depth.
float LinearDepth(float stored)
{
    float nearPlane = max(abs(Lens.x), 1e-4), farPlane = max(Lens.y, nearPlane + 1);
    stored = saturate(stored);
    float divisor = Lens.x < 0 ? nearPlane + stored * (farPlane - nearPlane) : farPlane - stored * (farPlane - nearPlane);
    return nearPlane * farPlane / max(divisor, 1e-8);
}
float SceneDepth(float2 sceneUv) { return LinearDepth(Depth.SampleLevel(Nearest, clamp(sceneUv, Viewport.xy, Viewport.zw), 0)); }

float FocusDistance() { return max(Focus.Load(int3(0, 0, 0)), .5); }

// The signed blur of a depth: negative in front of the focus, positive behind it, 0 within
// the in-focus band, approaching 1 far from it.
float SignedBlur(float depth, float focus)
{
    if (depth <= 0 || focus <= 0) return 0;
    float c = (depth - focus) / depth;
    if (c < 0) c *= Shape.w;
    float x = max(0, abs(c) - Shape.y) / max(.001, Shape.z);
    float t = x / (1 + x);
    return sign(c) * t * t * (3 - 2 * t);
}

// The focus distance: the fixed one, or the nearest of a few depths around the focus point.
float4 PSFocus(float4 position : SV_POSITION) : SV_TARGET
{
    if (Shape.x > 0) return float4(Shape.x, 0, 0, 1);
    float2 at = ToScene(float2(Frame.x, 1 - Frame.y));
    float2 spread = ViewportSize() * .01;
    float nearest = SceneDepth(at);
    nearest = min(nearest, SceneDepth(at + float2(spread.x, 0)));
    nearest = min(nearest, SceneDepth(at - float2(spread.x, 0)));
    nearest = min(nearest, SceneDepth(at + float2(0, spread.y)));
    nearest = min(nearest, SceneDepth(at - float2(0, spread.y)));
    return float4(clamp(nearest, .5, max(Options.w, .5)), 0, 0, 1);
}

// The scene with its blur in alpha (0.5 is sharp, below is in front, above behind).
float4 PSCoc(float4 position : SV_POSITION) : SV_TARGET
{
    float2 at = ToScene(TargetUv(position));
    float blur = SignedBlur(SceneDepth(at), FocusDistance());
    return float4(ReadScene(at), blur * .5 + .5);
}

// The largest blur within an 8 x 8 pixel tile and its neighbours.
float4 PSTile(float4 position : SV_POSITION) : SV_TARGET
{
    float2 uv = TargetUv(position);
    float largest = 0;
    [unroll] for (int y = -2; y <= 2; y++)
        [unroll] for (int x = -2; x <= 2; x++)
        {
            float stored = Source.SampleLevel(Nearest, saturate(uv + float2(x, y) * Scale.xy * .5), 0).a;
            largest = max(largest, abs(stored * 2 - 1));
        }
    return float4(largest, largest, largest, 1);
}

// Depth of field: 32 taps on a disc as wide as the tile's largest blur. A tap counts where its
// own blur reaches this pixel; taps behind the focus only within this pixel's own blur, so the
// background does not spill over a sharp foreground. Frame.zw is the widest blur in uv.
float4 PSGather(float4 position : SV_POSITION) : SV_TARGET
{
    float2 uv = TargetUv(position);
    float4 centre = Source.SampleLevel(Linear, uv, 0);
    float own = abs(centre.a * 2 - 1);
    float largest = Auxiliary.SampleLevel(Nearest, uv, 0).r;
    float3 sum = centre.rgb;
    float weights = 1, nearCover = 0;
    float soft = max(largest * .15, .01);
    [unroll] for (int k = 0; k < 32; k++)
    {
        float radius = sqrt((k + .5) / 32);
        float angle = k * 2.3999632;
        float2 offset = float2(cos(angle), sin(angle)) * radius * largest * Frame.zw;
        float4 tap = Source.SampleLevel(Linear, uv + offset, 0);
        float tapBlur = tap.a * 2 - 1;
        float reach = radius * largest;
        float weight = saturate((abs(tapBlur) - reach) / soft + 1);
        if (tapBlur >= 0) weight = min(weight, saturate((own - reach) / soft + 1));
        else nearCover += weight;
        sum += tap.rgb * weight;
        weights += weight;
    }
    float amount = max(own, nearCover / 32 * largest);
    // How many pixels the blur spans: below one pixel the sharp scene is kept.
    float pixels = amount * Frame.w / max(Scale.y, 1e-6);
    return float4(sum / weights, saturate(pixels - .5));
}

// A small tent filter that removes the sparkle of single bright taps.
float4 PSFilter(float4 position : SV_POSITION) : SV_TARGET
{
    float2 uv = TargetUv(position);
    float4 centre = Source.SampleLevel(Linear, uv, 0);
    float4 a = Source.SampleLevel(Linear, uv + Scale.xy * float2(.5, .5), 0);
    float4 b = Source.SampleLevel(Linear, uv + Scale.xy * float2(-.5, .5), 0);
    float4 c = Source.SampleLevel(Linear, uv + Scale.xy * float2(.5, -.5), 0);
    float4 d = Source.SampleLevel(Linear, uv + Scale.xy * float2(-.5, -.5), 0);
    float3 colour = (centre.rgb * 2 + a.rgb + b.rgb + c.rgb + d.rgb) / 6;
    return float4(colour, max(centre.a, max(max(a.a, b.a), max(c.a, d.a))));
}

// Ambient occlusion from the depth: 16 samples within Scale.z metres around the pixel; a sample
// nearer to the eye than this pixel (and not far in front of it) darkens it. Red is how open
// the pixel is, green its depth for reference.
float4 PSAo(float4 position : SV_POSITION) : SV_TARGET
{
    float2 uv = TargetUv(position);
    float2 at = ToScene(uv);
    float depth = SceneDepth(at);
    if (depth >= Lens.y * .98) return float4(1, 1, 0, 1);
    float2 size = ViewportSize() / Texel.xy;
    // The radius in viewport heights, at most 48 pixels.
    float radius = min(Scale.z / max(depth * 2 * Lens.w, 1e-4), 48 / max(size.y, 1));
    float2 reach = float2(radius * size.y / max(size.x, 1), radius) * ViewportSize();
    float turn = frac(sin(dot(floor(position.xy), float2(12.9898, 78.233))) * 43758.5453) * 6.2831853;
    float occlusion = 0;
    [unroll] for (int k = 0; k < 8; k++)
    {
        float angle = turn + k * .7853982;
        float2 direction = float2(cos(angle), sin(angle));
        [unroll] for (int ring = 1; ring <= 2; ring++)
        {
            float sampleDepth = SceneDepth(at + direction * reach * (ring * .5));
            float closer = depth - sampleDepth;
            float inRange = 1 - smoothstep(Scale.z, Scale.z * 2, closer);
            occlusion += closer > depth * .01 ? saturate(closer / Scale.z) * inRange : 0;
        }
    }
    float open = 1 - occlusion / 16;
    return float4(open, saturate(sqrt(depth / max(Lens.y, 1))), 0, 1);
}

// A 9-tap Gaussian blur along Frame.zw (one texel step, horizontal or vertical).
float4 PSBlur(float4 position : SV_POSITION) : SV_TARGET
{
    float2 uv = TargetUv(position);
    float2 stride = Frame.zw;
    float4 sum = Source.SampleLevel(Linear, uv, 0) * .2270270;
    sum += (Source.SampleLevel(Linear, uv + stride, 0) + Source.SampleLevel(Linear, uv - stride, 0)) * .1945946;
    sum += (Source.SampleLevel(Linear, uv + stride * 2, 0) + Source.SampleLevel(Linear, uv - stride * 2, 0)) * .1216216;
    sum += (Source.SampleLevel(Linear, uv + stride * 3, 0) + Source.SampleLevel(Linear, uv - stride * 3, 0)) * .0540541;
    sum += (Source.SampleLevel(Linear, uv + stride * 4, 0) + Source.SampleLevel(Linear, uv - stride * 4, 0)) * .0162162;
    return sum;
}

// The bright parts of the scene, averaged down to the bloom target's size.
float4 PSBloom(float4 position : SV_POSITION) : SV_TARGET
{
    float2 uv = TargetUv(position);
    float2 quarter = Scale.xy * .25;
    float3 colour = 0;
    [unroll] for (int y = -1; y <= 1; y += 2)
        [unroll] for (int x = -1; x <= 1; x += 2)
            colour += ReadScene(ToScene(uv + quarter * float2(x, y)));
    colour *= .25;
    return float4(max(colour - .62, 0), 1);
}

float Luma(float3 rgb) { return dot(sqrt(max(rgb, 0)), float3(.299, .587, .114)); }
float3 Encode(float3 rgb)
{
    rgb = max(rgb, 0);
    float3 low = rgb * 12.92, high = 1.055 * pow(rgb, 1.0 / 2.4) - .055;
    return saturate(float3(rgb.x <= .0031308 ? low.x : high.x, rgb.y <= .0031308 ? low.y : high.y, rgb.z <= .0031308 ? low.z : high.z));
}

// Edge smoothing: along an edge between bright and dark, average a few taps along it.
float3 SoftEdges(float2 uv)
{
    float3 centre = ReadScene(uv);
    float nw = Luma(ReadScene(uv + float2(-1, -1) * Texel.xy));
    float ne = Luma(ReadScene(uv + float2(1, -1) * Texel.xy));
    float sw = Luma(ReadScene(uv + float2(-1, 1) * Texel.xy));
    float se = Luma(ReadScene(uv + float2(1, 1) * Texel.xy));
    float middle = Luma(centre);
    float lo = min(middle, min(min(nw, ne), min(sw, se))), hi = max(middle, max(max(nw, ne), max(sw, se)));
    if (hi - lo < max(.03, hi * .125)) return centre;
    float2 direction = float2(-((nw + ne) - (sw + se)), (nw + sw) - (ne + se));
    float reduce = max((nw + ne + sw + se) * .03125, .0078125);
    direction = clamp(direction / (min(abs(direction.x), abs(direction.y)) + reduce), -4, 4) * Texel.xy;
    float3 a = (ReadScene(uv - direction / 6) + ReadScene(uv + direction / 6)) * .5;
    float3 b = a * .5 + (ReadScene(uv - direction * .5) + ReadScene(uv + direction * .5)) * .25;
    float lumaB = Luma(b);
    return lumaB < lo || lumaB > hi ? a : b;
}

// The finishing grade in display space: a gentle S-curve, a little more colour and a
// vignette that follows the viewport.
float3 Grade(float3 display, float2 uv)
{
    float luma = dot(display, float3(.299, .587, .114));
    display = lerp(display, display * display * (3 - 2 * display), .3);
    display = lerp(luma.xxx, display, 1.1);
    float2 local = FromScene(uv) - .5;
    float edge = length(local * float2(1.0, .82)) * 1.35;
    display *= 1 - .3 * smoothstep(.42, 1.05, edge);
    return saturate(display);
}

// The output: the scene (edge-smoothed when soft edges are on), its depth of field, ambient
// occlusion and bloom, encoded for the display and graded on the finishing pass.
float4 PSCompose(float4 position : SV_POSITION) : SV_TARGET
{
    float2 uv = position.xy * Texel.xy;
    float3 colour = Options.z > .5 ? SoftEdges(uv) : ReadScene(uv);
    float2 target = saturate(FromScene(uv));
    float4 focused = Source.SampleLevel(Linear, target, 0);
    colour = lerp(colour, focused.rgb, saturate(focused.a) * saturate(Options.x));
    if (Options.y > 0) colour *= lerp(1, Auxiliary.SampleLevel(Linear, target, 0).r, saturate(Options.y));
    // Lamps and glints glow a little more at night.
    colour += Bloom.SampleLevel(Linear, target, 0).rgb * Scale.w * lerp(1.5, 1, saturate(Frame.z));
    float3 display = Encode(colour);
    if (Frame.w > .5) display = Grade(display, uv);
    return float4(display, 1);
}
