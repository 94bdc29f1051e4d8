// Stand-in for the parent app runtime's AppRuntimes.Core namespace: its logging class (AppRuntimes,
// whose Log prints) and AppRuntimesEvents.OnPlatformOpen, raised by the player's `platform` command.
using System;

namespace AppRuntimes.Core
{
    public static class AppRuntimes
    {
        public static void Log(string message)
        {
            UnityEngine.Debug.Print("[AppRuntimes] " + message);
        }
    }

    public static class AppRuntimesEvents
    {
        public static event Action OnPlatformOpen;

        /// <summary>
        /// Raises OnPlatformOpen, as the parent app does when it opens its platform page.
        /// </summary>
        public static void RaisePlatformOpen()
        {
            UnityEngine.Debug.Print("[AppRuntimes] platform page opened");
            OnPlatformOpen?.Invoke();
        }
    }
}
