/*
 * Groups the local player's kills by enemy name as they arrive from the death hook, then turns the
 * whole batch into one journal entry once no kill has come in for Quiet seconds. OnKill adds to
 * _pending and stamps the shared day, place and time with those of the latest kill. Tick is called
 * repeatedly; after the quiet spell it calls Flush, which copies each group into a KillInfo,
 * builds the "Jour n, place" header, hands both to the plugin and notifies the player. SketchKey
 * separately maps an enemy name and its scene object name to a bestiary sketch key by keyword
 * matching.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace OutwardJournal
{
    /// <summary>
    /// Per-enemy tally handed to the plugin when a batch is recorded: Count is how many of that
    /// name fell in the batch, and Snap is the latest stat snapshot that had stats.
    /// </summary>
    internal class KillInfo
    {
        public string Name;
        public string LocKey;
        public string Obj;
        public int Count;
        public BestEntry Snap;
    }

    /// <summary>Le carnet note tout seul une victoire (« Jour n, lieu ») quand
    /// le joueur défait des ennemis.
    /// Les victoires sont regroupées jusqu'à ce que le combat soit terminé ;
    /// au-delà de quelques secondes sans nouvelle victoire, elles sont notées
    /// pour le personnage.</summary>
    internal static class AutoEntries
    {
        /// <summary>
        /// Pending tally for one enemy name while the fight goes on; groups merge by exact Name, so
        /// the first kill of a name fixes its LocKey and Obj.
        /// </summary>
        private class Group
        {
            public string Name;
            public string LocKey;
            public string Obj;
            public int Count;
            public BestEntry Snap;
        }

        /// <summary>
        /// Groups keep first-kill order, which also sets the order of names in the notification.
        /// </summary>
        private static readonly List<Group> _pending = new List<Group>();
        // Lieu et heure : capturés à la mort, sinon ils seraient datés du
        // moment où le groupe est noté (plusieurs secondes plus tard).
        private static string _place = "";
        private static string _time = "";
        /// <summary>
        /// Seconds of unscaled time without a new kill before the batch is written; for example, a
        /// last kill at 100 s lets Tick flush from 112 s on.
        /// </summary>
        private const float Quiet = 12f;
        /// <summary>
        /// Unscaled time of the latest kill, so paused or slowed game time neither delays nor
        /// hastens the flush.
        /// </summary>
        private static float _last;
        /// <summary>
        /// Day of the latest kill; a value of 0 or less leaves "Jour" out of the header.
        /// </summary>
        private static int _day;
        private static readonly System.Random Rnd = new System.Random();

        public static void OnKill(string name, string obj, string locKey, BestEntry snap)
        {
            // Unnamed enemies all share this fallback name and so fall into one group.
            if (string.IsNullOrEmpty(name)) name = "ennemi";
            Group g = _pending.Find(x => x.Name == name);
            if (g == null)
            {
                g = new Group { Name = name, LocKey = locKey, Obj = obj };
                _pending.Add(g);
            }
            g.Count++;
            // A later snapshot without stats never overwrites an earlier one that had them.
            if (snap != null && snap.HasStats) g.Snap = snap;
            // Every kill restarts the quiet timer, so a long fight keeps growing the same batch.
            _last = Time.unscaledTime;
            _place = Rx.GetPlaceName();
            _time = Rx.GetGameTime();
            _day = Rx.GetGameDay();
        }

        public static void Tick()
        {
            // Returns while nothing is pending or until Quiet seconds have passed since the last
            // kill.
            if (_pending.Count == 0 || Time.unscaledTime < _last + Quiet) return;
            try { Flush(); }
            catch (Exception ex) { Plugin.Log.LogWarning("Journal : entrée automatique : " + ex.Message); }
            // Cleared whether Flush recorded, returned early (no plugin, no character, auto
            // entries off) or threw, so a batch is never retried or merged into the next fight.
            _pending.Clear();
        }

        private static void Flush()
        {
            if (Plugin.Instance == null) return;
            object chr = Rx.GetLocalCharacter();
            if (chr == null) return;
            // Identity for per-character settings: UID first, then Name; with neither, nothing is
            // recorded.
            string uid = Convert.ToString(Rx.Get(chr, "UID"));
            if (string.IsNullOrEmpty(uid)) uid = Convert.ToString(Rx.Get(chr, "Name"));
            if (string.IsNullOrEmpty(uid)) return;
            if (!Plugin.Instance.AutoEntriesEnabled(uid)) return;

            var kills = new List<KillInfo>();
            var sujets = new List<string>();
            foreach (Group g in _pending)
            {
                var k = new KillInfo
                {
                    Name = g.Name, LocKey = g.LocKey, Obj = g.Obj, Count = g.Count, Snap = g.Snap
                };
                kills.Add(k);
                // Label for the notification: "3 x Loup" when several fell, the bare name for one.
                sujets.Add(g.Count > 1 ? g.Count + " x " + g.Name : g.Name);
            }
            // En-tête de l'entrée : le jour et le lieu.
            var headParts = new List<string>();
            if (_day > 0) headParts.Add("Jour " + _day);
            if (_place.Length > 0) headParts.Add(_place);
            // Example: day 4 in a named place gives "Jour 4, place"; day 0 with an empty place
            // gives "?".
            string entete = headParts.Count > 0 ? string.Join(", ", headParts.ToArray()) : "?";
            Plugin.Instance.RecordKills(uid, kills, entete);
            Plugin.NotifyPlayer(chr, "Carnet : victoire notée (" + string.Join(", ", sujets.ToArray()) + ").");
            Plugin.Log.LogInfo("[Diag] victoires notées : " + string.Join(", ", sujets.ToArray()));
        }

        // ---- choix de l'esquisse ------------------------------------------

        private static string Plain(string t)
        {
            // L'accent ne doit pas cacher un mot connu (« ombre d'écailles »
            // se plie en « ecaille »).
            var sb = new System.Text.StringBuilder();
            // FormD splits each accented letter into a base letter plus a non-spacing mark, which
            // is then dropped; other non-alphanumerics become spaces and letters are lowercased,
            // so "Ombre d'Écailles" becomes " ombre d ecailles ". The outer spaces let whole-word
            // tests match at either end.
            string s = (t ?? "").Normalize(NormalizationForm.FormD);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                sb.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ');
            }
            return " " + sb.ToString() + " ";
        }

        /// <summary>Choisit la fiche d'après le nom de l'ennemi et le nom de
        /// son objet dans la scène.</summary>
        internal static string SketchFor(string name, string obj)
        {
            // Public entry to SketchKey, also used by the Bestiary when it creates an entry.
            return SketchKey(name, obj);
        }

        private static string SketchKey(string name, string obj)
        {
            // Both plain strings are joined, so a keyword found in either the display name or the
            // scene object name counts.
            string s = Plain(name) + Plain(obj);
            // has is a plain substring test; word needs spaces on both sides and is used for short
            // words like "ours", "bear" and "ver" that would otherwise hit inside longer words.
            Func<string, bool> has = w => s.Contains(w);
            Func<string, bool> word = w => s.Contains(" " + w + " ");

            // Tests run in order and the first hit wins, so earlier checks shadow later ones; a
            // name containing "troglodyte" is never tested for anything else.
            if (has("troglodyte")) return "creature";

            // oiseaux
            if (has("oiseau") || has("bird")) return "oiseau";

            if (has("bandit"))
            {
                // Any of elite, lieutenant or chef selects the elite sketch.
                if (!has("elite") && !has("lieutenant") && !has("chef")) return "b_bandit";
                return "b_bandit_elite";
            }
            if (has("pillard") || has("raider"))
            {
                if (!has("elite") && !has("lieutenant") && !has("chef")) return "b_pillard";
                return "b_pillard_elite";
            }
            // Checked before "loup"/"wolf", since a werewolf name contains those words too.
            if (has("garou") || has("werewolf")) return "b_loup_garou";
            if (has("loup") || has("wolf"))
            {
                if (!has("neige") && !has("snow") && !has("blanc")) return "b_loup";
                return "b_loup_neiges";
            }
            if (has("hyen") || has("hyena")) return "hyene";
            if (has("cerf") || has("deer")) return "b_cerf";
            if (has("sanglier") || has("boar")) return "b_sanglier";
            if (word("ours") || word("bear")) return "b_ours";
            if (has("geant") || has("giant")) return "b_geant_pierre";
            if (has("golem"))
            {
                if (!has("cuivre") && !has("copper") && !has("bronze")) return "b_golem_pierre";
                return "b_golem_cuivre";
            }
            if (has("squelette") || has("skeleton"))
            {
                // Archer wins over warrior; a skeleton with neither gets the base sketch.
                if (!has("archer")) { if (!has("guerrier") && !has("warrior")) return "b_squelette"; return "b_squelette_guerrier"; }
                return "b_squelette_archer";
            }
            if (has("machefer") || has("ashen") || has("immaculate")) return "b_machefer";
            if (has("wendigo")) return "b_wendigo";
            if (has("troll"))
            {
                if (!has("marais") && !has("swamp")) return "b_troll";
                return "b_troll_marais";
            }
            if (has("chaman") || has("shaman")) return "b_chaman";
            if (has("maraudeur") || has("marauder")) return "b_maraudeur";
            if (has("defenseur") || has("antre") || has("lair")) return "b_defenseur";
            if (has("elementaire") || has("elemental"))
            {
                if (has("terre") || has("earth")) return "b_elem_terre";
                if (has("glace") || has("ice")) return "b_elem_glace";
                if (has("feu") || has("fire")) return "b_elem_feu";
                // An elemental with no earth, ice or fire keyword falls back to the wind sketch.
                return "b_elem_vent";
            }
            // insectes et autres créatures
            if (has("araignee") || has("spider"))
            {
                if (!has("venim") && !has("poison")) return "b_araignee";
                return "b_araignee_venimeuse";
            }
            if (has("scorpion")) return "b_scorpion";
            if (has("harpy") || has("harpie")) return "b_harpye";
            // "bat " needs a space after it, so "battle" does not match.
            if (has("chauve") || has("bat ")) return "b_chauve_souris";
            if (has("guepe") || has("wasp")) return "b_guepe";
            if (has("mante") || has("mantis")) return "b_mante";
            if (has("tortue") || has("turtle")) return "b_tortue";
            if (has("crabe") || has("crab")) return "b_crabe";
            if (word("ver") || has("worm"))
            {
                if (!has("cendre") && !has("ash")) return "b_ver_sables";
                return "b_ver_cendre";
            }
            if (has("goule") || has("ghoul")) return "b_goule";
            if (has("spectre") || has("ghost") || has("phantom")) return "b_spectre";
            if (has("vampire")) return "b_vampire";
            if (has("liche") || has("lich")) return "b_liche";
            if (has("djinn")) return "b_djinn";
            if (has("archonte") || has("archon")) return "b_archonte";

            // humains, après les créatures
            if (has("garde") || has("guard")) return "b_garde_cour";
            if (has("soldat") || has("soldier")) return "b_soldat_imperial";
            if (has("mage")) return "b_mage_cour";
            if (has("emissaire") || has("emissary"))
            {
                if (!has("maudit") && !has("cursed")) return "b_emissaire";
                return "b_emissaire_maudit";
            }
            // A name matching no keyword gets the generic sketch.
            return "crane";
        }
    }
}
