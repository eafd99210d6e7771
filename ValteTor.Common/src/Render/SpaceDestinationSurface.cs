using System;
using System.Numerics;
using ValteTor.Core;
namespace ValteTor.Render;

public sealed class SpaceDestinationSurface
{
    public const int Cells=16;
    public Vector3[] Corners{get;}
    public Tile[] Tiles{get;}
    public Vector3 Min{get;private set;}
    public Vector3 Max{get;private set;}
    public SpaceRegion Region{get;}
    public long EditRevision{get;}
    public SpaceDestinationSurface(World world,ChunkGen gen,SpaceRegion region)
    {
        // Min and Max start at opposite infinities so the first corner sets both.
        Corners=new Vector3[17*17];Tiles=new Tile[256];Region=region;EditRevision=world.EditRevision;Min=new(float.PositiveInfinity);Max=new(float.NegativeInfinity);
        var step=128;for(var z=0;z<=Cells;z++)for(var x=0;x<=Cells;x++)
        {
            // The last row and column are clamped just inside the region's max edge. An edited top
            // replaces generated ground only if it exists and lies no more than 8 below it.
            var wx=region.MinX+x*step;var wz=region.MinZ+z*step;var sx=Math.Min(wx,region.MaxX-1);var sz=Math.Min(wz,region.MaxZ-1);var y=gen.GroundAt(sx,sz);var editedY=world.EditedTopSolid(sx,sz,out _);if(editedY>=0&&editedY>=y-8)y=editedY;
            var p=new Vector3(wx,y+1,wz);Corners[z*17+x]=p;Min=Vector3.Min(Min,p);Max=Vector3.Max(Max,p);
        }
        for(var z=0;z<Cells;z++)for(var x=0;x<Cells;x++){
            // Tiles are stored row-major by cell, 16 per row.
            var wx=region.MinX+x*step+step/2;var wz=region.MinZ+z*step+step/2;var surface=gen.SurfaceBlockAt(wx,wz);var y=gen.GroundAt(wx,wz);var editedY=world.EditedTopSolid(wx,wz,out var editedSurface);if(editedY>=0&&editedY>=y-8)surface=editedSurface;Tiles[z*Cells+x]=BlockRegistry.Get(surface).Top;
        }
    }
}
