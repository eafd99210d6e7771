/*
 * Builds a fixed-orientation fruit factory hall into a block sink around an anchor and gives world
 * positions for its oven, train stop, entrance and interior. Build places blocks relative to (x,
 * y, z), while each position helper adds a rotated local offset to the anchor block's horizontal
 * center.
 */
using System.Numerics;

namespace ValteTor.Core;

/// <summary>Eigen gebouw op de Plaza: de fabriekslogistiek achter de fruitjes.</summary>
public static class FruitFactoryHall
{
    public const string Name = "Fruitfabriekhal";
    /// <summary>
    /// Radius 8 reaches the farthest placed blocks: the path runs to dz = -7 and the train stop to
    /// dx = -8. Height 6 covers the layers dy 0 through 5.
    /// </summary>
    public const int Radius = 8;
    public const int Height = 6;
    public static Vector3 Point(int x, int y, int z, Vector3 local, int rotation = 0) =>
        new Vector3(x + 0.5f, y, z + 0.5f) + CircuitDevices.Rotate(local, (4 - rotation) & 3);
    public static Vector3 Oven(int x,int y,int z,int rotation=0) => Point(x,y,z,new Vector3(-1,1.5f,0),rotation);
    public static Vector3 TrainStop(int x,int y,int z,int rotation=0) => Point(x,y,z,new Vector3(-7,1.4f,0),rotation);
    public static Vector3 Entrance(int x,int y,int z,int rotation=0) => Point(x,y,z,new Vector3(1,1,-7),rotation);
    public static Vector3 Inside(int x,int y,int z,int rotation=0) => Point(x,y,z,new Vector3(1,1,-2),rotation);
    public static void Build(IBlockSink sink, int x,int y,int z)
    {
        void S(int dx,int dy,int dz,BlockType block) => sink.Set(x+dx,y+dy,z+dz,block);
        // Open binnenruimte met dakraam.
        for(int dx=-4;dx<=4;dx++) for(int dz=-4;dz<=4;dz++) for(int dy=1;dy<=4;dy++) S(dx,dy,dz,BlockType.Air);
        for(int dx=-5;dx<=5;dx++) for(int dz=-5;dz<=5;dz++) { S(dx,0,dz,BlockType.StoneBricks); S(dx,5,dz,Math.Abs(dx)<=2&&Math.Abs(dz)<=2?BlockType.Glass:BlockType.Terracotta); }
        for(int dy=1;dy<=4;dy++)for(int a=-5;a<=5;a++){
            // The south wall and the west wall each get a doorway 3 wide (a from -1 to 1) and 3
            // high.
            S(a,dy,-5,Math.Abs(a)<=1&&dy<=3?BlockType.Air:BlockType.Bricks);
            S(a,dy,5,Math.Abs(a)>=2&&Math.Abs(a)<=3&&(dy==2||dy==3)?BlockType.Glass:BlockType.Bricks);
            S(-5,dy,a,Math.Abs(a)<=1&&dy<=3?BlockType.Air:Math.Abs(a)==3&&(dy==2||dy==3)?BlockType.Glass:BlockType.Bricks);
            S(5,dy,a,Math.Abs(a)<=3&&Math.Abs(a)>=1&&(dy==2||dy==3)?BlockType.Glass:BlockType.Bricks);
        }
        for(int dx=-2;dx<=2;dx++)for(int dz=-7;dz<=-6;dz++)S(dx,0,dz,BlockType.Path); // Pad naar de poort.
        for(int dx=-8;dx<=-6;dx++)for(int dz=-3;dz<=3;dz++)S(dx,0,dz,dx==-7?BlockType.WoolYellow:BlockType.StoneBricks); // Spoorstop.
        // Red lands on dx -2, 0 and 2, since -2 % 2 is 0 in C#; the next line replaces the red at
        // dx 0.
        for(int dx=-3;dx<=3;dx++)S(dx,4,-5,dx%2==0?BlockType.WoolRed:BlockType.WoolWhite); // Kleurige doek en een oogstbare aardbei luchten de muur open.
        S(0,4,-5,BlockType.Aardbei);
        // Gloeiblokken in de vier hoeken.
        foreach(int p in new[]{-3,3})foreach(int q in new[]{-3,3})S(p,4,q,BlockType.Gloeiblok);
        S(3,1,3, BlockType.Kist); // Opslag.
        // Uses the same horizontal offset (-1, 0) as Oven's local point.
        S(-1,1,0, BlockType.FruitBakkerij);
    }
}
