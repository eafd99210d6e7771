/*
 * Holds the HLSL source for each render pass as C# strings, for compiling at runtime. The sky and
 * antialiasing passes draw a full-screen triangle built only from SV_VertexID, so they need no
 * vertex buffer. The antialiasing pass reads the finished scene as texture t0, so it must run
 * after the sky and world passes have drawn into that texture. Solid and World both declare
 * ViewProj, CamPos and Fog as the first members of a cbuffer at b0. SkyCB, AntiAliasing and the
 * world's CityLighting all sit at b3, so each pass must bind its own buffer there.
 */
namespace ValteTor.Render;

/// <summary>All HLSL shaders, compiled at runtime from source.</summary>
public static class Shaders
{
    /// <summary>Full-screen sky: a horizon-to-zenith gradient with a sun halo.</summary>
    public const string SkyGradient = @"
cbuffer SkyCB : register(b3)
{
    float4 Right;     // camera right * tan(fov/2) * aspect
    float4 Up;        // camera up * tan(fov/2)
    float4 Forward;
    float4 SunDir;    // xyz sun direction, w sun-halo strength
    float4 WorldUp;   // xyz physical up
    float4 Horizon;   // rgb display colour at the horizon (== fog colour)
    float4 Zenith;    // rgb display colour straight up
    float4 GlowColour;
};
struct VSOut { float4 pos:SV_POSITION; float2 ndc:TEXCOORD0; };
VSOut VS(uint vertex:SV_VertexID)
{
    VSOut o;
    float2 uv=float2((vertex<<1)&2,vertex&2);
    o.ndc=uv*float2(2,-2)+float2(-1,1);
    o.pos=float4(o.ndc,1,1);
    return o;
}
float4 PS(VSOut i):SV_TARGET
{
    float3 ray=normalize(Forward.xyz+Right.xyz*i.ndc.x+Up.xyz*i.ndc.y);
    float e=dot(ray,WorldUp.xyz);
    // Rises quickly just above the horizon, then eases into the zenith colour.
    float g=pow(saturate(e),.62);
    float3 c=lerp(Horizon.rgb,Zenith.rgb,g);
    // Slightly brighter haze band right at the horizon.
    c=lerp(c,Horizon.rgb*1.04,(1-smoothstep(0,.10,abs(e)))*.5);
    float s=saturate(dot(ray,SunDir.xyz));
    float halo=pow(s,36)*.65+pow(s,7)*.22+pow(s,2)*.05;
    c+=GlowColour.rgb*halo*SunDir.w;
    return float4(saturate(c),1);
}";

    /// <summary>Edge antialiasing of the offscreen scene into the sRGB backbuffer,
    /// with optional glow, contrast, saturation and vignette.</summary>
    public const string Antialiasing = @"
Texture2D Scene : register(t0);
SamplerState Linear : register(s0);
cbuffer AntiAliasing : register(b3) { float4 Texel; float4 Viewport; float4 Grade; }; // Grade: vignette, contrast, saturation, bloom (all 0 = classic look)
float4 VS(uint vertex:SV_VertexID):SV_POSITION
{
    float2 uv=float2((vertex<<1)&2,vertex&2);
    return float4(uv*float2(2,-2)+float2(-1,1),0,1);
}
float3 Read(float2 uv){ return Scene.SampleLevel(Linear,clamp(uv,Viewport.xy,Viewport.zw),0).rgb; }
float Luma(float3 rgb){return dot(sqrt(max(rgb,0)),float3(.299,.587,.114));}
float3 Encode(float3 rgb)
{
    rgb=max(rgb,0);float3 a=rgb*12.92,b=1.055*pow(rgb,1.0/2.4)-.055;
    return saturate(float3(rgb.x<=.0031308?a.x:b.x,rgb.y<=.0031308?a.y:b.y,rgb.z<=.0031308?a.z:b.z));
}
// Soft glow from the brightest parts of the scene (sun glints, lamps, white plastic), two rings of eight taps.
float3 Glow(float2 uv)
{
    float3 sum=0;
    [unroll] for(int ring=0;ring<2;ring++)
    {
        float radius=(ring==0?9.0:22.0);
        [unroll] for(int k=0;k<8;k++)
        {
            float angle=k*.785398+ring*.39;
            float2 offset=float2(cos(angle),sin(angle))*radius*Texel.xy;
            float3 c=Read(uv+offset);
            sum+=max(c-.62,0)*(ring==0?1.0:.7);
        }
    }
    return sum*(1.0/12.0);
}
// Display-space finishing: gentle S-curve, a touch more colour, and a vignette that follows the viewport.
float3 Beauty(float3 d,float2 uv)
{
    float luma=dot(d,float3(.299,.587,.114));
    d=lerp(d,d*d*(3-2*d),Grade.y);
    d=lerp(luma.xxx,d,1+Grade.z);
    float2 local=(uv-Viewport.xy)/max(Viewport.zw-Viewport.xy,float2(.0001,.0001))-.5;
    float edge=length(local*float2(1.0,.82))*1.35;
    d*=1-Grade.x*smoothstep(.42,1.05,edge);
    return saturate(d);
}
float4 PS(float4 position:SV_POSITION):SV_TARGET
{
    float2 uv=position.xy*Texel.xy;
    float3 centre=Read(uv);
    float nw=Luma(Read(uv+float2(-1,-1)*Texel.xy));
    float ne=Luma(Read(uv+float2(1,-1)*Texel.xy));
    float sw=Luma(Read(uv+float2(-1,1)*Texel.xy));
    float se=Luma(Read(uv+float2(1,1)*Texel.xy));
    float middle=Luma(centre);
    float lo=min(middle,min(min(nw,ne),min(sw,se))),hi=max(middle,max(max(nw,ne),max(sw,se)));
    float3 rgb;
    if(hi-lo<max(.03,hi*.125))rgb=centre;
    else
    {
    float2 direction=float2(-((nw+ne)-(sw+se)),(nw+sw)-(ne+se));
    float reduce=max((nw+ne+sw+se)*.03125,.0078125);
    direction=clamp(direction/(min(abs(direction.x),abs(direction.y))+reduce),-4,4)*Texel.xy;
    float3 a=(Read(uv-direction/6)+Read(uv+direction/6))*.5;
    float3 b=a*.5+(Read(uv-direction*.5)+Read(uv+direction*.5))*.25;
    float lumaB=Luma(b);
    rgb=lumaB<lo||lumaB>hi?a:b;
    }
    if(Grade.w>0)rgb+=Glow(uv)*Grade.w;
    float3 outColour=Encode(rgb);
    if(Grade.x>0||Grade.y>0||Grade.z>0)outColour=Beauty(outColour,uv);
    return float4(outColour,1);
}";

