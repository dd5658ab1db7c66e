/*
 * Keeps the bestiary shared between characters: one BestEntry per enemy key with kill count, first
 * and last victory and an optional stat snapshot. Listing lazily loads display names from a text
 * file beside the plugin. Encode and Decode turn the list into pipe-separated lines with escaped
 * text fields. Apply merges a batch of KillInfo from AutoEntries, MigrateOld folds old text
 * tallies from the personal journal into it, and Snapshot reads HP, impact resistance and six
 * damage resistances from a live character by reflection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace OutwardJournal
{
    /// <summary>Une fiche du Bestiaire : victoires et propriétés d'un
    /// ennemi.</summary>
    [Serializable]
    public class BestEntry
    {
        public string Key = "";      // clef de localisation (ou « ?Nom » pour une inconnue)
        public string Name = "";     // nom affiché
        public string Sketch = "";   // fiche propre à l'ennemi
        /// <summary>
        /// Total across all characters, raised batch by batch in Apply and MigrateOld.
        /// </summary>
        public int Kills;
        public string First = "", Last = "";
        /// <summary>
        /// Set only when Hp, Impact and Res came from a snapshot that found the resistance method.
        /// </summary>
        public bool HasStats;
        public float Hp;
        public float Impact;
        /// <summary>
        /// Six resistances in the order of ResNames, ResIcons and ResEnum; Encode and Decode write
        /// and read exactly six.
        /// </summary>
        public float[] Res = new float[6];
    }

    /// <summary>Le Bestiaire partagé entre les personnages.</summary>
    internal static class Bestiary
    {
        // ---------------- liste des créatures -------------------------------

        public class Listed
        {
            public string Key;
            public string Name;
        }

        /// <summary>
        /// Null until the first Listing call, then cached for the session, even when the file was
        /// missing or unreadable.
        /// </summary>
        private static List<Listed> _list;

        /// <summary>« clef|Nom » par ligne, dans liste_ennemis.txt à côté du
        /// plugin – recapturer les noms ne demande pas de recompiler.</summary>
        public static List<Listed> Listing()
        {
            // The file is read at most once per process, so edits to it show up only after a
            // restart.
            if (_list != null) return _list;
            _list = new List<Listed>();
            try
            {
                string path = Path.Combine(
                    Path.GetDirectoryName(typeof(Plugin).Assembly.Location),
                    "liste_ennemis.txt");
                if (File.Exists(path))
                {
                    foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
                    {
                        int i = raw.IndexOf('|');
                        // Lines with no pipe, or starting with one (empty key), are skipped; only
                        // the first pipe splits, so a name may contain more.
                        if (i <= 0) continue;
                        _list.Add(new Listed { Key = raw.Substring(0, i).Trim(), Name = raw.Substring(i + 1).Trim() });
                    }
                }
                else Plugin.Log.LogWarning("Journal : liste des ennemis introuvable : " + path);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Journal : liste des ennemis : " + ex.Message); }
            return _list;
        }

        // ---------------- lecture et écriture -------------------------------

        // tout champ libre passe par l'échappement : un nom ou une clef peut
        // contenir | ou un saut de ligne
        private static string Esc(string t)
        {
            // % is escaped first so the %7C and %0A it produces are not escaped again; carriage
            // returns are dropped.
            return (t ?? "").Replace("%", "%25").Replace("|", "%7C").Replace("\n", "%0A").Replace("\r", "");
        }

        private static string Unesc(string t)
        {
            // Reverse order of Esc, with %25 last: a literal "%7C", stored as "%257C", comes back
            // as "%7C" and not "|".
            return t.Replace("%7C", "|").Replace("%0A", "\n").Replace("%25", "%");
        }

        public static string Encode(List<BestEntry> list)
        {
            var sb = new StringBuilder();
            if (list != null)
                foreach (BestEntry e in list)
                {
                    if (e == null) continue;
                    var c = CultureInfo.InvariantCulture;
                    // One line per entry with 15 fields: key, name, sketch, kills, first, last,
                    // stats flag, HP, impact and six resistances. Decode depends on this count.
                    sb.Append(Esc(e.Key)).Append('|');
                    sb.Append(Esc(e.Name)).Append('|');
                    sb.Append(Esc(e.Sketch)).Append('|');
                    sb.Append(e.Kills.ToString(c)).Append('|');
                    sb.Append(Esc(e.First)).Append('|');
                    sb.Append(Esc(e.Last)).Append('|');
                    sb.Append(e.HasStats ? "1" : "0").Append('|');
                    // The "R" round-trip format with the invariant culture reloads the same float
                    // whatever the locale's decimal separator.
                    sb.Append(e.Hp.ToString("R", c)).Append('|');
                    sb.Append(e.Impact.ToString("R", c));
                    for (int i = 0; i < 6; i++)
                        sb.Append('|').Append((e.Res != null && i < e.Res.Length ? e.Res[i] : 0f).ToString("R", c));
                    sb.Append('\n');
                }
            return sb.ToString();
        }

        public static List<BestEntry> Decode(string text)
        {
            var list = new List<BestEntry>();
            if (string.IsNullOrEmpty(text)) return list;
            var c = CultureInfo.InvariantCulture;
            foreach (string line in text.Split('\n'))
            {
                if (line.Length == 0) continue;
                string[] f = line.Split('|');
                // Lines with fewer than 15 fields are skipped; extra fields are ignored.
                if (f.Length < 15) continue;
                try
                {
                    var e = new BestEntry();
                    e.Key = Unesc(f[0]);
                    e.Name = Unesc(f[1]);
                    e.Sketch = Unesc(f[2]);
                    e.Kills = int.Parse(f[3], c);
                    e.First = Unesc(f[4]);
                    e.Last = Unesc(f[5]);
                    e.HasStats = f[6] == "1";
                    e.Hp = float.Parse(f[7], c);
                    e.Impact = float.Parse(f[8], c);
                    // A number that fails to parse throws into the empty catch, which drops only
                    // that line; the other lines still load.
                    for (int i = 0; i < 6; i++) e.Res[i] = float.Parse(f[9 + i], c);
                    list.Add(e);
                }
                catch { }
            }
            return list;
        }

        // ---------------- accès ---------------------------------------------

        public static BestEntry Find(JournalData d, string key)
        {
            // Linear search by exact key; if a key appears twice, the first entry wins.
            if (d == null || d.Bestiary == null || string.IsNullOrEmpty(key)) return null;
            foreach (BestEntry e in d.Bestiary)
                if (e != null && e.Key == key) return e;
            return null;
        }

        private static string NameOf(string key)
        {
            foreach (Listed l in Listing()) if (l.Key == key) return l.Name;
            return null;
        }

        // ---------------- victoires -----------------------------------------

        /// <summary>Compte une victoire au Bestiaire partagé.</summary>
        public static void Apply(JournalData d, List<KillInfo> kills, string when)
        {
            if (d.Bestiary == null) d.Bestiary = new List<BestEntry>();
            foreach (KillInfo k in kills)
            {
                // Enemies without a localisation key are keyed as "?" plus their name, so they
                // still merge by name.
                string key = string.IsNullOrEmpty(k.LocKey) ? "?" + k.Name : k.LocKey;
                BestEntry b = Find(d, key);
                if (b == null)
                {
                    // The display name comes from the listing file when the key is there, else the
                    // in-game name; Sketch and First are set only at creation.
                    b = new BestEntry { Key = key, Name = NameOf(key) ?? k.Name,
                                        Sketch = AutoEntries.SketchFor(k.Name, k.Obj), First = when };
                    d.Bestiary.Add(b);
                }
                // Example: an entry at 5 kills plus a batch count of 3 gives 8, and Last moves to
                // this batch's time.
                b.Kills += k.Count;
                b.Last = when;
                if (k.Snap != null && k.Snap.HasStats)
                {
                    b.HasStats = true;
                    b.Hp = k.Snap.Hp;
                    b.Impact = k.Snap.Impact;
                    // Cloned so the entry never shares the snapshot's array.
                    b.Res = (float[])k.Snap.Res.Clone();
                }
            }
        }

        /// <summary>Migration unique : le bilan des victoires est passé dans le
        /// Bestiaire. Les anciens bilans du carnet personnel sont fondus dans le
        /// partagé d'abord ; le bilan local est vidé, sinon il serait affiché en
        /// doublon avec le Bestiaire.</summary>
        public static bool MigrateOld(JournalData d)
        {
            // Returns false when there is nothing to migrate; since Combat is emptied below, a
            // second call also returns false.
            if (d == null || string.IsNullOrEmpty(d.Combat)) return false;
            if (d.Bestiary == null) d.Bestiary = new List<BestEntry>();
            // Matches four-line blocks "§ name", "Vaincus : n", "Première victoire : ..." and
            // "Dernière victoire : ...", tolerating trailing spaces, tabs and CRLF line ends.
            var rx = new Regex(@"^§ (.+?)[ \t]*\r?\nVaincus : (\d+)[ \t]*\r?\nPremière victoire : (.*?)[ \t]*\r?\nDernière victoire : (.*?)[ \t]*$",
                               RegexOptions.Multiline);
            foreach (Match m in rx.Matches(d.Combat))
            {
                string name = m.Groups[1].Value.Trim();
                string key = null;
                // The key comes from a reverse lookup of the display name in the listing, falling
                // back to "?name", the same form Apply uses.
                foreach (Listed l in Listing())
                    if (l.Name == name) { key = l.Key; break; }
                if (key == null) key = "?" + name;
                BestEntry b = Find(d, key);
                if (b == null)
                {
                    b = new BestEntry { Key = key, Name = name, Sketch = AutoEntries.SketchFor(name, "") };
                    d.Bestiary.Add(b);
                }
                int n;
                // A count that fails to parse adds 0.
                int.TryParse(m.Groups[2].Value, out n);
                b.Kills += n;
                // An existing First is kept; Last is always replaced by the block's value.
                if (string.IsNullOrEmpty(b.First)) b.First = m.Groups[3].Value;
                b.Last = m.Groups[4].Value;
            }
            d.Combat = "";
            return true;
        }

        // ---------------- propriétés de l'ennemi -----------------------------

        /// <summary>Noms et icônes des six résistances, dans l'ordre de
        /// BestEntry.Res.</summary>
        public static readonly string[] ResNames =
            { "Physique", "Éthéré", "Déclin", "Foudre", "Gel", "Feu" };
        public static readonly string[] ResIcons =
            { "physique", "etheree", "decline", "foudre", "gel", "feu" };
        // même ordre, tels que les nomme l'enum du jeu (lus par nom)
        public static readonly string[] ResEnum =
            { "Physical", "Ethereal", "Decay", "Electric", "Frost", "Fire" };

        /// <summary>
        /// Always returns an entry; HasStats stays false when Stats is missing, no max HP can be
        /// read, or no suitable GetDamageResistance method exists.
        /// </summary>
        public static BestEntry Snapshot(object ch)
        {
            var e = new BestEntry();
            try
            {
                object stats = Rx.Get(ch, "Stats");
                if (stats == null) return e;
                // PV max : ActiveMaxHealth sur le personnage, sinon le champ
                // des stats.
                float hp = ToF(Rx.Get(ch, "ActiveMaxHealth"), -1f);
                // -1 marks "not found"; a negative result from both sources returns an entry with
                // no stats.
                if (hp < 0f) hp = ToF(Rx.Get(stats, "m_maxHealthStat"), -1f);
                if (hp < 0f) return e;
                e.Hp = hp;
                e.Impact = ToF(Rx.Get(stats, "m_totalImpactResistance"), 0f);
                // Looks for the GetDamageResistance overload taking one enum, then parses each
                // ResEnum name into that enum type; a name the enum lacks leaves that resistance
                // at 0.
                foreach (MethodInfo m in stats.GetType().GetMethods(
                             BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (m.Name != "GetDamageResistance") continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length != 1 || !ps[0].ParameterType.IsEnum) continue;
                    for (int i = 0; i < ResEnum.Length; i++)
                    {
                        try
                        {
                            object arg = Enum.Parse(ps[0].ParameterType, ResEnum[i]);
                            e.Res[i] = ToF(m.Invoke(stats, new object[] { arg }), 0f);
                        }
                        catch { }
                    }
                    // Set once the method is found, even if some resistances stayed at 0.
                    e.HasStats = true;
                    break;
                }
            }
            catch (Exception ex) { Plugin.Log.LogDebug("Snapshot : " + ex.Message); }
            return e;
        }

        /// <summary>
        /// Converts any convertible value to float with the invariant culture; null or a failed
        /// conversion yields dflt.
        /// </summary>
        private static float ToF(object o, float dflt)
        {
            try
            {
                if (o == null) return dflt;
                return Convert.ToSingle(o, CultureInfo.InvariantCulture);
            }
            catch { return dflt; }
        }
    }
}
