/*
 * Gathers the crafting recipes the game knows about and turns each one into a RecipeInfo with a
 * result name, quantity, icon id, station label and readable ingredient labels; every game member
 * is reached by reflection. Collect first resets the shared diagnostic state and rebuilds the
 * category label tables. It then picks the largest collection of Recipe objects, asks the
 * character's recipe knowledge whether each one is learned, and describes the kept ones. Finally
 * it merges variants, sorts the result and writes the log. Describe and the helpers below it read
 * the static tables and the _diag builder, so they depend on Collect having set them up first. The
 * diagnostic text goes to a log file, and only the first Flush in the process writes it.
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
    /// <summary>
    /// "Carnet de recettes". Les recettes connues sont
    /// dans Character.Inventory.RecipeKnowledge, les
    /// définitions dans RecipeManager. Les membres utiles de ces
    /// classes ne sont pas publics : on passe par la réflexion.
    /// </summary>
    internal static class RecipeBook
    {
        // NonPublic obligatoire : ces classes ont des membres internal
        // qui n'existent pas sous Instance seul.
        private const BindingFlags All =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Filled lazily by ItemType and never reset, so the type search runs once per process, as
        /// long as it succeeds.
        /// </summary>
        private static Type _itemType;
        /// <summary>
        /// Set by the first Flush, before the write is attempted; after that Flush returns at once,
        /// so later collections and failed writes never reach the file.
        /// </summary>
        private static bool _logged;
        /// <summary>
        /// The three category tables are replaced on each Collect by BuildTagLabels and read by
        /// TagLabel, which tries them in this order: object reference, then UID string, then any
        /// string the category holds.
        /// </summary>
        private static Dictionary<string, string> _tagByUid;     // UID -> libellé
        private static Dictionary<object, string> _tagByRef;     // référence de catégorie -> libellé
        /// <summary>
        /// When two categories hold the same string, the first category processed keeps it, because
        /// BuildTagLabels never overwrites an existing key.
        /// </summary>
        private static Dictionary<string, string> _tagByStr;     // chaîne contenue -> libellé
        /// <summary>
        /// Reset on each Collect, so the strings of an unrecognised category are logged at most
        /// once per collection.
        /// </summary>
        private static bool _tagDiag;
        private static StringBuilder _lastDiag;

        /// <summary>
        /// Points at the builder of the current collection so Describe and TagLabel can append to
        /// it without receiving it as a parameter; it still refers to the last builder after
        /// Collect returns.
        /// </summary>
        private static StringBuilder _diag;
        /// <summary>
        /// Counts how many recipes without a readable ingredient have been dumped in this
        /// collection; Describe stops dumping at three.
        /// </summary>
        private static int _emptyDumped;

        /// <summary>
        /// Unlike All, this includes Static, so BuildTagLabels finds the category fields whether
        /// they are static or per instance.
        /// </summary>
        private const BindingFlags AllS =
            BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// IngredientLabel returns this for a category ingredient whose label can't be found.
        /// Describe sets Generic when it is present, and the grouping key then uses "?" in place of
        /// the ingredient list.
        /// </summary>
        private const string GenericLabel = "Un ingrédient";

        private static Type ItemType
        {
            // If the lookup yields null, the null is stored again, so the search is repeated on
            // the next access instead of being cached.
            get { return _itemType ?? (_itemType = Rx.FindType("Item")); }
        }

        /// <summary>
        /// Returns null when the manager, the recipe list or the knowledge object is missing, or
        /// when anything throws. Otherwise it returns one entry per distinct name, station and
        /// ingredients, sorted by station and then by name. With <paramref name="includeUnknown"/>,
        /// the recipes not learned come too, with Known false.
        /// </summary>
        public static List<RecipeInfo> Collect(object ch, bool includeUnknown)
        {
            // A fresh builder for each call, also published through _diag so that the nested
            // helpers append to the same log.
            StringBuilder diag = new StringBuilder();
            _diag = diag;
            // These per-collection limits are reset so each collection can log one unmatched
            // category and up to three empty recipes.
            _tagDiag = false;
            _emptyDumped = 0;
            // Must run before the recipe loop: Describe reaches TagLabel through IngredientLabel,
            // and TagLabel reads the tables built here.
            BuildTagLabels(diag);
            List<RecipeInfo> list = new List<RecipeInfo>();
            try
            {
                diag.AppendLine("Recettes - " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                object manager = Rx.GetStatic(Rx.FindType("RecipeManager"), "Instance");
                object recipes = FindRecipes(manager, diag);
                object know = Rx.Get(Rx.Get(ch, "Inventory"), "RecipeKnowledge");
                diag.AppendLine("RecipeManager=" + (manager != null) +
                    " liste_recettes=" + (recipes == null ? "null" : recipes.GetType().Name) +
                    " RecipeKnowledge=" + (know == null ? "null" : know.GetType().Name));
                // A missing piece gives null rather than an empty list, so the caller can tell
                // "couldn't read" apart from "nothing learned"; the log is still flushed.
                if (manager == null || recipes == null || know == null)
                {
                    Flush(diag);
                    return null;
                }

                // A dictionary is walked through its values, so a map keyed by id and a plain list
                // are handled the same way; anything that isn't enumerable ends the call with
                // null.
                IEnumerable all = recipes is IDictionary ? ((IDictionary)recipes).Values : recipes as IEnumerable;
                if (all == null)
                {
                    Flush(diag);
                    return null;
                }
                // These counters only feed the log. total counts non-null recipes, and unknown
                // counts the recipes for which Learned got no answer.
                int total = 0, learned = 0, unknown = 0, dumped = 0;
                foreach (object recipe in all)
                {
                    if (recipe == null)
                    {
                        continue;
                    }
                    total++;
                    bool? isLearned = Learned(know, recipe);
                    // A recipe whose learned status can't be read is dropped in both modes, even
                    // when includeUnknown is set.
                    if (!isLearned.HasValue)
                    {
                        unknown++;
                        continue;
                    }
                    if (!isLearned.Value && !includeUnknown)
                    {
                        continue;
                    }
                    if (isLearned.Value) learned++;
                    // Describe gives null when no result entry resolves to an Item; such recipes
                    // are counted in total but never listed.
                    RecipeInfo info = Describe(recipe);
                    if (info == null)
                    {
                        continue;
                    }
                    info.Known = isLearned.Value;
                    // Only the first three described recipes are logged with a field dump, which
                    // is enough to see where names and quantities are stored.
                    if (dumped < 3)
                    {
                        diag.AppendLine("--- exemple " + (dumped + 1) + " : " + info.Name + " x" + info.Qty +
                            " | " + info.Station + " | " + string.Join(", ", info.Ingredients.ToArray()));
                        diag.AppendLine(Dump(recipe, 0));
                        dumped++;
                    }
                    list.Add(info);
                }
                diag.AppendLine("total=" + total + " apprises=" + learned + " statut_inconnu=" + unknown + " affichées=" + list.Count);
                // Counted before grouping, so each variant of a recipe counts separately here.
                Dictionary<string, int> byStation = new Dictionary<string, int>();
                foreach (RecipeInfo info in list)
                {
                    int c;
                    byStation.TryGetValue(info.Station, out c);
                    byStation[info.Station] = c + 1;
                }
                foreach (KeyValuePair<string, int> kv in byStation)
                {
                    diag.AppendLine("station " + kv.Key + " : " + kv.Value);
                }

                // Regroupe les recettes qui portent le même nom, la même
                // station et les mêmes ingrédients en une seule entrée
                // annonçant la fourchette de quantité. Les variantes dont on
                // ne connaît pas tous les ingrédients sont regroupées entre elles.
                List<RecipeInfo> grouped = new List<RecipeInfo>();
                Dictionary<string, RecipeInfo> byKey = new Dictionary<string, RecipeInfo>();
                foreach (RecipeInfo info in list)
                {
                    // An entry that is never merged ends with QtyMin and QtyMax both equal to its
                    // own Qty.
                    info.QtyMin = info.QtyMax = info.Qty;
                    // Example key: "Potion|Kit d'alchimie|A;B ×2". Ingredient order is part of the
                    // key, so the same ingredients in another order stay separate. Generic
                    // variants use "?", so those with the same name and station merge whatever
                    // their readable ingredients are.
                    string key = info.Name + "|" + info.Station + "|" +
                        (info.Generic ? "?" : string.Join(";", info.Ingredients.ToArray()));
                    RecipeInfo existing;
                    // The first variant found is kept and widened. Quantities 1 then 3 give QtyMin
                    // 1 and QtyMax 3, and Known becomes true if any variant is learned. Generic,
                    // IconId and Ingredients stay as they were on the first variant.
                    if (byKey.TryGetValue(key, out existing))
                    {
                        existing.QtyMin = Math.Min(existing.QtyMin, info.Qty);
                        existing.QtyMax = Math.Max(existing.QtyMax, info.Qty);
                        existing.Known |= info.Known;
                    }
                    else
                    {
                        byKey[key] = info;
                        grouped.Add(info);
                    }
                }
                diag.AppendLine("après regroupement : " + grouped.Count);
                list = grouped;
                // Every station outside the three known ones shares order 3, so those recipes are
                // mixed together by name. The name comparison ignores case and follows the current
                // culture.
                list.Sort(delegate(RecipeInfo a, RecipeInfo b)
                {
                    int c = a.StationOrder.CompareTo(b.StationOrder);
                    return c != 0 ? c : String.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
                });
            }
            catch (Exception ex)
            {
                // Any exception drops the partial list entirely; the caller gets null and the log
                // holds the exception text.
                diag.AppendLine("ERREUR : " + ex);
                list = null;
            }
            // Reached on every path that doesn't return early, but Flush writes only once per
            // process.
            Flush(diag);
            return list;
        }

        /// <summary>
        /// Returns the member value holding the most Recipe elements, taken from the manager's own
        /// members and the static members of Recipe. Names containing "enchant" or "trap" are
        /// skipped. Because the test is strictly greater, the first member found wins a tie, and a
        /// field wins over a property at the same class level. It returns null when nothing holds a
        /// recipe.
        /// </summary>
        private static object FindRecipes(object mgr, StringBuilder diag)
        {
            object best = null;
            int bestCount = 0;
            List<Type> types = new List<Type>();
            if (mgr != null)
            {
                types.Add(mgr.GetType());
            }
            Type recipeType = Rx.FindType("Recipe");
            if (recipeType != null)
            {
                types.Add(recipeType);
            }
            foreach (Type t in types)
            {
                // Instance members can only be read on the manager; for the Recipe type there is
                // no object, so only static members are used there.
                bool inst = mgr != null && t == mgr.GetType();
                diag.AppendLine("Membres de " + t.FullName + " :");
                // Walks up the base classes with DeclaredOnly so that each member is seen once,
                // stopping before object and UnityEngine.Object so engine members are not scanned.
                for (Type c = t; c != null && c != typeof(object) && c != typeof(UnityEngine.Object); c = c.BaseType)
                {
                    foreach (FieldInfo f in c.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
                    {
                        object v = null;
                        // The read is tried before the static/instance test. A read that throws
                        // leaves v null, which counts as zero recipes.
                        try { v = f.GetValue(f.IsStatic || !inst ? null : mgr); }
                        catch { }
                        // Every usable field is logged, even one holding no recipes, so the log
                        // shows the manager's whole layout.
                        if (f.IsStatic || inst)
                        {
                            int n = CountRecipes(v);
                            diag.AppendLine("  champ " + (f.IsStatic ? "static " : "") + f.FieldType.Name + " " + f.Name + " = " + (v == null ? "null" : v.GetType().Name) + (n > 0 ? " (" + n + " recettes)" : ""));
                            // Les champs "enchant"/"trap" contiennent des
                            // définitions d'enchantement et de piège, pas les
                            // recettes de l'inventaire. On les exclut.
                            if (n > bestCount && !f.Name.ToLowerInvariant().Contains("enchant") && !f.Name.ToLowerInvariant().Contains("trap"))
                            {
                                best = v; bestCount = n;
                            }
                        }
                    }
                    foreach (PropertyInfo p in c.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
                    {
                        // Indexers and write-only properties are skipped, since reading them with
                        // no index arguments can't work.
                        if (!p.CanRead || p.GetIndexParameters().Length > 0)
                        {
                            continue;
                        }
                        // Passing true also returns a non-public getter; whether it is static
                        // decides if the manager object is needed.
                        MethodInfo g = p.GetGetMethod(true);
                        if (g == null || (!g.IsStatic && !inst))
                        {
                            continue;
                        }
                        object v = null;
                        try { v = p.GetValue(g.IsStatic ? null : mgr, null); }
                        catch { }
                        // Unlike fields, properties are logged only when they hold at least one
                        // recipe.
                        int n = CountRecipes(v);
                        if (n > 0)
                        {
                            diag.AppendLine("  propriété " + p.PropertyType.Name + " " + p.Name + " (" + n + " recettes)");
                        }
                        if (n > bestCount && !p.Name.ToLowerInvariant().Contains("enchant") && !p.Name.ToLowerInvariant().Contains("trap"))
                        {
                            best = v; bestCount = n;
                        }
                    }
                }
            }
            diag.AppendLine("liste choisie : " + (best == null ? "aucune" : best.GetType().Name + " (" + bestCount + ")"));
            return best;
        }

        // Une collection ne compte que si tous ses éléments sont des
        // recettes : on le vérifie par le type.
        private static bool IsRecipeType(Type t)
        {
            for (; t != null; t = t.BaseType)
            {
                // The match is on the simple name only, so a type named Recipe in any namespace,
                // or any type derived from it, counts.
                if (t.Name == "Recipe")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the number of non-null Recipe elements, or 0 when v is null, a string, not
        /// enumerable, holds any element of another type, or throws while enumerating. For example,
        /// [Recipe, null, Recipe] gives 2 and [Recipe, Item] gives 0. Strings are rejected up front
        /// rather than walked character by character.
        /// </summary>
        private static int CountRecipes(object v)
        {
            if (v == null || v is string)
            {
                return 0;
            }
            IEnumerable coll = v is IDictionary ? ((IDictionary)v).Values : v as IEnumerable;
            if (coll == null)
            {
                return 0;
            }
            int n = 0;
            try
            {
                foreach (object e in coll)
                {
                    if (e == null)
                    {
                        continue;
                    }
                    if (IsRecipeType(e.GetType()))
                    {
                        n++;
                    }
                    else
                    {
                        return 0;
                    }
                }
            }
            catch { return 0; }
            return n;
        }

        /// <summary>
        /// Looks the key up in the LocalizationManager instance's m_generalLocalization dictionary.
        /// It returns null when the key is absent, the dictionary can't be reached or isn't an
        /// IDictionary, the value isn't a string, or anything throws.
        /// </summary>
        private static string Loc(string key)
        {
            try
            {
                IDictionary d = Rx.Get(Rx.GetStatic(Rx.FindType("LocalizationManager"), "Instance"), "m_generalLocalization") as IDictionary;
                if (d != null && d.Contains(key))
                {
                    return d[key] as string;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The candidate names are tried in order, and the first one with a non-null value decides
        /// the result; later names are not tried. A string is returned as is; anything else yields
        /// its m_value when that is a string, and otherwise its ToString().
        /// </summary>
        private static string UidOf(object o)
        {
            if (o == null)
            {
                return null;
            }
            foreach (string f in new string[] { "UID", "m_uid", "m_UID", "Uid" })
            {
                object u = Rx.Get(o, f);
                if (u == null)
                {
                    continue;
                }
                if (u is string)
                {
                    return (string)u;
                }
                object val = Rx.Get(u, "m_value");
                return val is string ? (string)val : u.ToString();
            }
            return null;
        }

        private static void BuildTagLabels(StringBuilder diag)
        {
            // The tables are replaced rather than cleared, so nothing from an earlier collection
            // survives even if this build stops early.
            _tagByUid = new Dictionary<string, string>();
            _tagByRef = new Dictionary<object, string>();
            _tagByStr = new Dictionary<string, string>();
            try
            {
                Type catType = null;
                Type[] types;
                // Searches the assembly that contains Item. If some types fail to load, the ones
                // that loaded are still searched; the failed slots are null, which is why null is
                // checked in the loop.
                try { types = ItemType.Assembly.GetTypes(); }
                catch (ReflectionTypeLoadException le) { types = le.Types; }
                foreach (Type t in types)
                {
                    // The category holder is taken to be the first type that has a field named
                    // m_anyBreadTag.
                    if (t != null && t.GetField("m_anyBreadTag", AllS) != null)
                    {
                        catType = t;
                        break;
                    }
                }
                diag.AppendLine("catégories d'ingrédients : classe " + (catType == null ? "introuvable" : catType.FullName));
                if (catType == null)
                {
                    return;
                }
                List<FieldInfo> cats = new List<FieldInfo>();
                foreach (FieldInfo f in catType.GetFields(AllS))
                {
                    string n = f.Name;
                    // Category fields look like m_any<Name>Tag, plus m_waterTag. The length test
                    // needs at least one character between the 5-letter prefix and the 3-letter
                    // suffix, so a bare "m_anyTag" (8 characters) is not taken.
                    if ((n.StartsWith("m_any") && n.EndsWith("Tag") && n.Length > 8) || n == "m_waterTag")
                    {
                        cats.Add(f);
                    }
                }
                List<object> instances = new List<object>();
                try
                {
                    foreach (UnityEngine.Object u in Resources.FindObjectsOfTypeAll(catType))
                    {
                        instances.Add(u);
                    }
                }
                catch (Exception ei) { diag.AppendLine("  recherche d'instances : " + ei.Message); }
                diag.AppendLine("  instances=" + instances.Count + " champs=" + cats.Count);
                foreach (FieldInfo f in cats)
                {
                    // Strips the prefix and suffix: "m_anyBreadTag" has 13 characters, so
                    // Substring(5, 5) gives "Bread" and the key becomes "CraftingMenu_Any_Bread".
                    string name = f.Name == "m_waterTag" ? "Water" : f.Name.Substring(5, f.Name.Length - 8);
                    string label = Loc("CraftingMenu_Any_" + name);
                    // A category with no localized label is skipped entirely, so its ingredients
                    // later fall back to GenericLabel.
                    if (string.IsNullOrEmpty(label))
                    {
                        continue;
                    }
                    // A static field is read once with a null target; an instance field is read
                    // from each loaded instance found by Resources.FindObjectsOfTypeAll.
                    List<object> values = f.IsStatic ? new List<object>(new object[] { null }) : instances;
                    foreach (object o in values)
                    {
                        object tag = null;
                        try { tag = f.GetValue(o); } catch { }
                        if (tag == null)
                        {
                            continue;
                        }
                        // The reference is the fastest match, while the UID and string keys cover
                        // an ingredient that holds a different object for the same category.
                        _tagByRef[tag] = label;
                        string uid = UidOf(tag);
                        if (!string.IsNullOrEmpty(uid))
                        {
                            _tagByUid[uid] = label;
                        }
                        // On garde aussi chaque chaîne de la catégorie pour
                        // pouvoir la comparer à celles de l'ingrédient.
                        List<string> strs = AllStrings(tag);
                        foreach (string s in strs)
                        {
                            if (!_tagByStr.ContainsKey(s))
                            {
                                _tagByStr[s] = label;
                            }
                        }
                        diag.AppendLine("    chaînes de la catégorie " + name + " : " + string.Join(" | ", strs.ToArray()));
                        diag.AppendLine("  " + name + " -> " + label + " (uid " + (uid ?? "?") + ")");
                        // Only the first instance that gives a non-null tag is recorded for each
                        // category.
                        break;
                    }
                }
            }
            catch (Exception e) { diag.AppendLine("ERREUR catégories : " + e.Message); }
        }

        /// <summary>
        /// Returns the Unity object name, if any, followed by every non-empty string field and
        /// every UID field's m_value string, walking from the most derived class upward. Strings of
        /// 80 characters or more and duplicates are left out. A null object gives an empty list,
        /// and an exception keeps whatever was collected before it.
        /// </summary>
        private static List<string> AllStrings(object o)
        {
            List<string> list = new List<string>();
            if (o == null)
            {
                return list;
            }
            try
            {
                UnityEngine.Object uo = o as UnityEngine.Object;
                if (uo != null && !string.IsNullOrEmpty(uo.name))
                {
                    list.Add(uo.name);
                }
                // Stops before UnityEngine.Object so engine internals are not read; base game
                // classes in between are still walked.
                for (Type c = o.GetType(); c != null && c != typeof(object) && c != typeof(UnityEngine.Object); c = c.BaseType)
                {
                    foreach (FieldInfo f in c.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    {
                        object val = null;
                        try { val = f.GetValue(o); }
                        catch { }
                        if (val == null)
                        {
                            continue;
                        }
                        // Les identifiants sont enveloppés dans un struct UID.
                        // On l'accepte aussi sous forme de chaîne brute.
                        string s = val as string;
                        if (s == null && f.FieldType.Name == "UID")
                        {
                            s = Rx.Get(val, "m_value") as string;
                        }
                        if (!string.IsNullOrEmpty(s) && s.Length < 80 && !list.Contains(s))
                        {
                            list.Add(s);
                        }
                    }
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Maps a category ingredient to its localized label, or null when the ingredient has no
        /// AddedIngredientType or nothing matches the tables. It depends on BuildTagLabels having
        /// run in the same collection.
        /// </summary>
        private static string TagLabel(object ing)
        {
            object t = Rx.Get(ing, "AddedIngredientType");
            if (t == null)
            {
                return null;
            }
            // On teste d'abord l'objet en cache, puis les identifiants UID,
            // puis les chaînes contenues.
            object cached = Rx.Get(t, "m_cachedObj");
            string label;
            if (cached != null && _tagByRef != null && _tagByRef.TryGetValue(cached, out label))
            {
                return label;
            }
            // Uses the UID of the type object itself, falling back to m_selectedUID.m_value.
            // Convert.ToString of a missing value gives an empty string, which the next test
            // rejects.
            string uidField = UidOf(t) ?? Convert.ToString(Rx.Get(Rx.Get(t, "m_selectedUID"), "m_value"));
            if (!string.IsNullOrEmpty(uidField) && _tagByUid != null && _tagByUid.TryGetValue(uidField, out label))
            {
                return label;
            }
            // The cached object's own UID is a separate key from the UID of the object that wraps
            // it, so it is checked as well.
            string uid = UidOf(cached);
            if (!string.IsNullOrEmpty(uid) && _tagByUid != null && _tagByUid.TryGetValue(uid, out label))
            {
                return label;
            }
            // The cached object's strings come first and the type object's strings are appended
            // without duplicates, so a match on the cached object is preferred.
            if (_tagByStr != null)
            {
                List<string> strs = AllStrings(cached);
                foreach (string s in AllStrings(t))
                {
                    if (!strs.Contains(s))
                    {
                        strs.Add(s);
                    }
                }
                foreach (string s in strs)
                {
                    if (_tagByStr.TryGetValue(s, out label))
                    {
                        return label;
                    }
                }
                // Only the first ingredient that fails to match in a collection has its strings
                // logged, which keeps the log short.
                if (!_tagDiag)
                {
                    _tagDiag = true;
                    if (_diag != null)
                    {
                        _diag.AppendLine("catégorie non reconnue ; chaînes de l'ingrédient : " + string.Join(" | ", strs.ToArray()));
                    }
                }
            }
            return null;
        }

        // IsRecipeLearned est essayé avec la recette elle-même, puis avec
        // son UID en chaîne, puis avec son RecipeID.
        private static bool? Learned(object know, object recipe)
        {
            // A result that isn't a bool, at any step, moves on to the next form of the argument.
            // Only an exception or three answers that aren't bools give null.
            try
            {
                object r = Rx.Call(know, "IsRecipeLearned", recipe);
                if (r is bool)
                {
                    return (bool)r;
                }
                object uid = Rx.Get(recipe, "UID");
                // A missing UID gives an empty string here, so this form is skipped.
                string s = Convert.ToString(uid);
                if (!string.IsNullOrEmpty(s))
                {
                    r = Rx.Call(know, "IsRecipeLearned", s);
                    if (r is bool)
                    {
                        return (bool)r;
                    }
                }
                object id = Rx.Get(recipe, "RecipeID");
                if (id != null)
                {
                    r = Rx.Call(know, "IsRecipeLearned", id);
                    if (r is bool)
                    {
                        return (bool)r;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns null when no entry of Results or m_results resolves to an Item. Otherwise only
        /// the first such entry supplies the name, icon and quantity, and QtyOf results of 0 or
        /// below are raised to 1.
        /// </summary>
        private static RecipeInfo Describe(object recipe)
        {
            RecipeInfo info = new RecipeInfo();
            object results = Rx.Get(recipe, "Results") ?? Rx.Get(recipe, "m_results");
            object result = null;
            IEnumerable rc = results as IEnumerable;
            if (rc != null && !(results is string))
            {
                foreach (object r in rc)
                {
                    result = ItemOf(r);
                    if (result != null)
                    {
                        info.Qty = Math.Max(1, QtyOf(r));
                        break;
                    }
                }
            }
            if (result == null)
            {
                return null;
            }
            // When Name is empty, the lower-case "name" member is used instead.
            info.Name = Convert.ToString(Rx.Get(result, "Name"));
            if (string.IsNullOrEmpty(info.Name))
            {
                info.Name = Convert.ToString(Rx.Get(result, "name"));
            }
            object id = Rx.Get(result, "ItemID");
            // IconId stays 0 when ItemID is missing or isn't an int.
            info.IconId = id is int ? (int)id : 0;

            // L'ingrédient peut être un item précis (AddedIngredient) ou une
            // catégorie ("n'importe quel pain"). Faute de nom de catégorie,
            // on retombe sur "Un ingrédient" plutôt que de perdre la ligne.
            object ings = Rx.Get(recipe, "Ingredients") ?? Rx.Get(recipe, "m_ingredients");
            // order keeps the first appearance of each label and count tallies repeats. For
            // example, [Water, Water, Salt] becomes "Water ×2" and "Salt".
            List<string> order = new List<string>();
            Dictionary<string, int> count = new Dictionary<string, int>();
            IEnumerable ic = ings as IEnumerable;
            if (ic != null && !(ings is string))
            {
                foreach (object ing in ic)
                {
                    string label = IngredientLabel(ing);
                    if (string.IsNullOrEmpty(label))
                    {
                        continue;
                    }
                    if (!count.ContainsKey(label))
                    {
                        count[label] = 0;
                        order.Add(label);
                    }
                    count[label]++;
                }
            }
            // Des ingrédients qu'on n'a pas pu nommer rendent la recette
            // "générique".
            info.Generic = count.ContainsKey(GenericLabel);
            foreach (string o in order)
            {
                info.Ingredients.Add(count[o] <= 1 ? o : (o + " ×" + count[o]));
            }
            // At most three recipes per collection are logged when no ingredient could be named,
            // each with a dump of its first two ingredients or the type of the ingredient value.
            if (info.Ingredients.Count == 0 && _diag != null && _emptyDumped < 3)
            {
                _emptyDumped++;
                _diag.AppendLine("--- recette sans ingrédient lisible : " + info.Name);
                if (ic != null && !(ings is string))
                {
                    int n = 0;
                    foreach (object ing in ic)
                    {
                        // Stops after two ingredients: n is 0 and then 1 for the two dumped, and
                        // the third test sees 2.
                        if (n++ >= 2) break;
                        _diag.Append(Dump(ing, 0));
                    }
                }
                else
                {
                    _diag.AppendLine("  ingrédients = " + (ings == null ? "null" : ings.GetType().FullName));
                }
            }

            // The station name comes from converting CraftingStationType to a string.
            string st = Convert.ToString(Rx.Get(recipe, "CraftingStationType"));
            switch (st)
            {
                case "Alchemy":
                    info.Station = "Kit d'alchimie";
                    info.StationOrder = 0;
                    break;
                case "Cooking":
                    info.Station = "Marmite (chaudron)";
                    info.StationOrder = 1;
                    break;
                case "Survival":
                    info.Station = "À la main";
                    info.StationOrder = 2;
                    break;
                default:
                    // An unlisted station is shown under its raw name. An empty one is labelled "À
                    // la main" but keeps order 3, so it sorts after the Survival recipes with the
                    // same label, while still sharing their grouping key.
                    info.Station = string.IsNullOrEmpty(st) ? "À la main" : st;
                    info.StationOrder = 3;
                    break;
            }
            return info;
        }

        /// <summary>
        /// Tries three sources in turn: AddedIngredient when it is an Item, any Item that ItemOf
        /// finds inside the ingredient, and then the category label through TagLabel, falling back
        /// to GenericLabel. It returns null when none applies, and Describe then drops the
        /// ingredient.
        /// </summary>
        private static string IngredientLabel(object ing)
        {
            if (ing == null)
            {
                return null;
            }
            // Si l'ingrédient est un item précis, AddedIngredient fournit le
            // nom directement.
            object it = Rx.Get(ing, "AddedIngredient");
            // When ItemType can't be resolved, this test and ItemOf both fail, but the category
            // path still works.
            if (it != null && ItemType != null && ItemType.IsInstanceOfType(it))
            {
                string name = Convert.ToString(Rx.Get(it, "Name"));
                return string.IsNullOrEmpty(name) ? Convert.ToString(Rx.Get(it, "name")) : name;
            }
            it = ItemOf(ing);
            if (it != null)
            {
                string name = Convert.ToString(Rx.Get(it, "Name"));
                return string.IsNullOrEmpty(name) ? Convert.ToString(Rx.Get(it, "name")) : name;
            }
            // Une catégorie ("n'importe quel pain") : on retrouve le nom
            // affiché en jeu à partir de l'identifiant de la catégorie.
            if (Rx.Get(ing, "AddedIngredientType") != null)
            {
                string cat = TagLabel(ing);
                return string.IsNullOrEmpty(cat) ? GenericLabel : cat;
            }
            return null;
        }

        /// <summary>
        /// Returns o itself when it is an Item. Otherwise it returns the first Item-valued field,
        /// then property, at each class level from the most derived upward. It returns null when
        /// nothing matches or when the Item type can't be found.
        /// </summary>
        private static object ItemOf(object o)
        {
            if (o == null)
            {
                return null;
            }
            Type it = ItemType;
            if (it == null)
            {
                return null;
            }
            if (it.IsInstanceOfType(o))
            {
                return o;
            }
            // Les noms de champ ne sont pas garantis : on cherche un champ ou
            // une propriété dont le type (ou un parent) est Item.
            for (Type t = o.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    object val = null;
                    try { val = f.GetValue(o); }
                    catch { }
                    if (val != null && it.IsInstanceOfType(val))
                    {
                        return val;
                    }
                }
                // At each level, properties are checked after fields; getters that throw are
                // skipped.
                foreach (PropertyInfo p in t.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (!p.CanRead || p.GetIndexParameters().Length > 0)
                    {
                        continue;
                    }
                    object val = null;
                    try { val = p.GetValue(o, null); }
                    catch { }
                    if (val != null && it.IsInstanceOfType(val))
                    {
                        return val;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first int field, then int property, whose lower-case name contains
        /// "quantity", "qty" or "amount", searching from the most derived class upward, and 1 when
        /// none is found. o must not be null; Describe only passes entries that ItemOf resolved.
        /// </summary>
        private static int QtyOf(object o)
        {
            for (Type t = o.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    string n = f.Name.ToLowerInvariant();
                    if ((n.Contains("quantity") || n.Contains("qty") || n.Contains("amount")) && f.FieldType == typeof(int))
                    {
                        // A read that fails doesn't end the search; later matching members are
                        // still tried.
                        try { return (int)f.GetValue(o); }
                        catch { }
                    }
                }
                foreach (PropertyInfo p in t.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    string n = p.Name.ToLowerInvariant();
                    if ((n.Contains("quantity") || n.Contains("qty") || n.Contains("amount")) && p.PropertyType == typeof(int) && p.CanRead)
                    {
                        try { return (int)p.GetValue(o, null); }
                        catch { }
                    }
                }
            }
            return 1;
        }

        // Nom d'un item, d'une catégorie ou de tout objet approchant. Les
        // objets qui ne sont pas des UnityEngine.Object gardent leur chaîne
        // en champ privé, d'où la recherche des champs par leur type avant
        // d'abandonner.
        private static string StringOf(object o, int depth)
        {
            // A null object has no string at any depth.
            if (o == null)
            {
                return null;
            }
            UnityEngine.Object uo = o as UnityEngine.Object;
            if (uo != null && !string.IsNullOrEmpty(uo.name))
            {
                // For a named Unity object, a string member is preferred and the object name is
                // the fallback.
                return MemberString(o) ?? uo.name;
            }
            string direct = MemberString(o);
            // With depth starting at 0, nested objects are followed down to depth 2, where only
            // MemberString is tried, so at most three levels are read.
            if (direct != null || depth >= 2)
            {
                return direct;
            }
            for (Type c = o.GetType(); c != null && c != typeof(object); c = c.BaseType)
            {
                foreach (FieldInfo f in c.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    // Primitives, enums and strings are skipped here because MemberString has
                    // already handled the strings; collections are also skipped below.
                    if (f.FieldType.IsPrimitive || f.FieldType.IsEnum || f.FieldType == typeof(string))
                    {
                        continue;
                    }
                    object v = null;
                    try { v = f.GetValue(o); }
                    catch { }
                    if (v == null || v is IEnumerable)
                    {
                        continue;
                    }
                    string s = StringOf(v, depth + 1);
                    if (!string.IsNullOrEmpty(s))
                    {
                        return s;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first non-empty string member whose name contains "name", and otherwise the
        /// first non-empty string seen. Fields come before properties at each level, from the most
        /// derived class upward. For example, {id="a1", displayName="Sword"} gives "Sword". o must
        /// not be null.
        /// </summary>
        private static string MemberString(object o)
        {
            string first = null;
            for (Type c = o.GetType(); c != null && c != typeof(object); c = c.BaseType)
            {
                foreach (FieldInfo f in c.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (f.FieldType != typeof(string))
                    {
                        continue;
                    }
                    string v = null;
                    try { v = (string)f.GetValue(o); }
                    catch { }
                    if (string.IsNullOrEmpty(v))
                    {
                        continue;
                    }
                    if (f.Name.ToLowerInvariant().Contains("name")) return v;
                    if (first == null) first = v;
                }
                foreach (PropertyInfo p in c.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (p.PropertyType != typeof(string) || !p.CanRead || p.GetIndexParameters().Length > 0)
                    {
                        continue;
                    }
                    string v = null;
                    try { v = (string)p.GetValue(o, null); }
                    catch { }
                    if (string.IsNullOrEmpty(v))
                    {
                        continue;
                    }
                    if (p.Name.ToLowerInvariant().Contains("name")) return v;
                    if (first == null) first = v;
                }
            }
            return first;
        }

        /// <summary>
        /// Produces one line per field, indented by 2 + 2×depth spaces. It recurses into
        /// non-collection game objects that have no namespace down to depth 2, and lists at most
        /// the first two elements of a collection, only at depth 0. An exception adds an error line
        /// instead of ending the log.
        /// </summary>
        private static string Dump(object o, int depth)
        {
            StringBuilder sb = new StringBuilder();
            string ind = new string(' ', depth * 2 + 2);
            try
            {
                sb.AppendLine(ind + "[" + o.GetType().FullName + "]");
                for (Type c = o.GetType(); c != null && c != typeof(object); c = c.BaseType)
                {
                    foreach (FieldInfo f in c.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    {
                        object v = null;
                        try { v = f.GetValue(o); }
                        catch { }
                        string show = v == null ? "null" : (v is string || v.GetType().IsPrimitive || v.GetType().IsEnum ? v.ToString() : v.GetType().Name);
                        sb.AppendLine(ind + f.FieldType.Name + " " + f.Name + " = " + show);
                        // Descend dans les objets du jeu sans espace de noms
                        // (recette, ingrédient) pour trouver où est caché le nom.
                        if (v != null && depth < 2 && !(v is string)
                            && !(v is IEnumerable) && !v.GetType().IsPrimitive && !v.GetType().IsEnum
                            && !(v is UnityEngine.Object) && v.GetType().Namespace == null)
                        {
                            sb.Append(Dump(v, depth + 1));
                        }
                        IEnumerable seq = v as IEnumerable;
                        if (seq != null && !(v is string) && depth < 1)
                        {
                            int n = 0;
                            foreach (object e in seq)
                            {
                                // A null element stops the listing rather than being skipped.
                                if (e == null) break;
                                if (n++ >= 2) break;
                                sb.Append(Dump(e, depth + 1));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                sb.AppendLine(ind + "ERREUR dump : " + e.Message);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Overwrites recettes.log in the OutwardJournal folder under the BepInEx config path, in
        /// UTF-8, creating the folder if needed. Write errors are ignored, and because _logged is
        /// already set, the write is not tried again.
        /// </summary>
        private static void Flush(StringBuilder diag)
        {
            if (_logged)
            {
                return;
            }
            _logged = true;
            try
            {
                string dir = Path.Combine(Paths.ConfigPath, "OutwardJournal");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "recettes.log"), diag.ToString(), Encoding.UTF8);
            }
            catch { }
        }
    }
}
