/*
 * Holds the capture class's private key and cache-entry types: exact-match keys for built regions
 * and horizon vertices, per-chunk entries that total their meshes' memory, and far-surface entries
 * that keep the current mesh next to the inputs recorded for a build job.
 */
using ValteTor.Core;
using ValteTor.Render;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.Versioning;
using System.Text.Json;

namespace ValteTor.Common.Browser;

public sealed partial class PlanetaryVisualCapture
{
    private sealed partial record SkylineSelection;
    private readonly record struct BuiltRegionKey(int X,int Z,bool Authored,bool Lighting,long Stamp);
    private sealed class BuiltRegionKeyComparer:IEqualityComparer<BuiltRegionKey>
    { public static readonly BuiltRegionKeyComparer Instance=new();
      public bool Equals(BuiltRegionKey a,BuiltRegionKey b)=>a.X==b.X&&a.Z==b.Z&&a.Authored==b.Authored&&a.Lighting==b.Lighting&&a.Stamp==b.Stamp;
      /// <summary>
      /// The hash multiplies (X*92821 XOR Z) by 4 to leave the low two bits for the flags, then
      /// XORs in both halves of Stamp; X=1, Z=0, Authored only, Stamp 0 gives 371286, and overflow
      /// wraps.
      /// </summary>
      public int GetHashCode(BuiltRegionKey k)=>(k.X*92821^k.Z)*4+(k.Authored?2:0)+(k.Lighting?1:0)^(int)k.Stamp^(int)(k.Stamp>>32); }
    private readonly record struct HorizonVertexKey(int X,int Y,int Z,int U,int V,int Light,int R0,int R1,int R2,int R3,int Emission)
    { public static HorizonVertexKey Of(Vertex v)=>new(B(v.Pos.X),B(v.Pos.Y),B(v.Pos.Z),B(v.UV.X),B(v.UV.Y),B(v.Light),B(v.AtlasRect.X),B(v.AtlasRect.Y),B(v.AtlasRect.Z),B(v.AtlasRect.W),B(v.LocalLight));
      /// <summary>
      /// Raw float bits make equality exact, so +0 and -0 differ, while NaNs with the same bits
      /// match.
      /// </summary>
      private static int B(float v)=>BitConverter.SingleToInt32Bits(v); }
    private sealed class RestingRocket { public PlanetVector Position; public Quaternion Orientation; public BrowserPlanetaryMesh Mesh=null!;
      public (string Path,Matrix4x4 Transform)[] Minifigures=Array.Empty<(string,Matrix4x4)>(); }
    private readonly record struct RigidFrame(Quaternion Rotation,Vector3 OriginalAnchor,Vector3 RelativeAnchor);
    private readonly record struct ChunkAddress(SpaceBody Body,int X,int Y,int Z);
    private sealed class ChunkEntry
    {
        public long Stamp,Version;public bool Lighting;
        /// <summary>
        /// A null mesh counts as zero bytes.
        /// </summary>
        public long RetainedBytes=>(long)(Opaque?.RetainedBytes??0)+(long)(Blend?.RetainedBytes??0);
        public long RawBytes=>(Opaque?.RawBytes??0)+(Blend?.RawBytes??0);
        public CachedPlanetaryMesh? Opaque,Blend;
        public LinkedListNode<ChunkAddress>? InactiveNode;
    }
    private sealed class FarEntry
    {
        /// <summary>
        /// Both revisions start at -1, which differs from any non-negative revision.
        /// </summary>
        public long Revision=-1,BuiltMillis,GroundPresentationRevision=-1;public (long,long,long,int,int,int,int,(int,int)) GroundView;
        public int Budget;public PlanetVector ViewCell;public BrowserPlanetaryMesh Mesh=null!;public PlanetarySurfaceLod.FarSurfaceBuild Job=null!;
        /// <summary>
        /// These Job fields mirror Revision, GroundView, Budget and ViewCell for the build held in
        /// Job.
        /// </summary>
        public PlanetaryUniverse JobUniverse=null!;public long JobRevision,JobGroundRevision;public (long,long,long,int,int,int,int,(int,int)) JobGroundView;
        public int JobBudget;public PlanetVector JobCell;
    }
}
