using System;
using System.Globalization;

namespace DordaRia
{
    // The player's command-line settings, Unity style: -fps 60 -hitTest raycast ...
    // Unknown arguments are ignored; a value that does not read keeps the default.
    public sealed class ProbeArgs
    {
        public string HitTest { get; set; } = "opacity";    // "opacity" or "raycast"
        public int WindowSize { get; set; } = 320;          // px, square
        public int Fps { get; set; } = 60;
        public int SleepFps { get; set; } = 10;
        public float SleepAfterSeconds { get; set; } = 120f;
        public bool HeadFollow { get; set; } = true;
        public bool TwoPets { get; set; }                   // -probe2: the two-pet probe instead of the pet
        public string Probe2Model { get; set; }             // a .glb for the probe's second pet

        public static ProbeArgs Parse(string[] args)
        {
            var a = new ProbeArgs();
            if (args == null)
            {
                return a;
            }
            for (var i = 0; i < args.Length; i++)
            {
                // A flag's value is the next argument, unless that is a flag itself.
                var value = i + 1 < args.Length && !args[i + 1].StartsWith("-", StringComparison.Ordinal)
                    ? args[i + 1] : null;
                var taken = value != null;
                switch (args[i].ToLowerInvariant())
                {
                    case "-hittest":
                        if (value != null) a.HitTest = value.ToLowerInvariant();
                        break;
                    case "-windowsize":
                        a.WindowSize = Int(value, a.WindowSize);
                        break;
                    case "-fps":
                        a.Fps = Int(value, a.Fps);
                        break;
                    case "-sleepfps":
                        a.SleepFps = Int(value, a.SleepFps);
                        break;
                    case "-sleepafter":
                        float f;
                        if (value != null && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out f) && f >= 0f)
                            a.SleepAfterSeconds = f;
                        break;
                    case "-headfollow":
                        // A bare -headFollow means on.
                        a.HeadFollow = value == null || !(value == "0" || value.Equals("false", StringComparison.OrdinalIgnoreCase));
                        break;
                    case "-probe2":
                        a.TwoPets = true;
                        taken = false;
                        break;
                    case "-probe2model":
                        a.Probe2Model = value;
                        break;
                    default:
                        taken = false;
                        break;
                }
                if (taken)
                {
                    i++;
                }
            }
            return a;
        }

        // A positive whole number, or the fallback.
        static int Int(string value, int fallback)
        {
            int n;
            return value != null && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n > 0 ? n : fallback;
        }
    }
}
