// Stand-in for the parent app runtime's AppRuntimes.Bridge.iOS namespace: NativeApi.AppInfo, the
// native calls NativeAppInfo makes. It answers from settings: GAME_TEST_USER_ID (the test URL;
// unset gives a null pointer) and GAME_ENABLE_LOG (0 or 1; unset or not a number gives 0).
using System;
using System.Runtime.InteropServices;

namespace AppRuntimes.Bridge.iOS
{
    public static class NativeApi
    {
        public static class AppInfo
        {
            private const string TestUserIdSetting = "GAME_TEST_USER_ID";
            private const string EnableLogSetting = "GAME_ENABLE_LOG";

            /// <summary>
            /// A string allocated with Marshal, to be released with AppRuntimes_FreeString.
            /// </summary>
            public static IntPtr AppRuntimes_GetTestUserID()
            {
                string value = Environment.GetEnvironmentVariable(TestUserIdSetting);
                return value == null ? IntPtr.Zero : Marshal.StringToHGlobalAnsi(value);
            }

            public static int AppRuntimes_GetEnableUnityLog()
            {
                int value;
                return int.TryParse(Environment.GetEnvironmentVariable(EnableLogSetting), out value) ? value : 0;
            }

            public static void AppRuntimes_FreeString(IntPtr value)
            {
                if (value != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(value);
                }
            }
        }
    }
}
