using System;
using GoogleMobileAds.Api;
using UnityEngine;

/// <summary>
/// The game's one way to the ad SDK: the bottom banner, the launch app-open ad, the interstitial
/// on leaving a level and the rewarded revive. App-open and interstitial are non-rewarded
/// full-screen ads: they are skipped, with their callbacks run at once, until AdMobEngagement
/// unlocks them.
/// </summary>
public static class AdMobService
{
    private const string BannerUnitId = "ca-app-pub-test/banner";
    private const string InterstitialUnitId = "ca-app-pub-test/interstitial";
    private const string RewardedUnitId = "ca-app-pub-test/rewarded";
    private const string AppOpenUnitId = "ca-app-pub-test/app-open";

    private static bool initializeStarted;
    private static bool sdkReady;
    private static bool nonRewardedUnlocked;

    private static BannerView banner;
    private static bool bannerLoaded;
    private static bool bannerWanted;

    private static InterstitialAd interstitial;
    private static bool interstitialLoading;
    private static RewardedAd rewarded;
    private static bool rewardedLoading;
    private static AppOpenAd appOpen;
    private static bool appOpenLoading;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        initializeStarted = false;
        sdkReady = false;
        nonRewardedUnlocked = false;
        banner = null;
        bannerLoaded = false;
        bannerWanted = false;
        interstitial = null;
        interstitialLoading = false;
        rewarded = null;
        rewardedLoading = false;
        appOpen = null;
        appOpenLoading = false;
    }

    /// <summary>
    /// Starts the SDK once; later calls do nothing. When it is ready, the launch app-open ad loads
    /// (if already unlocked in an earlier launch) and a banner asked for meanwhile is shown.
    /// </summary>
    public static void Initialize()
    {
        if (initializeStarted)
        {
            return;
        }

        initializeStarted = true;
        nonRewardedUnlocked = AdMobEngagement.NonRewardedAdsUnlocked;
        MobileAds.Initialize(HandleSdkReady);
    }

    public static void ShowBottomBanner()
    {
        bannerWanted = true;
        if (!sdkReady)
        {
            return;
        }

        if (banner == null)
        {
            LoadBanner();
            return;
        }

        if (bannerLoaded)
        {
            banner.Show();
        }
    }

    public static void HideBottomBanner()
    {
        bannerWanted = false;
        if (banner != null)
        {
            banner.Hide();
        }
    }

    /// <summary>
    /// Loads the rewarded ad for a revive and, once unlocked, the interstitial for leaving the level.
    /// </summary>
    public static void PreloadLevelAds()
    {
        LoadRewarded(null);
        if (nonRewardedUnlocked)
        {
            LoadInterstitial();
        }
    }

    /// <summary>
    /// Shows a loaded interstitial and calls done when it closes. Locked, not loaded or failing,
    /// done runs at once: this is the way back to the lobby, so done always runs, once.
    /// </summary>
    public static void TryShowInterstitialLevel(Action done)
    {
        Action finish = Once(done);
        if (!nonRewardedUnlocked)
        {
            Debug.Log("[AdMob] Interstitial skipped: non-rewarded ads are still locked.");
            finish();
            return;
        }

        InterstitialAd ad = interstitial;
        interstitial = null;
        if (ad == null || !ad.CanShowAd())
        {
            Debug.Log("[AdMob] Interstitial skipped: none loaded.");
            finish();
            return;
        }

        ad.OnAdFullScreenContentClosed += () =>
        {
            ad.Destroy();
            finish();
        };
        ad.OnAdFullScreenContentFailed += error =>
        {
            Debug.LogWarning("[AdMob] Interstitial failed to show: " + error);
            ad.Destroy();
            finish();
        };
        ad.Show();
    }

    /// <summary>
    /// Shows the rewarded ad, loading one first when none is ready. onRewarded runs when the ad
    /// closes after paying; onFailed gets a reason when it cannot load or show, or closes unpaid.
    /// </summary>
    public static void ShowRewarded(AdPlacement placement, Action onRewarded, Action<string> onFailed)
    {
        if (rewarded != null && !rewarded.CanShowAd())
        {
            rewarded = null;
        }

        if (rewarded != null)
        {
            ShowLoadedRewarded(placement, onRewarded, onFailed);
            return;
        }

        if (!sdkReady)
        {
            onFailed?.Invoke("ads are not initialized");
            return;
        }

        if (rewardedLoading)
        {
            onFailed?.Invoke("rewarded ad is still loading");
            return;
        }

        LoadRewarded(error =>
        {
            if (error != null)
            {
                onFailed?.Invoke("rewarded ad failed to load: " + error);
                return;
            }

            ShowLoadedRewarded(placement, onRewarded, onFailed);
        });
    }

    /// <summary>
    /// Shows the launch app-open ad when unlocked and loaded, and calls done when it closes. On
    /// every other outcome (locked, not loaded, failed) done runs at once, so the Start button is
    /// never held back.
    /// </summary>
    public static void TryShowAppOpenLaunch(Action done)
    {
        Action finish = Once(done);
        if (!nonRewardedUnlocked)
        {
            Debug.Log("[AdMob] App-open skipped: non-rewarded ads are still locked.");
            finish();
            return;
        }

        AppOpenAd ad = appOpen;
        appOpen = null;
        if (ad == null || !ad.CanShowAd())
        {
            Debug.Log("[AdMob] App-open skipped: none loaded.");
            finish();
            return;
        }

        ad.OnAdFullScreenContentClosed += () =>
        {
            ad.Destroy();
            finish();
        };
        ad.OnAdFullScreenContentFailed += error =>
        {
            Debug.LogWarning("[AdMob] App-open failed to show: " + error);
            ad.Destroy();
            finish();
        };
        ad.Show();
    }

    /// <summary>
    /// Called on the round that unlocks the non-rewarded ads: from now on they show, starting with
    /// the interstitial on leaving this level.
    /// </summary>
    public static void NotifyNonRewardedAdsUnlocked()
    {
        if (nonRewardedUnlocked)
        {
            return;
        }

        nonRewardedUnlocked = true;
        Debug.Log("[AdMob] Non-rewarded full-screen ads unlocked.");
        LoadInterstitial();
    }

    private static void HandleSdkReady()
    {
        sdkReady = true;
        if (nonRewardedUnlocked)
        {
            LoadAppOpen();
        }

        if (bannerWanted)
        {
            ShowBottomBanner();
        }
    }

    /// <summary>
    /// A failed banner is dropped, so the next ShowBottomBanner tries a new one.
    /// </summary>
    private static void LoadBanner()
    {
        BannerView view = new BannerView(BannerUnitId);
        banner = view;
        bannerLoaded = false;
        view.OnBannerAdLoaded += () =>
        {
            if (banner != view)
            {
                return;
            }

            bannerLoaded = true;
            if (bannerWanted)
            {
                view.Show();
            }
        };
        view.OnBannerAdLoadFailed += error =>
        {
            Debug.LogWarning("[AdMob] Banner failed to load: " + error);
            if (banner == view)
            {
                banner = null;
            }
            view.Destroy();
        };
        view.LoadAd(new AdRequest());
    }

    private static void LoadInterstitial()
    {
        if (!sdkReady || interstitial != null || interstitialLoading)
        {
            return;
        }

        interstitialLoading = true;
        InterstitialAd.Load(InterstitialUnitId, new AdRequest(), (ad, error) =>
        {
            interstitialLoading = false;
            if (ad == null)
            {
                Debug.LogWarning("[AdMob] Interstitial failed to load: " + error);
                return;
            }

            interstitial = ad;
        });
    }

    private static void LoadAppOpen()
    {
        if (!sdkReady || appOpen != null || appOpenLoading)
        {
            return;
        }

        appOpenLoading = true;
        AppOpenAd.Load(AppOpenUnitId, new AdRequest(), (ad, error) =>
        {
            appOpenLoading = false;
            if (ad == null)
            {
                Debug.LogWarning("[AdMob] App-open failed to load: " + error);
                return;
            }

            appOpen = ad;
        });
    }

    /// <summary>
    /// finished, when given, gets null once an ad is loaded or the load error. It is not called when
    /// no load starts (SDK not ready, an ad already loaded or loading).
    /// </summary>
    private static void LoadRewarded(Action<string> finished)
    {
        if (!sdkReady || rewarded != null || rewardedLoading)
        {
            return;
        }

        rewardedLoading = true;
        RewardedAd.Load(RewardedUnitId, new AdRequest(), (ad, error) =>
        {
            rewardedLoading = false;
            if (ad == null)
            {
                Debug.LogWarning("[AdMob] Rewarded ad failed to load: " + error);
                finished?.Invoke(string.IsNullOrEmpty(error) ? "no ad" : error);
                return;
            }

            rewarded = ad;
            finished?.Invoke(null);
        });
    }

    private static void ShowLoadedRewarded(AdPlacement placement, Action onRewarded, Action<string> onFailed)
    {
        RewardedAd ad = rewarded;
        rewarded = null;
        bool paid = false;
        bool answered = false;
        ad.OnAdFullScreenContentClosed += () =>
        {
            ad.Destroy();
            if (answered)
            {
                return;
            }

            answered = true;
            if (paid)
            {
                onRewarded?.Invoke();
            }
            else
            {
                onFailed?.Invoke("rewarded ad closed before paying");
            }
        };
        ad.OnAdFullScreenContentFailed += error =>
        {
            ad.Destroy();
            if (answered)
            {
                return;
            }

            answered = true;
            onFailed?.Invoke("rewarded ad failed to show: " + error);
        };
        Debug.Log("[AdMob] Showing a rewarded ad for " + placement + ".");
        ad.Show(() => paid = true);
    }

    private static Action Once(Action callback)
    {
        bool called = false;
        return () =>
        {
            if (called)
            {
                return;
            }

            called = true;
            callback?.Invoke();
        };
    }
}
