// Stand-in for the tracking-prompt package's Unity.Advertisement.IosSupport namespace:
// ATTrackingStatusBinding, whose prompt answers at once from the GAME_ATT_STATUS setting (a status
// name: NOT_DETERMINED, RESTRICTED, DENIED or AUTHORIZED, any case, or its number 0 to 3;
// unset gives AUTHORIZED).
using System;

namespace Unity.Advertisement.IosSupport
{
    public static class ATTrackingStatusBinding
    {
        private const string StatusSetting = "GAME_ATT_STATUS";

        private enum Status
        {
            NOT_DETERMINED = 0,
            RESTRICTED = 1,
            DENIED = 2,
            AUTHORIZED = 3
        }

        public static void RequestAuthorizationTracking(Action<int> callback)
        {
            string setting = Environment.GetEnvironmentVariable(StatusSetting);
            Status status = Status.AUTHORIZED;
            if (!string.IsNullOrWhiteSpace(setting)
                && (!Enum.TryParse(setting.Trim(), true, out status) || !Enum.IsDefined(typeof(Status), status)))
            {
                UnityEngine.Debug.Print("[att] " + StatusSetting + "=" + setting + " is not a status; answering AUTHORIZED");
                status = Status.AUTHORIZED;
            }

            UnityEngine.Debug.Print("[att] tracking prompt answered " + status + " (" + (int)status + ")");
            callback?.Invoke((int)status);
        }
    }
}
