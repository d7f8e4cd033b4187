using System;
using System.Collections;
using System.Text;
using Newtonsoft.Json.Linq;
using DordaRia.Desktop;
using UnityEngine;
using UnityEngine.Networking;

namespace DordaRia.Net
{
    // The site's web API, in the shape of HubApi: one origin, JSON in and out, the pet token as a bearer.
    public static class SellalorApi
    {
        public static string Origin = "https://pets.example";

        // Links are checked against the site's own host, not Origin, which a run may point elsewhere.
        const string OwnHost = "pets.example";

        public static string UserAgent => "Pip/1.0.0 (" + BuildVersion.Value + "; " + Application.platform + ")";

        // Why the last request failed: "timeout", "offline", "too large" or "HTTP 503"; null after a success.
        public static string LastFailure { get; private set; }

        public static IEnumerator Get(string path, string token, Action<long, JObject> done)
        {
            return Send("GET", path, null, token, done);
        }

        public static IEnumerator Post(string path, JObject body, string token, Action<long, JObject> done)
        {
            return Send("POST", path, body, token, done);
        }

        public static IEnumerator Delete(string path, string token, Action<long, JObject> done)
        {
            return Send("DELETE", path, null, token, done);
        }

        // bytes is null on any failure, a status other than 200, or a file over maxBytes
        // (the transfer stops as soon as it passes the cap).
        public static IEnumerator GetBytes(string url, long maxBytes, Action<long, byte[]> done)
        {
            using var req = new UnityWebRequest(url, UnityWebRequest.kHttpVerbGET);
            req.downloadHandler = new DownloadHandlerBuffer();
            req.timeout = 300;
            req.SetRequestHeader("User-Agent", UserAgent);
            var op = req.SendWebRequest();
            bool over = false;
            while (!op.isDone && !over)
            {
                if ((long)req.downloadedBytes > maxBytes) { over = true; req.Abort(); }
                else yield return null;
            }
            long code = Finish(req, "GET", url);
            byte[] bytes = code == 200 ? req.downloadHandler.data : null;
            if (over || bytes?.Length > maxBytes)
            {
                bytes = null;
                LastFailure = "too large";
                Debug.LogWarning($"[Pet] {url}: over {maxBytes} bytes, dropped");
            }
            done?.Invoke(code, bytes);
        }

        // The words a balloon puts where its text says {detail}.
        public static string FailureText(string why)
        {
            switch (why)
            {
                case "timeout": return Strings.T("err.timeout");
                case "offline": return Strings.T("err.offline");
                case "too large": return Strings.T("err.toolarge");
                case null: case "": return Strings.T("err.unknown");
            }
            return Strings.T(why.StartsWith("HTTP 5", StringComparison.Ordinal) ? "err.site" : "err.answer").Replace("{why}", why);
        }

        // True only for an absolute https URL on the site's own host or a subdomain of it.
        public static bool IsOwnUrl(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps) return false;
            var host = u.Host.ToLowerInvariant();
            return host == OwnHost || host.EndsWith("." + OwnHost, StringComparison.Ordinal);
        }

        static IEnumerator Send(string method, string path, JObject body, string token, Action<long, JObject> done)
        {
            using var req = new UnityWebRequest(Origin + path, method);
            req.downloadHandler = new DownloadHandlerBuffer();
            req.timeout = 20;
            if (body != null)
            {
                req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body.ToString(Newtonsoft.Json.Formatting.None)));
                req.SetRequestHeader("Content-Type", "application/json");
            }
            req.SetRequestHeader("User-Agent", UserAgent);
            if (!string.IsNullOrEmpty(token)) req.SetRequestHeader("Authorization", "Bearer " + token);

            yield return req.SendWebRequest();

            long code = Finish(req, method, path);
            // A body that is not a JSON object leaves json null; the caller still gets the status.
            JObject json = null;
            var text = req.downloadHandler?.text;
            if (!string.IsNullOrEmpty(text))
            {
                try { json = JObject.Parse(text); } catch (Exception) { }
            }
            done?.Invoke(code, json);
        }

        // The status as callers see it (0: no HTTP response), with LastFailure set to match.
        static long Finish(UnityWebRequest req, string method, string what)
        {
            long code = req.result == UnityWebRequest.Result.ConnectionError ? 0 : req.responseCode;
            var error = req.error ?? "";
            if (code == 0) LastFailure = error.IndexOf("time", StringComparison.OrdinalIgnoreCase) >= 0 ? "timeout" : "offline";
            else LastFailure = code >= 200 && code < 300 ? null : "HTTP " + code;
            // Transport errors and 5xx are logged; 4xx is the caller's business.
            if (code == 0 || code >= 500) Debug.LogWarning($"[Pet] {method} {what} → {code} {error}");
            return code;
        }
    }
}
