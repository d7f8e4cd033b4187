/*
 * Builds the desktop pet's context menu as a fresh list of MenuRow data and carries out the action
 * named by a chosen row's Id. PetMenu forwards change events from the modes, the session, the
 * network provider, strings, update check, updater, mouse nudge and hub session through its own
 * Changed event, so renderers know to call Build again. Build reads current state from those
 * sources on each call. Run dispatches on the Id, either by prefix ("char:", "mode:") or by exact
 * match, so the Ids Build emits and the cases Run handles must stay in step.
 */
using System;
using System.Collections.Generic;
using DordaRia.Life;

namespace DordaRia.Desktop
{
    // The desktop pet's context menu, as plain data.
    //
    // Keeping the model here means every renderer of this menu shows the same
    // entries in the same order and none of them ever constructs an entry.
    public sealed class MenuRow
    {
        public string Id; // null for a separator or a section heading
        public string Label;
        public bool Checked;
        public bool Separator;
        /// <summary>
        /// Non-null marks a submenu; Build fills Children only for the mode and pet rows.
        /// </summary>
        public List<MenuRow> Children;
        /// <summary>
        /// Build clears this only for the signed-in hub row, which shows the account address as
        /// text rather than an action.
        /// </summary>
        public bool Enabled = true;
        /// <summary>
        /// A separator carries no Id, and Run returns at once on a null or empty Id, so activating
        /// one does nothing.
        /// </summary>
        public static MenuRow Line() => new MenuRow { Separator = true };
    }

    public sealed class PetMenu
    {
        private readonly PetSession _session;
        private readonly PetModes _modes;
        /// <summary>
        /// Written only by the hide action and read by show, which falls back to Active if it holds
        /// Hidden.
        /// </summary>
        private PetMode _beforeHidden;

        /// <summary>
        /// The hide row is offered, and the hide action runs, only while this is true; the show row
        /// appears whenever the chosen mode is Hidden, whatever this flag says.
        /// </summary>
        public bool TrayShown { get; set; }

        public event Action Changed;

        public PetMenu(PetSession session, PetModes modes)
        {
            _session = session;
            _modes = modes;
            // A null modes or session adds no event here and no rows in Build; the remaining
            // sources are static and always forwarded.
            if (_modes != null)
                _modes.Changed += () => Changed?.Invoke();
            if (_session != null)
                _session.PhaseChanged += _ => Changed?.Invoke();
            Net.Provider.Changed += () => Changed?.Invoke();
            Strings.Changed += () => Changed?.Invoke();
            UpdateCheck.Changed += () => Changed?.Invoke();
            Updater.Changed += () => Changed?.Invoke();
            MouseNudge.Changed += () => Changed?.Invoke();
            HubSession.Changed += () => Changed?.Invoke();
        }

        public event Action UpdateRequested;
        public event Action AboutRequested;

