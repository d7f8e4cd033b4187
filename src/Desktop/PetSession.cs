using System;
using System.Collections;
using Newtonsoft.Json.Linq;
using DordaRia.Net;
using UnityEngine;

namespace DordaRia.Desktop
{
    // Growing Pip. One rule for the live state: read it from the website.
    // The desktop keeps nothing of its own, so it can never drift out of step with the site or the shelf.
    //
    // Two links run side by side while connected: the socket tells the pet the instant it happens here,
    // the poll brings back what only the site knows (hatched or not, reward coins) and is the fallback
    // when the socket is down. Without a socket the poll is the whole connection.
    public sealed class PetSession : MonoBehaviour
    {
        public enum Phase
        {
            Starting,       // cold start, nothing on screen yet
            Unlinked,       // no token: the friend starts the link
            Linking,        // code shown, waiting on the site
            LinkExpired,    // expired or abandoned (600s)
            Offline,        // server unreachable; token kept, retry
            Unavailable,    // the server reports no model/companion id
            Unhatched,      // no egg broken yet
            Ready,          // live Pip
            Outdated        // signed-in build too old; file only in the channel
        }

        public Phase State { get; private set; } = Phase.Starting;

        public bool Linked => _token != null;
        public string LinkCode { get; private set; }
        public int Unread { get; private set; }

        // The unread badge only ever grows while you are here; an 11 to 7 from a read must not flash a message.
        public event Action<int> UnreadGrew;

        // Everything new on the player's Sellalor about them
        public event Action<JObject> LookArrived;
        public event Action<Phase> PhaseChanged;

        // The account said away or back: for whoever makes the sound (the work rule's sleep)
        public event Action<bool> AwayChanged;

        // What Pip does about it happening while you watch: jumps
        public event Action Caught;
        // Points, for the speech balloon ("+5"): seen from where you are, and for people who only see the Sea's rarities
        public event Action<int, CatchLook> Scored;
        // Kindness, asked for: hearts. Carries nothing worth printing, so there is no event for an amount.
        public event Action Loved;

        // A flight is going on right now, even if Pip is not shown today. Two kinds of watchers: the flight
        // sound (may need the window up, so it asks again after the show) and the off-screen skip (must stop now).
        public event Action<bool> FlightWatched;
        public bool Watching { get; private set; }

        // Whether Pip stays visible while somebody flies. Remembered on this machine and
        // told to the account, so the freshly linked friend is asked rather than hit by Pip for no reason.
        public bool Stay { get; private set; }

        // ...and what the account said on top: jump, trot, lie down
        public event Action<string> Reacted;

        // a box to say something: text, the site page behind it if there is one, and how long it stays
        public event Action<string, string, float> Said;

        // Renderer's hook: when a model arrives after a site change, files may also be stale
        public event Action<JToken> ModelOffered;

        const float PollSecondsAlone = 60f;
        const float PollSecondsWithSocket = 300f;   // the socket says anything that means a reload right now
        const float LinkPollSeconds = 3f;

        const string StayKey = "sellalor.pet.stay";

        int _pollFails;
        bool _lostSaid;     // the balloon said the connection is lost, said before (and not yet said back)
        bool _everReached;
        bool _firstPoll = true;
        string _token;
        string _secret;
        float _linkDeadline;
        Coroutine _loop;

        PetSocket _socket;
        bool _socketUp;
        int _protocol;      // what the server understands: 0 none, 1 says it out loud

        // --- degraded state for the balloon ---
        // Set where each request fails, shown where the user is looking, not in a log nobody reads.

        // The text for the balloon over the pet about why linking failed; null means no complaint
        public string LinkTrouble { get; private set; }

        // A complaint for the balloon, with what a click on it does (may be null).
        public event Action<string, Action> Trouble;

        public string TokenForReports => _token;

        public static string LinkPageUrl(string code)
        {
            return Provider.Site + "/my/pet?code=" + Uri.EscapeDataString(code);
        }

        void Awake()
        {
            _socket = gameObject.AddComponent<PetSocket>();

            // The one setting that lives on this computer and not on the account: it decides whether to show at all.
            Stay = PlayerPrefs.GetInt(StayKey, 0) == 1;
            _socket.Stay = Stay;
            _socket.ConnectedChanged += up =>
            {
                _socketUp = up;
                // On disconnect the protocol drops back to 0, so events arriving before the next
                // hello are read with the legacy names.
                if (!up) _protocol = 0;
                // Without a socket nothing would ever report that a flight ended, so Watching is
                // cleared here rather than left stuck on.
                if (!up) SetWatching(false);     // no socket, nothing says a flight ended
            };
            _socket.Event += OnSocketEvent;
        }

