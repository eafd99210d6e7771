namespace ValteTor.Core;

/// <summary>An item in the hotbar: a placeable block, a multi-block structure, or a buildable animal.</summary>
public readonly struct Placeable
{
    public readonly bool IsStructure, IsAnimal;
    public readonly BlockType Block;
    public readonly int StructIndex;
    public readonly int AnimalIndex;
    public readonly bool IsDevice;
    public readonly CircuitDeviceKind DeviceKind;
    public bool IsBlock => !IsStructure && !IsAnimal;
    public Placeable(BlockType b) { IsStructure = false; IsAnimal = false; Block = b; StructIndex = -1; AnimalIndex = -1; IsDevice = false; DeviceKind = default; }
    public Placeable(int s) { IsStructure = true; IsAnimal = false; Block = BlockType.Air; StructIndex = s; AnimalIndex = -1; IsDevice = false; DeviceKind = default; }
    private Placeable(int animalIndex, bool animal) { IsStructure = false; IsAnimal = animal; Block = BlockType.Air; StructIndex = -1; AnimalIndex = animalIndex; IsDevice = false; DeviceKind = default; }
    private Placeable(CircuitDeviceKind kind) { IsStructure = IsAnimal = false; Block = BlockType.CircuitDevice; StructIndex = AnimalIndex = -1; IsDevice = true; DeviceKind = kind; }
    public static Placeable FromDevice(CircuitDeviceKind kind) => new(kind);
    public static Placeable FromAnimal(int animalIndex) => new(animalIndex, true);

    /// <summary>Buildable animal model, or <c>null</c> when this item is not an animal.</summary>
    public Model AnimalModel =>
        IsAnimal && AnimalIndex >= 0 && AnimalIndex < Models.BuildableAnimals.Count ? Models.BuildableAnimals[AnimalIndex] : null;

    public string Name => IsDevice ? CircuitDevices.Definitions[(byte)DeviceKind].Name : IsStructure ? StructureRegistry.All[StructIndex].Name : IsAnimal ? AnimalModel?.Name ?? "Dier" : BlockRegistry.Get(Block).Name;

    public string CategoryName => IsDevice ? "Schakelapparaat" : IsStructure ? "Bouwwerk" : IsAnimal ? "Dier" : "Los blok";

    /// <summary>Structures and blocks that count as furniture.</summary>
    public bool IsFurniture => IsStructure
        ? Name is "Bed" or "Eettafel" or "Bank" or "Kast" or "Tafellamp" or "Open-haard" or "Schilderij"
            or "Muziekhoek" or "Boekenkast-wand" or "Picknicktafel" or "Knusse-kamer" or "Keuken"
        : Block is BlockType.Stoel or BlockType.Tafel or BlockType.Kast or BlockType.Oven or BlockType.Muziekdoos or BlockType.Bank;

    /// <summary>Items the player can interact with: devices, edible or logistics blocks, and interactive structures and blocks.</summary>
    public bool IsInteractive => IsDevice || (!IsStructure && !IsAnimal && (CakeEating.IsEdible(Block) || FruitLogistics.IsAnchor(Block)))
        || (IsStructure
        ? Name is "Bed" or "Kast" or "Deur" or "Knusse-kamer" or "Keuken" or "Muziekhoek" or "Slimme-deur" or "Muziek-trampoline"
        : Block is BlockType.Werkbank or BlockType.Kist or BlockType.Bom or BlockType.Schakelaar
            or BlockType.Lamp
            or BlockType.Drukplaat or BlockType.BandNoord or BlockType.BandOost or BlockType.BandZuid or BlockType.BandWest or BlockType.Ventilator or BlockType.Springpad or BlockType.NotepadC or BlockType.NotepadE or BlockType.NotepadG
            or BlockType.Deur or BlockType.Lift or BlockType.Gloeiblok or BlockType.Knop or BlockType.Luik or BlockType.Stoel or BlockType.Kast or BlockType.Oven or BlockType.Muziekdoos or BlockType.Bank or BlockType.Nachtsensor or BlockType.Knippertimer or BlockType.Regensensor or BlockType.Bewegingsmelder or BlockType.Signaalblok
            or (>= BlockType.Bouwer and <= BlockType.Vertrager));

    /// <summary>Book category for one inventory card: furniture first, then button-enabled blocks, then plain building blocks.</summary>
    public string BookGroupName => IsFurniture ? "Meubels" : IsInteractive ? "Interactief" : CategoryName;

    /// <summary>Representative tile for the item's icon.</summary>
    public Tile Icon
    {
        get
        {
            if (IsDevice) return BlockRegistry.Get(CircuitDevices.Definitions[(byte)DeviceKind].Icon).Side;
            if (IsStructure) return BlockRegistry.Get(StructureRegistry.All[StructIndex].Icon).Side;
            if (!IsAnimal) return BlockRegistry.Get(Block).Side;
            if (AnimalModel?.Boxes is { } boxes)
            {
                foreach (ModelBox b in boxes) if (b.Primary) return b.Tile;
                if (boxes.Length > 0) return boxes[0].Tile;
            }
            return Tile.GrassTop;
        }
    }
}

/// <summary>Index registry for all inventory items, plus Dutch category names for the hotbar row HUD.</summary>
public static class PlaceableRegistry
{
    /// <summary>First placeable index that is a structure (after all blocks).</summary>
    public static readonly int StructureStartIndex;
    /// <summary>First placeable index that is a buildable animal (after all structures).</summary>
    public static readonly int AnimalStartIndex;

    public static readonly List<Placeable> All = new();

