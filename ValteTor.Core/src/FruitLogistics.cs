/*
 * Shared rules for fruit plants and the bakery: which blocks and items count, how many fruits a
 * plant hangs and where, and how large a full fruit is drawn, plus read-only snapshots of fruits,
 * plant sites and bakeries.
 */
using System.Numerics;

namespace ValteTor.Core;
public static class FruitLogistics
{
    public const int MaxSites = 128, MaxFruit = 512;
    public const float GrowSeconds = 35f, RipeHangSeconds = 6f, BakeSeconds = 8f;
    public const int FruitPerCake = 3;
    /// <summary>
    /// Both range checks depend on enum order, so every value from Appel to Aardbei, or from
    /// Appelboom to Aardbeiplant, counts.
    /// </summary>
    public static bool IsFruit(int item)=>item is >=(int)Item.Appel and <=(int)Item.Aardbei;
    public static bool IsPlant(BlockType block)=>block is >=BlockType.Appelboom and <=BlockType.Aardbeiplant;
    public static bool IsAnchor(BlockType block)=>IsPlant(block)||block==BlockType.FruitBakkerij;
    /// <summary>
    /// Returns -1 for any block other than the four plants, FruitBakkerij included.
    /// </summary>
    public static int ItemOf(BlockType block)=>block switch { BlockType.Appelboom=>(int)Item.Appel, BlockType.Meloenplant=>(int)Item.Watermeloen, BlockType.Sinaasappelboom=>(int)Item.Sinaasappel, BlockType.Aardbeiplant=>(int)Item.Aardbei, _=>-1 };
    /// <summary>
    /// Fruit trees hang 4 fruits; every other block hangs 2.
    /// </summary>
    public static int Slots(BlockType block)=>block is BlockType.Appelboom or BlockType.Sinaasappelboom ? 4 : 2;
    public static Vector3 HangingOffset(BlockType block,int slot)
    {
        // On trees any slot above 2 takes the fourth offset, and on other blocks any slot other
        // than 0 takes the second.
        if(block is BlockType.Appelboom or BlockType.Sinaasappelboom) return slot switch {0=>new Vector3(-.72f,2.35f,-.48f),1=>new Vector3(.68f,2.7f,-.35f),2=>new Vector3(-.35f,2.95f,.65f),_=>new Vector3(.7f,2.45f,.6f)};
        float height=block==BlockType.Meloenplant?.6f:.36f;
        return slot==0 ? new Vector3(-.28f,height,.18f) : new Vector3(.3f,height,-.2f);
    }
    /// <summary>
    /// Non-fruit ids also get the default 0.23.
    /// </summary>
    public static float FullScale(int item)=>item switch {(int)Item.Aardbei=>.16f,(int)Item.Watermeloen=>.38f,_=>.23f};
}
public readonly struct FruitView(int id,int item,Vector3 position,float scale,bool ripe,bool falling,bool grounded)
{ public readonly int Id=id, ItemId=item; public readonly Vector3 Position=position; public readonly float Scale=scale; public readonly bool Ripe=ripe, Falling=falling, Grounded=grounded; }
public readonly struct FruitSiteView(int x,int y,int z,BlockType block)
{ public readonly int X=x,Y=y,Z=z,ItemId=FruitLogistics.ItemOf(block); public readonly BlockType Block=block; public Vector3 Position=>new(X+.5f,Y,Z+.5f); }
/// <summary>
/// Output is one block up and one block further along +Z: a bakery at (4, 10, 2) outputs at (4.5,
/// 11.5, 3.5).
/// </summary>
public readonly struct FruitBakeryView(int x,int y,int z,int stored,float progress,bool running,bool blocked)
{ public readonly int X=x,Y=y,Z=z,StoredFruit=stored; public readonly float Progress=progress; public readonly bool Running=running,Blocked=blocked; public Vector3 Position=>new(X+.5f,Y,Z+.5f); public Vector3 Output=>new(X+.5f,Y+1.5f,Z+1.5f); }