        void Start()
        {
            _token = TokenStore.Load();

            if (_token != null)
            {
                // With a saved token we start from Offline so a failed first poll has a defined
                // state and does not leave Starting.
                Set(Phase.Offline);   // not Starting: a poll that fails has to have somewhere to land
                StartLive();
                return;
            }

            Set(Phase.Unlinked);
        }

        // Sellalor's account already has the link token: the GarlaNix cookie, which the
        // browser finds again during the link itself.
        public bool AdoptToken(string token)
        {
            // Adoption is refused while a token exists or a link is in progress, so it can never
            // replace a live token or race LinkFlow.
            if (string.IsNullOrEmpty(token) || _token != null || State == Phase.Linking) return false;

            _token = token;
            if (!TokenStore.Save(_token)) Debug.LogWarning("[Pet] token kept in memory only");
            Debug.Log("[Pet] Sellalor link taken from the GarlaNix account");

            Set(Phase.Offline);
            StartLive();
            return true;
        }

        void Set(Phase p)
        {
            // Repeated polls set the same phase; the early return keeps PhaseChanged firing only
            // on a real change.
            if (State == p) return;
            State = p;
            Debug.Log("[Pet] state " + p);
            PhaseChanged?.Invoke(p);
        }

        void StartLive()
        {
            // Every new live session resets the failure and notice flags, so the first poll of a
            // fresh link never reports unread growth.
            _firstPoll = true;
            _pollFails = 0;
            _lostSaid = false;
            _everReached = false;
            // Only one loop runs at a time: the link flow and the poll loop share _loop.
            if (_loop != null) StopCoroutine(_loop);
            _loop = StartCoroutine(PollLoop());
            _socket.Connect(_token);
        }

        // payload may be null: names without a shape (pet:error) arrive from the alias stack as null.
        void OnSocketEvent(string name, JToken payload)
        {
            if (name == "pet.hello")
            {
                // A hello without an integer protocol still counts as protocol 1: any hello at all
                // switches the socket from the legacy names to the v1 names.
                _protocol = payload?["protocol"]?.Type == JTokenType.Integer ? (int)payload["protocol"] : 1;
                Provider.FromServer(payload?["provider"]);
                Debug.Log($"[Pet] hello: protocol {_protocol}, provider {Provider.Name}");
                return;
            }
            // The error event is handled before the protocol switch so it works on both stacks;
            // the poll then brings back the real state.
            if (name == "pet:error") { RefreshNow(); return; }

            if (_protocol >= 1) OnV1(name, payload);
            else OnLegacy(name, payload);
        }

        void OnV1(string name, JToken payload)
        {
            switch (name)
            {
                case "pet.state":
                    AwayChanged?.Invoke((string)payload?["state"] == "away");
                    break;

                case "pet.react":
                {
                    // 'happy' here means a catch landed - jump. 'love' is being told you are kind - the hearts.
                    string emotion = (string)payload?["emotion"] ?? "happy";
                    var p = payload?["points"];
                    // A happy reaction with integer points becomes Scored and not Caught, so
                    // exactly one of the two fires for each catch. Negative points are clamped to
                    // 0.
                    if (emotion == "happy" && p != null && p.Type == JTokenType.Integer)
                        Scored?.Invoke(Mathf.Max(0, (int)p), CatchLook.Of(
                            (string)payload["scene"] == "sea",
                            payload["rarity"]?.Type == JTokenType.String ? (string)payload["rarity"] : null,
                            payload["legend"]?.Type == JTokenType.Boolean && (bool)payload["legend"]));
                    else if (emotion == "happy") Caught?.Invoke();
                    else if (emotion == "love") Loved?.Invoke();
                    // Reacted fires for every emotion, including unknown ones, after the specific
                    // event.
                    Reacted?.Invoke(emotion);
                    break;
                }

                case "pet.flight":
                {
                    bool on = payload?["flying"]?.Type == JTokenType.Boolean && (bool)payload["flying"];
                    SetWatching(on);
                    break;
                }

                case "pet.say":
                {
                    string text = (string)payload?["text"];
                    if (string.IsNullOrWhiteSpace(text)) break;
                    // Longer text is cut to 119 characters plus an ellipsis, so the balloon shows
                    // at most 120 characters.
                    if (text.Length > 120) text = text.Substring(0, 119) + "…";

                    // The action is clickable and goes one way to one place: the Sellalor site, and only if the
                    // server meant it so (the SDK checked first). Anything else is shown and not followed.
                    string link = (string)payload?["link"];
                    // A link that is not a Sellalor URL is dropped, and the text is still shown
                    // without a click target.
                    if (link != null && !SellalorApi.IsOwnUrl(link)) link = null;

                    // An absent or JSON-null ttl means 8 seconds. Any value is then held to 3–30
                    // seconds, so a ttl of 60 shows for 30.
                    float ttl = payload?["ttl"] != null && payload["ttl"].Type != JTokenType.Null ? (float)payload["ttl"] : 8f;

                    // Here the unread count is increased without raising UnreadGrew; the next poll
                    // replaces it with the server's count.
                    Unread++;
                    Said?.Invoke(text, link, Mathf.Clamp(ttl, 3f, 30f));
                    break;
                }

                // Both events say the same thing to the desktop: my state may have changed, look again
                // (pet.look: a site page showed up from the companion; pet.revoked: the account let go).
                case "pet.look":
                case "pet.revoked":
                    RefreshNow();
                    break;
            }
        }