    static PlaceableRegistry()
    {
        // Order defines the index ranges: blocks, then structures before the fruit factory, then
        // animals, then circuit devices, and only then the fruit factory and later structures.
        foreach (BlockType b in BlockRegistry.Hotbar) All.Add(new Placeable(b));
        StructureStartIndex = All.Count;
        // When the name is not found, IndexOf is taken to give -1; the first loop then adds
        // nothing and the last loop adds every structure from 0.
        int factory = StructureRegistry.IndexOf("Fruitfabriekhal");
        for (int i = 0; i < factory; i++) All.Add(new Placeable(i));
        AnimalStartIndex = All.Count;
        for (int i = 0; i < Models.BuildableAnimals.Count; i++) All.Add(Placeable.FromAnimal(i));
        foreach (CircuitDeviceDefinition d in CircuitDevices.Definitions) All.Add(Placeable.FromDevice(d.Kind));
        if (factory >= 0) All.Add(new Placeable(factory));
        for (int i = factory + 1; i < StructureRegistry.All.Count; i++) All.Add(new Placeable(i));
        // Categories are filled once here, after All is complete, because HotbarCategoryOf reads
        // All.
        for (int i = 0; i < All.Count; i++)
            HotbarCategoryItems[HotbarCategoryOf(i)].Add(i);
    }

    /// <summary>Hotbar / book categories, one after another: resources, building, furniture, interactive, structures, animals.</summary>
    public static readonly string[] HotbarCategoryNames =
        { "Grondstoffen", "Bouwblokken", "Meubels", "Interactief", "Bouwwerken", "Dieren" };

    public const int ResourcesCategory = 0, BlocksCategory = 1, FurnitureCategory = 2, InteractiveCategory = 3,
        StructuresCategory = 4, AnimalsCategory = 5;

    /// <summary>Which <see cref="HotbarCategoryNames"/> entry an item belongs to.</summary>
    public static int HotbarCategoryOf(int index)
    {
        if (index < 0 || index >= All.Count) return ResourcesCategory;
        Placeable p = All[index];
        // Checks run in priority order: an item that is both furniture and interactive lands in
        // furniture, and interactive structures land in interactive, not structures.
        if (p.IsAnimal) return AnimalsCategory;
        if (p.IsFurniture) return FurnitureCategory;
        if (p.IsInteractive) return InteractiveCategory;
        if (p.IsStructure) return StructuresCategory;
        // Blocks that have a crafting entry count as resources; everything else is a plain
        // building block.
        return CraftingDb.FromBlock(p.Block) is not null ? ResourcesCategory : BlocksCategory;
    }

    /// <summary>
    /// Length must match HotbarCategoryNames, because category numbers index this array directly.
    /// </summary>
    private static readonly List<int>[] HotbarCategoryItems = {
        new(), new(), new(), new(), new(), new(),
    };

    /// <summary>Inventory item indices whose <see cref="HotbarCategoryNames"/> entry is <paramref name="category"/>.</summary>
    public static IReadOnlyList<int> ItemsInHotbarCategory(int category) => HotbarCategoryItems[
        Math.Clamp(category, 0, HotbarCategoryItems.Length - 1)];

    /// <summary>Steps within the same hotbar block only; never leaps into another category.</summary>
    public static int StepWithinHotbarCategory(int index, int steps)
    {
        // Indices out of range and zero steps return the index unchanged.
        if (index < 0 || index >= All.Count || steps == 0) return index;
        IReadOnlyList<int> items = ItemsInHotbarCategory(HotbarCategoryOf(index));
        int p = -1;
        for (int i = 0; i < items.Count; i++) if (items[i] == index) { p = i; break; }
        if (p < 0 || items.Count == 0) return index;
        // Double modulo wraps negative steps too; with 4 items, position 0 stepped by -1 gives ((0
        // - 1) % 4 + 4) % 4 = 3.
        return items[((p + steps) % items.Count + items.Count) % items.Count];
    }

    /// <summary>Jumps whole book categories, landing on the first item of that category.</summary>
    public static int StepHotbarCategory(int index, int steps)
    {
        if (index < 0 || index >= All.Count || steps == 0) return index;
        int n = HotbarCategoryNames.Length;
        // Categories wrap around both ways; from animals (5) one step forward gives resources (0).
        int target = ((HotbarCategoryOf(index) + steps) % n + n) % n;
        IReadOnlyList<int> items = ItemsInHotbarCategory(target);
        // An empty target category leaves the selection where it was instead of skipping on.
        return items.Count > 0 ? items[0] : index;
    }

    /// <summary>True when stepping from <paramref name="leftIndex"/> to <paramref name="rightIndex"/> crosses a category seam.</summary>
    public static bool IsCategoryBoundary(int leftIndex, int rightIndex)
    {
        if (leftIndex < 0 || rightIndex < 0 || leftIndex >= All.Count || rightIndex >= All.Count) return false;
        return HotbarCategoryOf(leftIndex) != HotbarCategoryOf(rightIndex);
    }

    /// <summary>Hotbar index that places <paramref name="b"/>; <c>-1</c> if none does.</summary>
    public static int IndexOfBlock(BlockType b) => All.FindIndex(p => p.IsBlock && p.Block == CakeEating.CanonicalBlock(b));

    /// <summary>Hotbar index that hatches <paramref name="species"/>; <c>-1</c> if that animal is not buildable.</summary>
    public static int IndexOfAnimal(string species) =>
        All.FindIndex(p => p.IsAnimal && string.Equals(p.Name, species, StringComparison.OrdinalIgnoreCase));
}