    /// <summary>
    /// Draws flat geometry in one fixed dark colour, transforming each position by a row_major
    /// ViewProj as a row vector. Its four pixel entry points differ only in the constant colour
    /// they return. The entry points that return alpha below 1 (ghost, part preview and blocked
    /// part) only look translucent when alpha blending is bound. Of its constants, only ViewProj is
    /// read. CamPos and Fog are declared so the buffer keeps the same leading layout as the world
    /// shader's b0.
    /// </summary>
    public const string Solid = @"
cbuffer CB : register(b0)
{
    row_major float4x4 ViewProj;
    float4 CamPos;
    float4 Fog;
};
struct VSIn { float3 pos:POSITION; };
struct PSIn { float4 pos:SV_POSITION; };
PSIn VS(VSIn i){ PSIn o; o.pos = mul(float4(i.pos,1), ViewProj); return o; }
float4 PS(PSIn i):SV_TARGET { return float4(0.02, 0.02, 0.04, 1); }
// MEGA-vage variant voor de blok-hint-boxen (mijn-highlight EN plaats-preview):
// zelfde donkere tint, bijna onzichtbaar -- gebruikersfeedback: zodat je bijna
// niet ziet dat de hint er is. Vereist BlendAlpha bij het tekenen.
float4 PSGhost(PSIn i):SV_TARGET { return float4(0.02, 0.02, 0.04, 0.07); }
float4 PSPartGhost(PSIn i):SV_TARGET { return float4(0.30, 0.95, 0.65, 0.30); }
float4 PSPartBlocked(PSIn i):SV_TARGET { return float4(1.00, 0.28, 0.22, 0.28); }
";

    /// <summary>
    /// Takes positions that are already in clip space (z 0, w 1), so no matrix is applied. A
    /// negative u marks a solid quad that returns the vertex colour as it is. Otherwise, atlas
    /// texels with alpha below 0.3 are discarded and the survivors are forced to alpha 1 before the
    /// vertex colour multiply. The output alpha is therefore the vertex alpha: texel (1,1,1,0.8)
    /// times colour (1,0,0,0.5) gives (1,0,0,0.5).
    /// </summary>
    public const string Hud = @"
Texture2D Atlas : register(t0);
SamplerState Samp : register(s0);
struct VSIn { float2 pos:POSITION; float2 uv:TEXCOORD; float4 col:COLOR; };
struct PSIn { float4 pos:SV_POSITION; float2 uv:TEXCOORD; float4 col:COLOR; };
PSIn VS(VSIn i){ PSIn o; o.pos=float4(i.pos,0,1); o.uv=i.uv; o.col=i.col; return o; }
float4 PS(PSIn i):SV_TARGET
{
    if (i.uv.x < 0) return i.col;                 // solid-colour quad (crosshair)
    float4 t = Atlas.Sample(Samp, i.uv);
    if (t.a < 0.3) discard;
    return float4(t.rgb, 1) * i.col;
}";

