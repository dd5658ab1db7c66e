/*
 * Appends plain-text stat dumps of characters to stats.log in an OutwardJournal folder under the
 * BepInEx config path. Tick writes an entry when F8 is pressed, covering active AI characters
 * within 40 m of the local character, and OnDeath writes an entry for one given character. Both
 * entry points build their text in a StringBuilder through Describe, which uses Val to turn each
 * value into a string. LogPath works out the file path once and caches it in _path. Any exception
 * stops the current entry before it is written and is logged at debug level.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace OutwardJournal
{
    // F8 liste tout ennemi dans un rayon de 40 m avec ses stats, dans stats.log.
    internal static class StatsLog
    {
        private const BindingFlags Inst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static string _path;
        private static string LogPath()
        {
            // After the first call the cached path is returned, so the directory is created only
            // while _path is still null.
            if (_path != null) return _path;
            string dir = Path.Combine(BepInEx.Paths.ConfigPath, "OutwardJournal");
            Directory.CreateDirectory(dir);
            _path = Path.Combine(dir, "stats.log");
            return _path;
        }

        public static void Tick()
        {
            try
            {
                // GetKeyDown is true only on the frame the key goes down, so holding F8 writes one
                // entry, not one per frame.
                if (!Input.GetKeyDown(KeyCode.F8)) return;
                Component mine = Rx.GetLocalCharacter() as Component;
                Type charType = Rx.FindType("Character");
                if (mine == null || charType == null) return;
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("=== F8 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + Rx.GetPlaceName() + " ===");
                int n = 0;
                // FindObjectsOfTypeAll also returns inactive objects and objects not in the scene,
                // so the activeInHierarchy check below is needed to filter them out.
                foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(charType))
                {
                    Component c = o as Component;
                    if (c == null || !c.gameObject.activeInHierarchy || c == mine) continue;
                    object ia = Rx.Get(o, "IsAI");
                    // Only a boxed true counts, so a null or non-bool result skips that character.
                    if (!(ia is bool) || !(bool)ia) continue;
                    float dist = Vector3.Distance(c.transform.position, mine.transform.position);
                    // A character at 40.0 m is kept and one at 40.3 m is skipped. The "0" format
                    // rounds 12.6 to "13".
                    if (dist > 40f) continue;
                    Describe(sb, o, "distance " + dist.ToString("0") + " m");
                    n++;
                }
                if (n == 0) sb.AppendLine("(aucun ennemi dans un rayon de 40 m)");
                File.AppendAllText(LogPath(), sb.ToString(), Encoding.UTF8);
                Plugin.Log.LogMessage("Journal : " + n + " ennemi(s) noté(s) dans stats.log");
            }
            catch (Exception e) { Plugin.Log.LogDebug("StatsLog.Tick : " + e.Message); }
        }

        // A la mort d'un ennemi : on note ses stats.
        public static void OnDeath(object ch)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("=== MORT " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ===");
                // No IsAI or distance filter applies here, so whatever object the caller passes is
                // described.
                Describe(sb, ch, "mort");
                File.AppendAllText(LogPath(), sb.ToString(), Encoding.UTF8);
            }
            catch (Exception e) { Plugin.Log.LogDebug("StatsLog.OnDeath : " + e.Message); }
        }

        // Aplati une valeur : un Stat ressort sous sa valeur numérique.
        private static string Val(object v)
        {
            if (v == null) return "null";
            // Rounds to at most two decimals without trailing zeros: 3.14159 gives "3.14" and 5.0
            // gives "5".
            if (v is float) return ((float)v).ToString("0.##");
            if (v is double) return ((double)v).ToString("0.##");
            if (v is string || v.GetType().IsPrimitive || v.GetType().IsEnum) return Convert.ToString(v);
            // These names are tried in order, and the first that yields a float, int or double
            // wins. An int then goes through the primitive branch on the recursive call. If none
            // match, only the type name is written.
            foreach (string p in new[] { "CurrentValue", "ModifiedValue", "BaseValue", "Value" })
            {
                object x = Rx.Get(v, p);
                if (x != null && (x is float || x is int || x is double)) return Val(x);
            }
            return v.GetType().Name;
        }

        private static void Describe(StringBuilder sb, object ch, string extra)
        {
            sb.AppendLine("--- " + Convert.ToString(Rx.Get(ch, "Name"))
                + " | cle=" + Convert.ToString(Rx.Get(ch, "m_nameLocKey")) + " | " + extra);
            // Valeurs lues sur Character lui-même.
            foreach (string q in new[] { "Health", "MaxHealth", "ActiveMaxHealth", "HealthRatio", "Faction", "Level" })
            {
                object v = Rx.Get(ch, q);
                if (v != null) sb.AppendLine("  Character." + q + " = " + Val(v));
            }
            // Champs de Character.Stats (tableaux, scalaires et Stat),
            // y compris ceux qui ne sont pas publics.
            object stats = Rx.Get(ch, "Stats");
            if (stats == null) { sb.AppendLine("  (pas de Stats)"); return; }
            Type t = stats.GetType();
            sb.AppendLine("  classe stats : " + t.FullName);
            // Walks up the base types so that private fields declared on parent classes are listed
            // too. DeclaredOnly keeps each field from appearing once per level.
            for (Type bt = t; bt != null && bt != typeof(object); bt = bt.BaseType)
            {
                foreach (FieldInfo f in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = null;
                    // A field whose read throws is treated like a null field and skipped.
                    try { v = f.GetValue(stats); } catch { }
                    if (v == null) continue;
                    if (v is Array)
                    {
                        Array arr = (Array)v;
                        // Arrays longer than 16 elements are left out entirely, not cut short.
                        if (arr.Length > 16) continue;
                        var parts = new System.Collections.Generic.List<string>();
                        foreach (object e in arr) parts.Add(Val(e));
                        sb.AppendLine("  " + f.Name + " [" + string.Join(", ", parts.ToArray()) + "]");
                    }
                    else if (v is float || v is int || v is double || v is bool)
                    {
                        sb.AppendLine("  " + f.Name + " = " + Val(v));
                    }
                    else if (v.GetType().Name == "Stat" || v.GetType().Name.EndsWith("Stat"))
                    {
                        // Fields whose type name ends in "Stat" are written through Val. Fields of
                        // any other non-numeric, non-array type are not written at all.
                        sb.AppendLine("  " + f.Name + " = " + Val(v));
                    }
                }
            }
            // Méthodes de calcul des dégâts, appelées pour chaque valeur de leur enum.
            foreach (string m in new[] { "GetDamageResistance", "GetDamageProtection", "GetDamageTypesModifier", "GetDamageAttack" })
            {
                // Only overloads taking a single enum parameter are used. The break after the
                // first match gives at most one line per method name, and no line when nothing
                // matches.
                foreach (MethodInfo mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (mi.Name != m) continue;
                    ParameterInfo[] pi = mi.GetParameters();
                    if (pi.Length != 1 || !pi[0].ParameterType.IsEnum) continue;
                    var parts = new System.Collections.Generic.List<string>();
                    foreach (object val in Enum.GetValues(pi[0].ParameterType))
                    {
                        try
                        {
                            // The method is called once per enum value, giving pairs such as
                            // "Fire=0.5". A value whose call throws is dropped from the list.
                            object r = mi.Invoke(stats, new object[] { val });
                            parts.Add(val + "=" + Val(r));
                        }
                        catch { }
                    }
                    sb.AppendLine("  " + m + " : " + string.Join(", ", parts.ToArray()));
                    break;
                }
            }
        }
    }
}
