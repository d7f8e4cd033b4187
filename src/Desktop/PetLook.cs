using System.Collections.Generic;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace DordaRia.Desktop
{
    // Applies a server-supplied look to an instantiated Pip. The vocabulary is fixed
    // on both ends so nothing from the server is ever evaluated as code: part visibility
    // is a regex over node names, scale a float, materials are the four PBR factors.
    public sealed class PetLook
    {
        /// <summary>
        /// URP keyword that gates emissive shading; without it a painted emissive factor is not
        /// rendered.
        /// </summary>
        private const string EmissiveKeyword = "_EMISSIVE";
        private static readonly int BaseColor = Shader.PropertyToID("baseColorFactor");
        private static readonly int EmissiveFactor = Shader.PropertyToID("emissiveFactor");
        private static readonly int Metallic = Shader.PropertyToID("metallicFactor");
        private static readonly int Roughness = Shader.PropertyToID("roughnessFactor");

        private readonly Transform _root;
        private readonly Vector3 _baseScale;

        // glTF materials are shared resources in Unity, so a flat per-material cache
        // paints every part that shares a material in the first tint. Each model
        // instance gets its own copies instead, and a change of look is applied to a
        // fresh copy rather than accumulating on top of the last one.
        private readonly Dictionary<Material, Material> _copies = new();

        // Tracked separately so that parts are shown again when the server stops
        // withholding them, without touching anything the model ships with hidden.
        private readonly HashSet<GameObject> _hiddenByUs = new();

        // The key of the look last applied; the same look is not applied twice.
        private string _appliedKey;

        /// <summary>
        /// Runs once per instantiated model, before any look is applied, so Apply only ever touches
        /// this instance's copies.
        /// </summary>
        public PetLook(Transform modelRoot)
        {
            _root = modelRoot;
            _baseScale = modelRoot.localScale;

            foreach (var r in modelRoot.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials returns a copy of the array, so the edited array has to be
                // assigned back for the swap to take effect.
                var list = r.sharedMaterials;
                for (int i = 0; i < list.Length; i++)
                {
                    var m = list[i];
                    if (m == null)
                        continue;
                    // A material used by several renderers of this model maps to one copy, so
                    // parts sharing it stay painted alike.
                    if (!_copies.TryGetValue(m, out var copy))
                    {
                        // The name is kept because Apply looks materials up by name in the look's
                        // "materials" object.
                        copy = new Material(m) { name = m.name };
                        _copies[m] = copy;
                    }
                    list[i] = copy;
                }
                r.sharedMaterials = list;
            }
        }

        /// <summary>
        /// Destroys only the per-instance copies; the originals they were cloned from stay with the
        /// model.
        /// </summary>
        public void Release()
        {
            foreach (var m in _copies.Values)
            {
                if (m != null)
                    Object.Destroy(m);
            }
            _copies.Clear();
        }

        public void Apply(JObject look)
        {
            if (look == null)
                return;

            var key = (string)look["key"];
            // A look without a key is always reapplied, since a null key never counts as already
            // applied.
            if (key != null && key == _appliedKey)
                return;
            _appliedKey = key;

            // Parts hidden by the previous look come back first, so a pattern dropped from the new
            // look shows its part again.
            foreach (var t in _hiddenByUs)
            {
                if (t != null)
                    t.SetActive(true);
            }
            _hiddenByUs.Clear();

            var hidden = new List<Regex>();
            var parts = look["gearHidden"] as JArray;
            if (parts != null)
            {
                foreach (var pattern in parts)
                {
                    // Entries that are not strings, or not valid patterns, are skipped, so the rest
                    // of the look still applies.
                    if (pattern.Type == JTokenType.String)
                    {
                        try { hidden.Add(new Regex((string)pattern)); }
                        catch (System.ArgumentException) { }
                    }
                }
            }
            if (hidden.Count > 0)
            {
                foreach (var t in _root.GetComponentsInChildren<Transform>(true))
                {
                    // Parts already inactive are left out, so a part the model ships hidden is
                    // never recorded and never reactivated.
                    if (!t.gameObject.activeSelf)
                        continue;
                    foreach (var r in hidden)
                    {
                        // One matching pattern is enough, and the break keeps a part from being
                        // added twice.
                        if (r.IsMatch(t.name))
                        {
                            t.gameObject.SetActive(false);
                            _hiddenByUs.Add(t.gameObject);
                            break;
                        }
                    }
                }
            }

            // A missing or non-numeric scale means 1, so the model returns to the size it had when
            // this instance was built.
            var scale = IsNumber(look["scale"]) ? (float)look["scale"] : 1f;
            // Multiplied from the size captured at construction, not the current size, so scale 2
            // then 2 again stays at 2 and does not compound to 4.
            _root.localScale = _baseScale * scale;

            var materials = look["materials"] as JObject;
            foreach (var pair in _copies)
            {
                var m = pair.Value;
                // Each copy is reset from its source before painting, so colours from an earlier
                // look do not survive into one that omits them.
                m.CopyPropertiesFromMaterial(pair.Key);
                m.shaderKeywords = pair.Key.shaderKeywords;
                // Materials absent from the look keep the source values just restored.
                var spec = materials?[m.name] as JObject;
                if (spec != null)
                    Paint(m, spec);
            }

            Debug.Log("[Pet] look applied: " + key);
        }

        private static void Paint(Material mat, JObject m)
        {
            if (TryColor(m["color"], out var c) && mat.HasProperty(BaseColor))
            {
                // Alpha is kept from the material so the server's colour cannot change
                // transparency.
                var alpha = mat.GetVector(BaseColor).w;
                mat.SetVector(BaseColor, new Vector4(c.r, c.g, c.b, alpha));
            }

            if (TryColor(m["emissive"], out var e) && mat.HasProperty(EmissiveFactor))
            {
                // The colour is converted to linear and scaled, so a factor above 1 gives HDR
                // emission, e.g. #808080 at 2 is about 0.43 per channel.
                var factor = IsNumber(m["emissiveFactor"]) ? (float)m["emissiveFactor"] : 1f;
                var hdr = e.linear * factor;
                mat.SetColor(EmissiveFactor, new Color(hdr.r, hdr.g, hdr.b, 1f));
                mat.EnableKeyword(EmissiveKeyword);
            }

            if (IsNumber(m["metalness"]) && mat.HasProperty(Metallic))
                mat.SetFloat(Metallic, (float)m["metalness"]);
            if (IsNumber(m["roughness"]) && mat.HasProperty(Roughness))
                mat.SetFloat(Roughness, (float)m["roughness"]);
        }

        // Values that are not numbers (a string, a null) are left out like absent ones.
        private static bool IsNumber(JToken t) =>
            t != null && (t.Type == JTokenType.Float || t.Type == JTokenType.Integer);

        private static bool TryColor(JToken t, out Color c)
        {
            c = default;
            // Only strings ColorUtility accepts, such as "#RRGGBB" or a named colour, change
            // anything; anything else leaves the property untouched.
            return t != null && t.Type == JTokenType.String && ColorUtility.TryParseHtmlString((string)t, out c);
        }
    }
}