        // Built fresh on each call, so every renderer shows the current state.
        public List<MenuRow> Build(bool native = false)
        {
            // Every label goes through this, so the native flag reaches each Strings.T lookup.
            string T(string key) => Strings.T(key, native);

            var rows = new List<MenuRow>();

            if (_modes != null)
            {
                // True when the pet is currently hidden, so the row offers "show"; otherwise it
                // offers "hide", and only with a tray.
                bool showing = _modes.Chosen == PetMode.Hidden;
                if (TrayShown || showing)
                    rows.Add(new MenuRow { Id = showing ? "show" : "hide", Label = T(showing ? "menu.show" : "menu.hide") });

                var modeMenu = new MenuRow { Id = "mode", Label = T("menu.mode"), Children = new List<MenuRow>() };
                foreach (var m in Modes)
                {
                    modeMenu.Children.Add(new MenuRow
                    {
                        Id = "mode:" + m,
                        Label = T("mode." + m.ToString().ToLowerInvariant()),
                        Checked = _modes.Chosen == m,
                    });
                }
                if (MouseNudge.Supported)
                {
                    modeMenu.Children.Add(MenuRow.Line());
                    modeMenu.Children.Add(new MenuRow { Id = "nosleep", Label = T("menu.noSleep"), Checked = MouseNudge.Enabled || MouseNudge.KeysEnabled });
                }
                // For example, Chosen is Calm but auto-focus has made Current Focus: the submenu
                // label changes to say so, while the Calm entry keeps its check.
                if (_modes.AutoFocus && _modes.Current == PetMode.Focus && _modes.Chosen != PetMode.Focus)
                    modeMenu.Label = T("menu.modeAuto");
                rows.Add(modeMenu);

                var characters = Characters();
                // With only Pip loaded there is nothing to choose, so the pet submenu is left out.
                if (characters.Count > 1)
                {
                    var petMenu = new MenuRow { Id = "pet", Label = T("menu.pet"), Children = new List<MenuRow>() };
                    foreach (var c in characters)
                        petMenu.Children.Add(new MenuRow { Id = "char:" + c.Id, Label = c.Name, Checked = CharacterManifest.Current.Id == c.Id });
                    rows.Add(petMenu);
                }

                rows.Add(MenuRow.Line());
            }

            if (UpdateCheck.Latest != null)
                rows.Add(new MenuRow { Id = "update", Label = T("menu.update").Replace("{v}", UpdateCheck.Latest) });

            rows.Add(new MenuRow { Id = "open", Label = T("menu.open") });

            if (_session != null)
                rows.Add(new MenuRow { Id = _session.Linked ? "unlink" : "link", Label = T(_session.Linked ? "menu.unlink" : "menu.link") });
            if (_session != null && _session.Linked)
                rows.Add(new MenuRow { Id = "stay", Label = T("menu.stay"), Checked = _session.Stay });

            var hub = HubSession.Current;
            if (hub != null)
            {
                if (hub.State == HubSession.Phase.Linked)
                {
                    rows.Add(new MenuRow { Id = "hub:me", Label = T("hub.signedIn").Replace("{email}", hub.Email ?? "…"), Enabled = false });
                    rows.Add(new MenuRow { Id = "hub:out", Label = T("hub.signOut") });
                }
                else if (hub.State == HubSession.Phase.Linking && hub.Code != null)
                {
                    rows.Add(new MenuRow { Id = "hub:page", Label = T("hub.code").Replace("{code}", hub.Code) });
                }
                else
                {
                    rows.Add(new MenuRow { Id = "hub:in", Label = T("hub.signIn") });
                }
            }

            if (Autostart.Supported)
                rows.Add(new MenuRow { Id = "autostart", Label = T("menu.autostart"), Checked = Autostart.IsEnabled() });

            rows.Add(new MenuRow { Id = "usage", Label = T("menu.usage"), Checked = Usage.Enabled });
            // Store installs get no auto-update toggle.
            if (!UpdateCheck.StoreInstall)
                rows.Add(new MenuRow { Id = "autoupdate", Label = T("menu.autoUpdate"), Checked = Updater.Auto });

            rows.Add(MenuRow.Line());
            rows.Add(new MenuRow { Id = "about", Label = T("menu.about").Replace("{name}", UnityEngine.Application.productName) });
            rows.Add(new MenuRow { Id = "quit", Label = T("quit") });
            return rows;
        }

        /// <summary>
        /// The mode submenu order; Hidden is absent, so it is reached only through hide.
        /// </summary>
        private static readonly PetMode[] Modes = { PetMode.Active, PetMode.Calm, PetMode.Focus, PetMode.Sleep };

