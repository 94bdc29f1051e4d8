/*
 * Sends a JSON body as a POST using UniTask and deserializes the response text into T with
 * Newtonsoft.Json. Every failure is logged and returns default(T).
 */
using System;
using System.Text;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

public static class Https
{
    public static async UniTask<T> POST<T>(string url, string body, Action<string> onRequestError = null)
    {
        using var request = UnityWebRequest.PostWwwForm(url, string.Empty);
        request.disposeUploadHandlerOnDispose = true;
        request.downloadHandler = new DownloadHandlerBuffer();
        AppRuntimes.Core.AppRuntimes.Log($"request url:{url}  body:{body}  ");
        // The body goes as raw UTF-8 bytes, replacing the upload handler that PostWwwForm created.
        request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
        request.SetRequestHeader("Content-Type", "application/json");

        try
        {
            await request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError("POST request failed. url:" + url + " error:" + request.error + " " + $"responseCode:{request.responseCode}");
                onRequestError?.Invoke(request.error);
                return default;
            }

            var result = JsonConvert.DeserializeObject<T>(request.downloadHandler.text);
            AppRuntimes.Core.AppRuntimes.Log($"request url:{url}  response:{request.downloadHandler.text}");
            return result;
        }
        catch (Exception ex)
        {
            // The callback gets the fixed message only for an exception of exactly this type. A
            // deserialization error is logged but does not call it.
            if (ex.GetType() == typeof(UnityWebRequestException))
            {
                onRequestError?.Invoke("request error!");
            }
            Debug.LogError(ex);
            return default;
        }
    }
}
