namespace ValteTor.Core;

internal static partial class NetIO
{
    /// <summary>
    /// A client block delta: every block byte must be below 251 and the cake and build slots 0..4.
    /// Only conditional deltas may carry circuit expectations or a cake slot.
    /// </summary>
    internal static bool ValidInputBlockDelta(NetBlockDelta delta) =>
        (byte)delta.Block < 251 && (byte)delta.ExpectedBlock < 251 &&
        delta.CakeLocalSlot <= 4 && delta.BuildLocalSlot <= 4 && delta.BuildRoundId >= 0 &&
        (delta.IsConditional || (delta.ExpectedCircuitSetting is null &&
            delta.RestoreCircuitSetting is null && delta.CakeLocalSlot == 0));

    /// <summary>
    /// A cake bite is a conditional delta from local slot 1..4 that turns an edible block into its
    /// next bite and touches no circuit setting.
    /// </summary>
    internal static bool ValidCakeBite(NetBlockDelta delta) =>
        delta.IsConditional && delta.CakeLocalSlot is >= 1 and <= 4 &&
        CakeEating.IsEdible(delta.ExpectedBlock) && delta.Block == CakeEating.NextBite(delta.ExpectedBlock) &&
        delta.ExpectedCircuitSetting is null && delta.RestoreCircuitSetting is null;

    /// <summary>
    /// A carried cake is either nothing (air) or a whole, bitten or fruit cake.
    /// </summary>
    internal static bool ValidCarriedCake(BlockType block) =>
        block == BlockType.Air || CakeEating.IsCake(block);

    /// <summary>
    /// A carry request needs a positive sequence, local slot 1..4, a known action and a cell with
    /// X and Z in 0..16383 and Y in 0..1023. A pick-up names the cake it saw there; a placement
    /// expects air.
    /// </summary>
    internal static bool ValidCakeCarryRequest(NetCakeCarryRequest request) =>
        request.Sequence > 0 && request.LocalSlot is >= 1 and <= 4 &&
        request.X is >= 0 and < 16384 && request.Z is >= 0 and < 16384 && request.Y is >= 0 and < 1024 &&
        request.Action switch
        {
            CakeCarryAction.PickUp => CakeEating.IsCake(request.ExpectedBlock),
            CakeCarryAction.Place => request.ExpectedBlock == BlockType.Air,
            _ => false
        };

    /// <summary>
    /// A carry state names a visitor identity in its stored form (32 lowercase hex digits), a peer
    /// of 0 (not connected) or 1..256, a sequence of zero or more, four carried cakes and a message
    /// of at most 256 characters.
    /// </summary>
    internal static bool ValidCakeCarryState(NetCakeCarryState state) =>
        state.Identity is not null && Simulation.TryFigureVisitorIdentity(state.Identity, out string identity) &&
        identity == state.Identity && state.Peer is >= 0 and <= MaxSnapshotPlayers && state.Sequence >= 0 &&
        ValidCarriedCake(state.Cake1) && ValidCarriedCake(state.Cake2) &&
        ValidCarriedCake(state.Cake3) && ValidCarriedCake(state.Cake4) &&
        state.Message is { Length: <= 256 };
}
