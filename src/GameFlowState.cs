using UnityEngine;

/// <summary>
/// Launch values carried between scenes as statics - set in PrepareLaunch before LoadScene.
/// Statics reset on every subsystem registration, so they never arrive pre-loaded.
/// </summary>
public static class GameFlowState
{
    /// <summary>
    /// GameDefinitions mode key, or "" when at the lobby.
    /// </summary>
    public static string ModeKey { get; private set; } = "";

    public static int Level { get; private set; }

    public static bool ReturningToLobby { get; private set; }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        ModeKey = "";
        Level = 0;
        ReturningToLobby = false;
    }

    public static void PrepareLaunch(string modeKey, int level)
    {
        ModeKey = modeKey;
        // Out-of-range levels are pulled into 1..MaxLevel, so 0 launches level 1 and 25 launches
        // level 20.
        Level = Mathf.Clamp(level, 1, GameDefinitions.MaxLevel);
        // A new launch clears any pending lobby return.
        ReturningToLobby = false;
    }

    public static void MarkReturningToLobby()
    {
        ReturningToLobby = true;
    }

    /// <summary>
    /// Read-and-clear: only the first caller after MarkReturningToLobby sees true.
    /// </summary>
    public static bool ConsumeReturningToLobby()
    {
        bool returning = ReturningToLobby;
        ReturningToLobby = false;
        return returning;
    }
}
