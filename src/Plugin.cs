using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OutwardJournal
{
    /// <summary>
    /// Journal d'Aventure. Ajoute un carnet au menu Journal du jeu ; le
    /// Journal d'aventurier de l'inventaire (ou le raccourci) ouvre ce menu
    /// et le carnet qui s'y trouve.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "outwardjournal.adventurer";
        public const string NAME = "Journal d'Aventure";
        public const string VERSION = "0.21.3";

        internal static BepInEx.Logging.ManualLogSource Log;
        internal static ConfigEntry<KeyCode> Hotkey;
        internal static ConfigEntry<KeyCode> CampKey;
        internal static ConfigEntry<bool> CampAsk;

        private readonly List<NotebookView> _views = new List<NotebookView>();
        private readonly HashSet<int> _known = new HashSet<int>();
        private float _nextPoll;
        private bool _warnedType;

        internal const int ItemId = 9810001;
        internal static Plugin Instance;

        // --- transport de l'objet au joueur ---
        private float _nextGive;
        private string _giveChar;          // UID du perso dont le coffre a été vérifié
        private float _giveSince;          // depuis quand on sait qu'il charge
        private bool _givePending;         // on a vu le coffre sans l'objet à cette partie
        private int _giveTries;            // nombre d'essais de don pour ce perso

        // --- repli : l'objet disparu de quelque part... ---
        private int _missingPolls;       // sondages successifs avec cet objet absent
        private float _carriedSince = -1f; // depuis quand l'objet est dans l'inventaire
        private string _lastDiag = "";   // dernier relevé (pour écrire le log seulement s'il change)

        internal void Awake()
        {
            Log = Logger;
            Instance = this;
            Hotkey = Config.Bind("Raccourci", "Touche", KeyCode.K,
                "Touche qui ouvre et ferme le carnet (il faut avoir le Journal d'aventurier sur soi). Se change aussi dans le carnet, avec le bouton « Touche ».");
            CampAsk = Config.Bind("Feu de camp", "Question", true,
                "Quand tu déploies un feu de camp, le jeu te demande si tu veux consigner ton voyage dans le carnet.");
            CampKey = Config.Bind("Feu de camp", "Touche", KeyCode.Y,
                "Touche qui répond « oui » à la question du feu de camp (ouvre le carnet sur une nouvelle entrée).");
            try { Campfire.Install(); } catch (Exception ex) { Log.LogWarning("Journal : feu de camp impossible : " + ex.Message); }
            try { ItemHook.Install(); } catch (Exception ex) { Log.LogWarning("Journal : lien avec l'objet impossible : " + ex.Message); }
            try { KillLog.Install(); } catch (Exception ex) { Log.LogWarning("Journal : suivi des combats impossible : " + ex.Message); }
            Log.LogMessage("Journal d'Aventure " + VERSION + " chargé. Utilise le Journal d'aventurier de ton inventaire pour ouvrir le carnet.");
        }
        internal void Update()
        {
            // Polling every half second keeps the scene scans in Inject off the per-frame path. A
            // journal menu that appears is picked up within about 0.5 s.
            if (Time.unscaledTime >= _nextPoll)
            {
                _nextPoll = Time.unscaledTime + 0.5f;
                Inject();
                // Views whose menu was destroyed are dropped here, so every later loop only skips
                // dead views and never has to prune them.
                _views.RemoveAll(v => !v.Alive);
            }
            try { HandleHotkey(); }
            catch (Exception ex) { Log.LogWarning("Journal : raccourci : " + ex.Message); }
            try { HandlePlacementKeys(); }
            catch (Exception ex) { Log.LogWarning("Journal : placement : " + ex.Message); }
            // Giving the item is checked every 3 s. The waits in TryGiveItem count in these polls,
            // so 3 missing polls is about 9 s.
            if (Time.unscaledTime >= _nextGive)
            {
                _nextGive = Time.unscaledTime + 3f;
                try { TryGiveItem(); }
                catch (Exception ex) { Log.LogWarning("Journal : don de l'objet : " + ex.Message); }
            }
            Campfire.Tick();
            AutoEntries.Tick();
            LocDump.Tick();
            StatsLog.Tick();
            foreach (var v in _views)
            {
                try { v.Tick(); }
                catch (Exception ex) { Log.LogError("Journal : Tick : " + ex); }
            }
        }

        /// <summary>Raccourci clavier (K par défaut) : ferme le carnet s'il
        /// est ouvert, sinon l'ouvre si le joueur porte son journal.</summary>
        private void HandleHotkey()
        {
            if (Hotkey == null || !Input.GetKeyDown(Hotkey.Value)) return;
            // Une vue qui bloque le raccourci : on ne touche pas au carnet.
            foreach (var vv in _views)
                if (vv.Alive && vv.BlocksHotkey) return;
            // Closing comes before the inventory check, so the key still closes an open notebook
            // after the journal has left the inventory.
            foreach (var v in _views)
                if (v.Alive && v.IsOpen) { v.CloseFromHotkey(); return; }
            object ch = Rx.GetLocalCharacter();
            if (ch == null) return;
            // A missing or non-int result counts as 0, which reads as "not carried".
            int n = Rx.Call(Rx.Get(ch, "Inventory"), "ItemCount", ItemId) is int c ? c : 0;
            if (n <= 0) { Notify(ch, "Tu n'as pas ton journal sur toi."); return; }
            Log.LogInfo("[Diag] raccourci : ouverture du carnet.");
            OnItemUsed(ch);
        }
        // --- registre d'ennemis : le carnet ouvert enregistre directement
        // les combats, sinon on passe par la sauvegarde. ---

        internal void RecordKills(string id, List<KillInfo> kills, string when)
        {
            // An open notebook holds its own copy of the data. Applying the kills to it, instead
            // of the file, keeps a later save of that view from overwriting them.
            foreach (var v in _views)
                if (v.Alive && v.IsOpenFor(id)) { v.ApplyCombat(kills, when); return; }
            var data = Store.Load(id);
            // When automatic entries are turned off, kills recorded while the notebook is closed
            // are dropped.
            if (data.AutoOff) return;
            Bestiary.MigrateOld(data);
            Bestiary.Apply(data, kills, when);
            Store.Save(id, data);
        }

        internal bool AutoEntriesEnabled(string id)
        {
            // While a notebook is open, its current toggle takes priority over the saved value.
            foreach (var v in _views) if (v.Alive && v.IsOpenFor(id)) return v.AutoOn;
            return !Store.Load(id).AutoOff;
        }

        internal static void NotifyPlayer(object ch, string msg) => Notify(ch, msg);

        internal void OnApplicationQuit()
        {
            foreach (var v in _views)
                try { v.SaveIfDirty(); } catch { }
        }

        internal IEnumerable<NotebookView> ViewsForCamp() => _views;   // pour le feu de camp

        /// <summary>
        /// This always targets the local character, even when the camp prompt came from elsewhere.
        /// </summary>
        internal void OpenNewEntry() => OnItemUsed(Rx.GetLocalCharacter(), newEntry: true);

        internal void OnItemUsed(object character, bool newEntry = false)
        {
            // Le carnet du joueur local, sinon le premier disponible.
            NotebookView view = null;
            object ui = character == null ? null : Rx.Get(character, "CharacterUI");
            foreach (var v in _views)
            {
                if (!v.Alive) continue;
                // The first live view is kept as a fallback, and a view bound to this character's
                // UI replaces it.
                if (view == null) view = v;             // sinon : le premier disponible
                if (ui != null && v.CharacterUI == ui) { view = v; break; }
            }
            if (view == null) { Log.LogWarning("Journal : aucun menu Journal disponible (" + _views.Count + " vue(s)).");
                return; }
            // When no character was given, the chosen view's UI is used instead.
            object chUi = view.CharacterUI ?? ui;
            if (chUi == null) { Log.LogWarning("Journal : interface du joueur introuvable."); return; }

            // On affiche le menu Journal DU JEU (le même que dans les menus),
            // pas un écran à nous. Notre carnet s'y intègre quand il est monté.
            Type menuType = null;
            // ShowMenu is matched by shape, a single enum parameter, because its enum type is only
            // known at run time.
            foreach (var m in chUi.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (m.Name == "ShowMenu")
                {
                    var ps = m.GetParameters();
                    if (ps.Length == 1 && ps[0].ParameterType.IsEnum) { menuType = ps[0].ParameterType; break; }
                }
            if (menuType == null) { Log.LogWarning("Journal : ShowMenu introuvable."); return; }
            Log.LogInfo("[Diag] ouverture du menu Journal demandée (" + menuType.FullName + ").");
            // Enum.Parse throws if the enum has no QuestLog member, and then RequestOpen is never
            // reached.
            Rx.Call(chUi, "ShowMenu", Enum.Parse(menuType, "QuestLog"));
            // The notebook is only asked to open after the game menu is shown, so it mounts inside
            // that menu.
            view.RequestOpen(newEntry);
        }

        // --- position du journal ---

        private static string SpawnPath =>
            Path.Combine(Path.Combine(Paths.ConfigPath, "OutwardJournal"), "spawn.txt");

        private static bool LoadSpawn(out string scene, out Vector3 pos)
        {
            scene = null; pos = Vector3.zero;
            try
            {
                if (!File.Exists(SpawnPath)) return false;
                // The file holds one line, scene|x|y|z, for example "House|1.5|0.9|-3.25". Any
                // other field count, including a scene name containing '|', means no saved
                // position.
                string[] p = File.ReadAllText(SpawnPath, Encoding.UTF8).Trim().Split('|');
                if (p.Length != 4) return false;
                // Parsing with the invariant culture matches SaveSpawn, so a comma decimal
                // separator in the user's locale cannot break the file.
                CultureInfo inv = CultureInfo.InvariantCulture;
                scene = p[0];
                pos = new Vector3(float.Parse(p[1], inv), float.Parse(p[2], inv), float.Parse(p[3], inv));
                return true;
            }
            catch { return false; }
        }

        /// <summary>Mémorise la scène et la position où le journal est posé.</summary>
        private static void SaveSpawn(Vector3 pos)
        {
            try
            {
                CultureInfo inv = CultureInfo.InvariantCulture;
                Directory.CreateDirectory(Path.GetDirectoryName(SpawnPath));
                string scene = SceneManager.GetActiveScene().name;
                File.WriteAllText(SpawnPath,
                    scene + "|" + pos.x.ToString("0.###", inv) + "|" + pos.y.ToString("0.###", inv) + "|" + pos.z.ToString("0.###", inv),
                    Encoding.UTF8);
                Log.LogInfo("[Diag] position du journal enregistrée : " + scene + " " + pos);
            }
            catch (Exception ex) { Log.LogWarning("Journal : enregistrement de la position : " + ex.Message); }
        }

        /// <summary>Les journaux déjà posés dans le monde.</summary>
        private static List<Component> WorldJournals()
        {
            var list = new List<Component>();
            Type itemType = Rx.FindType("Item");
            if (itemType == null) return list;
            foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(itemType))
            {
                var c = o as Component;
                if (c == null) continue;
                object id = Rx.Get(c, "ItemID");
                // Only items with this mod's ItemID count, and a missing or non-int ID skips the
                // item.
                if (!(id is int iid) || iid != ItemId) continue;
                object inWorld = Rx.Get(c, "IsInWorld");
                // An item whose IsInWorld is false, held or stored, is skipped. When the property
                // is missing, the item counts as lying in the world.
                if (inWorld is bool b && !b) continue;
                list.Add(c);
            }
            return list;
        }

        private static void PutInWorld(object item, Vector3 pos)
        {
            // ChangeParent with a null parent detaches the item. The transform is then set
            // directly so the item ends up exactly at pos.
            Rx.Call(item, "ChangeParent", null, pos, Quaternion.identity);
            var c = item as Component;
            if (c != null) c.transform.position = pos;
        }

        private static void Notify(object ch, string msg)
        {
            try { Rx.Call(Rx.Get(ch, "CharacterUI"), "ShowInfoNotification", msg); }
            catch { }
        }

        /// <summary>Touches de placement : F9 pose le journal devant le
        /// joueur, les flèches le déplacent, Page haut/bas le soulèvent ou
        /// l'abaissent. La position est enregistrée à chaque fois.</summary>
        private void HandlePlacementKeys()
        {
            bool place = Input.GetKeyDown(KeyCode.F9);
            Vector3 move = Vector3.zero;
            // The nudges are 3 cm sideways and forward, and 2 cm vertically per key press, applied
            // to the first journal found in the world.
            if (Input.GetKeyDown(KeyCode.LeftArrow))  move.x -= 0.03f;
            if (Input.GetKeyDown(KeyCode.RightArrow)) move.x += 0.03f;
            if (Input.GetKeyDown(KeyCode.DownArrow))  move.z -= 0.03f;
            if (Input.GetKeyDown(KeyCode.UpArrow))    move.z += 0.03f;
            if (Input.GetKeyDown(KeyCode.PageDown))   move.y -= 0.02f;
            if (Input.GetKeyDown(KeyCode.PageUp))     move.y += 0.02f;
            // Without F9 or an arrow/page key, this returns before any scene scan, so frames
            // without these keys stay cheap.
            if (!place && move == Vector3.zero) return;
            object ch = Rx.GetLocalCharacter();
            var chc = ch as Component;
            if (chc == null) return;
            List<Component> existing = WorldJournals();

            if (place)
            {
                // The new spot is 0.6 units in front of the player and 0.9 units up, roughly table
                // height.
                Vector3 pos = chc.transform.position + chc.transform.forward * 0.6f + Vector3.up * 0.9f;
                // An existing world copy is moved rather than a new one generated, so pressing F9
                // again does not add duplicates.
                object item = existing.Count > 0 ? existing[0]
                    : Rx.Call(Rx.GetStatic(Rx.FindType("ItemManager"), "Instance"), "GenerateItemNetwork", ItemId);
                if (item == null) { Notify(ch, "Journal : objet introuvable."); return; }
                PutInWorld(item, pos);
                SaveSpawn(pos);
                // Deleting this character's marker, and resetting the try count, lets TryGiveItem
                // watch over the newly placed copy again.
                try { File.Delete(Store.MarkerPath((Rx.Get(ch, "UID") ?? "").ToString())); } catch { }
                _giveTries = 0;
                Notify(ch, "Journal posé. Ajuste avec les flèches (gauche/droite, haut/bas) et Page haut / Page bas.");
                return;
            }

            if (existing.Count == 0) { Notify(ch, "Aucun journal posé : appuie d'abord sur F9."); return; }
            Transform t = existing[0].transform;
            // Forward is flattened to the ground plane, so Up/Down moves the journal horizontally
            // even when the character is tilted.
            Vector3 fwd = chc.transform.forward; fwd.y = 0; fwd.Normalize();
            Vector3 newPos = t.position
                + chc.transform.right * move.x + fwd * move.z + Vector3.up * move.y;
            PutInWorld(existing[0], newPos);
            SaveSpawn(newPos);
        }

        /// <summary>Donne le Journal d'aventurier au joueur : on attend que
        /// la partie ait chargé, on vérifie inventaire et coffre, puis on pose
        /// l'objet à la position mémorisée ou, à défaut, on le donne (au plus
        /// trois essais par perso). Une fois l'objet porté, on le note.</summary>
        private void TryGiveItem()
        {
            object ch = Rx.GetLocalCharacter();
            if (ch == null) { _giveChar = null; return; }
            string uid = Rx.Get(ch, "UID")?.ToString();
            if (string.IsNullOrEmpty(uid)) return;
            // Switching character resets every per-character counter, so tries and waits are never
            // carried across saves.
            if (uid != _giveChar) { _giveChar = uid; _giveSince = Time.unscaledTime; _givePending = false; _giveTries = 0; _carriedSince = -1; }

            string marker = Store.MarkerPath(uid);
            // The marker file is written once the item has been carried. After that, this
            // character is never given another one.
            if (File.Exists(marker)) return;                       // déjà obtenu

            // Laisser à la maison le temps de charger et, au premier passage,
            // voir si l'objet n'y serait pas déjà.
            if (Time.unscaledTime < _giveSince + 15f) return;

            object stash = Rx.Get(ch, "Stash");
            object inv = Rx.Get(ch, "Inventory");
            if (stash == null || inv == null) return;

            object has = Rx.Call(stash, "ContainsOfSameID", ItemId);
            bool inStash = has is bool b && b;
            // Here -1 means the call returned nothing usable. It only appears in the diagnostic
            // line.
            int n = Rx.Call(inv, "ItemCount", ItemId) is int i ? i : -1;
            int inPocket = Rx.Call(inv, "ItemCountInPouch", ItemId) is int p ? p : -1;
            int inBag = Rx.Call(inv, "ItemCountInBag", ItemId) is int g ? g : -1;
            string diag = "coffre=" + inStash + ", total=" + n + ", poche=" + inPocket + ", sac=" + inBag;
            if (diag != _lastDiag) { _lastDiag = diag; Log.LogInfo("[Diag] Journal d'aventurier : " + diag); }

            int heldNow = Rx.Call(inv, "ItemCount", ItemId) is int h ? h : 0;
            if (heldNow > 0)
            {
                if (_carriedSince < 0) _carriedSince = Time.unscaledTime;
                // Un instant après l'avoir trouvé sur le joueur, on en prend
                // note : il n'y aura plus à le lui donner.
                if (Time.unscaledTime >= _carriedSince + 30f)
                {
                    try { Directory.CreateDirectory(Path.GetDirectoryName(marker)); File.WriteAllText(marker, "ok"); } catch { }
                    Log.LogInfo("Journal : le joueur porte son Journal d'aventurier.");
                }
                return;
            }
            // Dropping the item resets the carry timer, so the 30 s start over.
            _carriedSince = -1;

            object hasNow = Rx.Call(stash, "ContainsOfSameID", ItemId);
            if (hasNow is bool s && s) { _missingPolls = 0; return; }   // déjà là, le jeu s'en charge

            // Objet ni dans le coffre ni sur soi.
            if (LoadSpawn(out string wantScene, out Vector3 wantPos))
            {
                Scene active = SceneManager.GetActiveScene();
                // A copy can only be placed in the remembered scene, so nothing happens elsewhere.
                if (active.name != wantScene) return;              // pas encore là où il faut
                List<Component> existing = WorldJournals();
                // Extra copies beyond the first are destroyed, and this poll stops there.
                // Placement is reconsidered on the next poll.
                if (existing.Count > 1)                           // plusieurs exemplaires : on garde le premier
                {
                    for (int k = 1; k < existing.Count; k++)
                        Rx.Call(Rx.GetStatic(Rx.FindType("ItemManager"), "Instance"), "DestroyItem", existing[k]);
                    Log.LogInfo("[Diag] exemplaires en trop retirés : " + (existing.Count - 1));
                    return;
                }
                if (existing.Count == 1) { _missingPolls = 0; return; } // il est bien là, le joueur le verra
                // At least three polls in a row must find no copy, about 9 s, before one is
                // generated, so slow loading is not mistaken for absence.
                if (++_missingPolls < 3) return;                   // laisser le temps de charger
                // At most three copies are generated per character and session. F9 resets this
                // count.
                if (_giveTries >= 3) return;                       // ne pas l'inonder
                _giveTries++;
                object item = Rx.Call(Rx.GetStatic(Rx.FindType("ItemManager"), "Instance"), "GenerateItemNetwork", ItemId);
                if (item == null) { Log.LogWarning("Journal : objet introuvable."); return; }
                PutInWorld(item, wantPos);
                Log.LogInfo("Journal : objet posé dans la maison " + wantPos);
                return;
            }
            // Pas de position mémorisée : on le donne directement.
            if (++_missingPolls < 3) return;
            if (_giveTries >= 3) return;
            _giveTries++;
            object generated = Rx.Call(Rx.GetStatic(Rx.FindType("ItemManager"), "Instance"), "GenerateItemNetwork", ItemId);
            if (generated == null) { Log.LogWarning("Journal : objet " + ItemId + " introuvable (SideLoader a-t-il chargé le pack ?)."); return; }
            // The first try puts the item in the pouch. Later tries add it to the home stash
            // instead.
            if (_giveTries == 1)
            {
                Rx.Call(inv, "TakeItemToPouch", generated);
                Log.LogInfo("Journal : objet donné directement dans la poche (essai 1).");
            }
            else
            {
                object r = Rx.Call(stash, "AddItem", generated);
                Log.LogInfo("Journal : objet ajouté au coffre de la maison : " + r);
            }
        }

        /// <summary>Cherche le menu Journal du jeu et y ajoute le carnet.</summary>
        private void Inject()
        {
            Type qlType = Rx.FindType("QuestLogDisplay");
            if (qlType == null)
            {
                if (!_warnedType) { _warnedType = true; Log.LogWarning("Journal : menu Journal du jeu introuvable (QuestLogDisplay)."); }
                return;
            }
            UnityEngine.Object[] all = Resources.FindObjectsOfTypeAll(qlType);
            foreach (UnityEngine.Object o in all)
            {
                var c = o as Component;
                if (c == null) continue;
                // FindObjectsOfTypeAll also returns prefabs and assets. Only objects that belong
                // to a loaded scene are real menus.
                if (!c.gameObject.scene.IsValid()) continue;     // éléments du jeu seulement
                int id = c.GetInstanceID();
                // Instance IDs already seen are skipped, so a menu gets only one notebook even if
                // Create returned null for it.
                if (!_known.Add(id)) continue;
                try
                {
                    var view = NotebookView.Create(c);
                    if (view != null)
                    {
                        _views.Add(view);
                        Log.LogInfo("Journal : carnet ajouté au menu Journal (" + c.gameObject.name + ").");
                    }
                }
                catch (Exception ex) { Log.LogError("Journal : impossible d'ajouter le carnet : " + ex); }
            }
        }
    }
}
