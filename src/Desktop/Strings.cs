/*
 * Loads a JSON resource once, on first use, into one table per locale that maps keys to texts,
 * stripping a shared key prefix on the way in. Lookups go through a chain: the current locale,
 * then English, then the key itself. The current locale is the one the server sent, if the table
 * has it, and otherwise the system language. SetServerLocale raises Changed only when that
 * effective server locale actually changes, so listeners can re-read their texts. Every result
 * passes through Net.Provider.Fill before it is returned.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace DordaRia.Desktop
{
    // The shell's localized strings, one table for both the window and the runtime.
    // Keys missing in a locale fall back to English. Until the server side names
    // a locale, the system language is used.
    public static class Strings
    {
        /// <summary>
        /// Name of the TextAsset in a Resources folder, loaded without its extension.
        /// </summary>
        const string Resource = "petdesk-strings";
        /// <summary>
        /// Keys in the file may carry this prefix, and Load strips it, so callers pass the key
        /// without it.
        /// </summary>
        const string Prefix = "petdesk.";
        /// <summary>
        /// Locale code to (key to text). It is null until the first Load and never null afterwards,
        /// even when the resource is missing or unreadable; in that case it stays empty or partly
        /// filled.
        /// </summary>
        static Dictionary<string, Dictionary<string, string>> _table;
        /// <summary>
        /// Null when no server locale is known, or when the server sent one the table has no texts
        /// for.
        /// </summary>
        static string _serverLocale;

        // Fires when the UI language changes.
        public static event Action Changed;

        public static string Locale
        {
            get { return _serverLocale ?? SystemLocale(); }
        }

        // The locale the server side sent, if the table has texts for it.
        public static void SetServerLocale(string locale)
        {
            Load();
            // A locale without texts counts as none, so Locale falls back to the system language
            // rather than an empty table.
            var next = locale != null && _table.ContainsKey(locale) ? locale : null;
            // Sending the same locale again, or two unknown ones in a row, raises no event.
            if (next == _serverLocale) return;
            _serverLocale = next;
            Debug.Log("[Pet] texts in " + Locale);
            // The handler is copied before the null check, so a handler removed between the check
            // and the call cannot cause a null invoke.
            var changed = Changed;
            if (changed != null) changed();
        }

        // native keeps the locale's own script (Arabic) instead of the Latin fallback.
        public static string T(string key, bool native = false)
        {
            Load();
            var locale = Locale;
            // Arabic is served from English unless native is asked for: with Locale "ar", T(k)
            // reads the en table and T(k, true) reads the ar table.
            if (locale == "ar" && !native) locale = "en";
            string text = null;
            Dictionary<string, string> table;
            if (_table.TryGetValue(locale, out table)) table.TryGetValue(key, out text);
            // If the locale's table lacks the key, English is tried; if English lacks it too, the
            // key itself is returned.
            if (text == null && _table.TryGetValue("en", out table)) table.TryGetValue(key, out text);
            return Net.Provider.Fill(text ?? key);
        }

        public static string T(string key, int n, bool native = false)
        {
            // Every "{n}" is replaced using the invariant culture, so 1234 becomes "1234" with no
            // group separator, whatever the system culture.
            return T(key, native).Replace("{n}", n.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        static void Load()
        {
            // Runs only once; a resource that fails is not retried.
            if (_table != null) return;
            _table = new Dictionary<string, Dictionary<string, string>>();
            var asset = Resources.Load<TextAsset>(Resource);
            if (asset == null)
            {
                Debug.LogWarning("[Pet] " + Resource + ".json not in Resources: keys shown as is");
                return;
            }
            try
            {
                // Expects an "entries" array of objects, each with "key" and a "values" object of
                // locale code to text. A wrong shape throws and is caught below, which keeps the
                // entries read before the failure.
                foreach (var entry in (JArray)JObject.Parse(asset.text)["entries"])
                {
                    var key = (string)entry["key"];
                    if (key != null && key.StartsWith(Prefix, StringComparison.Ordinal)) key = key.Substring(Prefix.Length);
                    var values = entry["values"] as JObject;
                    if (key == null || values == null) continue;
                    foreach (var prop in values.Properties())
                    {
                        Dictionary<string, string> table;
                        // A locale's table is created the first time that code appears; a repeated
                        // key overwrites the earlier text.
                        if (!_table.TryGetValue(prop.Name, out table)) _table[prop.Name] = table = new Dictionary<string, string>();
                        table[key] = (string)prop.Value;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Pet] " + Resource + ".json unreadable: " + e.Message);
            }
        }

        // The locale codes the table uses; anything else is English.
        static string SystemLocale()
        {
            switch (Application.systemLanguage)
            {
                case SystemLanguage.Ukrainian: return "uk";
                case SystemLanguage.German: return "de";
                case SystemLanguage.French: return "fr";
                case SystemLanguage.Spanish: return "es";
                case SystemLanguage.Portuguese: return "pt";
                case SystemLanguage.Italian: return "it";
                case SystemLanguage.Dutch: return "nl";
                case SystemLanguage.Polish: return "pl";
                case SystemLanguage.Turkish: return "tr";
                case SystemLanguage.Japanese: return "ja";
                case SystemLanguage.Arabic: return "ar";
                default: return "en";
            }
        }
    }
}
