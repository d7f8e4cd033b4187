using System;
using Newtonsoft.Json.Linq;
using DordaRia.Life;
using DordaRia.Net;
using UnityEngine;

namespace DordaRia.Desktop
{
    // How much the pet is played with, and nothing typed or seen.
    //
    // What leaves the machine: how many times he was touched, how long he was
    // awake on screen, the length of the period, the mode, the build, the OS
    // and a random number made on this machine. No path, no name, no content.
    // The switch below turns the whole thing off, and turning it off also
    // forgets what was collected but had not gone yet.
    public sealed class Usage : MonoBehaviour
    {
        const string KeyOn = "sellalor.pet.usage.on";
        const string KeyInstall = "sellalor.pet.install";
        // Counted seconds and touches that could not be sent are kept on the
        // machine and handed over the next time it launches.
        const string KeyTaps = "sellalor.pet.usage.taps";
        const string KeyAwake = "sellalor.pet.usage.awakeSec";
        const string KeyPeriod = "sellalor.pet.usage.periodSec";

        const float PeriodSeconds = 3600f;

        static int _taps;
        static float _awakeSec;
        float _periodStart;

        PipPet _pet;
        PetModes _modes;
        Func<string> _token;

        public static bool Enabled
        {
            // Unlike Auto, this switch defaults to on when the key was never written.
            get { return PlayerPrefs.GetInt(KeyOn, 1) == 1; }
            set
            {
                PlayerPrefs.SetInt(KeyOn, value ? 1 : 0);
                // Switching off wipes both the in-memory counts and anything kept for the next
                // launch.
                if (!value) { _taps = 0; _awakeSec = 0f; ClearPending(); }
                PlayerPrefs.Save();
                Debug.Log("[Pet] usage stats " + (value ? "on" : "off"));
            }
        }

        // Hooked to the pet's Touched event, so the count is what the pet was
        // actually asked for, in any mode.
        public static void Touch()
        {
            if (Enabled) _taps++;
        }

        public void Init(PipPet pet, PetModes modes, Func<string> token)
        {
            _pet = pet; _modes = modes; _token = token;
            // Init is expected once; a second call would subscribe Touch twice and count every
            // touch double.
            _pet.Touched += Touch;
            _periodStart = Time.realtimeSinceStartup;
            // Anything left by a run that did not reach the network goes out
            // now, under the time it actually ran.
            if (Enabled && PlayerPrefs.HasKey(KeyTaps))
            {
                var t = PlayerPrefs.GetInt(KeyTaps, 0);
                var a = PlayerPrefs.GetFloat(KeyAwake, 0f);
                var p = PlayerPrefs.GetFloat(KeyPeriod, 0f);
                ClearPending();
                PlayerPrefs.Save();
                Send(t, a, p);
            }
        }

        void Update()
        {
            if (_pet == null || !Enabled) return;
            // Only time in which the pet was actually there and playing for
            // the user: not while sleeping, tucked away, or out of the way.
            if (_pet.Visible && !_pet.IsSleeping && !_pet.IsAway)
                _awakeSec += Time.unscaledDeltaTime;

            if (Time.realtimeSinceStartup - _periodStart >= PeriodSeconds)
                Flush();
        }

        // Hands over what was collected, and starts counting again.
        void Flush()
        {
            var period = Time.realtimeSinceStartup - _periodStart;
            int t = _taps; float a = _awakeSec;
            _taps = 0; _awakeSec = 0f;
            _periodStart = Time.realtimeSinceStartup;
            Send(t, a, period);
        }

        void Send(int taps, float awakeSec, float periodSec)
        {
            // Periods with no touches and under a minute awake are not worth a report and are
            // dropped.
            if (!Enabled || (taps == 0 && awakeSec < 60f)) return;

            var body = new JObject
            {
                ["install"] = InstallId(),
                ["build"] = BuildVersion.Value,
                ["os"] = Application.platform == RuntimePlatform.OSXPlayer
                    ? "mac" : Application.platform == RuntimePlatform.WindowsPlayer ? "win" : "other",
                ["mode"] = (_modes != null ? _modes.Current : PetMode.Active).ToString().ToLowerInvariant(),
                ["taps"] = taps,
                ["awakeMin"] = Mathf.Min(60, Mathf.RoundToInt(awakeSec / 60f)),
                ["periodMin"] = Mathf.Clamp(Mathf.RoundToInt(periodSec / 60f), 1, 60),
            };
            StartCoroutine(SellalorApi.Post("/api/pet/usage", body, _token?.Invoke(),
                (long status, JObject _) =>
                {
                    // Offline, or the service hiccuped: keep what was meant to
                    // go out and try again on the next launch.
                    if (status == 0 || status >= 500)
                    {
                        Keep(taps, awakeSec, periodSec);
                        return;
                    }
                    if (status >= 400)
                        Debug.LogWarning($"[Pet] usage report refused: {status}");
                }));
        }

        static void Keep(int taps, float awakeSec, float periodSec)
        {
            if (!Enabled || (taps == 0 && awakeSec < 60f)) return;
            PlayerPrefs.SetInt(KeyTaps, PlayerPrefs.GetInt(KeyTaps, 0) + taps);
            // Keeping adds to earlier pending totals but caps awake time and period at one hour,
            // so repeated failures cannot build up a report longer than a period.
            PlayerPrefs.SetFloat(KeyAwake, Mathf.Min(PeriodSeconds, PlayerPrefs.GetFloat(KeyAwake, 0f) + awakeSec));
            PlayerPrefs.SetFloat(KeyPeriod, Mathf.Min(PeriodSeconds, PlayerPrefs.GetFloat(KeyPeriod, 0f) + periodSec));
            PlayerPrefs.Save();
        }

        static void ClearPending()
        {
            PlayerPrefs.DeleteKey(KeyTaps);
            PlayerPrefs.DeleteKey(KeyAwake);
            PlayerPrefs.DeleteKey(KeyPeriod);
        }

        // A number made on this machine, kept so installs are counted rather
        // than launches. Not a name, not an account, and not derived from
        // anything in the machine.
        static string InstallId()
        {
            var id = PlayerPrefs.GetString(KeyInstall, "");
            // Anything but a 32-character id, including a missing key, is replaced by a new GUID
            // in "N" form, which is 32 hex digits.
            if (id.Length == 32)
                return id;
            id = Guid.NewGuid().ToString("N");
            PlayerPrefs.SetString(KeyInstall, id);
            PlayerPrefs.Save();
            return id;
        }

        void OnApplicationQuit()
        {
            if (_pet == null) return; // nothing was ever wired up
            // Whatever was counted and not sent is kept for the next launch.
            Keep(_taps, _awakeSec, Time.realtimeSinceStartup - _periodStart);
            _taps = 0; _awakeSec = 0f;
        }
    }
}
