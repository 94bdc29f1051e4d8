// Stand-in for the mobile ads SDK's GoogleMobileAds.Api namespace: the ad formats AdMobService uses.
// Loads succeed unless a test sets MobileAds.FailLoads; a full-screen ad closes as soon as it is
// shown (a rewarded one pays its reward first); the banner keeps a shown/hidden state. Every
// load, show and hide is printed as one "[ads] ..." line and kept in MobileAds.Lines.
using System;
using System.Collections.Generic;

namespace GoogleMobileAds.Api
{
    public static class MobileAds
    {
        /// <summary>
        /// Set by tests only: while true, every ad load fails.
        /// </summary>
        public static bool FailLoads;

        /// <summary>
        /// Every printed "[ads] ..." line, in order, for tests to read.
        /// </summary>
        public static readonly List<string> Lines = new List<string>();

        public static void Initialize(Action onInitialized)
        {
            Print("sdk initialized");
            onInitialized?.Invoke();
        }

        internal static void Print(string what)
        {
            string line = "[ads] " + what;
            Lines.Add(line);
            Console.WriteLine(line);
        }
    }

    public class AdRequest
    {
    }

    public class BannerView
    {
        private bool loaded;
        private bool shown;

        public BannerView(string adUnitId)
        {
        }

        public event Action OnBannerAdLoaded;
        public event Action<string> OnBannerAdLoadFailed;

        public void LoadAd(AdRequest request)
        {
            if (MobileAds.FailLoads)
            {
                MobileAds.Print("banner load failed");
                OnBannerAdLoadFailed?.Invoke("No fill.");
                return;
            }

            loaded = true;
            MobileAds.Print("banner loaded");
            OnBannerAdLoaded?.Invoke();
        }

        public void Show()
        {
            if (!loaded || shown)
            {
                return;
            }

            shown = true;
            MobileAds.Print("banner shown");
        }

        public void Hide()
        {
            if (!shown)
            {
                return;
            }

            shown = false;
            MobileAds.Print("banner hidden");
        }
    }

    /// <summary>
    /// What the three full-screen formats share: one show per loaded ad, then closed or failed.
    /// </summary>
    public abstract class FullScreenAd
    {
        private readonly string kind;
        private bool used;

        protected FullScreenAd(string kind)
        {
            this.kind = kind;
        }

        public event Action OnAdFullScreenContentClosed;
        public event Action<string> OnAdFullScreenContentFailed;

        protected static void Load<T>(string kind, T ad, Action<T, string> callback) where T : FullScreenAd
        {
            if (MobileAds.FailLoads)
            {
                MobileAds.Print(kind + " load failed");
                callback?.Invoke(null, "No fill.");
                return;
            }

            MobileAds.Print(kind + " loaded");
            callback?.Invoke(ad, null);
        }

        protected void ShowAndClose(Action beforeClose)
        {
            if (used)
            {
                MobileAds.Print(kind + " show failed");
                OnAdFullScreenContentFailed?.Invoke("The ad was already shown.");
                return;
            }

            used = true;
            MobileAds.Print(kind + " shown");
            beforeClose?.Invoke();
            MobileAds.Print(kind + " closed");
            OnAdFullScreenContentClosed?.Invoke();
        }
    }

    public class InterstitialAd : FullScreenAd
    {
        private InterstitialAd() : base("interstitial")
        {
        }

        public static void Load(string adUnitId, AdRequest request, Action<InterstitialAd, string> callback)
        {
            Load("interstitial", new InterstitialAd(), callback);
        }

        public void Show()
        {
            ShowAndClose(null);
        }
    }

    public class AppOpenAd : FullScreenAd
    {
        private AppOpenAd() : base("app-open")
        {
        }

        public static void Load(string adUnitId, AdRequest request, Action<AppOpenAd, string> callback)
        {
            Load("app-open", new AppOpenAd(), callback);
        }

        public void Show()
        {
            ShowAndClose(null);
        }
    }

    public class RewardedAd : FullScreenAd
    {
        private RewardedAd() : base("rewarded")
        {
        }

        public static void Load(string adUnitId, AdRequest request, Action<RewardedAd, string> callback)
        {
            Load("rewarded", new RewardedAd(), callback);
        }

        public void Show(Action onRewardEarned)
        {
            ShowAndClose(() =>
            {
                MobileAds.Print("rewarded reward paid");
                onRewardEarned?.Invoke();
            });
        }
    }
}
