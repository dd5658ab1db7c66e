/*
 * Hooks the game's Deployable class through Harmony, found by reflection, so each deploy appends a
 * line to deploy.log and a campfire deploy can prompt the player. Install locates the Harmony
 * types and a Patch method, then patches OnReceiveDeploy and StartDeployAnimation with Postfix.
 * Postfix classifies the deployed item by name and, when the player holds Plugin.ItemId, opens a
 * 45-second window. Tick watches for CampKey inside that window and opens a new entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;

namespace OutwardJournal
{
    /// <summary>Détection du feu de camp : un postfixe Harmony sur
    /// OnReceiveDeploy et StartDeployAnimation de Deployable note chaque objet
    /// déployé dans deploy.log. Quand c'est un feu de camp et que le joueur a
    /// l'objet requis, il lui est proposé d'ouvrir une nouvelle entrée.</summary>
    internal static class Campfire
    {
        /// <summary>
        /// Set by Install; Postfix appends to this file.
        /// </summary>
        private static string _path;

        // -- installation --------------------------------------------------

        public static void Install()
        {
            Type harmonyType = Rx.FindType("HarmonyLib.Harmony");
            Type hmType = Rx.FindType("HarmonyLib.HarmonyMethod");
            Type depType = Rx.FindType("Deployable");
            if (harmonyType == null || hmType == null || depType == null)
            {
                Plugin.Log.LogWarning("Journal : détection du feu de camp impossible (Harmony ou Deployable introuvable).");
                return;
            }
            try
            {
                string dir = Path.Combine(Paths.ConfigPath, "OutwardJournal");
                Directory.CreateDirectory(dir);
                _path = Path.Combine(dir, "deploy.log");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Journal : deploy.log : " + ex.Message); return; }
            // This Harmony id keeps these patches apart from the kill-tracking ones in KillLog.
            object harmony = Activator.CreateInstance(harmonyType, new object[] { "outwardjournal.adventurer.camp" });
            object post = Activator.CreateInstance(hmType,
                new object[] { typeof(Campfire).GetMethod("Postfix", BindingFlags.Static | BindingFlags.Public) });
            // Patch(MethodBase, HarmonyMethod, HarmonyMethod)
            MethodInfo patch = null;
            // Takes the first Patch overload whose parameters start with a MethodBase and a
            // HarmonyMethod; if none exists, nothing is patched.
            foreach (MethodInfo m in harmonyType.GetMethods())
            {
                if (m.Name != "Patch") continue;
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length >= 3 && ps[0].ParameterType == typeof(MethodBase) && ps[1].ParameterType == hmType)
                { patch = m; break; }
            }
            if (patch == null) return;
            int n = 0;
            var listed = new List<string>();
            foreach (MethodInfo m in depType.GetMethods(
                         BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                // Every declared method name is collected for the info log, whether patched or
                // not.
                listed.Add(m.Name);
                if (m.Name != "OnReceiveDeploy" && m.Name != "StartDeployAnimation") continue;
                try
                {
                    // Arguments are sized to the chosen overload; slot 1 and any later slots stay
                    // null, so only the postfix is applied.
                    object[] args = new object[patch.GetParameters().Length];
                    args[0] = m;
                    args[2] = post;
                    patch.Invoke(harmony, args);
                    n++;
                }
                catch (Exception ex) { Plugin.Log.LogWarning("Journal : patch " + m.Name + " : " + ex.Message); }
            }
            Plugin.Log.LogInfo("Journal : détection du feu de camp installée (" + n + " méthode(s)) ; méthodes de Deployable : " + string.Join(", ", listed.ToArray()));
        }

        public static void Postfix(object __instance)
        {
            try
            {
                if (__instance == null) return;
                float now = Time.unscaledTime;
                // Both patched methods can fire for one deploy; events within 3 seconds of the
                // previous one are ignored, so a deploy yields one log line and one prompt.
                if (now < _lastEvent + 3f) return;
                _lastEvent = now;
                Component comp = __instance as Component;
                Type itemType = Rx.FindType("Item");
                object item = comp != null && itemType != null ? comp.GetComponent(itemType) : null;
                // The Item is sought on the same GameObject first, then through a ParentItem
                // member.
                if (item == null) item = Rx.Get(__instance, "ParentItem");
                string name = Convert.ToString(Rx.Get(item, "Name"));
                string id = Convert.ToString(Rx.Get(item, "ItemID"));
                string obj = comp != null ? comp.gameObject.name : "";
                string s = (name + " " + obj).ToLowerInvariant();
                // Item name and object name are lowercased together; any campfire wording counts
                // unless tent wording appears too.
                bool isFire = (s.Contains("campfire") || s.Contains("camp fire") || s.Contains("feu de camp") || s.Contains("camp_fire"))
                              && !s.Contains("tent") && !s.Contains("tente");
                try
                {
                    File.AppendAllText(_path,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | id=" + id + " | nom=" + name +
                        " | objet=" + obj + " | feu_de_camp=" + (isFire ? "oui" : "non") + "\r\n",
                        Encoding.UTF8);
                }
                catch { }
                if (!isFire) return;
                object chr = Rx.GetLocalCharacter();
                if (chr == null || !Plugin.CampAsk.Value) return;
                object count = Rx.Call(Rx.Get(chr, "Inventory"), "ItemCount", Plugin.ItemId);
                // Prompts only if the inventory count of the journal item comes back as a positive
                // int.
                if (!(count is int) || (int)count <= 0) return;
                // Opens the prompt window for 45 seconds of unscaled time.
                _askUntil = now + 45f;
                Plugin.NotifyPlayer(chr, "Voulez-vous consigner votre voyage ? Appuyez sur " + Plugin.CampKey.Value.ToString() + " pour ouvrir le carnet.");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Journal : feu de camp : " + ex.Message); }
        }

        public static void Tick()
        {
            // 0 means no prompt is pending.
            if (_askUntil <= 0f) return;
            if (Time.unscaledTime > _askUntil) { _askUntil = 0f; return; }
            if (!Input.GetKeyDown(Plugin.CampKey.Value)) return;
            // The key press is ignored while any live view is open or blocks hotkeys; the window
            // stays open, so a later press can still work.
            foreach (NotebookView v in Plugin.Instance.ViewsForCamp())
                if (v.Alive && (v.BlocksHotkey || v.IsOpen)) return;
            _askUntil = 0f;
            Plugin.Instance.OpenNewEntry();
        }

        // fin de la proposition d'ouvrir le carnet
        private static float _askUntil;
        /// <summary>
        /// Starts at -100 so the first event is never throttled.
        /// </summary>
        private static float _lastEvent = -100f;
    }
}
