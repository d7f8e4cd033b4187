using System.Collections.Generic;
using UnityEngine;

namespace DordaRia.Life
{
    // Which clip plays an action: the model's own clip of that name, else the
    // clip a character maps the action to.
    public static class PetActions
    {
        // Whether the model has a clip named like the action.
        public static bool HasOwn(Animation anim, string action)
        {
            return anim != null && !string.IsNullOrEmpty(action) && anim[action] != null;
        }

        // The clip that plays the action, or null when the model has none for it.
        public static string Resolve(Animation anim, string action, IDictionary<string, string> map)
        {
            if (HasOwn(anim, action))
            {
                return action;
            }
            string mapped;
            if (map != null && action != null && map.TryGetValue(action, out mapped) && HasOwn(anim, mapped))
            {
                return mapped;
            }
            return null;
        }
    }
}
