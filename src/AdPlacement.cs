using GoogleMobileAds.Api;
using UnityEngine;
using Unity.Advertisement.IosSupport;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine.UI;


/// <summary>
/// Revive is the only ad spot this enum defines.
/// </summary>
public enum AdPlacement { Revive }
