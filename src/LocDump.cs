using System;
using System.Collections;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace OutwardJournal
{
    /// <summary>
    /// Diagnostic : une fois la table des textes chargée, on enregistre un fichier localisation_xx.txt
    /// avec TOUS les textes du jeu dans la langue choisie. Ça sert à retrouver les titres
    /// exacts des dossiers scénaristes (Animaverse, etc.) sans avoir à le deviner.
    /// </summary>
    static class LocDump
    {
        static bool _done;
        static float _next;

        public static void Tick()
        {
            // Uses unscaled time, so the five-second retry pacing still runs while the game is
            // paused or time-scaled.
            if (_done || Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 5f; // tant que la table n'est pas là, on réessaie
            try
            {
                object loc = Rx.GetStatic(Rx.FindType("LocalizationManager"), "Instance");
                if (loc == null) return;
                object loaded = Rx.Get(loc, "m_generalLocalizationLoaded");
                if (!(loaded is bool b && b)) return;
                var dict = Rx.Get(loc, "m_generalLocalization") as IDictionary;
                if (dict == null || dict.Count < 100) return; // pas encore remplie

                string lang = Convert.ToString(Rx.Get(loc, "CurrentLanguage"));
                var safe = new StringBuilder();
                // Any character that is not a letter or digit becomes '_', so the language name is
                // always usable in a file name.
                foreach (char c in string.IsNullOrEmpty(lang) ? "inconnue" : lang)
                    safe.Append(char.IsLetterOrDigit(c) ? c : '_');
                string dir = Path.Combine(Paths.ConfigPath, "OutwardJournal");
                Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, "localisation_" + safe + ".txt");
                // Set before the existence check, so after the first file is written or found,
                // nothing runs again this session, even if the language changes later.
                _done = true;
                if (File.Exists(file)) return; // déjà sauvegardé pour cette langue

                var sb = new StringBuilder();
                foreach (DictionaryEntry e in dict)
                {
                    string val = Convert.ToString(e.Value) ?? "";
                    // Newlines are escaped and carriage returns dropped, so each entry stays on
                    // one key-tab-value line.
                    sb.Append(e.Key).Append('\t')
                      .Append(val.Replace("\r", "").Replace("\n", "\\n"))
                      .Append('\n');
                }
                // Written without a byte order mark.
                File.WriteAllText(file, sb.ToString(), new UTF8Encoding(false));
                Plugin.Log.LogInfo("[Diag] textes du jeu écrits : " + file + " (" + dict.Count + " entrées)");
            }
            catch (Exception e) { _done = true; Plugin.Log.LogWarning("Journal : export des textes : " + e.Message); }
        }
    }
}
