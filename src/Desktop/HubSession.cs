using System;
using System.Collections;
using Newtonsoft.Json.Linq;
using DordaRia.Net;
using UnityEngine;

namespace DordaRia.Desktop
{
    /// Link this computer to a SellaLor HUB account. With a linked account the
    /// SellaLor PIP token comes from the account instead of a pasted token.
    /// Nothing here is required: the desktop PC runs fully local without ever linking.
    public sealed class HubSession : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the last instance to wake is the one reached through Current.
        /// </summary>
        public static HubSession Current { get; private set; }

        public enum Phase { Off, Linking, Linked }

        public Phase State { get; private set; } = Phase.Off;
        /// Human-typeable code shown while linking (the browser page also asks for it).
        public string Code { get; private set; }
        public string Email { get; private set; }
        public bool Tester { get; private set; }
        public string SellalorPip { get; private set; }

        /// <summary>
        /// Static, so handlers stay attached across instances; raised on every Set even when the
        /// phase is unchanged.
        /// </summary>
        public static event Action Changed;

        PetSession _pet;
        const float PollSeconds = 3f;          // poll while waiting for the user to finish in the browser
        const float LinkMinutes = 10f;         // give up after roughly the code's lifetime
        const float RefreshSeconds = 600f;     // periodic /me refresh when linked
        string _token, _secret;
        Coroutine _linking;

        public void Init(PetSession pet) => _pet = pet;

        void Awake() => Current = this;

        void Start()
        {
            // A stored token means this computer was linked before; it goes straight to refreshing
            // without the link flow.
            _token = HubTokenStore.Load();
            if (_token != null) StartCoroutine(RefreshLoop());
        }

        /// Start (or resume showing) the link flow: opens the browser page where the user
        /// signs up / in and confirms this computer.
        public void BeginLink()
        {
            if (State == Phase.Linked) return;
            // A code still in use is reused by reopening its page instead of starting a new link.
            if (State == Phase.Linking && Code != null) { OpenPage(); return; }
            // Only one link flow runs at a time; a stale one is stopped before the next starts.
            if (_linking != null) StopCoroutine(_linking);
            _linking = StartCoroutine(Link());
        }

        public void OpenPage()
        {
            if (Code != null) Application.OpenURL(HubApi.LinkPage(Code, Strings.Locale));
        }

        public void SignOut()
        {
            if (_token != null) StartCoroutine(HubApi.Delete("/api/computers/me", _token,
                (s, _) => Debug.Log($"[Hub] signed out ({s})")));
            Forget();
        }

        IEnumerator Link()
        {
            long status = 0; JObject res = null;
            // An empty device name is sent as "Computer".
            var name = SystemInfo.deviceName;
            yield return HubApi.Post("/api/computers/link/start",
                new JObject { ["name"] = string.IsNullOrEmpty(name) ? "Computer" : name },
                null, (s, j) => { status = s; res = j; });
            if (status != 200 || res == null)
            {
                Debug.LogWarning($"[Hub] link start failed ({status})");
                Set(Phase.Off);
                _linking = null;
                yield break;
            }

            Code = (string)res["code"];
            _secret = (string)res["secret"];
            Set(Phase.Linking);
            OpenPage();

            // Real time is used so the ten-minute limit holds even when the game clock is paused
            // or scaled.
            var until = Time.realtimeSinceStartup + LinkMinutes * 60f;
            while (Time.realtimeSinceStartup < until)
            {
                yield return new WaitForSecondsRealtime(PollSeconds);
                status = 0; res = null;
                yield return HubApi.Post("/api/computers/link/poll",
                    new JObject { ["secret"] = _secret }, null, (s, j) => { status = s; res = j; });
                // Network errors and non-200 replies keep polling until the deadline rather than
                // ending the flow.
                if (status != 200 || res == null) continue;
                var st = (string)res["status"];
                if (st == "pending") continue;
                // Any status other than pending or linked ends polling and falls through to the
                // expired path.
                if (st != "linked") break; // expired / used / empty

                _token = (string)res["token"];
                // When saving fails the link still stands, but only until the app quits.
                if (!HubTokenStore.Save(_token)) Debug.LogWarning("[Hub] token kept in memory only");
                Code = null; _secret = null;
                Debug.Log("[Hub] computer linked");
                // The account is fetched once before the loop starts; the loop then refreshes
                // again at once.
                yield return Refresh();
                StartCoroutine(RefreshLoop());
                _linking = null;
                yield break;
            }

            Debug.Log("[Hub] link code expired");
            Code = null; _secret = null;
            Set(Phase.Off);
            _linking = null;
        }

        IEnumerator RefreshLoop()
        {
            // Ends on its own once Forget clears the token.
            while (_token != null)
            {
                yield return Refresh();
                yield return new WaitForSecondsRealtime(RefreshSeconds);
            }
        }

        IEnumerator Refresh()
        {
            var token = _token;
            if (token == null) yield break;
            long status = 0; JObject res = null;
            yield return HubApi.Get("/api/computers/me", token, (s, j) => { status = s; res = j; });
            // Compares against the token captured before the request so a reply for a signed-out
            // or replaced token is dropped.
            if (token != _token) yield break; // signed out meanwhile

            // Only a 401 unlinks; any other failure keeps the token and retries on the next
            // refresh.
            if (status == 401) { Debug.Log("[Hub] this computer is no longer linked"); Forget(); yield break; }
            if (status != 200 || res == null)
            {
                // On a failed refresh a known email still counts as linked, so an outage doesn't
                // drop a linked state.
                if (State != Phase.Linked && Email != null) Set(Phase.Linked);
                yield break;
            }

            Email = (string)res["account"]?["email"];
            Tester = (bool?)res["account"]?["tester"] == true;
            var pip = res["sellalor"] as JObject;
            // A sellalor object without a pipName still shows as "PIP"; no object at all clears
            // it.
            SellalorPip = pip == null ? null : (string)pip["pipName"] ?? "PIP";
            // The account drives the PIP: adopt its fresh, registered token rather than
            // asking the user to paste one.
            var t = (string)pip?["token"];
            if (t != null && _pet != null && _pet.AdoptToken(t))
                Debug.Log("[Hub] Sellalor PIP comes from the account");
            Set(Phase.Linked);
        }

        void Forget()
        {
            _token = null;
            HubTokenStore.Clear();
            Email = null; Tester = false; SellalorPip = null; Code = null; _secret = null;
            // Clears the code and secret too, so a link in progress is cancelled with the account.
            if (_linking != null) { StopCoroutine(_linking); _linking = null; }
            Set(Phase.Off);
        }

        void Set(Phase p) { State = p; Changed?.Invoke(); }
    }
}
