using System;
using GoogleMobileAds.Api;
using UnityEngine;

/// <summary>
/// The game's one way to the ad SDK: the bottom banner, the launch app-open ad, the interstitial
/// on leaving a level and the rewarded revive. App-open and interstitial are skipped, with their
/// callbacks run at once, until AdMobEngagement unlocks them.
/// </summary>
public static class AdMobService
{
    private const string BannerUnitId = "ca-app-pub-test/banner";
    private const string InterstitialUnitId = "ca-app-pub-test/interstitial";
    private const string RewardedUnitId = "ca-app-pub-test/rewarded";
    private const string AppOpenUnitId = "ca-app-pub-test/app-open";

    private static bool initialized;
    private static bool nonRewardedUnlocked;
    private static bool bannerWanted;
    private static BannerView banner;
    private static InterstitialAd interstitial;
    private static RewardedAd rewarded;
    private static AppOpenAd appOpen;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        initialized = false;
        nonRewardedUnlocked = false;
        bannerWanted = false;
        banner = null;
        interstitial = null;
        rewarded = null;
        appOpen = null;
    }

    /// <summary>
    /// Starts the SDK once; later calls do nothing. The launch app-open ad loads only when an
    /// earlier launch already unlocked it.
    /// </summary>
    public static void Initialize()
    {
        if (initialized)
        {
            return;
        }

        initialized = true;
        nonRewardedUnlocked = AdMobEngagement.NonRewardedAdsUnlocked;
        MobileAds.Initialize(() =>
        {
            if (nonRewardedUnlocked)
            {
                AppOpenAd.Load(AppOpenUnitId, new AdRequest(), (ad, error) => appOpen = ad);
            }
        });
    }

    /// <summary>
    /// Loads the one banner on first use (again after a failed load) and shows it once loaded.
    /// </summary>
    public static void ShowBottomBanner()
    {
        bannerWanted = true;
        if (banner != null)
        {
            banner.Show();
            return;
        }

        BannerView view = new BannerView(BannerUnitId);
        banner = view;
        view.OnBannerAdLoaded += () =>
        {
            if (bannerWanted)
            {
                view.Show();
            }
        };
        view.OnBannerAdLoadFailed += error => banner = null;
        view.LoadAd(new AdRequest());
    }

    public static void HideBottomBanner()
    {
        bannerWanted = false;
        if (banner != null)
        {
            banner.Hide();
        }
    }

    public static void PreloadLevelAds()
    {
        if (interstitial == null)
        {
            InterstitialAd.Load(InterstitialUnitId, new AdRequest(), (ad, error) => interstitial = ad);
        }

        if (rewarded == null)
        {
            RewardedAd.Load(RewardedUnitId, new AdRequest(), (ad, error) => rewarded = ad);
        }
    }

    /// <summary>
    /// The way back to the lobby: done runs once on every outcome, when the ad closes or at once.
    /// </summary>
    public static void TryShowInterstitialLevel(Action done)
    {
        InterstitialAd ad = nonRewardedUnlocked ? interstitial : null;
        if (ad == null)
        {
            Debug.Log("[AdMob] Interstitial skipped: " + (nonRewardedUnlocked ? "none loaded." : "locked."));
            done?.Invoke();
            return;
        }

        interstitial = null;
        ad.OnAdFullScreenContentClosed += () => done?.Invoke();
        ad.OnAdFullScreenContentFailed += error => done?.Invoke();
        ad.Show();
    }

    /// <summary>
    /// Shows the rewarded ad, loading one first when none is ready. onRewarded runs when it closes
    /// after paying; onFailed gets a reason when it cannot load or show, or closes unpaid.
    /// </summary>
    public static void ShowRewarded(AdPlacement placement, Action onRewarded, Action<string> onFailed)
    {
        RewardedAd ready = rewarded;
        rewarded = null;
        if (ready != null)
        {
            ShowLoadedRewarded(ready, placement, onRewarded, onFailed);
            return;
        }

        RewardedAd.Load(RewardedUnitId, new AdRequest(), (ad, error) =>
        {
            if (ad == null)
            {
                onFailed?.Invoke("rewarded ad failed to load: " + error);
                return;
            }

            ShowLoadedRewarded(ad, placement, onRewarded, onFailed);
        });
    }

    /// <summary>
    /// The Start button's gate: done runs once on every outcome, when the ad closes or at once
    /// (locked, not loaded or failed to load).
    /// </summary>
    public static void TryShowAppOpenLaunch(Action done)
    {
        AppOpenAd ad = nonRewardedUnlocked ? appOpen : null;
        if (ad == null)
        {
            Debug.Log("[AdMob] App-open skipped: " + (nonRewardedUnlocked ? "none loaded." : "locked."));
            done?.Invoke();
            return;
        }

        appOpen = null;
        ad.OnAdFullScreenContentClosed += () => done?.Invoke();
        ad.OnAdFullScreenContentFailed += error => done?.Invoke();
        ad.Show();
    }

    /// <summary>
    /// Called on the round that unlocks the non-rewarded ads, starting with the interstitial on
    /// leaving this level.
    /// </summary>
    public static void NotifyNonRewardedAdsUnlocked()
    {
        nonRewardedUnlocked = true;
        Debug.Log("[AdMob] Non-rewarded full-screen ads unlocked.");
    }

    private static void ShowLoadedRewarded(RewardedAd ad, AdPlacement placement, Action onRewarded, Action<string> onFailed)
    {
        bool paid = false;
        ad.OnAdFullScreenContentClosed += () =>
        {
            if (paid)
            {
                onRewarded?.Invoke();
            }
            else
            {
                onFailed?.Invoke("rewarded ad closed before paying");
            }
        };
        ad.OnAdFullScreenContentFailed += error => onFailed?.Invoke("rewarded ad failed to show: " + error);
        Debug.Log("[AdMob] Showing a rewarded ad for " + placement + ".");
        ad.Show(() => paid = true);
    }
}
