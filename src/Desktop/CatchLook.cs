using UnityEngine;

namespace DordaRia.Desktop
{
    // How the pet cheers a catch from the game: the clip, the move, how long,
    // and the icon with its bubble rim (null rim = the plain cyan bubble).
    public sealed class CatchLook
    {
        public string Clip { get; private set; }
        public string Move { get; private set; }     // hop, barrel, loop, loopspin, dip, sway, divespin
        public float Duration { get; private set; }
        public string Icon { get; private set; }     // a hud icon
        public Color? Rim { get; private set; }

        static readonly Color Gold = new Color(1f, 0.82f, 0.2f);
        static readonly Color Blue = new Color(0.3f, 0.6f, 1f);
        static readonly Color Purple = new Color(0.7f, 0.4f, 1f);
        static readonly Color Orange = new Color(1f, 0.55f, 0.1f);

        // sea: a catch in the sea scene, else the sky. rarity: common (or null),
        // rare, epic, legendary. legend: a legend's catch, above any rarity.
        public static CatchLook Of(bool sea, string rarity, bool legend)
        {
            if (legend)
            {
                return New("spin", "loopspin", 2.6f, "trophy", Gold);
            }
            switch (rarity?.ToLowerInvariant())
            {
                case "rare":
                    return sea ? New("sway", "sway", 1.4f, "shell", Blue) : New("barrel_roll", "barrel", 1.4f, "star", Blue);
                case "epic":
                    return sea ? New("dive", "divespin", 1.8f, "pearl", Purple) : New("loop", "loop", 1.8f, "star", Purple);
                case "legendary":
                    return sea ? New("dive", "divespin", 2.2f, "crown", Orange) : New("spin", "loopspin", 2.2f, "crown", Orange);
                default:
                    return sea ? New("happy", "dip", 1.0f, "fish", null) : New("happy", "hop", 1.0f, "coin", null);
            }
        }

        static CatchLook New(string clip, string move, float duration, string icon, Color? rim)
        {
            return new CatchLook { Clip = clip, Move = move, Duration = duration, Icon = icon, Rim = rim };
        }
    }
}
