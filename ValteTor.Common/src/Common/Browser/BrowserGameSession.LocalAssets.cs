/*
 * Public per-slot accessors for the browser's assets, texture atlas and item previews. Each one
 * runs the shared implementation inside ForLocalUi, with slot 1 as the default.
 */
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Common.Browser;

public sealed partial class BrowserGameSession
{
    public BrowserAssets? GetAssetsForLocal(int localSlot = 1) => ForLocalUi(localSlot, GetAssets);

    public BrowserAtlas GetAtlasForLocal(int localSlot = 1) => ForLocalUi(localSlot, () =>
    {
        RequireEngine();
        // RequireEngine runs before _atlas is read.
        return new BrowserAtlas(_atlas.Width, _atlas.Height, _atlas.Pixels);
    });

    public BrowserItemPreview GetItemPreviewForLocal(int index, int carriedCakeBlock = 0, int localSlot = 1) =>
        ForLocalUi(localSlot, () => GetItemPreview(index, carriedCakeBlock));

    public BrowserItemPreview GetCraftedItemPreviewForLocal(int id, int localSlot = 1) =>
        ForLocalUi(localSlot, () => GetCraftedItemPreview(id));
}
