using UnityEngine;

/// <summary>
/// Counts finished rounds (won or lost) across launches. The non-rewarded full-screen ads
/// (app-open and interstitial) stay off until the player has finished RoundsToUnlock rounds.
/// </summary>
public static class AdMobEngagement
{
    private const int RoundsToUnlock = 3;
    private const string RoundsCompletedKey = "admob_rounds_completed";

    /// <summary>
    /// Read from PlayerPrefs, so an unlock earned in an earlier launch holds from boot on.
    /// </summary>
    internal static bool NonRewardedAdsUnlocked
    {
        get { return PlayerPrefs.GetInt(RoundsCompletedKey, 0) >= RoundsToUnlock; }
    }

    /// <summary>
    /// Counts one finished round and saves the count at once. True only on the round that reaches
    /// RoundsToUnlock; every earlier and later round returns false.
    /// </summary>
    public static bool RecordRoundCompleted()
    {
        int rounds = PlayerPrefs.GetInt(RoundsCompletedKey, 0) + 1;
        PlayerPrefs.SetInt(RoundsCompletedKey, rounds);
        PlayerPrefs.Save();
        return rounds == RoundsToUnlock;
    }
}
