using System.Globalization;
using Kirurobo;
using UnityEngine;

namespace DordaRia.Desktop
{
    // Where the window goes on the monitors. Window space: bottom-left origin, y up.
    public static class PetPlacement
    {
        const string KeyX = "sellalor.pet.x";
        const string KeyY = "sellalor.pet.y";
        const float Margin = 40f;       // from the monitor's right edge
        const float GroundPx = 64f;     // clear of the dock / taskbar

        // The saved spot, while a window of this size there still has its centre on a monitor.
        public static Vector2 StartSpot(Vector2 size)
        {
            if (PlayerPrefs.HasKey(KeyX) && PlayerPrefs.HasKey(KeyY))
            {
                var saved = new Vector2(PlayerPrefs.GetFloat(KeyX), PlayerPrefs.GetFloat(KeyY));
                if (MonitorAt(Center(saved, size)) != null)
                {
                    return saved;
                }
            }
            return DefaultSpot(size);
        }

        // Bottom right of the main monitor, standing on the ground.
        public static Vector2 DefaultSpot(Vector2 size)
        {
            var mon = UniWindowController.GetMonitorRect(0);
            var (left, right) = XRange(mon, size.x);
            return new Vector2(Mathf.Max(left, right - Margin), mon.yMin + Ground(mon));
        }

        // The monitor that holds the point, or null off every monitor.
        public static Rect? MonitorAt(Vector2 point)
        {
            for (var i = 0; i < UniWindowController.GetMonitorCount(); i++)
            {
                var r = UniWindowController.GetMonitorRect(i);
                if (r.Contains(point))
                {
                    return r;
                }
            }
            return null;
        }

        public static Vector2 Center(Vector2 pos, Vector2 size)
        {
            return pos + size * 0.5f;
        }

        // How high above the monitor's bottom edge the window stands.
        public static float Ground(Rect monitor)
        {
            return Mathf.Min(GroundPx, monitor.height * 0.1f);
        }

        // The window's x positions that keep it inside the monitor.
        public static (float left, float right) XRange(Rect monitor, float width)
        {
            return (monitor.xMin, Mathf.Max(monitor.xMin, monitor.xMax - width));
        }

        public static void Save(Vector2 pos)
        {
            PlayerPrefs.SetFloat(KeyX, pos.x);
            PlayerPrefs.SetFloat(KeyY, pos.y);
            PlayerPrefs.Save();
        }

        public static string Fmt(Vector2 v)
        {
            return string.Format(CultureInfo.InvariantCulture, "({0}, {1})", Mathf.RoundToInt(v.x), Mathf.RoundToInt(v.y));
        }
    }
}
