/*
 * Keeps this object's TMP label showing L.Get(key). It reapplies the text on enable, on every
 * LocaleService change while enabled, and whenever Key is assigned.
 */
using TMPro;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(TMP_Text))]
public class LocalizedTMP : MonoBehaviour
{
    [SerializeField] private string key;
    private TMP_Text label;

    public string Key
    {
        get => key;
        set { key = value; Apply(); }
    }

    private void Awake()
    {
        label = GetComponent<TMP_Text>();
    }

    private void OnEnable()
    {
        SaveService.EnsureLoaded();
        LocaleService.Changed += Apply;
        Apply();
    }

    private void OnDisable()
    {
        LocaleService.Changed -= Apply;
    }

    public void Apply()
    {
        // Fetched again here because the Key setter can call Apply before Awake has run.
        if (label == null) label = GetComponent<TMP_Text>();
        if (label == null || string.IsNullOrEmpty(key)) return;
        label.text = L.Get(key);
    }
}