    /// <summary>
    /// Appends the world shader to the text returned for NativeGround.hlsl, which supplies the
    /// Native*, Ground* and Water* helpers called here. Plastic lighting in linear space runs only
    /// when Extra.z and SunMaterial.y both exceed .5. Otherwise Plastic returns the albedo times
    /// Lit, and WorldOutput passes the colour through unchanged. Fog distance is taken per pixel
    /// from the interpolated wpos. WorldOrigin.w above 2.5 or between .5 and 1.5 replaces shading
    /// with debug colours. PSSkirt clips pixels horizontally within Extra.x of the camera: with
    /// Extra.x 64, an offset of (30,40) gives 2500 minus 4096, which is below zero, so the pixel is
    /// dropped.
    /// </summary>
    public static readonly string World = NativeShaderSources.Read("NativeGround.hlsl") + @"
cbuffer CB : register(b0)
{
    row_major float4x4 ViewProj;
    float4 CamPos;
    float4 Fog;        // rgb fog colour, a density
    float4 Extra;      // x = skirt near-cut; y = planet log-depth coefficient; z = plastic material
};
cbuffer Presentation : register(b4) {
    float4 WorldProfile; float4 WorldGrade; float4 WorldTone; float4 WorldWater;
    float4 WorldTerrain; float4 WorldTerrainExtra; float4 WorldOrigin; float4 WaterFineBox; float4 WaterCoarseBox;float4 WaterSwatch;float4 WorldVolcano;float4 WorldVolcanoInfo;float4 LandFineBox;float4 LandCoarseBox;float4 RoadMaterialBox;float4 RoadMaterialInfo;float4 GroundSwatches;float4 GroundSwatches2;
};
Texture2D Atlas : register(t0);
SamplerState Samp : register(s0);
// Independent of FrameCB and planetary coverage b1. Each mesh receives only
// the short double-subtracted displacement to the same bounded shadow frame.
cbuffer SunLighting : register(b2)
{
    float4 SunDirection; // normalized direction, actual positive-horizon solar amount
    float4 SunUp;        // independent physical gravity up; w unused
    row_major float4x4 SunShadowProjection;
    float4 SunShadowOffset;
    float4 SunShadowInfo; // enabled, texel size, depth bias, comparison-filter support
    float4 SunAtmosphere; // bounded steps, distance, density, strength
    float4 SunMaterial;   // daylight, plastic enabled, reserved, reserved
};
Texture2D<float> SunShadow : register(t2);
SamplerState SunSampler : register(s1);
SamplerComparisonState SunComparisonSampler : register(s2);

cbuffer CityLighting : register(b3)
{
    float4 CityLightInfo;
    float4 CityLightOffset;
    float4 CityLightPositions[8];
    float4 CityLightColours[8];
};

struct VSIn  { float3 pos:POSITION; float2 uv:TEXCOORD0; float light:LIGHT; float4 rect:TEXCOORD1; float localLight:TEXCOORD2; };
// 'wpos' = wereldpositie, PER-PIXEL geïnterpoleerd. De mist-afstand wordt in de PIXEL-shader
// uit wpos berekend (length(wpos-cam)), NIET als per-vertex 'dist'-varying doorgegeven. Reden:
// length() is niet-lineair, dus een per-vertex dist die lineair over een quad (= 2 driehoeken)
// interpoleert geeft een kleur-SPRONG langs de diagonaal -> je ziet de twee driehoekjes binnen
// één vlak (gebruikersmelding bij de poppetjes). wpos interpoleert wél lineair/continu, dus de
// per-pixel-afstand is glad over het hele vlak en de driehoek-naad verdwijnt.
struct PSIn  { float4 pos:SV_POSITION; float2 uv:TEXCOORD0; float light:LIGHT; float4 rect:TEXCOORD1; float3 wpos:TEXCOORD2; float localLight:TEXCOORD3; };

PSIn VS(VSIn i)
{
    PSIn o;
    if(WorldProfile.x>.5&&WorldProfile.z>1.5) {
        float fade=smoothstep(50,80,length(i.pos-CamPos.xyz));
        i.pos.y=lerp(i.pos.y,floor(i.pos.y+WorldOrigin.y+.002)-WorldOrigin.y,fade);
    }
    o.pos   = mul(float4(i.pos,1), ViewProj);
    o.uv    = i.uv;
    o.light = i.light;
    o.localLight = i.localLight;
    o.rect  = i.rect;
    // Browser road-paint width payload. Desktop retains the authored geometry
    // and removes the semantic tag before atlas/material interpretation.
    if(i.rect.z>-64.5&&i.rect.z<-63.5&&i.rect.w>-9.5&&i.rect.w<-7.5)o.rect=float4(0,0,0,0);
    o.wpos  = i.pos;
    return o;
}

// Tegel-herhaling: bij greedy meshing loopt uv buiten de tegel (0..N). De atlas-tegel
// zit op [rect.xy .. rect.zw]; we wikkelen uv terug binnen die tegel met frac. Voor
// 1x1-vlakken (uv binnen de tegel) is dit de IDENTITEIT -> beeld blijft identiek. Bij
// een degenererende rect (zero, zoals bij entities/sprites) gebruiken we uv direct.
float2 AtlasUV(float2 uv, float4 rect)
{
    if(rect.w<0&&rect.z>0)return rect.xy; // Full genuine part face, flat palette swatch.
    float2 sz = rect.zw - rect.xy;
    if (sz.x <= 0.0) return uv;                       // geen tiling (entities/sprites) -> uv direct
    // 1x1-vlak: uv valt binnen de tegel -> geef uv ONGEWIJZIGD terug (bit-identiek met de oude
    // sampler). Alleen bij greedy meshing (uv buiten de tegel) wikkelen we met frac.
    if (uv.x <= rect.z && uv.y <= rect.w) return uv;
    return rect.xy + frac((uv - rect.xy) / sz) * sz;
}

bool LinearPlastic() { return Extra.z>.5 && SunMaterial.y>.5; }
float3 DisplayToLinear(float3 value)
{
    float3 low=value*.0773993808,high=pow(max(value*.9478672986+.0521327014,0),2.4);
    return float3(value.x<=.04045?low.x:high.x,value.y<=.04045?low.y:high.y,value.z<=.04045?low.z:high.z);
}
float3 LinearToDisplay(float3 value)
{
    value=max(value,0);float3 low=value*12.92,high=1.055*pow(value,1.0/2.4)-.055;
    return saturate(float3(value.x<=.0031308?low.x:high.x,value.y<=.0031308?low.y:high.y,value.z<=.0031308?low.z:high.z));
}
// Gentle highlight shoulder: linear below .62, then rolls off toward 1.0 instead of clipping.
// Lets the brighter sun and glossy highlights keep their colour rather than burn to white.
float3 SoftShoulder(float3 value)
{
    float3 over=max(value-.62,0);
    return min(value,.62)+.38*(1-exp(-over/.38));
}
// Natural mould colours, matched to the browser. Grass stays softly saturated.
float3 CheerGrade(float3 linearColour)
{
    float luma=dot(linearColour,float3(.2126,.7152,.0722));
    // Big grass fields must not turn fluorescent.
    float greenness=saturate((linearColour.g-max(linearColour.r,linearColour.b))*5);
    float saturation=lerp(1.0,.82,greenness);
    return max(lerp(luma.xxx,linearColour,saturation),0);
}
float3 WorldOutput(float3 value) { return LinearPlastic()?LinearToDisplay(WorldProfile.x>.5?saturate(value):SoftShoulder(value)):value; }

// Atmosferisch perspectief: verre dingen worden eerst subtiel BLAUWIGER en
// fletser (lucht-verstrooiing) voordat ze in de mist oplossen. De haze zet
// eerder in dan de mist (factor 2.2 op de dichtheid) en trekt de kleur max
// 25 procent naar een blauw-verschoven mistkleur. Doordat alles met Fog.a
// schaalt dunt de haze automatisch mee met verder zicht, en de doelkleur
// volgt dag/nacht/zonsondergang vanzelf (afgeleid van Fog.rgb). Dichtbij is
// h praktisch 0, dus blokken voor je neus blijven exact gelijk.
float3 HazeFog(float3 c, float dist)
{
    if(WorldOrigin.w>1.5)return c;
    float e = exp(-dist * Fog.a);                 // 1 exp; haze gebruikt e*e (= dubbele dichtheid)
    float h = saturate(1.0 - e * e);
    float3 hazeCol = saturate(float3(Fog.r * 0.85, Fog.g * 0.95, Fog.b * 1.10 + 0.02));
    float3 fogCol=Fog.rgb;
    if(LinearPlastic()){hazeCol=DisplayToLinear(hazeCol);fogCol=DisplayToLinear(fogCol);}
    c = lerp(c, hazeCol, h * 0.25);
    return lerp(c, fogCol, saturate(1.0 - e));
}

// CamPos.w = dag-nacht-lichtfactor (1 overdag, ~0.5 diepe nacht; de sky-pass
// wordt met w=1 getekend zodat sterren en maan vol helder blijven).
// Vertex.light bewaart de bestaande daghelderheid. LocalLight bewaart de bijdrage
// van nabije lampen apart, zodat die bijdrage bij nacht niet nog eens met het
// daglicht wordt vermenigvuldigd. Overdag blijft de oude belichting exact gelijk.
float Lit(PSIn i)
{
    return saturate(saturate(i.light) * CamPos.w + i.localLight * (1.0 - CamPos.w));
}

float SunDepthTap(float2 uv,float depth,float2 gradient,float2 offset)
{
    float texel=SunShadowInfo.y;
    if(SunShadowInfo.w>.5)
    {
        float2 at=uv+offset;
        // Hardware compares the four centres around this exact lookup, not
        // centres symmetrically half a texel from it. At fractional positions
        // a contributing centre can be almost a whole texel away. Use the
        // lowest receiver-plane depth among those centres; a fixed half-texel
        // footprint leaves periodic acne on sloped receivers.
        float2 lower=(floor(at/texel-.5)+.5)*texel;
        float2 lowest=lower-at+float2(gradient.x<0?texel:0,gradient.y<0?texel:0);
        float footprint=max(0,-dot(gradient,lowest));
        float receiver=depth+dot(gradient,offset)-SunShadowInfo.z-footprint;
        return SunShadow.SampleCmpLevelZero(SunComparisonSampler,at,receiver);
    }
    float2 centre=(floor((uv+offset)/texel)+.5)*texel;
    float receiver=depth+dot(gradient,centre-uv)-SunShadowInfo.z;
    return step(receiver,SunShadow.SampleLevel(SunSampler,centre,0));
}
float SunVisibility(float3 worldPosition,float bias,float2 gradient)
{
    if(SunShadowInfo.x<.5)return 1;
    float4 projected=mul(float4(worldPosition+SunShadowOffset.xyz,1),SunShadowProjection);
    float3 q=projected.xyz/max(projected.w,.00001);
    float2 uv=q.xy*float2(.5,-.5)+.5;
    if(any(uv<=0)||any(uv>=1)||q.z<=0||q.z>=1)return 1;
    float2 t=SunShadowInfo.yy*.5;float depth=q.z-bias;
    float value=SunDepthTap(uv,depth,gradient,float2(-t.x,-t.y))
        +SunDepthTap(uv,depth,gradient,float2(t.x,-t.y))
        +SunDepthTap(uv,depth,gradient,float2(-t.x,t.y))
        +SunDepthTap(uv,depth,gradient,float2(t.x,t.y));
    float edge=min(min(uv.x,1-uv.x),min(uv.y,1-uv.y));
    return lerp(1,value*.25,saturate(edge*12));
}
float4 CatalogueFace(float3 geometricNormal,float3 worldPosition,float2 faceUv,float4 rect,float3 up)
{
    float3 dx=ddx(worldPosition),dy=ddy(worldPosition);
    float2 ux=ddx(faceUv),uy=ddy(faceUv);
    if(rect.w>=0||rect.z<=0)return float4(geometricNormal,1);
    float determinant=ux.x*uy.y-ux.y*uy.x;
    if(abs(determinant)<1e-12)return float4(geometricNormal,1);
    float3 tangent=(dx*uy.y-dy*ux.y)/determinant;
    float3 bitangent=(dy*ux.x-dx*uy.x)/determinant;
    tangent*=rsqrt(max(dot(tangent,tangent),1e-12));
    bitangent*=rsqrt(max(dot(bitangent,bitangent),1e-12));
    float2 extent=float2(rect.z,-rect.w);
    float2 low=max(faceUv,0)*extent,high=max(1-faceUv,0)*extent;
    float2 pixel=(abs(ux)+abs(uy))*extent;
    float footprint=max(pixel.x,pixel.y);
    // Brick outlines stay readable at street and rooftop distances: the seam fades out far later
    // than before and widens with the pixel footprint so each moulded brick face reads as its own block.
    // Relative to the face size, so tiny stud faces fade out early (no distant shimmer) while big wall faces keep their seams.
    float faceSize=max(min(extent.x,extent.y),.05);
    float detail=(1-smoothstep(.05,.26,footprint/faceSize))*(1-smoothstep(.18,.5,footprint));
    float2 bend=(1-smoothstep(0,.018,high))-(1-smoothstep(0,.018,low));
    float3 normal=normalize(geometricNormal+(tangent*bend.x+bitangent*bend.y)*(.55*detail));
    // Faces the size of a stud (.3 m) no longer resolve at a distance: light them like a flat top instead of
    // shimmering facet by facet.
    float tiny=(1-smoothstep(.3,.46,max(min(extent.x,extent.y),.05)))*smoothstep(.04,.2,footprint/max(min(extent.x,extent.y),.05));
    normal=normalize(lerp(normal,up,tiny));
    float edgeDistance=min(min(low.x,low.y),min(high.x,high.y));
    float seam=(1-smoothstep(.004,max(.012,footprint*1.15),edgeDistance))*detail;
    return float4(normal,1-seam*.36);
}
// Flat terrain, roads and plazas are greedy-merged atlas quads. Draw the joints between their
// one-metre brick cells so a road or square reads as laid plates and not as one smooth slab.
float TileSeam(float2 uv,float4 rect)
{
    float2 sz=rect.zw-rect.xy;
    if(rect.w<0||sz.x<=0)return 1;
    float2 t=(uv-rect.xy)/sz;
    float2 fw=max(abs(ddx(t))+abs(ddy(t)),1e-4);
    float2 d=min(frac(t),1-frac(t));
    float2 joint=1-smoothstep(float2(0,0),fw*1.3+.012,d);
    // Joints thinner than a few pixels alias into moire stripes: fade them out well before they shrink to a pixel.
    float fade=1-smoothstep(.04,.2,max(fw.x,fw.y));
    return 1-max(joint.x,joint.y)*.34*fade;
}
float3 PlasticEnvironment(float3 normal,float3 towardEye,float3 up,float daylight,float contact)
{
    float3 reflected=reflect(-towardEye,normal);
    float sky=saturate(dot(reflected,up)*.5+.5);
    float3 environment=lerp(float3(.075,.065,.05),float3(.32,.42,.56),sky*.65+.175);
    environment=lerp(float3(.018,.025,.045),environment,daylight);
    float fresnel=.04+.96*pow(1-max(dot(normal,towardEye),0),5);
    return environment*(fresnel*.7*contact);
}
float3 CityLampLighting(float3 position,float3 normal,float3 towardEye)
{
    float3 illumination=0;position+=CityLightOffset.xyz;
    [loop] for(int lightIndex=0;lightIndex<8;lightIndex++)
    {
        if(lightIndex>=(int)CityLightInfo.x)break;
        float4 lamp=CityLightPositions[lightIndex];float3 delta=lamp.xyz-position;
        float distanceSquared=dot(delta,delta),radiusSquared=lamp.w*lamp.w;
        if(distanceSquared>=radiusSquared)continue;
        float3 direction=delta*rsqrt(max(distanceSquared,.0001));
        float diffuse=max(dot(normal,direction),0);
        if(diffuse<=0)continue;
        float edge=1-distanceSquared/radiusSquared;
        float3 halfway=direction+towardEye;halfway*=rsqrt(max(dot(halfway,halfway),.0001));
        float highlight=pow(max(dot(normal,halfway),0),32)*.10;
        illumination+=CityLightColours[lightIndex].rgb*CityLightColours[lightIndex].a*edge*edge*(diffuse+highlight);
    }
    return min(illumination,float3(2.8,2.1,1.4));
}
// Kerstmodus (docs/kerstmodus-2026-11-08.md): the snow on every surface that looks up, as the browser's render-christmas-shader.js. Unbound the buffer
// reads as zero, and SnowCover.x == 0 leaves every pixel exactly as it was.
cbuffer ChristmasCB : register(b6)
{
    float4 SnowParams; float4 SnowWind; float4 SnowUp; float4 SnowRight; float4 SnowScreenUp; float4 SnowColour; float4 SnowE1; float4 SnowE2;
    float4 SnowCover;       // x depth of the snow (0: none), y how upright a surface must be, z patches per metre
    float4 SnowCoverColour; // rgb of the snow on the ground
};
float ChristmasHash(float2 p) { p=frac(p*float2(443.897,441.423)); p+=dot(p,p.yx+19.19); return frac((p.x+p.y)*p.x); }
float ChristmasNoise(float2 p)
{
    float2 q=floor(p),f=frac(p); f=f*f*(3-2*f);
    return lerp(lerp(ChristmasHash(q),ChristmasHash(q+float2(1,0)),f.x),lerp(ChristmasHash(q+float2(0,1)),ChristmasHash(q+float2(1,1)),f.x),f.y);
}
// 0 to 1: how much snow lies here. A flat top takes it, a steep face does not; the depth decides how many patches join up, and dark ground keeps more bare spots.
float ChristmasSnowAmount(float3 world,float3 normal,float3 up,float lum,float blocky)
{
    float2 raw=world.xz*SnowCover.z;
    float footprint=abs(ddx(raw.x))+abs(ddy(raw.x))+abs(ddx(raw.y))+abs(ddy(raw.y));
    // The classic world's snow lies per block; the patches keep their soft edge where a block is smaller than a pixel.
    float2 p=lerp(raw,(floor(world.xz)+.5)*SnowCover.z,blocky*(1-smoothstep(.15,.6,footprint)));
    float upward=dot(normal,up);
    float flatness=smoothstep(SnowCover.y-.16,SnowCover.y+.2,upward);
    float clump=lerp(ChristmasNoise(p)*.62+ChristmasNoise(p*2.9+7.3)*.38,.5,smoothstep(.25,1.1,footprint));
    float soften=clamp(footprint*.6,0,.5);
    float threshold=.9-SnowCover.x*.8;
    float cover=smoothstep(threshold-soften,threshold+.22+soften,clump);
    float bare=1-.55*(1-smoothstep(.04,.2,lum))*(1-SnowCover.x*.5);
    return cover*flatness*bare;
}
// 1 in the opaque pass, 0 in the blend pass (water and glass lie there: opaque-looking water must not take snow on its surface).
static float gChristmasOpaque=1;
float3 ChristmasAlbedo(float3 albedo,PSIn i)
{
    if(SnowCover.x<=0||gChristmasOpaque<.5)return albedo;
    float3 toward=normalize(CamPos.xyz-i.wpos);
    float3 normal=normalize(cross(ddx(i.wpos),ddy(i.wpos)));if(dot(normal,toward)<0)normal=-normal;
    return lerp(albedo,SnowCoverColour.rgb,ChristmasSnowAmount(i.wpos,normal,SunUp.xyz,dot(albedo,float3(.2126,.7152,.0722)),1));
}
bool NativeWaterPixel(PSIn i) {
    float2 uv=AtlasUV(i.uv,i.rect);
    return WorldProfile.x>.5&&abs(WorldProfile.z)>.5&&(i.rect.w>=0||WorldProfile.z<-1.5)
        &&(all(abs(uv-WaterSwatch.xy)<WaterSwatch.zw*.501)||all(abs(uv-WorldTerrainExtra.zw)<WaterSwatch.zw*.501));
}
void ClipNativeWater(PSIn i) {
    if(NativeWaterPixel(i)) {
        if(WorldProfile.z<-1.5)discard;
        clip(NativeShore(i.wpos.xz,WaterFineBox,WaterCoarseBox,length(i.wpos-CamPos.xyz)).x);
    }
}
// smooth: a vertex normal (zero: light the face by its own normal), turned to the side the face shows.
float3 PlasticSmooth(float3 albedo, PSIn i, float3 smooth)
{
    // Preserve the original Classic/Low/disabled path exactly. The plastic
    // branch starts with unlit albedo, not display RGB already darkened by Lit.
    if(!LinearPlastic()) return ChristmasAlbedo(albedo,i)*Lit(i);
    float3 toward=normalize(CamPos.xyz-i.wpos);
    float3 geometricNormal=normalize(cross(ddx(i.wpos),ddy(i.wpos)));
    if(dot(geometricNormal,toward)<0) geometricNormal=-geometricNormal;
    float4 face=CatalogueFace(geometricNormal,i.wpos,i.uv,i.rect,SunUp.xyz);
    float3 normal=face.xyz;
    if(dot(smooth,smooth)>.25){normal=normalize(smooth);if(dot(normal,geometricNormal)<0)normal=-normal;}
    bool groundLook=WorldProfile.x>.5&&abs(WorldProfile.z)>.5&&(i.rect.w>=0||WorldProfile.z<-1.5);
    float3 groundPlace=i.wpos+WorldOrigin.xyz;
    bool realWater=NativeWaterPixel(i);
    float4 land=0;
    if(groundLook&&!realWater&&LandCoarseBox.w>.5&&length(i.wpos-CamPos.xyz)<200000) {
        float2 slope;float retention=WorldTerrain.w*(1-smoothstep(.38,.78,abs(dot(geometricNormal,SunUp.xyz))));
        land=NativeLandAt(i.wpos,groundPlace.xz,length(i.wpos-CamPos.xyz),retention,WorldOrigin.w<0?-WorldOrigin.w:1,LandFineBox,LandCoarseBox,slope);
        if(WorldProfile.z>=0)land.a*=smoothstep(64,128,length(i.wpos-CamPos.xyz));
        if(WorldProfile.z<-1.5)land.a*=max(smoothstep(.015,.06,albedo.g-max(albedo.r,albedo.b)),step(albedo.b,albedo.r)*(1-smoothstep(.015,.06,land.g-max(land.r,land.b))));
        // Preserve the actual asphalt, kerbs and paint. The coarse terrain
        // colour map does not resolve these narrow, ground-aligned corridors.
        if(NativeRoadColourProtected(i.wpos,RoadMaterialBox,RoadMaterialInfo))land.a=0;
        if(WorldProfile.z<0&&WorldProfile.z>-1.5)normal=normalize(lerp(SunUp.xyz,float3(slope.x,sqrt(max(1-dot(slope,slope),.01)),slope.y),land.a));
    }
    float2 shore=groundLook?NativeShore(i.wpos.xz,WaterFineBox,WaterCoarseBox,length(i.wpos-CamPos.xyz)):float2(45,3);
    if(realWater&&dot(geometricNormal,SunUp.xyz)>.7) {
        float2 slope=WaterSlope(groundPlace.xz,WorldProfile.y,WorldWater.y,length(fwidth(groundPlace.xz)));
        slope*=smoothstep(0,2,shore.x)*smoothstep(0,.8,shore.y);
        normal=normalize(SunUp.xyz+float3(-slope.x,0,slope.y));
    }
    float3 sun=normalize(SunDirection.xyz);
    float direct=saturate(dot(normal,sun)),hemi=dot(normal,SunUp.xyz)*.5+.5;
    float4 projected=mul(float4(i.wpos+SunShadowOffset.xyz,1),SunShadowProjection);
    float3 q=projected.xyz/max(projected.w,.00001);
    float3 dx=ddx(q),dy=ddy(q);float2 ux=dx.xy*float2(.5,-.5),uy=dy.xy*float2(.5,-.5);
    float determinant=ux.x*uy.y-ux.y*uy.x;
    float2 gradient=abs(determinant)>1e-10?float2(dx.z*uy.y-dy.z*ux.y,ux.x*dy.z-uy.x*dx.z)/determinant:float2(0,0);
    gradient=clamp(gradient,-2,2);
    float visibility=SunVisibility(i.wpos,SunShadowInfo.z,gradient);
    float contact=lerp(.58,1,saturate(i.light));
    // Cool sky fill from above, warm ground bounce from below, a warm sun with a soft terminator.
    // Overcast (SunMaterial.z): the sky is the light source, so ambient rises and goes a little cooler.
    // A bright diffuse sky replaces most of the lost sun, so colours stay lively instead of turning grey and dark.
    float3 ambient=lerp(float3(.36,.31,.26),float3(.52,.60,.74),hemi)*contact*.62*(1+.48*SunMaterial.z);
    ambient=lerp(ambient,float3(dot(ambient,float3(.3,.59,.11)).xxx)*float3(.96,1,1.05),SunMaterial.z*.15);
    float3 illumination=lerp(float3(.16,.19,.27)*contact,ambient,SunMaterial.x);
    float wrapped=saturate((dot(normal,sun)+.16)/1.16);
    illumination+=float3(1,.93,.80)*wrapped*visibility*1.12*SunDirection.w;
    float3 base=DisplayToLinear(albedo);
    base=lerp(base,DisplayToLinear(land.rgb),land.a);
    base=lerp(base,CheerGrade(base),1-smoothstep(60,200,length(i.wpos-CamPos.xyz)));
    if(groundLook) {
        base=GroundRock(base,groundPlace,dot(geometricNormal,SunUp.xyz),WorldTerrain,WorldTerrainExtra.y);
        base=NativeVolcanoRock(base,i.wpos,WorldVolcano,WorldVolcanoInfo);
        // Match the browser's ordinary ground finish before its city-camera
        // finish. Ground kind comes from the actual source palette swatch.
        float kind=NativeGroundKind(AtlasUV(i.uv,i.rect),GroundSwatches,GroundSwatches2);
        if(kind>1.5)base=GroundSurfaceColour(base,groundPlace,shore.x,kind,length(i.wpos-CamPos.xyz),dot(geometricNormal,SunUp.xyz));
        base=GroundTone(base,groundPlace,dot(geometricNormal,SunUp.xyz));
        if(!realWater)base*=lerp(.74,1,visibility);
        else base=NativeWaterColour(shore,WorldWater.w)*.62;
    }
    // The far ground of the LEGO world (Extra.w): the studded plates' grid at the near ground's 0.5 m pitch, a disc slightly
    // darker with a shaded crescent away from the sun while a stud still spans pixels; farther away the studs' average shade,
    // so the brightness matches across the boundary with the near ground and the far ground stays calm.
    if(!groundLook&&Extra.w>.5&&dot(geometricNormal,SunUp.xyz)>.7)
    {
        float2 studCell=frac(i.wpos.xz*2)-.5;
        float studRadius=length(studCell),disc=1-smoothstep(.26,.32,studRadius);
        float2 sunSide=normalize(sun.xz+float2(.0001,0));
        float crescent=disc*step(.12,studRadius)*smoothstep(0,.4,dot(studCell/max(studRadius,.001),-sunSide));
        float studFootprint=length(fwidth(i.wpos.xz))*2;
        base*=lerp(.965,1-.07*disc-.15*crescent,1-smoothstep(.3,.8,studFootprint));
    }
    if(SnowCover.x>0&&!realWater)
        base=lerp(base,DisplayToLinear(SnowCoverColour.rgb),ChristmasSnowAmount(i.wpos,geometricNormal,SunUp.xyz,dot(base,float3(.2126,.7152,.0722)),0));
    float3 halfway=normalize(sun+toward);
    float fresnel=.06+.45*pow(1-saturate(dot(normal,toward)),5);
    float nh=saturate(dot(normal,halfway));
    // Glossy ABS plastic: a tight sun glint plus a broad satin lobe, so every stud catches light.
    // Far away, the facets of a stud no longer resolve: fade the glint out so distant grass stays calm.
    float calm=1-smoothstep(35,110,length(i.wpos-CamPos.xyz));
    // Plus a broad soft sheen, so round dark parts (lamp posts, wheels) carry a glint stripe as on real bricks.
    // Where the normal changes within a pixel (studs, round parts far off) a tight glint flickers as you move: widen and
    // soften it there.
    float variance=saturate(length(fwidth(normal))*1.5);
    float highlight=((pow(nh,56*(1-.8*variance))*5.0*(1-.75*variance)+pow(nh,9)*1.6)*fresnel+pow(nh,7)*.12)*calm;
    if(groundLook)highlight*=.15;
    float3 colour=base*illumination+float3(1,.96,.88)*highlight*visibility*SunDirection.w;
    if(realWater) {
        float fresnel=.02+.36*pow(1-saturate(dot(normal,toward)),5);
        colour=lerp(colour,DisplayToLinear(Fog.rgb)*SunMaterial.x,fresnel);
        colour+=float3(1,.95,.82)*pow(saturate(dot(normal,halfway)),180)*visibility*SunDirection.w*WorldWater.x*.7;
        float foam=NativeWaterFoam(groundPlace.xz,shore.x,WorldProfile.y,length(fwidth(groundPlace.xz)));
        colour=lerp(colour,float3(.86,.92,.93)*illumination*.62,foam*WorldWater.z);
    }
    if(groundLook)colour=NativeVolcanoLight(colour,i.wpos,WorldVolcano,WorldVolcanoInfo,realWater);
    colour+=base*CityLampLighting(i.wpos,normal,toward);
    colour+=base*i.localLight*(1-SunMaterial.x)*.75;
    // Sprites with light > 1 (lantern glints, sparks, fireworks) glow whatever the time of day.
    colour+=base*saturate(i.light-1)*1.5;
    return (colour+PlasticEnvironment(normal,toward,SunUp.xyz,SunMaterial.x,contact))*face.w*TileSeam(i.uv,i.rect);
}
float3 Plastic(float3 albedo, PSIn i){return PlasticSmooth(albedo,i,float3(0,0,0));}
float3 SunScattering(float3 colour,PSIn i)
{
    if(!LinearPlastic()||SunAtmosphere.x<.5||SunShadowInfo.x<.5||SunDirection.w<.05)return colour;
    float3 delta=i.wpos-CamPos.xyz;float distance=length(delta);
    float segmentLength=min(distance,SunAtmosphere.y);
    float3 ray=delta/max(distance,.0001);
    int steps=(int)SunAtmosphere.x;float lit=0;
    [loop] for(int stepIndex=0;stepIndex<6;stepIndex++)
    {
        if(stepIndex>=steps)break;
        float3 samplePoint=CamPos.xyz+ray*(segmentLength*(stepIndex+.5)/steps);
        lit+=SunVisibility(samplePoint,SunShadowInfo.z,float2(0,0));
    }
    float phase=.25+.75*pow(saturate(dot(ray,SunDirection.xyz)),4);
    float amount=(lit/max(1,steps))*(1-exp(-segmentLength*SunAtmosphere.z))*phase*SunAtmosphere.w*SunDirection.w;
    return colour+float3(1,.91,.73)*amount;
}

float4 PSOpaque(PSIn i) : SV_TARGET
{
    ClipNativeWater(i);
    float4 t = Atlas.Sample(Samp, AtlasUV(i.uv, i.rect));
    if (t.a < 0.5) discard;                       // alpha-cut foliage / sprites
    if(WorldOrigin.w>2.5)return float4(NativeRoadDebug(i.wpos,RoadMaterialBox,RoadMaterialInfo),1);
    if(WorldOrigin.w>.5&&WorldOrigin.w<1.5)return float4(abs(WorldProfile.z)>.5?(NativeWaterPixel(i)?float3(0,1,0):i.rect.w<0?float3(1,1,0):float3(1,0,0)):float3(0,.4,1),1);
    float3 c = Plastic(t.rgb, i);
    return float4(WorldOutput(SunScattering(HazeFog(c, length(i.wpos - CamPos.xyz)),i)), 1);
}

float4 PSBlend(PSIn i) : SV_TARGET
{
    gChristmasOpaque=0;
    ClipNativeWater(i);
    float4 t = Atlas.Sample(Samp, AtlasUV(i.uv, i.rect));
    if(WorldOrigin.w>.5&&WorldOrigin.w<1.5)return float4(abs(WorldProfile.z)>.5?(NativeWaterPixel(i)?float3(0,1,0):i.rect.w<0?float3(1,1,0):float3(1,0,0)):float3(0,.4,1),1);
    if(i.rect.w<-2.5)
    {
        // Signed-distance cloud: sharpen the soft alpha ramp into a smooth, crisp outline.
        float field=t.a/.957,w=max(fwidth(field)*.9,.03);
        t.a=smoothstep(.5-w,.5+w,field)*.97;
    }
    bool presentedWater=NativeWaterPixel(i);
    float3 c = t.a>.99||presentedWater ? Plastic(t.rgb, i) : LinearPlastic()?DisplayToLinear(t.rgb * Lit(i)):t.rgb * Lit(i);
    if(presentedWater)t.a=1; // The shared water look shades depth; it does not reveal another water layer underneath.
    if(i.rect.z<-.5) {
        float3 toward=normalize(CamPos.xyz-i.wpos),normal=normalize(cross(ddx(i.wpos),ddy(i.wpos)));
        if(dot(normal,toward)<0)normal=-normal;
        float grazing=pow(1-saturate(dot(normal,toward)),5);
        float sky=saturate(dot(reflect(-toward,normal),SunUp.xyz)*.5+.5);
        float highlight=pow(saturate(dot(normal,normalize(normalize(SunDirection.xyz)+toward))),64)*.12*SunDirection.w;
        c=lerp(float3(.44,.57,.68),float3(.65,.77,.87),sky)*lerp(.45,1,SunMaterial.x)+float3(1,.97,.91)*highlight;
        if(LinearPlastic())c+=CityLampLighting(i.wpos,normal,toward)*.22;
        // After dusk most windows glow warm from the rooms behind them (each 1.5 m cell its own lamp, some left dark).
        float dusk=1-smoothstep(.15,.55,SunMaterial.x);
        float3 cell=floor(i.wpos/1.5);float lamp=frac(sin(dot(cell,float3(12.9898,78.233,37.719)))*43758.5453);
        float glow=dusk*step(.3,lamp)*(.75+.25*lamp);
        c=lerp(c,float3(1.0,.74,.38)*1.15,glow*.85);
        t.a=clamp(.10+grazing*.50+highlight*.65,.10,.72);
        t.a=lerp(t.a,.82,glow);
        if(i.rect.w<-1.5&&i.rect.w>-2.5)
        {
            // Stained glass (the town's transparent colours, rect w -2): the pane in its own colour (t: its colour's
            // swatch), the light from its far side shining through - the sun behind it most - over a little of the clear
            // sheen. Clear stays clear, deep colours are nearly opaque and after dusk glow warm through their colour (as
            // render.js).
            float3 tint=DisplayToLinear(t.rgb);
            float high=max(tint.r,max(tint.g,tint.b)),low=min(tint.r,min(tint.g,tint.b));
            float tinted=saturate(1-low/max(high,.001)+(1-high)*.5);
            float through=(.18+.42*SunMaterial.x)+max(-dot(normal,normalize(SunDirection.xyz)),0)*SunDirection.w*1.4;
            c=lerp(c,tint*through+c*.22,tinted);
            t.a=lerp(t.a,.58+.3*tinted,tinted);
            float stained=dusk*(.8+.2*lamp)*smoothstep(.45,.75,tinted);
            c=lerp(c,tint*float3(1.6,1.25,.85)+float3(.18,.12,.05),stained);
            t.a=lerp(t.a,.86,stained);
        }
        if(!LinearPlastic())c=LinearToDisplay(c);
    }
    return float4(WorldOutput(HazeFog(c, length(i.wpos - CamPos.xyz))), t.a);
}

// A real depth-only raster pass. Atlas alpha still clips cut-out geometry.
void PSDepth(PSIn i) {
    clip(Atlas.Sample(Samp,AtlasUV(i.uv,i.rect)).a-.5);
    ClipNativeWater(i);
}

// SKIRT-pass: identiek aan PSOpaque, maar pixels binnen Extra.x meter HORIZONTAAL van de
// camera worden gediscard. De verte-skirt is een statische momentopname (centrum hermesht
// pas na ~90m drift, binnenrand-cut van het BOUW-moment) en kent runtime-edits niet --
// zonder deze draw-tijd-afsnijding kon een verouderde of te-klein-gecutte skirt de echte
// nabije wereld afdekken, zichtbaar waar edits het terrein verlaagd hadden (schateiland).
// Binnen de cut tekenen de echte chunks gegarandeerd, dus er valt nooit een gat.
float4 PSSkirt(PSIn i) : SV_TARGET
{
    float2 d = i.wpos.xz - CamPos.xz;
    clip(dot(d, d) - Extra.x * Extra.x);
    float4 t = Atlas.Sample(Samp, AtlasUV(i.uv, i.rect));
    if (t.a < 0.5) discard;
    float3 c = Plastic(t.rgb, i);
    return float4(WorldOutput(HazeFog(c, length(i.wpos - CamPos.xyz))), 1);
}";
}
