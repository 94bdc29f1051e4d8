// Stand-in for the social SDK's Facebook.Unity namespace: the FB calls FBHandler makes. Init
// completes at once and calls back; app events, purchases and the other calls are printed as
// "[fb] ..." lines and kept in FB.Recorded.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Facebook.Unity
{
    public delegate void InitDelegate();

    public static class FB
    {
        /// <summary>
        /// Every printed "[fb] ..." line, in order, for tests to read.
        /// </summary>
        public static readonly List<string> Recorded = new List<string>();

        public static bool IsInitialized { get; private set; }

        /// <summary>
        /// For tests only: forgets the init and the recorded lines, as a fresh launch would.
        /// </summary>
        public static void Reset()
        {
            IsInitialized = false;
            Recorded.Clear();
        }

        public static void Init(InitDelegate onInitComplete)
        {
            Complete("init with the default app id", onInitComplete);
        }

        public static void Init(string appId, string clientToken, bool cookie, bool logging, bool status, bool xfbml,
            bool frictionlessRequests, string authResponse, string javascriptSDKLocale, Action<bool> onHideUnity,
            InitDelegate onInitComplete)
        {
            Complete("init with app id " + appId, onInitComplete);
        }

        public static void ActivateApp()
        {
            Record("activate app");
        }

        public static void LogAppEvent(string logEvent, float? valueToSum = null, Dictionary<string, object> parameters = null)
        {
            string value = valueToSum.HasValue ? valueToSum.Value.ToString(CultureInfo.InvariantCulture) : "none";
            Record("app event " + logEvent + " value=" + value + Format(parameters));
        }

        public static void LogPurchase(decimal logPurchase, string currency, Dictionary<string, object> parameters)
        {
            Record("purchase " + logPurchase.ToString(CultureInfo.InvariantCulture) + " currency=" + currency + Format(parameters));
        }

        internal static void Record(string what)
        {
            string line = "[fb] " + what;
            Recorded.Add(line);
            UnityEngine.Debug.Print(line);
        }

        private static void Complete(string what, InitDelegate onInitComplete)
        {
            IsInitialized = true;
            Record(what);
            onInitComplete?.Invoke();
        }

        private static string Format(Dictionary<string, object> parameters)
        {
            if (parameters == null || parameters.Count == 0)
            {
                return string.Empty;
            }

            return " " + string.Join(" ", parameters.Select(pair => pair.Key + "=" + Convert.ToString(pair.Value, CultureInfo.InvariantCulture)));
        }

        public static class Mobile
        {
            public static void SetAdvertiserTrackingEnabled(bool enabled)
            {
                Record("advertiser tracking " + (enabled ? "on" : "off"));
            }

            public static void SetAdvertiserIDCollectionEnabled(bool enabled)
            {
                Record("advertiser id collection " + (enabled ? "on" : "off"));
            }
        }
    }
}
