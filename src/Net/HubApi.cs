/*
 * Wraps UnityWebRequest in coroutines that send GET, POST and DELETE calls to one shared Origin,
 * adding a compact JSON body and a bearer token when given. Each public method only returns the
 * IEnumerator, so no request is sent until the caller runs it as a coroutine. When the request
 * finishes, the callback gets a status code and the response parsed as a JSON object, or null.
 * LinkPage builds a browser URL on the same Origin.
 */
using System;
using System.Collections;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace DordaRia.Net
{
  /// <summary>
  /// The hubs web API, from the embedded browser's session.
  /// One base URL; the path says which hub the action targets.
  /// </summary>
  public static class HubApi
  {
    public static string Origin = "https://garlanix.example";

    public static IEnumerator Get(string path, string token,
      Action<long, JObject> done)
    {
      return Send("GET", path, null, token, done);
    }

    public static IEnumerator Post(string path, JObject body, string token,
      Action<long, JObject> done)
    {
      return Send("POST", path, body, token, done);
    }

    public static IEnumerator Delete(string path, string token,
      Action<long, JObject> done)
    {
      return Send("DELETE", path, null, token, done);
    }

    /// <summary>The page that pairs the desktop once the user is signed in.</summary>
    public static string LinkPage(string code, string locale)
    {
      // A null or empty locale, or "en", adds no prefix; "de" gives Origin + "/de/link?code=...".
      var prefix = string.IsNullOrEmpty(locale) || locale == "en" ? "" : "/" + locale;
      return Origin + prefix + "/link?code=" + Uri.EscapeDataString(code);
    }

    static IEnumerator Send(string method, string path, JObject body,
      string token, Action<long, JObject> done)
    {
      using var req = new UnityWebRequest(Origin + path, method);
      req.downloadHandler = new DownloadHandlerBuffer();
      // UnityWebRequest.timeout is in seconds.
      req.timeout = 20;
      if (body != null)
      {
        req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body.ToString(Newtonsoft.Json.Formatting.None)));
        req.SetRequestHeader("Content-Type", "application/json");
      }
      req.SetRequestHeader("User-Agent", SellalorApi.UserAgent);
      if (!string.IsNullOrEmpty(token)) req.SetRequestHeader("Authorization", "Bearer " + token);

      yield return req.SendWebRequest();

      JObject json = null;
      var text = req.downloadHandler?.text;
      if (!string.IsNullOrEmpty(text))
      {
        // A body that is not a JSON object, such as an array or an HTML error page, leaves json
        // null instead of throwing, so the callback still runs.
        try { json = JObject.Parse(text); } catch (Exception) { }
      }

      // Connection errors are reported as 0, so callers can tell no response apart from an HTTP
      // status. Only 0 and 5xx are logged; a 404 reaches the callback silently.
      var code = req.result == UnityWebRequest.Result.ConnectionError ? 0 : req.responseCode;
      if (code == 0 || code >= 500)
        Debug.LogWarning($"[Hub] {method} {path} → {code} {req.error}");
      done?.Invoke(code, json);
    }
  }
}
