// Stand-in for the transparent-window plug-in Kirurobo.UniWindowController: the window is a rect
// in desktop space (bottom-left origin, y up), the cursor and buttons are what the player's typed
// input sets, monitors come from PIP_MONITORS ("x,y,w,h;..."). Each frame, like the real plug-in,
// it hit-tests the cursor against what the window shows and keeps isClickThrough up to date.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Kirurobo
{
    public class UniWindowController : MonoBehaviour
    {
        [Flags]
        public enum MouseButton { None = 0, Left = 1, Right = 2, Middle = 4 }

        public enum HitTestType { None, Opacity, Raycast }

        static Vector2 _cursor;
        static MouseButton _buttons;
        static List<Rect> _monitors;

        Vector2 _size;
        bool _sized;

        public Vector2 windowPosition { get; set; }
        public bool isTopmost { get; set; }
        public bool isClickThrough { get; set; }
        public bool isHitTestEnabled { get; set; } = true;
        public HitTestType hitTestType { get; set; } = HitTestType.Opacity;

        // The render size is the window size, so setting it resizes the engine's screen too.
        public Vector2 windowSize
        {
            get => _sized ? _size : new Vector2(Screen.width, Screen.height);
            set
            {
                _size = value;
                _sized = true;
                Screen.SetResolution(Mathf.RoundToInt(value.x), Mathf.RoundToInt(value.y), false);
            }
        }

        public static Vector2 GetCursorPosition() => _cursor;
        public static MouseButton GetMouseButtons() => _buttons;
        public static void SetCursorPosition(Vector2 position) => _cursor = position;

        // Stand-in only: the player's typed input presses and releases the buttons.
        public static void SetMouseButtons(MouseButton buttons) => _buttons = buttons;

        public static int GetMonitorCount() => Monitors().Count;

        public static Rect GetMonitorRect(int index)
        {
            var list = Monitors();
            return index >= 0 && index < list.Count ? list[index] : default;
        }

        static List<Rect> Monitors()
        {
            if (_monitors != null) return _monitors;
            _monitors = new List<Rect>();
            var spec = Environment.GetEnvironmentVariable("PIP_MONITORS");
            if (string.IsNullOrWhiteSpace(spec)) spec = "0,0,1920,1080";
            foreach (var part in spec.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var n = part.Split(',');
                if (n.Length != 4) continue;
                var v = new float[4];
                var ok = true;
                for (var i = 0; i < 4; i++)
                    ok &= float.TryParse(n[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]);
                if (ok && v[2] > 0 && v[3] > 0) _monitors.Add(new Rect(v[0], v[1], v[2], v[3]));
            }
            return _monitors;
        }

        void Update()
        {
            if (isHitTestEnabled && hitTestType != HitTestType.None)
                isClickThrough = !HitTest();
        }

        // Whether the cursor is over something the window shows: a collider for Raycast, else
        // the on-screen rect of any visible renderer's world bounds.
        bool HitTest()
        {
            var size = windowSize;
            var cam = Camera.main;
            if (cam == null || size.x <= 0f || size.y <= 0f) return false;
            var local = _cursor - windowPosition;
            if (local.x < 0f || local.y < 0f || local.x > size.x || local.y > size.y) return false;
            var px = new Vector2(local.x * Screen.width / size.x, local.y * Screen.height / size.y);
            if (hitTestType == HitTestType.Raycast)
                return Physics.Raycast(cam.ScreenPointToRay(px), out _, float.PositiveInfinity);
            foreach (var r in FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
                var b = r.bounds;
                float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
                for (var i = 0; i < 8; i++)
                {
                    var corner = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var s = cam.WorldToScreenPoint(corner);
                    x0 = Mathf.Min(x0, s.x); x1 = Mathf.Max(x1, s.x);
                    y0 = Mathf.Min(y0, s.y); y1 = Mathf.Max(y1, s.y);
                }
                if (px.x >= x0 && px.x <= x1 && px.y >= y0 && px.y <= y1) return true;
            }
            return false;
        }
    }
}
