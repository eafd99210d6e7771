namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// One rendered shot of a proof run, as written to its JSON evidence: the shot's name, its
    /// PNG, the draw calls and chunks of the frame, the indices drawn, what the hand held, the
    /// part ghost shown and the SHA-256 of the pixels.
    /// </summary>
    private sealed record ProofShotRecord<TName, TFile, TDraws, TChunks, TIndices, THand, TGhost, TSha>(
        TName Name, TFile File, TDraws DrawCalls, TChunks Chunks, TIndices Indices, THand HandItem, TGhost PartGhost, TSha Sha256);
}
