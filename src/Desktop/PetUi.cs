/*
 * Turns events from the session, the pet, the modes, the menu and the updater into on-screen
 * feedback: speech bubbles, floating icons and scores, a flight badge, a countdown ring, the About
 * panel and a right-click menu. Init wires every handler, and the handlers only set fields; OnGUI
 * redraws from those fields every frame, and Update closes the menu on outside clicks and tries a
 * timed nudge. Every bubble passes through ShowBubble, which counts bubbles while the mode holds
 * them, and FlushHeld releases them when the mode changes. Styles and generated textures are built
 * on first use and cached in fields.
 */
using System.Collections.Generic;
using DordaRia.Life;
using DordaRia.Net;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace DordaRia.Desktop
{
    /// <summary>
    /// The desktop pet's speech and chooser. Every visible surface is a screen-space
    /// IMGUI overlay drawn here into the live window.
    /// </summary>
    public sealed class PetUi : MonoBehaviour
    {
        /// <summary>
        /// Set once by Init. OnGUI draws nothing until _session is set.
        /// </summary>
        PetSession _session;
        PipPet _pet;
        PetModes _modes;
        PetMenu _menu;
        /// <summary>
        /// Floaters waiting or in flight. Add caps the list at ten by dropping the oldest first.
        /// </summary>
        readonly List<Floater> _floats = new List<Floater>();

        bool _menuOpen;
        const float MenuArmSeconds = 0.3f; // swallow the click that opened it

        bool _aboutOpen;
        MenuRow _sub;                 // the open submenu branch, if any
        /// <summary>
        /// While bubbles are held, only the count and the last text and click survive. FlushHeld
        /// replays that one bubble, or a summary when more than one was held.
        /// </summary>
        int _held;                    // bubbles kept back under Do Not Disturb
        string _heldText;
        System.Action _heldClick;
        Vector2 _menuAt;              // screen-space GUI position of the menu's corner
        Vector2 _menuScroll;
        float _menuOpenedAt;

        string _bubbleText;
        System.Action _bubbleClick;
        /// <summary>
        /// A realtime deadline. Bubble stops drawing once it passes, and a click on the bubble sets
        /// it to zero.
        /// </summary>
        float _bubbleUntil;

        const float BubbleSeconds = 8f;
        const float TroubleSeconds = 14f;
        const float NudgeSeconds = 12f;
        const float FirstNudgeAfter = 10f;
        const float NudgeEvery = 1080f; // at most one nudge every eighteen minutes
        const float FloatSeconds = 1.6f;

        /// <summary>
        /// Init sets this to ten seconds after start. After each nudge that is shown, it moves
        /// NudgeEvery seconds ahead.
        /// </summary>
        float _nextNudgeAt;
        bool _away;
        /// <summary>
        /// Lets OnPhase reset the look only when a linked look was really applied.
        /// </summary>
        bool _haveLook;              // this session's linked look has reached us

        public void Init(PetSession session, PipPet pet, PetModes modes, PetMenu menu)
        {
            _session = session;
            _pet = pet;
            _modes = modes;
            _menu = menu;
            // Mode changes are the only trigger that releases held bubbles. FlushHeld does nothing
            // while holding is still on.
            if (_modes != null) _modes.Changed += FlushHeld;

            UpdateCheck.Changed += OnUpdate;
            Updater.Changed += OnUpdater;
            // The access request and the other trouble and update bubbles pass force, so they
            // appear even while bubbles are held.
            MouseNudge.NeedsAccess += () => ShowBubble(Strings.T("nudge.needAccess").Replace("{name}", Application.productName),
                () => Application.OpenURL("x-apple.systempreferences:com.apple.preference.security?Privacy_Accessibility"),
                TroubleSeconds, force: true);
            _menu.UpdateRequested += StartUpdate;
            // Opening About closes the menu and starts a fresh check, so the status line reflects
            // a current result.
            _menu.AboutRequested += () => { _aboutOpen = true; _menuOpen = false; UpdateCheck.CheckNow(); };
            _pet.RightClicked += OpenMenu;

            _session.UnreadGrew += n =>
            {
                // For example, n == 1 shows the single-message text, and n == 4 shows the count
                // form with 4.
                ShowBubble(n == 1 ? Strings.T("bubble.newOne") : Strings.T("bubble.newMany", n),
                    () => Application.OpenURL(Provider.Site), BubbleSeconds);
                _pet.Greet();
            };
            // A null link falls back to Provider.Site. The resolved value is captured in l, so the
            // click opens the same page later.
            _session.Said += (text, link, seconds) => { string l = link ?? Provider.Site; ShowBubble(text, () => Application.OpenURL(l), seconds); _pet.Greet(); };
            _session.Reacted += emotion => { if (emotion == "wave") _pet.Greet(); };
            _session.LookArrived += look => { _haveLook = true; _pet.ApplyLook(look); };
            _session.Caught += _pet.Cheer;
            _session.Trouble += (text, click) => ShowBubble(text, click, TroubleSeconds, force: true);
            _pet.Popped += Pop;
            // Each catch spawns two floaters at the same moment: the look's icon in its rim
            // colour, 46px left of the head, and a text 24px right. With points == 0 the text is
            // just "+1". With points > 0 a score line is added under it.
            _session.Scored += (points, look) =>
            {
                _pet.CheerCatch(look);
                float now = Time.realtimeSinceStartup;
                Add(new Floater { Icon = look.Icon, Rim = look.Rim, At = now, Dx = -46f });
                Add(new Floater { Text = points > 0 ? "+1\n+" + Strings.T("pip.score.label", points) : "+1", At = now, Dx = 24f });
            };
            _session.Loved += _pet.Love;
            _session.FlightWatched += flying => { if (flying) { _pet.Greet(); Pop("plane", 1); } else { _pet.Cheer(); Pop("heart", 1); } };
            _session.AwayChanged += away =>
            {
                // Leaving is ignored for characters without GoesToGame, but a return is always
                // processed. The menu closes either way. On return the pet only comes home if the
                // current phase shows it.
                if (away && !CharacterManifest.Current.GoesToGame) return; // a luxury a character may not own
                _away = away;
                _menuOpen = false;
                if (away) _pet.GoAway();
                else if (ShowsPip(_session.State)) _pet.ComeHome();
            };
            _session.PhaseChanged += OnPhase;
            // The Normal look goes on at once, before the session has answered.
            _pet.ApplyDefaultLook();
            _nextNudgeAt = Time.realtimeSinceStartup + FirstNudgeAfter;
        }

        /// <summary>Whether the pet model is shown in this phase.</summary>
        static bool ShowsPip(PetSession.Phase p) => p != PetSession.Phase.Linking && p != PetSession.Phase.Outdated
            && p != PetSession.Phase.Starting;

        /// <summary>
        /// While away, model visibility is left to GoAway and ComeHome. In every phase except
        /// Ready, an open menu stays open only if the model is shown. The &amp;&amp; means this can
        /// close the menu but never open it.
        /// </summary>
        void OnPhase(PetSession.Phase p)
        {
            // Once the link is gone, the linked look no longer applies.
            if (p == PetSession.Phase.Unlinked || p == PetSession.Phase.Unhatched
                || p == PetSession.Phase.Unavailable)
            {
                if (_haveLook) _pet.ApplyDefaultLook(); // back to the Normal look, not bare
                _haveLook = false;
            }
            if (!_away) _pet.SetModelVisible(ShowsPip(p));
            if (p != PetSession.Phase.Ready) _menuOpen = _menuOpen && ShowsPip(p);
        }

        // =============================== Chooser ===============================

        void OpenMenu(Vector2 guiPos)
        {
            // Resets the scroll and any submenu, and stamps the time that Menu uses to swallow the
            // opening click.
            _menuOpen = true;
            _menuScroll = Vector2.zero;
            _menuOpenedAt = Time.realtimeSinceStartup;
            _sub = null;
            _menuAt = guiPos;
        }

        /// <summary>
        /// A shown bubble replaces whatever bubble is current. When held, nothing is displayed and
        /// earlier held text is overwritten.
        /// </summary>
        void ShowBubble(string text, System.Action click, float seconds, bool force = false)
        {
            if (!force && _modes != null && _modes.HoldBubbles)
            {
                _held++;
                _heldText = text;
                _heldClick = click;
                return;
            }
            _bubbleText = text;
            _bubbleClick = click;
            _bubbleUntil = Time.realtimeSinceStartup + seconds;
        }

        /// <summary>
        /// Latest is null when there is nothing newer to offer. With automatic updates on and
        /// supported, the install is queued quietly with no bubble.
        /// </summary>
        void OnUpdate()
        {
            string latest = UpdateCheck.Latest;
            if (latest == null) return;
            string key = "sellalor.pet.update.shown." + latest;
            string today = System.DateTime.UtcNow.ToString("yyyy-MM-dd");
            if (Updater.Auto && Updater.Supported) { Updater.BeginWhenQuiet(); return; }
            // Otherwise tell once a day, and let them ask.
            if (PlayerPrefs.GetString(key, "") == today) return;
            PlayerPrefs.SetString(key, today); PlayerPrefs.Save();
            ShowBubble(Strings.T("update.bubble").Replace("{v}", latest), StartUpdate, BubbleSeconds);
        }

        /// <summary>
        /// Updates in place only when supported and a downloadable asset exists. Otherwise it opens
        /// the release page, or the site's /pet path when no page is known.
        /// </summary>
        void StartUpdate()
        {
            if (UpdateCheck.Latest == null) return;
            if (Updater.Supported && UpdateCheck.Asset != null) Updater.Begin();
            else Application.OpenURL(UpdateCheck.Page ?? Provider.Site + "/pet");
        }

        void OnUpdater()
        {
            // Falls back to an empty string so the Replace calls always get a string.
            string v = Updater.Version ?? UpdateCheck.Latest ?? "";
            // Progress bubbles are short-lived (4s and 6s), so repeated Changed events keep
            // refreshing them. Progress 0.374 rounds to 37 percent. NotHere opens the page without
            // a bubble, and other states show nothing.
            switch (Updater.State)
            {
                case Updater.Phase.Downloading: case Updater.Phase.Checking:
                    if (_aboutOpen) return; // the About window shows its own progress
                    ShowBubble(Strings.T("update.downloading").Replace("{v}", v).Replace("{p}", Mathf.RoundToInt(Updater.Progress * 100).ToString()),
                        null, 4f, force: true); break;
                case Updater.Phase.Installing:
                    ShowBubble(Strings.T("update.installing").Replace("{v}", v), null, 6f, force: true); break;
                case Updater.Phase.Failed:
                    ShowBubble(Strings.T("update.failed"), () => Application.OpenURL(UpdateCheck.Page ?? Provider.Site + "/pet"), TroubleSeconds, force: true); break;
                case Updater.Phase.NotHere:
                    Application.OpenURL(UpdateCheck.Page ?? Provider.Site + "/pet"); break;
            }
        }

        void FlushHeld()
        {
            // Example: three held bubbles become one count bubble with 3 that opens the site. The
            // three individual click actions are dropped.
            if (_held == 0 || _modes == null || _modes.HoldBubbles) return;
            if (_held == 1) ShowBubble(_heldText, _heldClick, BubbleSeconds);
            else ShowBubble(Strings.T("bubble.newMany", _held), () => Application.OpenURL(Provider.Site), BubbleSeconds);
            _held = 0; _heldText = null; _heldClick = null;
        }

        void Update()
        {
            // Closing before Nudge means a click away from the menu does not wait a frame.
            if (_menuOpen && _pet.ClickedOutside) _menuOpen = false;
            Nudge();
        }

        /// <summary>
        /// A gentle reminder to link or hatch, shown only in a quiet moment when nothing
        /// else is on screen, and no more than once every <see cref="NudgeEvery"/> seconds.
        /// </summary>
        void Nudge()
        {
            float now = Time.realtimeSinceStartup;
            // A visible bubble, sleep, away, or any mode other than Active defers the nudge
            // without spending the interval.
            if (now < _nextNudgeAt || _session == null) return;
            if (_pet.IsSleeping || _pet.IsAway || now < _bubbleUntil) return;
            // Any mode other than Active blocks nudges.
            if (_modes != null && _modes.Current != PetMode.Active) return;
            switch (_session.State)
            {
                case PetSession.Phase.Unlinked: case PetSession.Phase.LinkExpired:
                    ShowBubble(Strings.T("nudge.link"), _session.BeginLink, NudgeSeconds); _pet.Greet(); break;
                case PetSession.Phase.Unhatched:
                    ShowBubble(Strings.T("nudge.egg"), () => Application.OpenURL(Provider.Site), NudgeSeconds); _pet.Greet(); break;
                // Phases that need no nudge return before _nextNudgeAt moves, so the check repeats
                // every frame and fires as soon as a nudge phase is reached.
                default: return;
            }
            _nextNudgeAt = now + NudgeEvery;
        }

        // =============================== Styles ===============================

        GUIStyle _card, _text, _title, _button, _code, _bubble;
        GUIStyle _floatText;
        Texture2D _dot;
        readonly Dictionary<string, Texture2D> _icons = new Dictionary<string, Texture2D>();
        readonly Dictionary<Color, Texture2D> _bubbleRims = new Dictionary<Color, Texture2D>();
        Texture2D _heart, _bubbleCyan, _bubbleGold;

        void Styles()
        {
            // Built lazily because Styles is only called from OnGUI, where GUI.skin is available.
            // A non-null _card marks that every style exists.
            if (_card != null) return;
            var glass = new Texture2D(1, 1);
            glass.SetPixel(0, 0, new Color(0.05f, 0.06f, 0.08f, 0.94f));
            glass.Apply();

            _card = new GUIStyle(GUI.skin.box)
            {
                padding = new RectOffset(14, 14, 12, 12)
            };
            _card.normal.background = glass;

            _text = new GUIStyle(GUI.skin.label) { wordWrap = true, fontSize = 14 };
            _text.normal.textColor = new Color(0.92f, 0.95f, 0.98f);
            _title = new GUIStyle(_text) { fontStyle = FontStyle.Bold, fontSize = 15 };
            _code = new GUIStyle(_text) { fontSize = 24, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            _button = new GUIStyle(GUI.skin.button) { fontSize = 13, fixedHeight = 28f };
            // Derived from _card, so the bubble shares the dark glass background.
            _bubble = new GUIStyle(_card) { fontSize = 13, alignment = TextAnchor.MiddleCenter, wordWrap = true, padding = new RectOffset(10, 10, 6, 6) };
            _bubble.normal.textColor = Color.white;
            _floatText = new GUIStyle(_text)
            {
                fontSize = 17, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = false
            };
            _floatText.normal.textColor = Color.white;
        }

        /// <summary>
        /// Drawing order sets layering: badge, ring, floaters, bubble, About, then the menu on top.
        /// Linking and Outdated cards return before any of it.
        /// </summary>
        void OnGUI()
        {
            if (_session == null) return;
            Styles();
            // Every overlay is screen-space GUI inside the live window.
            int w = Screen.width, h = Screen.height;

            switch (_session.State)
            {
                case PetSession.Phase.Linking: CardWithCode(w, h); return;
                case PetSession.Phase.Outdated:
                    Card(w, h, Strings.T("outdated.title"), Strings.T("outdated.text"),
                        (Strings.T("outdated.download"), () => Application.OpenURL(Provider.Site + "/my/pet")),
                        (Strings.T("quit"), Application.Quit));
                    return;
            }

            if (_away) return; // off having a Day Out; nothing to draw until he is back

            WatchBadge();
            AwakeRing();
            Floats();
            Bubble(w);
            if (_aboutOpen) About(w, h);
            if (_menuOpen) Menu(w, h);
        }

        /// <summary>One bubble, or a little flock of them. A count is told one at a time so
        /// each lands on its own.</summary>
        void Pop(string icon, int count)
        {
            float now = Time.realtimeSinceStartup;
            // Each item starts 0.12s after the previous one. Offsets are centred on the head:
            // count 3 gives -22, 0 and +22px, each jittered by up to ±6px.
            for (int i = 0; i < count; i++)
            {
                Add(new Floater
                {
                    Icon = icon, At = now + i * 0.12f,
                    Dx = (i - (count - 1) * 0.5f) * 22f + Random.Range(-6f, 6f),
                });
            }
        }

        void Add(Floater f)
        {
            // Floaters are dropped, not queued, while the pet is away or hidden, so nothing bursts
            // out on return.
            if (_away || !_pet.Visible) return; // off on a Day Out, there is nothing here to pop
            if (_floats.Count >= 10) _floats.RemoveAt(0);
            _floats.Add(f);
        }

        /// <summary>
        /// Rises off whatever she just did and fades as it goes.
        /// </summary>
        void Floats()
        {
            if (_floats.Count == 0) return;
            float now = Time.realtimeSinceStartup;
            // t runs from 0 to 1 over FloatSeconds. At t = 0.5 a floater has risen 35px, and its
            // fade of 1 - t*t is still 0.75. It reaches 0 at t = 1.
            _floats.RemoveAll(f => now - f.At > FloatSeconds);

            Vector2 head = _pet.HeadGuiPoint;
            Color saved = GUI.color;
            for (int i = 0; i < _floats.Count; i++)
            {
                Floater f = _floats[i];
                // Pop's staggered entries sit in the list with a future At until their turn comes.
                if (now < f.At) continue; // still waiting its turn
                float t = (now - f.At) / FloatSeconds;
                float rise = 70f * t;                      // how far it has climbed
                float y = head.y - 24f - rise;
                float fade = 1f - t * t;                   // holds, then lets go

                // Hearts grow from 22px to 34px over the first third of their life and sway ±14px.
                // The index offsets the sway so several hearts don't move in step.
                if (f.Icon == "heart")
                {
                    float size = 22f + 12f * Mathf.Sin(Mathf.Min(1f, t * 3f) * Mathf.PI * 0.5f);
                    float x = head.x + f.Dx + 14f * Mathf.Sin(t * 5f + i);
                    GUI.color = new Color(1f, 1f, 1f, fade);
                    GUI.DrawTexture(new Rect(x - size / 2, y - size / 2, size, size), HeartTexture());
                    continue;
                }
                // Icon bubbles grow from 30px to 44px. The rim comes from the floater's own Rim,
                // else gold for star and trophy, else cyan. The icon is inset 22% on each side.
                if (f.Icon != null)
                {
                    float size = 30f + 14f * Mathf.Sin(Mathf.Min(1f, t * 3f) * Mathf.PI * 0.5f);
                    float x = head.x + f.Dx;
                    Rect r = new Rect(x - size / 2, y - size / 2, size, size);
                    GUI.color = new Color(1f, 1f, 1f, fade);
                    GUI.DrawTexture(r, f.Rim.HasValue ? BubbleRim(f.Rim.Value)
                        : f.Icon == "star" || f.Icon == "trophy" ? BubbleGold() : BubbleCyan());
                    Texture2D icon = Icon(f.Icon);
                    if (icon != null)
                    {
                        float pad = size * 0.22f;
                        GUI.DrawTexture(new Rect(r.x + pad, r.y + pad, size - 2 * pad, size - 2 * pad),
                            icon, ScaleMode.ScaleToFit);
                    }
                    continue;
                }
                // Text floaters are drawn twice: a black shadow 1px down and right, then gold on
                // top. Both fade together.
                Rect rect = new Rect(head.x + f.Dx - 90f, y - 26f, 180f, 52f);
                GUI.color = new Color(0f, 0f, 0f, 0.7f * fade);
                GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), f.Text, _floatText);
                GUI.color = new Color(0.96f, 0.77f, 0.09f, fade);
                GUI.Label(rect, f.Text, _floatText);
            }
            // GUI.color is global, so it is restored for the overlays drawn after this.
            GUI.color = saved;
        }

        /// <summary>A badge above the head while the session is watching a flight.</summary>
        void WatchBadge()
        {
            // Draws a 34px cyan bubble with a rocking plane and a small eye badge. It is held at
            // least 2px below the window top and bobs ±2px.
            if (!_session.Watching || !_pet.Visible) return;
            Vector2 head = _pet.TopGuiPoint;
            float t = Time.realtimeSinceStartup;
            float cx = head.x;
            float cy = Mathf.Max(19f, head.y - 17f - 4f) + Mathf.Sin(t * 2.2f) * 2f;
            Rect r = new Rect(cx - 17f, cy - 17f, 34f, 34f);
            GUI.DrawTexture(r, BubbleCyan());
            Texture2D plane = Icon("plane");
            if (plane != null)
            {
                Matrix4x4 saved = GUI.matrix;
                // The rotation only affects the plane icon. Restoring GUI.matrix keeps the eye
                // badge and later overlays upright.
                GUIUtility.RotateAroundPivot(Mathf.Sin(t * 1.3f) * 12f, r.center);
                float pad = 34f * 0.22f;
                GUI.DrawTexture(new Rect(r.x + pad, r.y + pad, 34f - 2 * pad, 34f - 2 * pad), plane, ScaleMode.ScaleToFit);
                GUI.matrix = saved;
            }
            Texture2D eye = Icon("eye");
            if (eye != null)
            {
                // The 16px eye badge starts 11.2px inside the corner, so it overlaps the main
                // bubble by 11.2px and pokes out 4.8px.
                Rect wr = new Rect(r.xMax - 11.2f, r.yMax - 11.2f, 16f, 16f);
                GUI.DrawTexture(wr, BubbleCyan());
                GUI.DrawTexture(new Rect(wr.x + 3f, wr.y + 3f, 10f, 10f), eye, ScaleMode.ScaleToFit);
            }
        }

        /// <summary>
        /// A ring of dots above the head showing the mouse-nudge countdown: the dots fill
        /// in as it runs and the last lit one pulses.
        /// </summary>
        void AwakeRing()
        {
            // A negative countdown means no nudge is running, so the ring is hidden. The ring
            // moves 40px left while the flight badge occupies the centre.
            float t = MouseNudge.Countdown;
            if (t < 0f || !_pet.Visible) return;
            Vector2 head = _pet.TopGuiPoint;
            float cx = head.x + (_session.Watching ? -40f : 0f);
            float cy = Mathf.Max(20f, head.y - 15f - 8f);
            const float radius = 15f, size = 5f;
            const int span = 30;
            // With t = 0.5, 15 of 30 dots are lit. The small epsilon keeps a value like 0.1
            // landing on 3 dots rather than 2 after float rounding.
            int lit = Mathf.FloorToInt(t * span + 0.0001f);
            Texture2D d = Dot();
            Color prev = GUI.color;
            GUI.color = new Color(0.05f, 0.06f, 0.08f, 0.55f);
            // A translucent dark disc behind the ring keeps the dots readable over any background.
            GUI.DrawTexture(new Rect(cx - radius - size, cy - radius - size, 2 * (radius + size), 2 * (radius + size)), d);
            for (int i = 0; i < span; i++)
            {
                float a = -Mathf.PI / 2f + i * Mathf.PI * 2f / span; // ring starts at 12 o'clock
                float x = cx + Mathf.Cos(a) * radius, y = cy + Mathf.Sin(a) * radius;
                bool on = i < lit;
                // Only the last lit dot pulses, between 1.0 and 1.3 times its size.
                float s = !on || i != lit - 1 ? size : size * (1.15f + 0.15f * Mathf.Sin(Time.realtimeSinceStartup * 8f));
                GUI.color = on ? new Color(0.33f, 0.9f, 1f, 1f) : new Color(1f, 1f, 1f, 0.22f); // cyan
                GUI.DrawTexture(new Rect(x - s / 2, y - s / 2, s, s), d);
            }
            GUI.color = prev;
        }

        /// <summary>
        /// A 32px white disc that is tinted by GUI.color. Here r = 15.5, and alpha falls from 1 to
        /// 0 across the last pixel of the radius.
        /// </summary>
        Texture2D Dot()
        {
            if (_dot != null) return _dot;
            const int n = 32;
            _dot = new Texture2D(n, n, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            float r = (n - 1) / 2f;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float d = Mathf.Sqrt((x - r) * (x - r) + (y - r) * (y - r));
                    _dot.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(r - d + 0.5f))); // antialiased disc edge
                }
            _dot.Apply();
            return _dot;
        }

        /// <summary>A HUD icon from Resources, cached by name.</summary>
        Texture2D Icon(string name)
        {
            // Missing icons are cached as null too, so each warning is logged once. Callers check
            // for null before drawing.
            if (_icons.TryGetValue(name, out Texture2D t)) return t;
            t = Resources.Load<Texture2D>("hud/" + name);
            if (t == null) Debug.LogWarning("[Pet] icon missing: hud/" + name);
            _icons[name] = t;
            return t;
        }

        /// <summary>A bubble ringed with the given colour, cached per colour.</summary>
        Texture2D BubbleRim(Color rim)
        {
            // Keyed by exact Color value, so each distinct rim colour builds one texture.
            if (!_bubbleRims.TryGetValue(rim, out Texture2D t)) _bubbleRims[rim] = t = BubbleTexture(rim);
            return t;
        }

        Texture2D BubbleCyan() => _bubbleCyan ?? (_bubbleCyan = BubbleTexture(new Color(0.33f, 0.9f, 1f)));
        Texture2D BubbleGold() => _bubbleGold ?? (_bubbleGold = BubbleTexture(new Color(1f, 0.79f, 0.3f)));

        /// <summary>A round bubble, cleanly antialiased, ringed in its colour.</summary>
        static Texture2D BubbleTexture(Color rim)
        {
            const int n = 64;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            Color glass = new Color(0.03f, 0.09f, 0.17f, 0.88f);
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(n / 2f, n / 2f));
                    float a = Mathf.Clamp01((n / 2f - 1f) - d + 0.5f);
                    Color c = d > n / 2f - 4.2f ? rim : glass;
                    c.a *= a;
                    t.SetPixel(x, y, c);
                }
            t.Apply();
            return t;
        }

        /// <summary>A heart drawn into a texture rather than typed as a glyph.</summary>
        Texture2D HeartTexture()
        {
            // Each pixel is sampled 2x2 and counts how many samples fall inside the curve. A count
            // of 0 to 4 gives an alpha of 0, 0.25, 0.5, 0.75 or 1. The 2.6 scale sets the heart's
            // size within the texture.
            if (_heart != null) return _heart;
            _heart = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            Color rose = new Color(1f, 0.36f, 0.54f);
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    int inside = 0;
                    for (int sy = 0; sy < 2; sy++) for (int sx = 0; sx < 2; sx++) // a little AA at the edges
                    {
                        float px = (x + (sx + 0.5f) / 2) / 64f - 0.5f;              // -0.5..0.5 so the heart sits centred
                        float py = (y + (sy + 0.5f) / 2) / 64f - 0.45f;
                        float u = px * 2.6f, v = py * 2.6f;
                        float a = u * u + v * v - 1f;
                        if (a * a * a - u * u * v * v * v <= 0f) inside++;         // the classic heart curve
                    }
                    Color c = rose; c.a = inside / 4f;
                    _heart.SetPixel(x, y, c);
                }
            _heart.Apply();
            return _heart;
        }

        /// <summary>
        /// A 160px strip along the bottom with an 8px margin. The second button is fixed at 96px,
        /// and the first takes the remaining width.
        /// </summary>
        void Card(int w, int h, string title, string text, (string, System.Action) a, (string, System.Action) b)
        {
            GUILayout.BeginArea(new Rect(8, h - 168, w - 16, 160), _card);
            GUILayout.Label(title, _title);
            GUILayout.Space(4);
            GUILayout.Label(text, _text);
            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(a.Item1, _button)) a.Item2();
            if (GUILayout.Button(b.Item1, _button, GUILayout.Width(96))) b.Item2();
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }

        void About(int w, int h)
        {
            bool needsMove = Updater.NeedsMove;
            // Status picks the first match: installing, downloading, checking, update available,
            // up to date, offline, then checking as a fallback.
            int height = needsMove ? 264 : 204; // the move note wants room of its own
            GUILayout.BeginArea(new Rect(8, h - height - 8, w - 16, height), _card);
            GUILayout.Label(Strings.T("menu.about").Replace("{name}", Application.productName), _title);
            GUILayout.Label(Strings.T("about.version").Replace("{v}", "1.0.0").Replace("{b}", BuildVersion.Value), _text);
            GUILayout.Space(4);
            bool busy = Updater.State == Updater.Phase.Downloading || Updater.State == Updater.Phase.Checking || Updater.State == Updater.Phase.Installing;
            string status = busy && Updater.State == Updater.Phase.Installing ? Strings.T("update.installing").Replace("{v}", Updater.Version ?? "")
                : busy ? Strings.T("update.downloading").Replace("{v}", Updater.Version ?? "").Replace("{p}", Mathf.RoundToInt(Updater.Progress * 100).ToString())
                : UpdateCheck.Checking ? Strings.T("about.checking")
                : UpdateCheck.Latest != null ? Strings.T("about.available").Replace("{v}", UpdateCheck.Latest)
                : UpdateCheck.Newest != null && !UpdateCheck.LastFailed ? Strings.T("about.latest")
                : UpdateCheck.LastFailed ? Strings.T("about.offline")
                : Strings.T("about.checking");
            GUILayout.Label(status, _text);
            if (needsMove) GUILayout.Label(Strings.T("about.moveNote"), _text);
            else if (!UpdateCheck.StoreInstall)
            {
                bool auto = GUILayout.Toggle(Updater.Auto, " " + Strings.T("menu.autoUpdate"), _text);
                if (auto != Updater.Auto) { Updater.Auto = auto; if (auto && UpdateCheck.Latest != null) Updater.BeginWhenQuiet(); }
            }
            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            // Disabled while busy or checking. Re-enabling before Close keeps Close always usable.
            GUI.enabled = !busy && !UpdateCheck.Checking;
            if (UpdateCheck.Latest != null) { if (GUILayout.Button(Strings.T(Updater.Supported ? "about.update" : "about.download"), _button)) StartUpdate(); }
            else if (GUILayout.Button(Strings.T("about.check"), _button)) UpdateCheck.CheckNow();
            GUI.enabled = true;
            if (GUILayout.Button(Strings.T("about.close"), _button, GUILayout.Width(96))) _aboutOpen = false;
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }

        void CardWithCode(int w, int h)
        {
            GUILayout.BeginArea(new Rect(8, h - 200, w - 16, 192), _card);
            GUILayout.Label(Strings.T("link.title"), _title);
            GUILayout.Label(Strings.T("link.text"), _text);
            // LinkCode is read every frame, so a code that arrives late appears without any event.
            // A null code draws as empty.
            GUILayout.Label(_session.LinkCode ?? "", _code);
            if (_session.LinkTrouble != null) GUILayout.Label(_session.LinkTrouble, _text);
            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(Strings.T("link.reopen"), _button)) _session.OpenLinkPage();
            if (GUILayout.Button(Strings.T("cancel"), _button, GUILayout.Width(96))) _session.CancelLink();
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }

        void Bubble(int w)
        {
            if (Time.realtimeSinceStartup > _bubbleUntil || string.IsNullOrEmpty(_bubbleText)) return;
            // Measured at the wrapped width and clamped to between 34px and 120px, so long text is
            // cut short rather than pushing the bubble down the screen.
            float bh = Mathf.Clamp(_bubble.CalcHeight(new GUIContent(_bubbleText), w - 24), 34f, 120f);
            if (GUI.Button(new Rect(12, 8, w - 24, bh), _bubbleText, _bubble))
            {
                // The bubble is cleared before the click runs, so a handler that shows a new
                // bubble keeps it.
                _bubbleUntil = 0f;
                _bubbleClick?.Invoke();
            }
        }

        void Menu(int w, int h)
        {
            // swallow other buttons, and the click that opened us, so neither lands on a row
            Event e = Event.current;
            // Right and middle presses, and any press within MenuArmSeconds of opening, are
            // consumed here so no row receives them.
            if ((e.type == EventType.MouseDown || e.type == EventType.MouseUp)
                && (e.button != 0 || Time.realtimeSinceStartup - _menuOpenedAt < MenuArmSeconds)) e.Use();

            // The root list is rebuilt from _menu every frame, so checks and enabled states stay
            // current.
            List<MenuRow> rows = _sub?.Children ?? _menu.Build();
            int rowCount = 0, seps = 0;
            foreach (MenuRow r in rows)
            {
                if (r.Separator) seps++; else rowCount++;
            }
            if (_sub != null) rowCount++; // the back row

            const float width = 236f;
            // Example: a root menu with five rows and one separator is 24 + 160 + 6 = 190px tall.
            // Anything taller than the window scrolls.
            float height = 24f + rowCount * 32f + seps * 6f;
            float maxH = h - 8f;
            bool scroll = height > maxH;
            if (scroll) height = maxH; // scroll inside rather than run off the bottom of the window

            // Open where the viewer asked, clamped so the whole list stays on screen.
            float left = Mathf.Clamp(_menuAt.x, 4f, Mathf.Max(4f, w - width - 4f));
            float top = Mathf.Clamp(_menuAt.y, 4f, Mathf.Max(4f, h - height - 4f));

            GUILayout.BeginArea(new Rect(left, top, width, height), _card);
            if (scroll) _menuScroll = GUILayout.BeginScrollView(_menuScroll);
            // The back row follows the branch laid out for this event, not one a row click opens.
            bool inSub = _sub != null;
            foreach (MenuRow row in rows)
            {
                if (row.Separator) { GUILayout.Space(6f); continue; }
                string label = (row.Checked ? "● " : "") + row.Label + (row.Children != null ? "  ›" : "");
                GUI.enabled = row.Enabled;
                if (GUILayout.Button(label, _button))
                {
                    // A branch row opens its children and resets the scroll. A leaf row closes the
                    // menu, clears the branch and runs the row's Id.
                    if (row.Children != null) { _sub = row; _menuScroll = Vector2.zero; }
                    else { _menuOpen = false; _sub = null; _menu.Run(row.Id); }
                }
                GUI.enabled = true;
            }
            if (inSub && GUILayout.Button(Strings.T("back"), _button)) { _sub = null; _menuScroll = Vector2.zero; }
            if (scroll) GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        /// <summary>
        /// One floater. Icon selects a heart or a ringed bubble, and a null Icon draws Text. At may
        /// be in the future for staggered pops. Dx is the horizontal offset from the head, and Rim
        /// overrides the default rim colour.
        /// </summary>
        sealed class Floater
        {
            public string Text;
            public string Icon;
            public float At;
            public float Dx;
            public Color? Rim;
        }
    }
}
