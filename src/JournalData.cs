/*
 * Holds one journal per save id (entries, two option flags, book and combat text, bestiary) and
 * stores it as an indented UTF-8 JSON file in an OutwardJournal folder under the BepInEx config
 * path. Store.Load reads that file and rebuilds the in-memory bestiary from BestData, while
 * Store.Save encodes the bestiary into BestData just before writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace OutwardJournal
{
    [Serializable]
    public class JournalEntry
    {
        public int    Day;
        public string Title = "";
        public string Text  = "";
        public string GameTime = "";
        public string Place    = "";
        public string RealDate = "";
    }

    // persisté en JSON dans BepInEx/config/OutwardJournal
    [Serializable]
    public class JournalData
    {
        public bool AutoOff;                 // true = écriture automatique désactivée
        public bool RecOnlyKnown;            // true = onglet Recettes limité aux recettes connues
        public List<JournalEntry> Entries = new List<JournalEntry>();

        public string Book = "";
        public string Combat = "";

        // Bestiaire : gardé en mémoire, encodé dans BestData à la sauvegarde.
        [NonSerialized] public List<BestEntry> Bestiary = new List<BestEntry>();
        /// <summary>
        /// Only up to date right after Store.Save fills it from Bestiary; Store.Load decodes it
        /// back into Bestiary.
        /// </summary>
        public string BestData = "";
    }

    internal static class Store
    {
        static string Dir { get { return Path.Combine(BepInEx.Paths.ConfigPath, "OutwardJournal"); } }
        /// <summary>
        /// Any character other than a letter, digit, '-' or '_' becomes '_', so the id "a b:c"
        /// gives the file "a_b_c.json".
        /// </summary>
        static string FilePath(string id) { var sb = new StringBuilder(); foreach (char c in id) sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_'); return Path.Combine(Dir, sb + ".json"); }
        /// <summary>
        /// Uses the same file-name cleanup as FilePath, but with the ".carried" extension.
        /// </summary>
        public static string MarkerPath(string id) { var sb = new StringBuilder(); foreach (char c in id) sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_'); return Path.Combine(Dir, sb + ".carried"); }
        public static JournalData Load(string id)
        {
            try
            {
                string p = FilePath(id);
                if (File.Exists(p))
                {
                    var d = JsonUtility.FromJson<JournalData>(File.ReadAllText(p, Encoding.UTF8));
                    // A file that parses but leaves Entries null is handled like a missing file
                    // and gives a fresh JournalData.
                    if (d != null && d.Entries != null) { d.Bestiary = Bestiary.Decode(d.BestData); return d; }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Journal : lecture impossible : " + e.Message); }
            // Reached on a missing file, a read or parse error, or a rejected result, so callers
            // never get null.
            return new JournalData();
        }
        public static bool Save(string id, JournalData data)
        {
            // Bestiary is not serialized, so it must be encoded into BestData before ToJson.
            // Errors are logged and reported as false.
            try { Directory.CreateDirectory(Dir); data.BestData = Bestiary.Encode(data.Bestiary); File.WriteAllText(FilePath(id), JsonUtility.ToJson(data, true), Encoding.UTF8); return true; }
            catch (Exception e) { Plugin.Log.LogError("Journal : sauvegarde impossible : " + e); return false; }
        }
    }
}
