/*
 * Lets the rest of the mod read, write and call game members by name through reflection, and
 * builds journal helpers on top of that: the local character, whether the game's journal menu is
 * open, the day, the hour, the place and an input lock. Each helper finds a type with FindType,
 * gets a static singleton or value with GetStatic, then reaches instance members with Get, Call or
 * Set. Those accessors return null or do nothing when given null, and log failures at debug level
 * instead of throwing, so the helpers chain them without null checks and end on a fallback value.
 * IsJournalOpen caches its type lookup in two static fields. RecipeInfo only holds recipe data
 * with default values.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace OutwardJournal
{
    /// <summary>
    /// Couche de lecture/écriture de l'univers réflexif du jeu.
    /// Toutes les lectures passent par ici pour rester tolérantes aux
    /// changements de noms d'une version du jeu à l'autre.
    /// </summary>
    internal static class Rx
    {
        /// <summary>
        /// DeclaredOnly makes GetProperty and GetField see only members declared on that exact
        /// type, which is why Read, Invoke and Set climb BaseType themselves; climbing this way
        /// also reaches private members of base classes.
        /// </summary>
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic
            | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

        /// <summary>Recherche un type par son nom simple dans tous les assemblys.</summary>
        public static Type FindType(string name)
        {
            // Assembly.GetType needs the namespace-qualified name, so a bare name only finds types
            // in the global namespace; the first assembly in load order that has it wins.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    // An assembly that throws here is skipped so the remaining assemblies are
                    // still searched.
                    Type t = asm.GetType(name, false);
                    if (t != null) return t;
                }
                catch
                {
                }
            }
            // Null is passed straight on: GetStatic, CallStatic and the helpers all accept a null
            // type.
            return null;
        }

        public static object Get(object o, string name)
        {
            return o == null ? null : Read(o.GetType(), o, name);
        }

        public static object GetStatic(Type t, string name)
        {
            return t == null ? null : Read(t, null, name);
        }

        /// <summary>
        /// At each level, from the runtime type upward, a readable non-indexed property beats a
        /// field of the same name; a field on a derived level beats a property on a base level; o
        /// is null for statics.
        /// </summary>
        private static object Read(Type t, object o, string name)
        {
            try
            {
                for (Type cur = t; cur != null; cur = cur.BaseType)
                {
                    PropertyInfo pi = cur.GetProperty(name, All);
                    // Indexers are skipped because GetValue with no index arguments would throw.
                    if (pi != null && pi.CanRead && pi.GetIndexParameters().Length == 0)
                        return pi.GetValue(o, null);

                    FieldInfo fi = cur.GetField(name, All);
                    if (fi != null) return fi.GetValue(o);
                }
            }
            catch (Exception ex)
            {
                // A throwing getter ends up here too, so a null result can mean a missing member,
                // a failed read or a real null value.
                Plugin.Log.LogDebug("Rx.Get(" + name + ") : " + ex.Message);
            }
            return null;
        }

        public static object Call(object o, string name, params object[] args)
        {
            return o == null ? null : Invoke(o.GetType(), o, name, args);
        }

        /// <summary>
        /// Picks the first method, most derived level first, whose name and parameter count match
        /// and whose non-null arguments are instances of the parameter types; nothing is converted,
        /// so a boxed int matches an int parameter but not a float one.
        /// </summary>
        private static object Invoke(Type t, object o, string name, object[] args)
        {
            try
            {
                for (Type cur = t; cur != null; cur = cur.BaseType)
                {
                    foreach (MethodInfo m in cur.GetMethods(All))
                    {
                        if (m.Name != name) continue;
                        ParameterInfo[] ps = m.GetParameters();
                        // Optional parameters are not filled with their defaults, so every
                        // argument must be passed explicitly.
                        if (ps.Length != args.Length) continue;

                        bool match = true;
                        for (int i = 0; i < ps.Length; i++)
                        {
                            // A null argument only fits a reference-type parameter.
                            if (args[i] == null)
                            {
                                if (ps[i].ParameterType.IsValueType) match = false;
                                continue;
                            }
                            if (!ps[i].ParameterType.IsInstanceOfType(args[i])) match = false;
                        }
                        if (!match) continue;

                        // Static methods get a null target, which lets CallStatic reuse this loop;
                        // a void method yields null.
                        return m.Invoke(m.IsStatic ? null : o, args);
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Rx.Call(" + name + ") : " + ex.Message);
            }
            return null;
        }

        /// <summary>Le personnage du joueur principal (split-screen : le premier).</summary>
        public static object GetLocalCharacter()
        {
            try
            {
                // A missing CharacterManager type or Instance gives null at each step, so this
                // returns null without reaching the catch.
                object cm = GetStatic(FindType("CharacterManager"), "Instance");
                return Call(cm, "GetFirstLocalCharacter");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Journal : personnage introuvable : " + ex.Message);
                return null;
            }
        }

        // Le jeu a deja un menu Journal (QuestLogDisplay). On s'en sert pour
        // savoir s'il est ouvert.
        private static Type _questLogType;
        /// <summary>
        /// Set before the lookup, so a missing QuestLogDisplay is searched for and warned about
        /// once; _questLogType then stays null and every call returns false.
        /// </summary>
        private static bool _questLogSearched;

        /// <summary>Vrai si le menu Journal du jeu est affiche a l'ecran.</summary>
        public static bool IsJournalOpen()
        {
            try
            {
                if (!_questLogSearched)
                {
                    _questLogSearched = true;
                    _questLogType = FindType("QuestLogDisplay");
                    if (_questLogType == null)
                        Plugin.Log.LogWarning("Journal : menu Journal du jeu introuvable (QuestLogDisplay).");
                }
                if (_questLogType == null) return false;

                // FindObjectsOfTypeAll also returns inactive objects, so only IsDisplayed decides;
                // one displayed instance is enough.
                UnityEngine.Object[] found = Resources.FindObjectsOfTypeAll(_questLogType);
                foreach (UnityEngine.Object q in found)
                {
                    object d = Get(q, "IsDisplayed");
                    // A missing or non-bool IsDisplayed counts as closed.
                    if (d is bool && (bool)d) return true;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("IsJournalOpen : " + ex.Message);
            }
            return false;
        }

        /// <summary>Jour en cours dans le monde (minuit = debut d'un jour).</summary>
        public static int GetGameDay()
        {
            try
            {
                object gt = GetStatic(FindType("EnvironmentConditions"), "GameTime");
                // GameTime counts hours, so day = floor(hours / 24) + 1: 0 to 23.99 is day 1 and
                // 50.5 gives floor(2.10) + 1 = 3. The 0 returned on failure is below every day
                // this gives for a non-negative time.
                if (gt is double) return (int)Math.Floor((double)gt / 24.0) + 1;
                if (gt is float) return (int)Math.Floor((float)gt / 24.0) + 1;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("GetGameDay : " + ex.Message);
            }
            return 0;
        }

        /// <summary>
        /// Diagnostic text only; a missing value shows as nothing after its "=" because null
        /// concatenates as an empty string.
        /// </summary>
        public static string DescribeTime()
        {
            try
            {
                Type t = FindType("EnvironmentConditions");
                object inst = GetStatic(t, "Instance");
                return "GameTime=" + GetStatic(t, "GameTime")
                     + ", TimeOfDay=" + Get(inst, "TimeOfDay")
                     + ", Date=" + Get(inst, "Date")
                     + ", Saison=" + Get(inst, "CurrentSeason");
            }
            catch (Exception ex)
            {
                return "erreur " + ex.Message;
            }
        }

        /// <summary>Heure du jour sous la forme « 14h30 », pour les marqueurs du journal.</summary>
        public static string GetGameTime()
        {
            try
            {
                object inst = GetStatic(FindType("EnvironmentConditions"), "Instance");
                object tod = Get(inst, "TimeOfDay");
                if (tod is float)
                {
                    float t = (float)tod;
                    // The cast binds before %, and minutes are truncated: 14.5 gives 14h30, 25.25
                    // gives 01h15 and 14.999 gives 14h59. A TimeOfDay that is not a float gives
                    // "".
                    int h = (int)t % 24;
                    int m = (int)((t - Mathf.Floor(t)) * 60f);
                    return string.Format("{0:00}h{1:00}", h, m);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("GetGameTime : " + ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Nom de la zone ou se trouve le personnage : lieu, donjon ou village.
        /// A defaut, le nom de la scene active.
        /// </summary>
        public static string GetPlaceName()
        {
            try
            {
                // The area's GetName() is tried first, then a Name member, then the active scene
                // name; "" only if the scene lookup itself throws.
                object am = GetStatic(FindType("AreaManager"), "Instance");
                object area = Get(am, "CurrentArea");
                if (area != null)
                {
                    string name = Call(area, "GetName") as string;
                    if (!string.IsNullOrEmpty(name)) return name;

                    name = Get(area, "Name") as string;
                    if (!string.IsNullOrEmpty(name)) return name;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("GetPlaceName : " + ex.Message);
            }
            try
            {
                return UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Bloque ou debloque les commandes du personnage pendant que le
        /// journal est ouvert.
        /// </summary>
        public static void LockGameInput(object character, bool locked)
        {
            if (character == null) return;
            try
            {
                // Falls back to player 0 when OwnerPlayerSys or PlayerID is missing or not an int.
                int playerId = 0;
                object sys = Get(character, "OwnerPlayerSys");
                object id = Get(sys, "PlayerID");
                if (id is int) playerId = (int)id;

                // Commandes du personnage : mouvement, camera, actions et menus.
                Type ct = FindType("ControlsInput");
                foreach (string sw in InputSwitches)
                {
                    // Passes !locked, so locking calls each switch with (playerId, false) and
                    // unlocking with true; a missing ControlsInput type makes each call return at
                    // once.
                    CallStatic(ct, sw, playerId, !locked);
                }

                // The two flags are written as well; Set silently skips a member that does not
                // exist, so either may have no effect.
                object cc = Get(character, "CharacterControl");
                Set(cc, "InputLocked", locked);
                Set(character, "BlockInput", locked);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Journal : LockGameInput : " + ex.Message);
            }
        }

        // Les commandes coupees pendant que le journal est ouvert :
        // menus, actions, raccourcis.
        private static readonly string[] InputSwitches = new string[]
        {
            "SetMovementActive", "SetCameraActive", "SetActionActive",
            "SetQuickSlotActive", "SetDeployActive", "SetMenuActive"
        };

        public static void CallStatic(Type t, string name, params object[] args)
        {
            if (t == null) return;
            // The invoked method's return value is dropped.
            Invoke(t, null, name, args);
        }

        /// <summary>Ecrit une propriete ou un champ, meme internal.</summary>
        public static void Set(object o, string name, object value)
        {
            // At each level the first writable property or any field gets the value and the walk
            // stops; a read-only property falls through to a same-named field on that level.
            if (o == null) return;
            try
            {
                for (Type cur = o.GetType(); cur != null; cur = cur.BaseType)
                {
                    PropertyInfo pi = cur.GetProperty(name, All);
                    if (pi != null && pi.CanWrite)
                    {
                        pi.SetValue(o, value, null);
                        return;
                    }

                    FieldInfo fi = cur.GetField(name, All);
                    if (fi != null)
                    {
                        // A value whose type does not fit the member throws, which is caught and
                        // logged below.
                        fi.SetValue(o, value);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Rx.Set(" + name + ") : " + ex.Message);
            }
        }

        /// <summary>Liste les proprietes d'un type, utile pour suivre les changements de version.</summary>
        public static void DumpMembers(string typeName)
        {
            try
            {
                Type t = FindType(typeName);
                if (t == null)
                {
                    Plugin.Log.LogInfo("[Dump] " + typeName + " : type introuvable");
                    return;
                }
                var sb = new System.Text.StringBuilder();
                // With DeclaredOnly set, only members declared on the type itself are listed, not
                // inherited ones; property accessors also show up among the methods.
                const BindingFlags F = BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Instance | BindingFlags.Static
                    | BindingFlags.DeclaredOnly | BindingFlags.FlattenHierarchy;
                foreach (PropertyInfo p in t.GetProperties(F))
                    sb.Append(p.Name).Append(", ");
                foreach (FieldInfo f in t.GetFields(F))
                    sb.Append(f.Name).Append(", ");
                foreach (MethodInfo m in t.GetMethods(F))
                    sb.Append(m.Name).Append("(), ");
                // The whole member list goes out as a single info line.
                Plugin.Log.LogInfo("[Dump] " + typeName + " : " + sb);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("DumpMembers : " + ex.Message);
            }
        }
    }

    // ------------------------------------------------------------------
    //  Donnees d'une recette
    // ------------------------------------------------------------------
    internal class RecipeInfo
    {
        /// <summary>
        /// Name, Station and Ingredients start non-null, so readers can use them without null
        /// checks.
        /// </summary>
        public string Name = "";
        /// <summary>
        /// All three quantities default to 1; nothing in this class keeps QtyMin &lt;= Qty &lt;=
        /// QtyMax.
        /// </summary>
        public int Qty = 1, QtyMin = 1, QtyMax = 1;
        public int StationOrder = 3;
        public bool Generic;
        public bool Known;
        public List<string> Ingredients = new List<string>();
        public string Station = "";
        public int IconId;
    }
}
