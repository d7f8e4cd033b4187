using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace DordaRia.Desktop
{
    /// Which cursor the system is showing right now (AppKit `+[NSCursor currentSystemCursor]`).
    /// A caller can sample this so the clear parts of the window show the system's pointing
    /// hand over links and its I-beam over text. Only arrow/hand/I-beam are told apart here —
    /// any other cursor reads as Arrow. Failures are logged once and reported as Unknown;
    /// never throws past this class.
    public static class CursorShape
    {
        public enum Kind { Unknown, Arrow, Hand, Text, Busy }

        static bool _failed;
        static Kind _lastLogged;

        public static Kind Current()
        {
            // After one failure every later call returns Unknown without touching the runtime
            // again, so the warning is logged once.
            if (_failed) return Kind.Unknown;
            try
            {
                var k = Mac.Current();
                // Logs only on a change to Hand or Text; Unknown and Arrow never log and never
                // reset the last logged shape.
                if (k != _lastLogged && k != Kind.Unknown && k != Kind.Arrow)
                {
                    _lastLogged = k;
                    Debug.Log($"[Pet] cursor shape: {k}");
                }
                return k;
            }
            catch (Exception e)
            {
                _failed = true;
                Debug.LogWarning($"[Pet] cursor shape unavailable: {e.Message}");
                return Kind.Unknown;
            }
        }

        static class Mac
        {
            const string ObjC = "/usr/lib/libobjc.A.dylib";

            [DllImport(ObjC, EntryPoint = "objc_getClass")] static extern IntPtr objc_getClass(string name);
            [DllImport(ObjC, EntryPoint = "sel_registerName")] static extern IntPtr sel_registerName(string name);
            [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern IntPtr Send(IntPtr r, IntPtr s);
            // A 16-byte struct comes back directly on arm64/x64 (no stret variant there).
            [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern Pair SendPair(IntPtr r, IntPtr s);

            // Hotspot + image size, to tell cursor types apart by appearance rather than
            // relying on NSCursor's undocumented singleton identity. Hotspot alone isn't
            // enough.
            struct Pair { public double A, B; }

            /// <summary>
            /// Null until read; a failed read stays null and is retried on the next call.
            /// </summary>
            static (Pair, Pair)? _hand, _beam;

            /// <summary>
            /// A cursor's signature is its hotspot plus its image size; null when the cursor or its
            /// image is missing.
            /// </summary>
            static (Pair, Pair)? Sig(IntPtr cursor)
            {
                if (cursor == IntPtr.Zero) return null;
                var hs = SendPair(cursor, sel_registerName("hotSpot"));
                var img = Send(cursor, sel_registerName("image"));
                if (img == IntPtr.Zero) return null;
                var sz = SendPair(img, sel_registerName("size"));
                return (hs, sz);
            }

            /// <summary>
            /// Two signatures match when all four numbers differ by less than half a point; a null
            /// on either side never matches.
            /// </summary>
            static bool Same((Pair, Pair)? a, (Pair, Pair)? b) =>
                a != null && b != null
                && Math.Abs(a.Value.Item1.A - b.Value.Item1.A) < 0.5 && Math.Abs(a.Value.Item1.B - b.Value.Item1.B) < 0.5
                && Math.Abs(a.Value.Item2.A - b.Value.Item2.A) < 0.5 && Math.Abs(a.Value.Item2.B - b.Value.Item2.B) < 0.5;

            public static Kind Current()
            {
                var cls = objc_getClass("NSCursor");
                // The system cursors are process-global singletons, so their signatures are
                // stable for the app's lifetime — read them once.
                if (_hand == null) _hand = Sig(Send(cls, sel_registerName("pointingHandCursor")));
                if (_beam == null) _beam = Sig(Send(cls, sel_registerName("IBeamCursor")));
                var cur = Sig(Send(cls, sel_registerName("currentSystemCursor")));
                // No readable current cursor reads as Unknown rather than Arrow.
                if (cur == null) return Kind.Unknown;
                // Hand is tested before I-beam, so a cursor matching both reads as Hand.
                if (Same(cur, _hand)) return Kind.Hand;
                if (Same(cur, _beam)) return Kind.Text;
                return Kind.Arrow;
            }
        }
    }
}