        // The characters the menu offers: Pip always, Nox for testers and for whoever
        // is already wearing it.
        static List<CharacterManifest> Characters()
        {
            var list = new List<CharacterManifest>();
            var pip = CharacterManifest.Load("pip");
            if (pip != null)
                list.Add(pip);
            // A non-tester already wearing Nox still sees it listed, so its entry can show as
            // checked; a manifest that fails to load is skipped.
            if ((HubSession.Current != null && HubSession.Current.Tester) || CharacterManifest.Current.Id == "nox")
            {
                var nox = CharacterManifest.Load("nox");
                if (nox != null)
                    list.Add(nox);
            }
            return list;
        }

        public void Run(string id)
        {
            if (string.IsNullOrEmpty(id))
                return;
            // Every action except toggling usage itself touches usage first.
            if (id != "usage")
                Usage.Touch();

            if (id.StartsWith("char:", StringComparison.Ordinal))
            {
                CharacterManifest.Choose(id.Substring("char:".Length));
                Changed?.Invoke();
                return;
            }

            if (id.StartsWith("mode:", StringComparison.Ordinal))
            {
                // Substring(5) drops "mode:"; Build emits the enum's own name, so "mode:Calm"
                // parses to Calm, while an unknown name is ignored.
                if (_modes != null && Enum.TryParse(id.Substring(5), out PetMode m))
                    _modes.Choose(m);
                return;
            }

            switch (id)
            {
                // When the guard fails (no modes, or no tray) no case matches, and "hide" does
                // nothing.
                case "hide" when _modes != null && TrayShown:
                    _beforeHidden = _modes.Chosen;
                    _modes.Choose(PetMode.Hidden);
                    break;
                case "show":
                    // If the pet was hidden without going through hide, _beforeHidden may still
                    // hold Hidden, which would leave it hidden; Active is chosen instead.
                    _modes?.Choose(_beforeHidden == PetMode.Hidden ? PetMode.Active : _beforeHidden);
                    break;
                case "update":
                    // A subscriber handles updates in-app; otherwise the browser opens the update
                    // page, or the provider site's /pet page when there is none.
                    if (UpdateRequested != null)
                        UpdateRequested();
                    else
                        UnityEngine.Application.OpenURL(UpdateCheck.Page ?? (Net.Provider.Site + "/pet"));
                    break;
                case "autoupdate":
                    Updater.Auto = !Updater.Auto;
                    // Turning it on starts a pending update once the pet is quiet.
                    if (Updater.Auto && UpdateCheck.Latest != null)
                        Updater.BeginWhenQuiet();
                    Changed?.Invoke();
                    break;
                case "about":
                    AboutRequested?.Invoke();
                    break;
                case "open":
                    UnityEngine.Application.OpenURL(Net.Provider.Site);
                    break;
                case "link":
                    _session?.BeginLink();
                    break;
                case "unlink":
                    _session?.Unlink();
                    break;
                case "stay":
                    _session?.SetStay(!_session.Stay);
                    Changed?.Invoke();
                    break;
                case "autostart":
                    Autostart.Set(!Autostart.IsEnabled());
                    // Having been offered at first launch is what stops the dialog coming
                    // back — so a refusal here is remembered as one.
                    UnityEngine.PlayerPrefs.SetInt("sellalor.pet.autostartChosen", 1);
                    UnityEngine.PlayerPrefs.Save();
                    Changed?.Invoke();
                    break;
                case "usage":
                    Usage.Enabled = !Usage.Enabled;
                    Changed?.Invoke();
                    break;
                case "quit":
                    UnityEngine.Application.Quit();
                    break;
                case "nosleep":
                    // Turns both off when either is on, and on only when both are off, matching
                    // the Checked test in Build (Enabled || KeysEnabled).
                    MouseNudge.SetMode(!MouseNudge.Enabled && !MouseNudge.KeysEnabled);
                    break;
                case "hub:in":
                    HubSession.Current?.BeginLink();
                    break;
                case "hub:page":
                    HubSession.Current?.OpenPage();
                    break;
                case "hub:out":
                    HubSession.Current?.SignOut();
                    break;
            }
        }
    }
}