        // The pre-v1 stack: names an hour of site work carries, kept so that day works.
        void OnLegacy(string name, JToken payload)
        {
            switch (name)
            {
                case "pip:state":
                    AwayChanged?.Invoke((string)payload?["state"] == "away");
                    break;

                // A new message (unread grew on the site). The same consequence Pip has when the game
                // pushes a message alert: the envelope arrives just after she landed with your coins.
                case "notify:new":
                    Unread++;
                    UnreadGrew?.Invoke(1);
                    break;

                case "pip:catch": Caught?.Invoke(); break;

                // A page showed up from behind Pip (a coin page only). Same state as a poll: look again.
                case "pip:look": RefreshNow(); break;
                case "pet:revoked": RefreshNow(); break;
            }
        }

        // Link button: one click asks for a code, opens the page, then polls until
        // linked, expired or dismissed. Does not reach Ready by itself: the live state arrives after the
        // switch, with an immediate refresh.
        public void BeginLink()
        {
            // A second click while the code is shown does nothing, so the secret from the first
            // start stays valid.
            if (State == Phase.Linking) return;
            if (_loop != null) StopCoroutine(_loop);
            _loop = StartCoroutine(LinkFlow());
        }

        public void CancelLink()
        {
            if (_loop != null) StopCoroutine(_loop);   // coroutine stops by itself, no stray late writes
            _loop = null;
            LinkCode = null;
            _secret = null;
            Set(Phase.Unlinked);
        }

        // Designed dead end for a lost browser: re-open /my/pet for the same code.
        public void OpenLinkPage()
        {
            if (LinkCode != null) Application.OpenURL(LinkPageUrl(LinkCode));
        }

        IEnumerator LinkFlow()
        {
            var body = new JObject { ["name"] = string.IsNullOrWhiteSpace(SystemInfo.deviceName) ? "Computer" : SystemInfo.deviceName };

            // start can transiently fail on a cold-starting Vercel instance: the balloon offers to try again
            long status = 0;
            JObject res = null;
            yield return SellalorApi.Post("/api/pet/link/start", body, null, (s, j) => { status = s; res = j; });

            // A start that fails lands in LinkExpired with a retry click rather than staying in
            // Unlinked, so the balloon has something to offer.
            if ((status != 200 && status != 201) || res == null)
            {
                string why = SellalorApi.LastFailure ?? $"HTTP {status}";
                Debug.LogWarning("[Pet] link start failed: " + why);   // what went wrong, for somebody reading the log
                _loop = null;
                Set(Phase.LinkExpired);
                Say(Failure(status, why), BeginLink);                  // and where the friend is looking
                yield break;
            }
            LinkTrouble = null;

            LinkCode = (string)res["code"];
            _secret = (string)res["secret"];
            // Without expiresIn the code is given 600 seconds.
            float expiresIn = res["expiresIn"] != null ? (float)res["expiresIn"] : 600f;
            _linkDeadline = Time.realtimeSinceStartup + expiresIn;
            Set(Phase.Linking);
            OpenLinkPage();

            // The deadline uses real time, so a paused or slowed game clock does not stretch the
            // link window.
            while (Time.realtimeSinceStartup < _linkDeadline)
            {
                yield return new WaitForSecondsRealtime(LinkPollSeconds);

                // a failed poll is waiting, not a broken link: the code can still be entered
                status = 0;
                res = null;
                yield return SellalorApi.Post("/api/pet/link/poll", new JObject { ["secret"] = _secret }, null,
                    (s, j) => { status = s; res = j; });

                // Network errors and 5xx only set LinkTrouble and keep waiting; 4xx replies fall
                // through to the status check and usually end the link as expired.
                if (status == 0 || status >= 500 || res == null)
                {
                    string why = SellalorApi.LastFailure ?? $"HTTP {status}";
                    LinkTrouble = Strings.T("err.waiting").Replace("{detail}", SellalorApi.FailureText(why));
                    continue;
                }
                LinkTrouble = null;

                string state = (string)res["status"];
                if (state == "pending") continue;

                // "linked" without a token is treated like an unknown status and ends the link.
                if (state == "linked" && res["token"] != null)
                {
                    _token = (string)res["token"];
                    if (!TokenStore.Save(_token)) Debug.LogWarning("[Pet] token kept in memory only");
                    LinkCode = null;
                    _secret = null;
                    // one-time integration: once asked, then stays the user's choice
                    if (Autostart.Supported && PlayerPrefs.GetInt("sellalor.pet.autostartChosen", 0) == 0)
                    {
                        Autostart.Set(true);
                        PlayerPrefs.SetInt("sellalor.pet.autostartChosen", 1);
                        PlayerPrefs.Save();
                    }
                    Debug.Log("[Pet] linked");
                    _loop = null;
                    StartLive();
                    yield break;
                }

                // Any status other than pending or a complete linked reply ends the loop and goes
                // to the expired path below.
                break;   // unknown status treated as expired
            }

            LinkCode = null;
            _secret = null;
            LinkTrouble = null;
            _loop = null;
            Set(Phase.LinkExpired);
            Say(Strings.T("err.expired"), BeginLink);
        }

