/*
 * Fetches a JSON file from the download host 30 seconds after start and then once a day, and
 * publishes the result through static properties that the UI reads. Each round sets Checking and
 * raises Changed at its start and end. Read then sets LastFailed and Newest, and, when the version
 * is above 1.0.0, Asset, Page and Latest. CheckNow starts an extra round through the one live
 * instance. On a Store install the loop is never started.
 */
using System;
using System.Collections;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using DordaRia.Net;

namespace DordaRia.Desktop
{
    // Asks the download host which version is current. Nothing is
    // downloaded, restarted or written: a newer version is only reported.
    public sealed class UpdateCheck : MonoBehaviour
    {
        /// <summary>
        /// Seconds before the first check, in real time, so Time.timeScale does not stretch it.
        /// </summary>
        const float FirstAfter = 30f;
        /// <summary>
        /// 86,400 seconds between later checks.
        /// </summary>
        const float Every = 24f * 60f * 60f;
        const string Downloads = "https://downloads.pets.example";
        const string DownloadPage = "https://pets.example/download";

        /// <summary>
        /// The newer version last reported; it changes only when a different version above 1.0.0
        /// arrives, and each change raises Changed.
        /// </summary>
        public static string Latest { get; private set; }
        /// <summary>
        /// The last non-empty version the host sent, even one that is not newer.
        /// </summary>
        public static string Newest { get; private set; }
        public static bool Checking { get; private set; }
        public static bool LastFailed { get; private set; }
        /// <summary>
        /// Null until a reply above 1.0.0 carries a valid entry for this platform, and replaced on
        /// each such round.
        /// </summary>
        public static Download Asset { get; private set; }
        public static event Action Changed;
        /// <summary>
        /// Set in Awake; CheckNow does nothing before that, and still works on Store installs where
        /// Start ends early.
        /// </summary>
        static UpdateCheck _instance;

        public static void CheckNow()
        {
            // StartCoroutine runs Once up to its first yield right away, so Checking is already
            // true and a second call cannot overlap.
            if (_instance == null || Checking) return;
            _instance.StartCoroutine(_instance.Once());
        }

        // The download page, set once a newer version has been found.
        public static string Page { get; private set; }

        public static bool StoreInstall
        {
            // A Microsoft Store install lives under WindowsApps and is updated by the Store.
            get
            {
                return Application.platform == RuntimePlatform.WindowsPlayer &&
                       Application.dataPath.Replace('\\', '/').IndexOf("/WindowsApps/", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        void Awake()
        {
            _instance = this;
        }

        void Start()
        {
            if (StoreInstall)
            {
                Debug.Log("[Pet] Store install: updates come from the Store");
                return;
            }
            StartCoroutine(Loop());
        }

        IEnumerator Loop()
        {
            yield return new WaitForSecondsRealtime(FirstAfter);
            while (true)
            {
                // Waiting on Once lets the whole round finish first, so the day counts from the
                // end of each round.
                yield return Once();
                yield return new WaitForSecondsRealtime(Every);
            }
        }

        // A failed request or an unreadable reply sets LastFailed; what is
        // already known stays how it was.
        IEnumerator Once()
        {
            Checking = true;
            var changed = Changed;
            if (changed != null) changed();
            using (var req = UnityWebRequest.Get(Downloads + "/latest.json"))
            {
                req.timeout = 20;
                req.SetRequestHeader("User-Agent", SellalorApi.UserAgent);
                yield return req.SendWebRequest();
                JObject res = null;
                // Any result other than Success leaves res null, and Read then marks the round as
                // failed.
                if (req.result == UnityWebRequest.Result.Success)
                {
                    try { res = JObject.Parse(req.downloadHandler.text); } catch (Exception) { res = null; }
                }
                Read(req.responseCode, res);
            }
            Checking = false;
            changed = Changed;
            if (changed != null) changed();
        }

        static void Read(long status, JObject res)
        {
            // Both are needed: a 404 fails, and so does a 200 whose body is not a JSON object.
            LastFailed = status != 200 || res == null;
            if (LastFailed) return;
            // A missing or non-string version ends the round without failing and changes nothing.
            var version = res["version"]?.Type == JTokenType.String ? (string)res["version"] : null;
            if (string.IsNullOrEmpty(version)) return;
            Newest = version;
            // A version at or below 1.0.0 updates Newest only; Asset, Page and Latest keep their
            // earlier values.
            if (ProductVersion.Compare(version, "1.0.0") <= 0) return;
            // Every platform other than OSXPlayer reads the "windows" entry.
            Asset = ReadAsset(res[Application.platform == RuntimePlatform.OSXPlayer ? "mac" : "windows"] as JObject);
            Page = DownloadPage;
            // Repeating a version refreshes Asset and Page but raises no second Changed.
            if (Latest == version) return;
            Latest = version;
            Debug.Log("[Pet] update available: 1.0.0 -> " + version);
            var changed = Changed;
            if (changed != null) changed();
        }

        // Accepts only a bare file name on the download host (or a subdomain of
        // it) over https, with a 64-character digest. Anything else leaves no link.
        static Download ReadAsset(JObject o)
        {
            if (o == null) return null;
            var url = o["file"]?.Type == JTokenType.String ? (string)o["file"] : null;
            // A bare file name resolves against the download host.
            var u = url != null && url.IndexOf('/') < 0 ? Downloads + "/" + Uri.EscapeDataString(url) : null;
            var sha = o["sha256"]?.Type == JTokenType.String ? (string)o["sha256"] : null;
            // A missing or non-integer size becomes 0 and does not reject the entry.
            var size = o["bytes"]?.Type == JTokenType.Integer ? (long)o["bytes"] : 0L;
            // Only the digest's length is checked, not its characters.
            if (u == null || sha == null || sha.Length != 64) return null;
            Uri p;
            if (!Uri.TryCreate(u, UriKind.Absolute, out p) || p.Scheme != "https") return null;
            Uri d;
            if (!Uri.TryCreate(Downloads, UriKind.Absolute, out d)) return null;
            var host = d.Host;
            // The host must equal the configured one or end in "." plus it, compared ignoring
            // case.
            if (!string.Equals(p.Host, host, StringComparison.OrdinalIgnoreCase) &&
                !p.Host.EndsWith("." + host, StringComparison.OrdinalIgnoreCase)) return null;
            // The digest is stored in lowercase.
            return new Download { Url = u, Bytes = size, Sha256 = sha.ToLowerInvariant() };
        }

        public sealed class Download
        {
            public string Url;
            public long Bytes;
            public string Sha256;
        }
    }
}
