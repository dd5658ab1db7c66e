/*
 * Hooks Character.Die and SendDeathRPC through Harmony, found by reflection, and appends one
 * pipe-separated line to kills.log for each death. Postfix drops repeats for the same UID within 5
 * seconds and reads the name, faction, localisation key and m_lastDealers. It marks the death as
 * the local player's when that list holds the local character's UID. AI deaths go to StatsLog, and
 * those the local player dealt also go to AutoEntries.OnKill with a stat snapshot, which starts
 * the kill batching.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;

namespace OutwardJournal
{
    /// <summary>Chaque Character qui meurt est écrit dans kills.log, avec
    /// ceux qui l'ont touché (m_lastDealers), son identifiant, le lieu, sa
    /// faction. Une IA tuée par le joueur local compte comme victoire.</summary>
    internal static class KillLog
    {
        private static string _path;
        /// <summary>
        /// Last logged time per dead character's UID; entries are never removed.
        /// </summary>
        private static readonly Dictionary<string, float> _recent = new Dictionary<string, float>();

        public static void Install()
        {
            Type harmonyType = Rx.FindType("HarmonyLib.Harmony");
            Type hmType = Rx.FindType("HarmonyLib.HarmonyMethod");
            Type charType = Rx.FindType("Character");
            if (harmonyType == null || hmType == null || charType == null)
            {
                Plugin.Log.LogWarning("Journal : suivi des combats impossible (Harmony ou Character introuvable).");
                return;
            }
            try
            {
                string dir = Path.Combine(Paths.ConfigPath, "OutwardJournal");
                Directory.CreateDirectory(dir);
                _path = Path.Combine(dir, "kills.log");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Journal : kills.log : " + ex.Message); return; }
            // This Harmony id is distinct from the campfire hooks.
            object harmony = Activator.CreateInstance(harmonyType, new object[] { "outwardjournal.adventurer.kills" });
            object post = Activator.CreateInstance(hmType,
                new object[] { typeof(KillLog).GetMethod("Postfix", BindingFlags.Static | BindingFlags.Public) });
            // Patch(MethodBase, HarmonyMethod, HarmonyMethod)
            MethodInfo patch = null;
            foreach (MethodInfo m in harmonyType.GetMethods())
            {
                if (m.Name != "Patch") continue;
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length >= 3 && ps[0].ParameterType == typeof(MethodBase) && ps[1].ParameterType == hmType)
                { patch = m; break; }
            }
            if (patch == null) return;
            // seulement les méthodes déclarées sur Character : Die et SendDeathRPC
            int n = 0;
            // DeclaredOnly limits the search to methods of Character itself; every overload named
            // Die or SendDeathRPC is patched.
            foreach (MethodInfo m in charType.GetMethods(
                         BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                if (m.Name != "Die" && m.Name != "SendDeathRPC") continue;
                try
                {
                    // Only the target and postfix slots are filled; the others stay null.
                    object[] args = new object[patch.GetParameters().Length];
                    args[0] = m;
                    args[2] = post;
                    patch.Invoke(harmony, args);
                    n++;
                }
                catch (Exception ex) { Plugin.Log.LogWarning("Journal : patch " + m.Name + " : " + ex.Message); }
            }
            Plugin.Log.LogInfo("Journal : suivi des combats installé (" + n + " méthode(s)) -> " + _path);
        }

        public static void Postfix(object __instance)
        {
            try
            {
                // _path is null when Install did not finish, and then nothing is logged.
                if (__instance == null || _path == null) return;
                string uid = Convert.ToString(Rx.Get(__instance, "UID"));
                float now = Time.unscaledTime;
                float seen;
                // Both patched methods may run for one death; a second call for the same UID
                // within 5 seconds returns here without refreshing the time. Example: calls at
                // 10.0 and 12.0 log once, and a call at 16.0 logs again.
                if (_recent.TryGetValue(uid, out seen) && now < seen + 5f) return;
                _recent[uid] = now;

                object v = Rx.Get(__instance, "IsAI");
                // A missing or non-bool member counts as false.
                bool isAi = v is bool && (bool)v;
                v = Rx.Get(__instance, "IsLocalPlayer");
                bool isPlayer = v is bool && (bool)v;
                string name = Convert.ToString(Rx.Get(__instance, "Name"));
                Component comp = __instance as Component;
                string obj = comp != null ? comp.gameObject.name : "";
                string faction = Convert.ToString(Rx.Get(__instance, "Faction"));
                // Empty when there is no local character, which keeps byMe false.
                string me = Convert.ToString(Rx.Get(Rx.GetLocalCharacter(), "UID"));
                string locKey = Convert.ToString(Rx.Get(__instance, "m_nameLocKey"));

                var dealers = new List<string>();
                bool byMe = false;
                var list = Rx.Get(__instance, "m_lastDealers") as IEnumerable;
                // A string is also IEnumerable, so it is excluded here.
                if (list != null && !(list is string))
                {
                    foreach (object x in list)
                    {
                        // When an element has a Key, that is the dealer id and its Value follows
                        // after a colon; otherwise the element itself is used.
                        object key = Rx.Get(x, "Key");
                        string who = Convert.ToString(key ?? x);
                        object val = Rx.Get(x, "Value");
                        dealers.Add(who + (val != null ? ":" + Convert.ToString(val) : ""));
                        // Any listed dealer matching the local UID marks the death as the
                        // player's.
                        if (me.Length > 0 && who == me) byMe = true;
                    }
                }

                var sb = new StringBuilder();
                sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append(" | ");
                sb.Append("Jour ").Append(Rx.GetGameDay()).Append(' ').Append(Rx.GetGameTime()).Append(" | ");
                sb.Append(Rx.GetPlaceName()).Append(" | ");
                sb.Append("cle=").Append(locKey).Append(" | ");
                sb.Append("nom=").Append(name).Append(" | objet=").Append(obj).Append(" | faction=").Append(faction);
                sb.Append(" | ia=").Append(isAi ? "oui" : "non").Append(" | joueur=").Append(isPlayer ? "oui" : "non");
                sb.Append(" | tué_par_moi=").Append(byMe ? "oui" : "non");
                sb.Append(" | touché_par=").Append(string.Join(",", dealers.ToArray()));
                File.AppendAllText(_path, sb.ToString() + Environment.NewLine, Encoding.UTF8);

                // Every AI death that is not the local player goes to StatsLog, whoever dealt it.
                if (isAi && !isPlayer) StatsLog.OnDeath(__instance);
                // Only AI deaths with the local player among the dealers reach the journal's
                // batching.
                if (byMe && isAi && !isPlayer)
                    AutoEntries.OnKill(name, obj, locKey, Bestiary.Snapshot(__instance));
            }
            catch (Exception ex) { Plugin.Log.LogDebug("KillLog : " + ex.Message); }
        }
    }
}
