/// <summary>
/// Ad placements the game can request; Revive is the only value.
/// </summary>
public enum AdPlacement { Revive }
