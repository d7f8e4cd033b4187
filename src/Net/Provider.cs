using System;
using Newtonsoft.Json.Linq;

namespace DordaRia.Net
{
    // Who runs the pet's site: its name and address, as the server names them. Texts carry
    // {provider} and {site} and get them filled in here.
    public static class Provider
    {
        public static string Site { get; private set; } = "https://pets.example";
        public static string Name { get; private set; } = "Sellalor";

        public static event Action Changed;

        // The server sends either a name, or {name, site}. Anything missing or empty keeps what is
        // there; a site is only taken when it is an absolute https URL.
        public static void FromServer(JToken token)
        {
            string name = null, site = null;
            if (token != null && token.Type == JTokenType.String) name = (string)token;
            else if (token is JObject o)
            {
                if (o["name"]?.Type == JTokenType.String) name = (string)o["name"];
                if (o["site"]?.Type == JTokenType.String) site = (string)o["site"];
            }
            if (string.IsNullOrWhiteSpace(name)) name = Name;
            if (site == null || !Uri.TryCreate(site, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps) site = Site;
            else site = site.TrimEnd('/');

            name = name.Trim();
            if (name == Name && site == Site) return;
            Name = name;
            Site = site;
            Changed?.Invoke();
        }

        public static string Fill(string text)
        {
            return text?.Replace("{provider}", Name).Replace("{site}", Site);
        }
    }
}
