namespace ValteTor.Core;

/// <summary>
/// What a client's part-editor request asks the host to do; sent as one byte in
/// <see cref="NetPartEditorInput.Action"/>, so the values are fixed.
/// </summary>
public enum PartEditAction : byte
{
    /// <summary>No request: the entry only refreshes the player's presence.</summary>
    None = 0,
    /// <summary>Place the carried part.</summary>
    Place = 1,
    /// <summary>Remove the aimed part (its id travels in SupportId).</summary>
    Remove = 2,
    /// <summary>Undo the player's last part edit.</summary>
    Undo = 3,
    /// <summary>Spawn a whole prefab model; the part's PartId names the prefab.</summary>
    SpawnPrefab = 4,
}
