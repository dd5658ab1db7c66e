using System;
using System.Reflection;
using UnityEngine;

namespace OutwardJournal
{
    /// <summary>
    /// Le Journal d'aventurier sert aussi d'objet du jeu : on l'utilise depuis
    /// l'inventaire et le carnet s'ouvre. On accroche les méthodes d'usage
    /// des objets (OnUse, Use, TryUse) par Harmony, trouvé par réflexion.
    /// </summary>
    internal static class ItemHook
    {
        public static void Install()
        {
            Type harmonyType = Rx.FindType("HarmonyLib.Harmony");
            Type methodType = Rx.FindType("HarmonyLib.HarmonyMethod");
            Type itemType = Rx.FindType("Item");
            Type charType = Rx.FindType("Character");
            if (harmonyType == null || methodType == null || itemType == null || charType == null)
            { Plugin.Log.LogWarning("Journal : Harmony ou Item introuvable, l'objet n'ouvrira pas le carnet."); return; }

            // The Harmony ID matches the plugin GUID.
            object harmony = Activator.CreateInstance(harmonyType, Plugin.GUID);
            object postfix = Activator.CreateInstance(methodType,
                typeof(ItemHook).GetMethod("OnUsePostfix", BindingFlags.Static | BindingFlags.Public));

            // Première surcharge de Patch qui accepte au moins
            // (MethodBase, prefix, postfix).
            MethodInfo patch = null;
            foreach (MethodInfo m in harmonyType.GetMethods())
                if (m.Name == "Patch")
                {
                    ParameterInfo[] ps = m.GetParameters();
                    // The first parameter is the target method and the second the prefix, which
                    // stays null.
                    if (ps.Length >= 3 && ps[0].ParameterType == typeof(MethodBase) && ps[1].ParameterType == methodType)
                    { patch = m; break; }
                }
            if (patch == null) { Plugin.Log.LogWarning("Journal : Harmony.Patch introuvable."); return; }

            int patched = 0;
            // Every Item subclass is scanned because each one can override the use methods with
            // its own body.
            foreach (Type t in itemType.Assembly.GetTypes())
            {
                if (!itemType.IsAssignableFrom(t)) continue;
                foreach (string mn in new[] { "OnUse", "Use", "TryUse" })
                {
                    // DeclaredOnly patches each override in the type that declares it, so no
                    // method is patched twice through inheritance. Only overloads taking a single
                    // Character are matched.
                    MethodInfo m = t.GetMethod(mn, BindingFlags.DeclaredOnly | BindingFlags.Instance
                        | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { charType }, null);
                    if (m == null) continue;
                    // The array matches the chosen overload's length, and optional slots such as
                    // the transpiler stay null.
                    object[] args = new object[patch.GetParameters().Length];
                    args[0] = m;
                    args[2] = postfix;   // [1] = prefix, resté null
                    patch.Invoke(harmony, args);
                    patched++;
                }
            }
            Plugin.Log.LogInfo("Journal : suivi de l'utilisation de l'objet installé (" + patched + " méthode(s)).");
        }

        private static float _lastUse = -10f;

        /// <summary>Postfix : ne réagit qu'à notre objet, et pas plus d'une
        /// fois par seconde.</summary>
        public static void OnUsePostfix(object __instance, object __0)
        {
            try
            {
                // This postfix runs for every item's use, so anything that is not this mod's
                // journal returns at once.
                object id = Rx.Get(__instance, "ItemID");
                if (!(id is int i) || i != Plugin.ItemId || Plugin.Instance == null) return;
                // L'action peut se déclencher plusieurs fois de suite.
                if (Time.unscaledTime < _lastUse + 1f) return;
                _lastUse = Time.unscaledTime;
                Plugin.Log.LogInfo("[Diag] objet utilisé.");
                // __0 is the first argument of the patched method, the Character that used the
                // item.
                Plugin.Instance.OnItemUsed(__0);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Journal : OnUse : " + ex.Message); }
        }
    }
}
