using System;
using Kirurobo;
using UnityEngine;

namespace DordaRia.Desktop
{
    // Keeps the computer awake: after a long spell with the cursor still, the
    // pet nudges it by a pixel and back. A ring counts the last seconds down.
    // Setting Pet starts the watch on the pet's object.
    public sealed class MouseNudge : MonoBehaviour
    {
        const string Key = "sellalor.pet.nosleep";
        const string KeysKey = "sellalor.pet.nosleepKeys";
        const float Every = 240f;   // seconds of a still cursor before a nudge
        const float Warn = 10f;     // the last of them, counted down

        static PipPet _pet;
        static Vector2 _cursor;
        static float _stillSince;
        static bool _refused;

        public static event Action Changed;

        // The system refused to move the cursor: the app needs Accessibility access.
        public static event Action NeedsAccess;

        public static PipPet Pet
        {
            get { return _pet; }
            set
            {
                _pet = value;
                if (value != null && value.GetComponent<MouseNudge>() == null)
                {
                    value.gameObject.AddComponent<MouseNudge>();
                }
            }
        }

        public static bool Supported => Application.platform == RuntimePlatform.OSXPlayer;

        public static bool Enabled => Supported && PlayerPrefs.GetInt(Key, 0) == 1;

        // Nudging with keys instead; nothing here turns it on, SetMode turns it off.
        public static bool KeysEnabled => Supported && PlayerPrefs.GetInt(KeysKey, 0) == 1;

        // 0..1 while a nudge is coming, -1 when none is.
        public static float Countdown { get; private set; } = -1f;

        public static void SetMode(bool on)
        {
            PlayerPrefs.SetInt(Key, on ? 1 : 0);
            PlayerPrefs.SetInt(KeysKey, 0);
            PlayerPrefs.Save();
            _stillSince = Time.realtimeSinceStartup;
            _refused = false;
            Changed?.Invoke();
        }

        void Update()
        {
            var now = Time.realtimeSinceStartup;
            var cursor = UniWindowController.GetCursorPosition();
            if (cursor != _cursor)
            {
                _cursor = cursor;
                _stillSince = now;
            }
            var still = now - _stillSince;
            if (!Enabled || still < Every - Warn)
            {
                Countdown = -1f;
                return;
            }
            Countdown = Mathf.Clamp01((still - (Every - Warn)) / Warn);
            if (still < Every)
            {
                return;
            }
            // The pet pounces when it can; the nudge happens either way.
            if (_pet != null && _pet.ReadyForNudge())
            {
                _pet.PlayAction("pounce");
            }
            UniWindowController.SetCursorPosition(cursor + new Vector2(1f, 0f));
            var moved = UniWindowController.GetCursorPosition() != cursor;
            UniWindowController.SetCursorPosition(cursor);
            _stillSince = now;
            Countdown = -1f;
            if (!moved && !_refused)
            {
                _refused = true;
                NeedsAccess?.Invoke();
            }
        }
    }
}