        static string Failure(long status, string why)
        {
            string key = status == 0 ? "err.net" : status >= 500 ? "err.server" : "err.refused";
            return Strings.T(key).Replace("{detail}", SellalorApi.FailureText(why));
        }

        // Where the pet has something to report, tell the friend. The balloon is where the friend is looking.
        void Say(string text, System.Action click)
        {
            Debug.Log("[Pet] says: " + text);
            Trouble?.Invoke(text, click);
        }

        IEnumerator PollLoop()
        {
            while (_token != null)
            {
                yield return PollOnce();

                // with a socket, the poll is only the fetch of what the socket means; without one it is the connection
                float wait = _socketUp ? PollSecondsWithSocket : PollSecondsAlone;
                // The wait is taken in 1-second steps so an unlink stops the loop within about a
                // second instead of after 60 or 300.
                for (float t = 0; t < wait && _token != null; t += 1f) yield return new WaitForSecondsRealtime(1f);
            }
        }

        public void RefreshNow()
        {
            // RefreshNow runs beside the loop and does not reset its timer, so a refresh and a
            // scheduled poll can overlap; the token check in PollOnce drops replies for an old
            // token.
            if (_token != null) StartCoroutine(PollOnce());
        }

        // Runs once on start, then every 60s (300s with a socket). 401 forgets the link;
        // non-200 after a Ready keeps the body and retries.
        IEnumerator PollOnce()
        {
            string token = _token;
            if (token == null) yield break;

            long status = 0;
            JObject res = null;
            yield return SellalorApi.Get("/api/pet/me", token, (s, j) => { status = s; res = j; });

            // The token is captured before the request so a reply for a token that was forgotten
            // or replaced while in flight is dropped instead of overwriting the new state.
            if (token != _token) yield break;   // unlinked while the request was in flight

            if (status == 401)
            {
                Debug.Log("[Pet] token rejected");
                Forget();
                yield break;
            }
            if (status != 200 || res == null)
            {
                // Once Ready or Unhatched, a failed poll keeps the current body on screen; only
                // earlier states fall back to Offline.
                if (State != Phase.Ready && State != Phase.Unhatched) Set(Phase.Offline);

                // The balloon can say the connection is lost, once. Quiet before the first
                // success would scold somebody whose machine has been offline all morning.
                _pollFails++;
                // Before any success, one failure stays quiet and the second speaks; after a
                // success, the first failure speaks. Either way it is said once until a poll
                // succeeds again.
                if (!_lostSaid && (_everReached || _pollFails >= 2))
                {
                    _lostSaid = true;
                    string why = SellalorApi.LastFailure ?? $"HTTP {status}";
                    Say(_everReached ? Strings.T("err.lost").Replace("{detail}", SellalorApi.FailureText(why)) : Failure(status, why),
                        RefreshNow);
                }
                yield break;
            }
            _pollFails = 0;
            _everReached = true;
            // The "back" message is only said after a "lost" one, so a first success on a healthy
            // start says nothing.
            if (_lostSaid) { _lostSaid = false; Say(Strings.T("err.back"), null); }

            // The pet is too old for what the account expects - file is only in the channel
            string min = (string)res["minBuild"];
            // Compares only the first 10 characters of the build stamp, ordinally, so both sides
            // must use the same fixed-width sortable prefix; a stamp shorter than 10 characters
            // would throw here.
            if (!string.IsNullOrEmpty(min) && string.CompareOrdinal(BuildVersion.Value.Substring(0, 10), min) < 0)
            {
                Set(Phase.Outdated);
                yield break;
            }

            Provider.FromServer(res["provider"]);   // the logo, and the 4-state wire for the next companion
            // The site's language. Only when it says one: a missing one keeps the current.
            if (res["locale"]?.Type == JTokenType.String) Strings.SetServerLocale((string)res["locale"]);

            ModelOffered?.Invoke(res["model"]);

            // A missing unread block counts as zero, so a reply without it resets the badge.
            int unread = res["unread"]?["count"] != null ? (int)res["unread"]["count"] : 0;

            // Growth while connected is reported. The first poll only sets the count without a
            // message, so opening the pet when something is already ripe is not two alerts at once.
            if (!_firstPoll && unread > Unread) UnreadGrew?.Invoke(unread - Unread);
            // The count is always replaced by the server's value, which also drops any local
            // increments made by pet.say or notify:new since the last poll.
            Unread = unread;
            _firstPoll = false;

            JObject pip = res["pip"] as JObject;
            // The order matters: Outdated, then Unavailable, then Unhatched, then Ready. Each
            // earlier check stops the poll, so a look is only applied to a hatched Pip.
            if (pip == null) { Set(Phase.Unavailable); yield break; }

            bool hatched = pip["hatched"]?.Type == JTokenType.Boolean && (bool)pip["hatched"];
            if (!hatched) { Set(Phase.Unhatched); yield break; }

            // A site page or a send pins Pip's look until the looked page clears.
            JObject look = pip["look"] as JObject;
            if (look != null) LookArrived?.Invoke(look);

            Set(Phase.Ready);
        }


