using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace DordaRia.Desktop
{
    /// Keeps the pet window on every macOS Space (desktop) AND above other apps' fullscreen
    /// windows, by OR-ing the needed bits into each window's collectionBehavior once it
    /// exists (Unity creates it a few frames in, so this polls every 2s for the app's
    /// lifetime).
    ///
    /// Fullscreen apps run on their own Space, and a CanJoinAllSpaces window is hidden there
    /// unless it also carries FullScreenAuxiliary. Z-order is a separate axis, so windows
    /// below the target level are raised to it as well.
    ///
    /// App Nap is turned off once: as an accessory app we hold no Dock tile and are rarely
    /// frontmost, which makes us a nap candidate — and a napped process services none of
    /// its timers. Idle system sleep is unaffected.
    ///
    /// No-op on other platforms. If anything throws it logs once and stops: cosmetic feature,
    /// never worth risking the pet over.
    public sealed class MacSpaces : MonoBehaviour
    {
        const string ObjC = "/usr/lib/libobjc.A.dylib";

        // NSWindowCollectionBehavior bits.
        const ulong CanJoinAllSpaces = 1;
        /// <summary>
        /// Together the four bits make 1 + 16 + 64 + 256 = 337.
        /// </summary>
        const ulong Stationary = 1 << 4;
        // Drop out of Cmd+`'s window cycling.
        const ulong IgnoresCycle = 1 << 6;
        // Allowed in ANOTHER app's fullscreen Space.
        const ulong FullScreenAuxiliary = 1 << 8;
        const ulong Wanted = CanJoinAllSpaces | Stationary | IgnoresCycle | FullScreenAuxiliary; // 337
        // Window level windows are raised to (NSStatusWindowLevel).
        const long Level = 25;

        float _nextAt;
        bool _logged, _failed;
        bool _accessory;
        /// <summary>
        /// Static so the nap activity is begun only once per process, even across instances.
        /// </summary>
        static IntPtr _activity;
        /// <summary>
        /// Passed as a raw option mask for beginActivityWithOptions:reason:.
        /// </summary>
        const ulong ActivityNoNap = 0xEFFFFFUL;            // NSActivityUserInitiatedAllowingIdleSystemSleep
        const long ActivationPolicyAccessory = 1;          // NSApplicationActivationPolicyAccessory

        [DllImport(ObjC, EntryPoint = "objc_getClass")] static extern IntPtr objc_getClass(string name);
        [DllImport(ObjC, EntryPoint = "sel_registerName")] static extern IntPtr sel_registerName(string name);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern IntPtr Send(IntPtr r, IntPtr s);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern IntPtr SendUL(IntPtr r, IntPtr s, ulong a);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern IntPtr SendL(IntPtr r, IntPtr s, long a);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern ulong GetUL(IntPtr r, IntPtr s);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern long GetL(IntPtr r, IntPtr s);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern IntPtr SendULP(IntPtr r, IntPtr s, ulong a, IntPtr b);

        void Update()
        {
            if (_failed) return;
            // Runs at most every 2 seconds of real time, not every frame.
            if (Time.realtimeSinceStartup < _nextAt) return;
            _nextAt = Time.realtimeSinceStartup + 2f;
            try { Apply(); }
            catch (Exception e) { _failed = true; Debug.LogWarning($"[Pet] all-Spaces setup failed: {e.Message}"); }
        }

        void Apply()
        {
            var app = Send(objc_getClass("NSApplication"), sel_registerName("sharedApplication"));
            // Returning here leaves both once-only steps undone, so they run on a later tick.
            if (app == IntPtr.Zero) return; // Unity hasn't created NSApp yet; retry next tick

            // App Nap off, once: otherwise macOS may nap us and the pet's timers stop firing
            // until input wakes us again.
            if (_activity == IntPtr.Zero)
            {
                var info = Send(objc_getClass("NSProcessInfo"), sel_registerName("processInfo"));
                var reason = Send(Send(objc_getClass("NSString"), sel_registerName("alloc")),
                    sel_registerName("init")); // empty reason string
                _activity = SendULP(info, sel_registerName("beginActivityWithOptions:reason:"), ActivityNoNap, reason);
                // The token is kept for the process's lifetime and never ended, so nap stays off
                // until exit.
                if (_activity != IntPtr.Zero) Send(_activity, sel_registerName("retain")); // keep the activity token alive for the app's lifetime
                // A failed begin leaves the token zero, so the attempt repeats and logs again
                // every 2 seconds.
                Debug.Log($"[Pet] App Nap off{(_activity == IntPtr.Zero ? " FAILED" : "")}");
            }

            // Accessory policy, once: no Dock icon / app menu, and free to sit over OTHER
            // apps' fullscreen Spaces.
            if (!_accessory)
            {
                // Set before the call, so a throw from setActivationPolicy: is never retried.
                _accessory = true;
                SendL(app, sel_registerName("setActivationPolicy:"), ActivationPolicyAccessory);
                Debug.Log("[Pet] accessory app: no Dock icon, may sit over fullscreen apps");
            }

            var windows = Send(app, sel_registerName("windows"));
            if (windows == IntPtr.Zero) return;
            var count = GetL(windows, sel_registerName("count"));
            int bumped = 0;
            for (long i = 0; i < count; i++)
            {
                var w = SendL(windows, sel_registerName("objectAtIndex:"), i);
                if (w == IntPtr.Zero) continue;
                var cb = GetUL(w, sel_registerName("collectionBehavior"));
                // mask-compare, not equality: other Unity/platform code may add bits of its own
                if ((cb & Wanted) != Wanted) { SendUL(w, sel_registerName("setCollectionBehavior:"), cb | Wanted); bumped++; }
                // raise only windows below the target level; anything already higher stays put
                if (GetL(w, sel_registerName("level")) < Level)
                    SendL(w, sel_registerName("setLevel:"), Level);
                // Once any window has its bits changed on this pass, it and every later window in
                // the list is brought forward.
                if (bumped > 0) Send(w, sel_registerName("orderFrontRegardless"));
            }
            // Logs only the first pass that changed any window; later passes that change bits stay
            // silent.
            if (bumped > 0 && !_logged)
            {
                _logged = true;
                Debug.Log($"[Pet] window on all Spaces and over fullscreen apps ({count} window(s))");
            }
        }
    }
}
