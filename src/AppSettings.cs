using UnityEngine;

/// <summary>
/// App-wide settings read from Resources/AppSettings.
/// </summary>
public class AppSettings : ScriptableObject
{
    private const string ResourcePath = "AppSettings";

    private static AppSettings instance;

    /// <summary>
    /// Opened by the start screen's privacy link.
    /// </summary>
    public string PrivacyUrl;

    /// <summary>
    /// Loaded on first use and kept. Null, with an error logged, when the resource is missing.
    /// </summary>
    public static AppSettings Instance
    {
        get
        {
            if (instance == null)
            {
                instance = Resources.Load<AppSettings>(ResourcePath);
                if (instance == null)
                {
                    Debug.LogError("AppSettings not found at Resources/" + ResourcePath + ".");
                }
            }

            return instance;
        }
    }
}