        // The user's choice: whether to show at all while a friend flies. The remote window
        // owns this (the single window of the product), the tray could write the same decision. Applied on
        // the desktop at once, remembered there, and said to the account.
        public void SetStay(bool on)
        {
            if (on == Stay) return;
            Stay = on;
            _socket.Stay = on;
            PlayerPrefs.SetInt(StayKey, on ? 1 : 0);
            PlayerPrefs.Save();
            Debug.Log("[Pet] stay on the desktop during flights: " + (on ? "on" : "off"));

            if (_token == null) return;
            StartCoroutine(SellalorApi.Post("/api/pet/me/stay", new JObject { ["stay"] = on }, _token, (status, _) =>
            {
                // The socket asks the account where it sends you; an old account did not, so say it again.
                if (status != 200 && status != 201) _socket.Connect(_token);
            }));
        }

        // User-visible unlink: clearing the local token with no account call would leave
        // a "Linked" site line. Revoke on the account first (idempotent), then forget here.
        public void Unlink()
        {
            if (_token == null) return;
            StartCoroutine(SellalorApi.Delete("/api/pet/me", _token, (status, _) =>
            {
                // A 401 counts as success: the account no longer knows the token, so there is no
                // link left to revoke.
                if (status == 200 || status == 204 || status == 401)
                {
                    return;   // a token the account does not have any more is a link it does not have either
                }
                string why = SellalorApi.LastFailure ?? $"HTTP {status}";
                Say(Strings.T("err.unlink").Replace("{detail}", SellalorApi.FailureText(why)),
                    () => Application.OpenURL(Provider.Site + "/my/pet"));
            }));
            // The local token is forgotten at once, whatever the account replies; a failure only
            // leads to a balloon pointing at the site page.
            Forget();
        }

        void SetWatching(bool on)
        {
            if (on == Watching) return;
            Watching = on;
            FlightWatched?.Invoke(on);
        }

        void Forget()
        {
            // Forget resets everything the session drove (flight, away, locale, unread) so
            // listeners do not keep the last account's state after unlinking.
            SetWatching(false);
            if (_loop != null) StopCoroutine(_loop);
            _loop = null;
            _socket.Stop();
            _token = null;
            TokenStore.Clear();
            Unread = 0;
            Strings.SetServerLocale(null);
            AwayChanged?.Invoke(false);
            Set(Phase.Unlinked);
        }
    }
}
