using System.Collections.Generic;

/// <summary>
/// One shelf: fruit layers front to back, optionally sealed by chains.
/// </summary>
public class ShelfState
{
    public int SealChains;

    public readonly List<List<int>> Layers = new List<List<int>>();

    public List<int> Front
    {
        // Index 0 is the front layer; this throws when Layers is empty.
        get { return Layers[0]; }
    }

    public bool IsSealed
    {
        // Zero or negative chain counts both read as open.
        get { return SealChains > 0; }
    }

    public int LayerCount
    {
        get { return Layers.Count; }
    }
}

/// <summary>
/// Result of one move or power-up on the board.
/// </summary>
public class GameMoveOutcome
{
    public bool Success;
    public int ClearedSets;
    public int RevealedLayers;
    public int UnlockedShelves;
    public int RemovedFruit;
    /// <summary>
    /// Starts empty rather than null.
    /// </summary>
    public string Message = "";
}
