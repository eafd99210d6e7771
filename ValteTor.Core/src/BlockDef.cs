/*
 * Describes how one block type is drawn and behaves: its top, side and bottom tiles, render style,
 * solidity, selectability, emitted light and hotbar presence. Static factories fill in the common
 * shapes.
 */
namespace ValteTor.Core;

public sealed class BlockDef
{
    public BlockDef(BlockType t, string name, RenderKind r, Tile top,
        Tile side, Tile bottom, bool solid = true, bool selectable = true,
        byte light = 0, bool hotbar = true)
    {
        Type = t; Name = name; Render = r; Top = top; Side = side; Bottom = bottom;
        Solid = solid; Selectable = selectable; Light = light; InHotbar = hotbar;
    }
    public BlockType Type; public string Name; public RenderKind Render;
    public bool Solid; public bool Selectable; public Tile Top, Side, Bottom; public byte Light;
    public bool InHotbar;

    /// <summary>
    /// Cube puts one tile on every face, while Column takes separate top, side and bottom tiles.
    /// Both are solid.
    /// </summary>
    public static BlockDef Cube(BlockType t, string n, Tile all, byte light = 0)
        => new(t, n, RenderKind.Cube, all, all, all, light: light);
    public static BlockDef Column(BlockType t, string n, Tile top, Tile side,
        Tile bot, byte light = 0)
        => new(t, n, RenderKind.Cube, top, side, bot, light: light);
    /// <summary>
    /// Cross blocks are not solid but stay selectable and in the hotbar by default.
    /// </summary>
    public static BlockDef Cross(BlockType t, string n, Tile tile, byte light = 0)
        => new(t, n, RenderKind.Cross, tile, tile, tile, solid: false, light: light);
}
