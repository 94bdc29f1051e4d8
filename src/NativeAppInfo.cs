/*
 * Reads two values through the native iOS bridge: a log switch, where any nonzero result means
 * true, and a string that GetTestUrl copies out of native memory.
 */
using System;
using System.Runtime.InteropServices;
using AppRuntimes.Bridge.iOS;

public static class NativeAppInfo
{
    private static IntPtr AppRuntimes_GetTestUserID()
    {
        return NativeApi.AppInfo.AppRuntimes_GetTestUserID();
    }

    private static int AppRuntimes_GetEnableUnityLog()
    {
        return NativeApi.AppInfo.AppRuntimes_GetEnableUnityLog();
    }

    private static void AppRuntimes_FreeString(IntPtr value)
    {
        NativeApi.AppInfo.AppRuntimes_FreeString(value);
    }

    public static bool GetEnableUnityLog()
    {
        return AppRuntimes_GetEnableUnityLog() != 0;
    }

    public static string GetTestUrl()
    {
        var ptr = AppRuntimes_GetTestUserID();
        if (ptr == IntPtr.Zero) return string.Empty;
        // The pointer is freed in finally after the copy, even if copying throws. A zero pointer
        // returns an empty string without a free call.
        try { return Marshal.PtrToStringAnsi(ptr) ?? string.Empty; }
        finally { AppRuntimes_FreeString(ptr); }
    }

}
