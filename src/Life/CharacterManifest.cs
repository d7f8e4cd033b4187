using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace DordaRia.Life
{
    // One character the pet can be: read from Resources/characters/<id>.json.
    // The chosen one is remembered; pip is the fallback.
    public sealed class CharacterManifest
    {
        const string Key = "sellalor.pet.character";
        static readonly Dictionary<string, CharacterManifest> Cache = new Dictionary<string, CharacterManifest>();
        static CharacterManifest _current;

        // The file name, not read from the file.
        [JsonIgnore] public string Id { get; private set; }
        public string Name { get; set; }
        public string Model { get; set; } = "pip";          // Resources name of the .glb
        public bool Stages { get; set; }                    // grows in stages: gear comes with age
        public string HeadBone { get; set; } = "Head";
        public List<string> Loops { get; set; } = new List<string>();   // clips that loop
        public bool SellalorLook { get; set; }              // wears the look the site sends
        public bool CanFly { get; set; }
        public bool GoesToGame { get; set; }
        public Dictionary<string, string> Map { get; set; } = new Dictionary<string, string>();  // action -> clip

        public static CharacterManifest Current
        {
            get
            {
                if (_current == null)
                {
                    var id = PlayerPrefs.GetString(Key, "pip");
                    _current = Load(id) ?? Load("pip");
                }
                return _current;
            }
        }

        // The character with that id, or null when there is none.
        public static CharacterManifest Load(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            CharacterManifest m;
            if (Cache.TryGetValue(id, out m))
            {
                return m;
            }
            var asset = Resources.Load<TextAsset>("characters/" + id);
            if (asset != null)
            {
                try
                {
                    m = JsonConvert.DeserializeObject<CharacterManifest>(asset.text);
                    if (m != null)
                    {
                        m.Id = id;
                        m.Name = m.Name ?? id;
                    }
                }
                catch (JsonException e)
                {
                    Debug.LogWarning("[Pet] characters/" + id + ".json unreadable: " + e.Message);
                }
            }
            Cache[id] = m;
            return m;
        }

        // Make a character the current one and remember it; unknown ids are ignored.
        public static void Choose(string id)
        {
            var m = Load(id);
            if (m == null)
            {
                return;
            }
            _current = m;
            PlayerPrefs.SetString(Key, id);
            PlayerPrefs.Save();
        }

        // The clip that plays an action for this character, or null.
        public string ClipFor(Animation anim, string action)
        {
            return PetActions.Resolve(anim, action, Map);
        }
    }
}
