namespace ValteTor.Core;

/// <summary>A circuit machine's setting at a block position.</summary>
public readonly record struct NetCircuitSetting(int X, int Y, int Z, BlockType Block, int Setting);

/// <summary>Authoritative conveyor running state at a block position.</summary>
public readonly record struct NetCircuitConveyor(int X, int Y, int Z, bool Running);

/// <summary>
/// Checks machine settings received over the network before they are applied; every rule rejects
/// negative settings.
/// </summary>
public static class CircuitSettingPolicy
{
    public static bool IsValid(BlockType block, int setting)
    {
        if (setting < 0) return false;
        // Adjustable-range blocks, builders and delay blocks treat the setting as an index into
        // their own table, so it must be below that table's length.
        if (Simulation.HasAdjustableRange(block)) return setting < Simulation.SignalRanges.Length;
        if (block == BlockType.Bouwer) return setting < Simulation.BuilderBlocks.Length;
        if (block == BlockType.Vertrager) return setting < Simulation.DelaySeconds.Length;
        // Any other block is valid only as a circuit device whose setting decodes; every remaining
        // block type rejects every setting.
        return block == BlockType.CircuitDevice && CircuitDevices.Decode(setting, out _, out _, out _);
    }

    // Contact/energised and momentary button variants are distinct block ids, but
    // each pair is treated as one machine.
    public static bool IsSameMachine(BlockType expected, BlockType current)
        => Canonical(expected) == Canonical(current);

    /// <summary>
    /// Maps the pressed or energised variant to its resting id; ids without a variant map to
    /// themselves.
    /// </summary>
    private static BlockType Canonical(BlockType block) => block switch
    {
        BlockType.SchakelaarAan => BlockType.Schakelaar,
        BlockType.KnopIngedrukt => BlockType.Knop,
        BlockType.DrukplaatIngedrukt => BlockType.Drukplaat,
        _ => block
    };
}
