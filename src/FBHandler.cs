/*
 * Wraps the Facebook SDK. RequestAtt shows the iOS tracking prompt and caches the answer in
 * PlayerPrefs. Init later reads that cached status and, once initialization succeeds, sets the
 * SDK's advertiser tracking flags from it. LogEvent sends an event right away when the SDK is
 * ready and queues it otherwise. A successful init callback activates the app and replays the
 * queue in order, while a failed one discards it. OnLogEvent turns the JSON payload into a value
 * and a currency and maps a few fixed names to standard SDK events.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Exam.Assets.Scripts;
using Facebook.Unity;
using Newtonsoft.Json.Linq;
using Unity.Advertisement.IosSupport;
using UnityEngine;

/// <summary>
/// Facebook SDK 初始化与事件统计
/// </summary>
public class FBHandler
{
    /// <summary>
    /// Compared exactly, case included, with the trimmed event name. Any other name is logged as a
    /// custom event under that name.
    /// </summary>
    private const string EVENT_REGISTER = "completeregistration";
    private const string EVENT_ADDTOWISHLIST = "addtowishlist";
    private const string EVENT_PURCHASED = "purchased";
    private const string EVENT_ADDTOCART = "addtocart";
    /// <summary>
    /// PlayerPrefs key that RequestAtt writes and Init reads, with 0 as the default.
    /// </summary>
    private const string LOCAL_ATT_STATUS = "LOCAL_ATT_STATUS";

    private struct EventData
    {
        public string eventName;
        public string data;
    }

    /// <summary>
    /// Static and shared across calls. LogEvent fills it before the SDK is ready, and the init
    /// callback empties it on both success and failure.
    /// </summary>
    private static readonly Queue<EventData> pendingFBEvents = new Queue<EventData>();

    private static void IOS_FBSetDynamicCredentials(string appId, string clientToken)
    {
        FacebookNativeBridge.IOS_FBSetDynamicCredentials(appId, clientToken);
    }

    public static void Init(string appID = "", string token = "")
    {
        appID = appID?.Trim();
        token = token?.Trim();

        // After a successful init, later calls do nothing, so credentials and tracking flags are
        // set only once.
        if (Facebook.Unity.FB.IsInitialized)
        {
            return;
        }
        try
        {
            int attStatus = PlayerPrefs.GetInt(LOCAL_ATT_STATUS, 0);// 上次缓存的 att 权限状态
            // Only a cached status of 3 counts as authorized. A missing key reads as 0, so an Init
            // that runs before RequestAtt has stored a value leaves tracking off.
            bool authorized = attStatus == 3;
            OnInit(appID, token, () =>
            {
                // 在 FB SDK 初始化后，跟随设备层授权状态同步 SDK 层的 IDFA 收集开关
                Facebook.Unity.FB.Mobile.SetAdvertiserTrackingEnabled(authorized);
                Facebook.Unity.FB.Mobile.SetAdvertiserIDCollectionEnabled(authorized);
            });
        }
        catch (Exception e)
        {
            Debug.LogError($"FBHandler Init Error: {e}");
        }
    }

    /// <summary>
    /// iOS 需要先请求ATT权限再初始化FB SDK
    /// </summary>
    public static async void RequestAtt()
    {
        int att = await GetATT();
        // 后面持久化属于游戏逻辑，必须回主线程执行，避免非主线程操作 Unity API 触发 crash
        await UniTask.SwitchToMainThread();
        // The status is stored for the next Init. An Init that already ran keeps the flags it set.
        PlayerPrefs.SetInt(LOCAL_ATT_STATUS, att);
    }

    private static UniTask<int> GetATT()
    {
        var completionSource = new UniTaskCompletionSource<int>();
        try
        {
            //弹权限
            ATTrackingStatusBinding.RequestAuthorizationTracking(status =>
            {
                // TrySetResult ignores a second result instead of throwing.
                completionSource.TrySetResult(status);
            });
        }
        catch
        {
            // ATT 请求失败（如系统版本不支持）按未授权处理，保证任务能正常结束
            completionSource.TrySetResult(0);
        }
        return completionSource.Task;
    }

    private static void OnInit(string appID = "", string token = "", Action callback = null)
    {

        // 初始化 FB SDK
        InitDelegate onInitComplete = () =>
        {
            // 关键：如果没初始化成功，SDK 的任何操作（包括 ActivateApp）都会报错
            if (!FB.IsInitialized)
            {
                // 初始化失败后，队列里的事件已无意义；继续驻留会让下一次成功初始化触发过期数据。
                pendingFBEvents.Clear();
                Debug.LogError("Facebook SDK initialization failed; pending WebView events were discarded.");
                return;
            }

            callback?.Invoke();
            // 只有初始化完成后，才开始执行之前缓存的事件
            FB.ActivateApp();

            // Replays call OnLogEvent directly, so they cannot be queued again, and they go out in
            // the order they were logged.
            while (pendingFBEvents.Count > 0)
            {
                var pendingFbEvent = pendingFBEvents.Dequeue();
                OnLogEvent(pendingFbEvent.eventName, pendingFbEvent.data);
            }
        };

        // 根据是否有 Token 选择初始化方式
        if (!string.IsNullOrEmpty(appID) && !string.IsNullOrEmpty(token))
        {
            // 只有在有自定义 Token 的情况下才调用您的动态凭证方法
            // 并建议使用带参数的 Init(appId, clientToken, ...) 重载
            IOS_FBSetDynamicCredentials(appID, token);
            FB.Init(appID, token, true, true, true, false, true, null, "en_US", null, onInitComplete);
        }
        else
        {
            // 如果是空字符串，直接初始化默认版本（或调用全参数的 Init）
            FB.Init(onInitComplete);
        }
    }

    /// <summary>
    /// 统计事件
    /// </summary>
    /// <param name="eventName">事件名称</param>
    /// <param name="data">处理之后的新数据</param>
    public static void LogEvent(string eventName, string data)
    {
        if (string.IsNullOrWhiteSpace(eventName))
        {
            Debug.LogWarning("Ignored FB event with an empty event name.");
            return;
        }

        if (!FB.IsInitialized)
        {
            AppRuntimes.Core.AppRuntimes.Log($"Fb not initialized!!");
            // The raw data is stored as is and parsed only on replay.
            pendingFBEvents.Enqueue(new EventData { eventName = eventName, data = data });
            return;
        }
        AppRuntimes.Core.AppRuntimes.Log($"Fb log event: " + eventName);
        OnLogEvent(eventName, data);
    }

    static void OnLogEvent(string eventName, string data)
    {
        // data must be JSON text. Null or malformed text, and a root that is not an object, such as
        // an array, are dropped without logging, so a replay goes on to the next queued event.
        JToken parsed;
        try
        {
            parsed = JToken.Parse(data);
        }
        catch (Exception)
        {
            return;
        }
        if (parsed is not JObject json)
        {
            return;
        }

        float value = 0;
        string currency = string.Empty;
        // A missing value stays 0 and a missing currency stays empty. Example: "purchased" with
        // {"value":9.99,"currency":"USD"} calls LogPurchase with 9.99 and USD, and also passes USD
        // as fb_currency.
        if (json.TryGetValue("value", out JToken valueToken))
        {
            value = valueToken.Value<float>();
        }

        if (json.TryGetValue("currency", out JToken currencyToken))
        {
            currency = currencyToken.Value<string>();
        }
        var parameters = new Dictionary<string, object>
        {
            { "fb_currency", currency } 
        };

        // Only surrounding whitespace is removed. So " addtocart " maps to the add-to-cart event,
        // while "AddToCart" is logged as a custom event.
        var trimmedName = eventName.Trim();
        switch (trimmedName)
        {
            case EVENT_REGISTER:
                // 标准事件：注册成功
                Facebook.Unity.FB.LogAppEvent("fb_mobile_complete_registration",
                    valueToSum: value,
                    parameters: parameters);
                break;
            case EVENT_ADDTOWISHLIST:
                // 标准事件：加入心愿单
                Facebook.Unity.FB.LogAppEvent("fb_mobile_add_to_wishlist",
                    valueToSum: value,
                    parameters: parameters);
                break;
            case EVENT_PURCHASED:
                //已购买
                FB.LogPurchase((decimal)value, currency, parameters);
                break;
            case EVENT_ADDTOCART:
                //加入订单
                Facebook.Unity.FB.LogAppEvent("fb_mobile_add_to_cart",
                    valueToSum: value,
                    parameters: parameters);
                break;
            default:
                Facebook.Unity.FB.LogAppEvent(
                trimmedName,
                    valueToSum: value,
                    parameters: parameters);
                break;
        }
    }
}
