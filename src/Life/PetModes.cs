using System;
using UnityEngine;

namespace DordaRia.Life
{
    // The pet's mode: the one the user chose (remembered), and the one in
    // effect. The start joins Changed to the pet.
    public sealed class PetModes
    {
        const string Key = "sellalor.pet.mode";
        bool _autoFocus;

        public event Action Changed;

        public PetModes()
        {
            PetMode m;
            // A hidden pet starts hidden; the menu always offers "show" then.
            Chosen = Enum.TryParse(PlayerPrefs.GetString(Key, ""), out m) ? m : PetMode.Active;
        }

        public PetMode Chosen { get; private set; }

        // Focus entered on the user's behalf; it only stands in for Active and Calm.
        public bool AutoFocus
        {
            get { return _autoFocus; }
            set
            {
                if (_autoFocus == value) return;
                _autoFocus = value;
                Changed?.Invoke();
            }
        }

        public PetMode Current => _autoFocus && (Chosen == PetMode.Active || Chosen == PetMode.Calm) ? PetMode.Focus : Chosen;

        // In Focus, bubbles wait until it ends.
        public bool HoldBubbles => Current == PetMode.Focus;

        public void Choose(PetMode m)
        {
            Chosen = m;
            PlayerPrefs.SetString(Key, m.ToString());
            PlayerPrefs.Save();
            Changed?.Invoke();
        }
    }
}
