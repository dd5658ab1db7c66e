/*
 * Builds and runs a two-page notebook window on the game's menu canvas. A painted open-book image
 * carries two transparent input fields, and one continuous string is cut into pages for them, with
 * Journal, Bestiary and Recipes tabs. Create builds the whole hierarchy once. Tick runs every
 * frame: it opens the window after a request once the game's quest log is shown, closes it when
 * that menu goes away, and handles key rebinding, caret fixes and game-input locking. Typing
 * rewrites _book and repaginates it through Reflow and FitLength, and may start the Flip coroutine
 * that curls a leaf cut from the same image. Decorate, PlacePics and PlaceToc build display copies
 * with rich text, sprites and click zones, and never change the stored text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace OutwardJournal
{
    /// <summary>
    /// Carnet de voyage à deux pages, dessiné sur une image de livre ouvert posée sur le Canvas
    /// du menu du jeu. Les deux pages affichées sont des champs de saisie posés sur l'image ;
    /// le texte du livre s'écoule de page en page. Onglets Journal, Bestiaire et Recettes.
    /// </summary>
    class NotebookView
    {
        /// <summary>
        /// Reference size of the book picture. Every layout box below is given in its pixels with y
        /// pointing down, and ImgRect turns boxes into anchor fractions, so inside the 900×615
        /// window they scale by 900/1024 horizontally and 615/700 vertically.
        /// </summary>
        const float ImgW = 1024f, ImgH = 700f;
        const float WinW = 900f, WinH = 615f;

        // Page blanche en coordonnées image (y vers le bas).
        const float LX0 = 84f, LX1 = 486f;
        /// <summary>
        /// The right writing page mirrors the left one (84..486) around the gutter at 512. Both are
        /// 402 image pixels wide, the width that the fiche border scale 26/402 in PlacePics is
        /// based on.
        /// </summary>
        const float RX0 = 538f, RX1 = 940f;
        /// <summary>
        /// Both writing pages share the band 106..584, which is 478 image pixels. PageHeight falls
        /// back to 478 × 615/700 − 12 ≈ 408 when the field has no layout yet, and TextW falls back
        /// the same way to 402 × 900/1024 − 12 ≈ 341.
        /// </summary>
        const float TY0 = 106f, TY1 = 584f;

        // Pleine page du livre ouvert, décor compris.
        const float PageX0 = 44f, PageGut = 512f, PageX1 = 980f;
        /// <summary>
        /// Full leaf band used to crop the turning leaves. BuildLeaf puts leaf text between 26 and
        /// 504 below PageY0, which is 106..584 again, so text on a turning leaf sits where the
        /// fixed page text sits.
        /// </summary>
        const float PageY0 = 80f, PageY1 = 632f;

        // largeur de texte d'une page, marges internes déduites (repli avant la mise en page)
        const float TextW = (LX1 - LX0) * (WinW / ImgW) - 12f;

        /// <summary>
        /// Length of one page turn in unscaled seconds. Flip eases it with smoothstep so the curl
        /// angle runs from 0 to π and pausing the game does not freeze the animation.
        /// </summary>
        const float FlipTime = 0.6f;

        /// <summary>
        /// How-to text put in front of the journal book. It is part of _book only on tab 0.
        /// FitLength keeps it whole on page 0, PageLocked makes that page read-only, and StoreBook
        /// strips it before _data.Book is set.
        /// </summary>
        const string Intro = "§ Ton carnet\nÉcris sur la page de droite ; Échap termine la saisie. « + Nouvelle entrée » ajoute le jour, l'heure et le lieu.\n\n§ Bestiaire\nChaque ennemi vaincu y est noté avec son croquis et un compteur.\n\n§ Raccourcis\nK (par défaut) : ouvre ou ferme le carnet.\nY (par défaut) : au feu de camp, consigner ton voyage.";
        /// <summary>
        /// Written between entries by Append, NewEntry and MigrateOldEntries. Decorate draws any
        /// line of at least 11 characters made only of dashes and spaces as an ornament, so this
        /// line never shows as dashes.
        /// </summary>
        const string Sep = "\n\n- - - - - - - - - - - - - - - - -\n\n";

        /// <summary>
        /// One curl state shared by every PageCurlMesh created in this class. CurlTo recomputes it
        /// each animation frame and Flip switches Active on and off around the turn.
        /// </summary>
        readonly PageCurlState _curl = new PageCurlState();

        // ----- état -----
        Component _qld;
        /// <summary>
        /// Character object found in RefreshCharacter. It is passed to RecipeBook.Collect and
        /// Rx.LockGameInput, and is null when no character is found.
        /// </summary>
        object _char;
        /// <summary>
        /// Save key: the character's UID text, else its name, else "inconnu". Null means no
        /// character, and SetTab, GoSpread, NewEntry, OnEdited and SaveIfDirty then do nothing.
        /// </summary>
        string _charId;
        string _charName;
        /// <summary>
        /// Taken from the game's quest title label in Create, falling back to built-in Arial, and
        /// applied to every Text through StyleText.
        /// </summary>
        Font _font;
        Canvas _canvas;

        /// <summary>
        /// Root of the whole notebook. Alive and IsOpen test it, and Build leaves it inactive until
        /// OpenWindow.
        /// </summary>
        GameObject _window;
        RectTransform _winRt;
        Text _head;
        Text _counter;
        Text _infoLabel;
        Text _keyLabel;
        /// <summary>
        /// True while the settings panel waits for a key. BlocksHotkey reports it, and PollRebind,
        /// HideSettings and Tick clear it.
        /// </summary>
        bool _rebinding;
        GameObject _settings;
        Text _setAutoLabel;
        readonly Text[] _tabLabel = new Text[3];
        /// <summary>
        /// The two visible pages: index 0 is the left page and index 1 the right. Slot i shows page
        /// _spread * 2 + i.
        /// </summary>
        readonly Slot[] _slots = { new Slot(), new Slot() };
        /// <summary>
        /// One turning leaf per side, active only while Flip runs.
        /// </summary>
        Leaf _leafL, _leafR;
        AudioSource _audio;
        /// <summary>
        /// CanvasGroup on the game's CharacterMenus object, found or added by HideHost on first
        /// use.
        /// </summary>
        CanvasGroup _hostGroup;
        /// <summary>
        /// Set while the host is hidden. It keeps the repeated HideHost(true) calls from Tick from
        /// overwriting the saved alpha and raycast values with the zeroed ones.
        /// </summary>
        bool _hostHidden;
        float _hostAlpha = 1f;
        bool _hostBlocks = true;

        /// <summary>
        /// Saved data of the current character. RefreshCharacter replaces it with Store.Load on a
        /// character change, and with an empty object when there is no character.
        /// </summary>
        JournalData _data = new JournalData();
        /// <summary>
        /// Text of the current tab: Intro plus the saved journal on tab 0, or the generated
        /// bestiary or recipe book on tabs 1 and 2. Every page is a range of this string.
        /// </summary>
        string _book = "";
        int _tab;                                // 0 = Journal, 1 = Bestiaire, 2 = Recettes
        int _spread;                             // numéro de la double page affichée
        /// <summary>
        /// Ascending start offsets into _book. Page p runs from _starts[p] to _starts[p + 1], the
        /// last page runs to the end, and RebuildPages never leaves the list empty.
        /// </summary>
        readonly List<int> _starts = new List<int>() { 0 };   // index de début de chaque page dans _book

        /// <summary>
        /// Set whenever _data changes. SaveIfDirty clears it only when Store.Save returns true, so
        /// a failed save is tried again on the next call.
        /// </summary>
        bool _dirty;
        /// <summary>
        /// While true, every navigation, tab, edit and table-of-contents handler returns early, and
        /// RefreshSlots leaves interactable alone so Flip can restore it.
        /// </summary>
        bool _animating;                         // le bloc est « locked » tant que la feuille tourne
        /// <summary>
        /// Frame at which Tick applies the pending caret position; -1 means nothing is pending.
        /// </summary>
        int _fixCaretFrame = -1;                 // deux frames plus tard on recale le curseur de saisie
        Slot _fixCaretSlot;
        /// <summary>
        /// Caret offset inside the page to apply; -1 places the caret at the end of the field text.
        /// </summary>
        int _fixCaretPos = -1;
        /// <summary>
        /// Whether game input is currently locked for typing. Tick refreshes the lock every 0.2 s
        /// while typing and releases it 0.25 s after typing stops.
        /// </summary>
        bool _lockApplied;
        float _nextLock;
        float _lastTyping;

        /// <summary>
        /// Deadline set 4 s ahead by RequestOpen; zero means no open request is pending.
        /// </summary>
        float _openRequestUntil;
        /// <summary>
        /// IsHostDisplayed rereads the game menu state only after this time and returns
        /// _hostDisplayed in between.
        /// </summary>
        float _nextHostCheck;
        bool _hostDisplayed;
        /// <summary>
        /// Time of the last open. Tick does not auto-close during the following 0.5 s, while the
        /// game menu may not yet report itself as shown.
        /// </summary>
        float _openedAt;

        // ----- images -----
        static Texture2D _bookTex;
        static bool _bookTried;
        static AudioClip _pageClip;
        /// <summary>
        /// Set by RequestOpen(true). Tick calls NewEntry right after the delayed open and then
        /// clears it.
        /// </summary>
        bool _newEntryOnOpen;

        // croquis chargés en sprites à la demande puis mis en cache
        static readonly Dictionary<string, Sprite> _sketches = new Dictionary<string, Sprite>();

        // lignes en gras du bestiaire et titres de jour ou d'horaire
        static readonly Regex CountRx = new Regex(@"^Vaincus : \d+$");
        /// <summary>
        /// Journal headings: a line starting with "Jour n" or a time such as "7h05", optionally
        /// followed by " - " and more text, such as the header NewEntry writes when the game day is
        /// known. Decorate shows these in bold red.
        /// </summary>
        static readonly Regex HeaderRx = new Regex(@"^(Jour \d+|\d{1,2}h\d{2})( - .*)?$");

        // repère d'un dessin saisi : [dessin:nom] ou [icone:nom], suivi des lignes blanches
        // qui lui réservent la place
        static readonly Regex PicRx = new Regex(@"\[(dessin|icone):(\w+)\]((?:" + '\n' + '\u00A0' + @")*)");
        /// <summary>
        /// A whole line holding only an image marker. Decorate hides such lines, so [dessin:..],
        /// [icone:..], [fiche:..] and [carte:..] never appear as text. PicRx captures the kind, the
        /// name and the run of newline plus no-break-space pairs after a marker; PlacePics treats
        /// half that run's length as extra lines of reserved room.
        /// </summary>
        static readonly Regex PicLineRx = new Regex(@"^\[(dessin|icone|fiche|carte):[^\]]+\]$");

        // fiche de recette : [carte:ID_OBJET:nb_lignes] ouvre une carte illustrée par l'icône de
        // l'objet ; x : recette pas encore trouvée
        static readonly Regex CardRx = new Regex(@"\[carte:(\w+):(\d+)\]");
        /// <summary>
        /// Procedural card frames cached by their "wxh" pixel size, so cards of equal size share
        /// one texture.
        /// </summary>
        static readonly Dictionary<string, Sprite> _cardFrames = new Dictionary<string, Sprite>();

        // fiche descriptive : [fiche:image] encadre le croquis d'une bête sur la page de droite
        static readonly Regex FicheRx = new Regex(@"\[fiche:([^\]]+)\]");
        /// <summary>
        /// Private-use characters U+E001..E008 that BuildBestLeft puts at the start of stat rows.
        /// Their offset from U+E000 indexes StatNames, so 1 is pv and 8 is feu, and PlacePics draws
        /// the matching icon on that line.
        /// </summary>
        static readonly Regex StatMarkRx = new Regex("[\uE001-\uE008]");
        // à retirer avant l'affichage : repères invisibles de saisie, de statistiques et de sommaire
        static readonly Regex AnyMarkRx = new Regex("[\x0001-\x0004\uE001-\uE008\uE0F0\uE0F1\uE100-\uE2FF]");

        // marqueurs invisibles des entrées de sommaire : E0F0 retour, E0F1 filtre, E100 + n° d'entrée
        static readonly Regex TocMarkRx = new Regex("[\uE0F0\uE0F1\uE100-\uE2FF]");
        /// <summary>
        /// Table-of-contents line of an entry not yet found: three digits, two no-break spaces,
        /// then "???", for example "007  ???" as written by BuildListToc and BuildBestToc. Decorate
        /// greys such lines.
        /// </summary>
        static readonly Regex GreyRx = new Regex(@"^\d{3}" + '\u00A0' + '\u00A0' + @"\?\?\?$");

        // icônes de statistiques : celles du jeu si on les trouve, sinon une image à côté de la dll,
        // sinon un petit dessin
        static readonly string[] StatNames = { "", "pv", "impact", "physique", "etheree", "decline", "foudre", "gel", "feu" };
        /// <summary>
        /// Stat icon per name, filled by StatIcon from the first source that yields a sprite.
        /// </summary>
        static readonly Dictionary<string, Sprite> _statIcons = new Dictionary<string, Sprite>();
        /// <summary>
        /// Sprite names that GameSprite looks for among the sprites the game has loaded, keyed by
        /// the stat names used in StatNames.
        /// </summary>
        static readonly Dictionary<string, string> GameIconNames = new Dictionary<string, string> {
            { "pv", "tex_men_statVitalHealth" }, { "impact", "tex_men_statImpact" },
            { "physique", "tex_men_statElementPhysical" }, { "etheree", "tex_men_statElementEthereal" },
            { "decline", "tex_men_statElementDecay" }, { "foudre", "tex_men_statElementElectric" },
            { "gel", "tex_men_statElementFrost" }, { "feu", "tex_men_statElementFire" }
        };

        /// <summary>
        /// Every KeyCode value, computed once. PollRebind scans all of them each frame while a
        /// rebind is pending.
        /// </summary>
        static readonly KeyCode[] AllKeys = (KeyCode[])Enum.GetValues(typeof(KeyCode));
        /// <summary>
        /// Makes LogIconCandidates write its file at most once per process.
        /// </summary>
        static bool _iconLogged;

        /// <summary>
        /// Spread of the first beast sheet, equal to half the bestiary table-of-contents page
        /// count. Each beast takes exactly one spread, so entry n of the table opens spread
        /// _bestFirstSpread + n.
        /// </summary>
        int _bestFirstSpread;
        /// <summary>
        /// Offset in _book where the recipe cards begin, right after the table-of-contents pages.
        /// RebuildPages starts reflowing from here.
        /// </summary>
        int _recBodyStart;               // début du corps des recettes, après le sommaire
        static Sprite _gearSprite;
        /// <summary>
        /// "« Sommaire» link, visible only on the recipes tab once the left page lies past the
        /// table-of-contents pages.
        /// </summary>
        GameObject _tocBtn;              // retour au sommaire, sous la page de gauche
        /// <summary>
        /// Next time Tick refreshes the day, time and place label, once per second.
        /// </summary>
        float _nextInfo;

        /// <summary>
        /// Zero outside the journal tab, so FitLength's whole-intro rule and NewEntry's separator
        /// test only apply on tab 0.
        /// </summary>
        int IntroLen { get { return _tab != 0 ? 0 : Intro.Length; } }

        public bool Alive { get { return _window != null; } }

        public bool IsOpen { get { return _window != null && _window.activeSelf; } }

        /// <summary>Vrai quand une saisie ou le réglage de la touche doit garder la main sur le clavier.</summary>
        public bool BlocksHotkey
        {
            // True while a key is being rebound, or while the visible notebook has a focused page
            // field.
            get { return _rebinding || (_window != null && _window.activeInHierarchy && AnySlotFocused()); }
        }

        public void CloseFromHotkey() { CloseWindow(true); }
        /// <summary>
        /// The value of the m_characterUI member read from the quest log component.
        /// </summary>
        public object CharacterUI { get { return Rx.Get(_qld, "m_characterUI"); } }

        /// <summary>
        /// Only arms a request; the window opens later, from Tick.
        /// </summary>
        public void RequestOpen(bool newEntry = false)
        {
            // Tick opens the notebook once the game reports its quest log as displayed within
            // these 4 s, and otherwise drops the request and logs it.
            _openRequestUntil = Time.unscaledTime + 4f;
            _newEntryOnOpen = newEntry;
        }

        /// <summary>
        /// Returns null when the component has no Canvas above it. The window goes under the root
        /// canvas, so SetAsLastSibling puts it above everything on that canvas.
        /// </summary>
        public static NotebookView Create(Component qld)
        {
            Canvas canvas = qld.GetComponentInParent<Canvas>();
            if (canvas == null) return null;
            canvas = canvas.rootCanvas;

            NotebookView v = new NotebookView();
            v._qld = qld;
            v._canvas = canvas;
            Text src = Rx.Get(qld, "m_lblQuestTitle") as Text;
            // Reuses the quest title font when the label and its font are found, otherwise Unity's
            // built-in Arial.
            v._font = (src != null && src.font != null) ? src.font : Resources.GetBuiltinResource<Font>("Arial.ttf");

            // Build creates every child and leaves the window inactive, so Create does not show
            // anything by itself.
            v.Build(canvas.transform as RectTransform);
            return v;
        }

        /// <summary>
        /// Turns a box in book-image pixels, with y down, into anchors on the parent with zero
        /// offsets, so the box stretches with the window. For example, the close box 868,16..932,68
        /// gives anchorMin (0.848, 1 − 68/700 = 0.903) and anchorMax (0.910, 0.977).
        /// </summary>
        static RectTransform ImgRect(string name, Transform parent, float x0, float y0, float x1, float y1)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            // The new object takes the parent's layer so it renders with the same canvas.
            go.layer = parent.gameObject.layer;
            RectTransform rt = go.transform as RectTransform;
            rt.SetParent(parent, false);
            rt.anchorMin = new Vector2(x0 / ImgW, 1f - y1 / ImgH);
            rt.anchorMax = new Vector2(x1 / ImgW, 1f - y0 / ImgH);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.localScale = Vector3.one;
            return rt;
        }

        static Texture2D BookTexture()
        {
            // Returns the cached result, which can be null, after the first attempt.
            if (_bookTried) return _bookTex;
            _bookTried = true;
            try
            {
                string dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
                string path = Path.Combine(dir, "book.png");
                if (!File.Exists(path))
                {
                    Plugin.Log.LogWarning("Journal : image du livre introuvable : " + path);
                    return null;
                }
                // Starts as a 2×2 placeholder; ImageConversion.LoadImage resizes it to the PNG's
                // size.
                Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // HideAndDontSave includes DontUnloadUnusedAsset, so the texture survives
                // Resources.UnloadUnusedAssets while the static field still holds it.
                t.hideFlags = HideFlags.HideAndDontSave;
                if (!ImageConversion.LoadImage(t, File.ReadAllBytes(path))) return null;
                t.filterMode = FilterMode.Bilinear;
                _bookTex = t;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Journal : chargement de l'image du livre : " + e.Message); }
            return _bookTex;
        }

        // planches de croquis regroupées : nom.png et nom.txt, une ligne par croquis (nom x y largeur hauteur)
        class Atlas { public Texture2D Tex; public Dictionary<string, Rect> Rects = new Dictionary<string, Rect>(); }
        /// <summary>
        /// Sprite sheets by name. A null result is stored too, so a missing or unreadable sheet is
        /// tried only once.
        /// </summary>
        static readonly Dictionary<string, Atlas> _atlases = new Dictionary<string, Atlas>();

        // croquis des bêtes : des images à part dans le dossier « creatures »
        static readonly Dictionary<string, string> _creatureFiles = new Dictionary<string, string>();
        /// <summary>
        /// Path of creatures/&lt;key&gt;.png beside the plugin dll, or null. Both outcomes are
        /// cached, so a file added while the game runs is not picked up.
        /// </summary>
        static string CreatureFile(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            string found; if (_creatureFiles.TryGetValue(key, out found)) return found;
            found = null;
            try
            {
                string dir = Path.Combine(Path.GetDirectoryName(typeof(NotebookView).Assembly.Location), "creatures");
                string f = Path.Combine(dir, key + ".png");
                if (File.Exists(f)) found = f;
            }
            catch (Exception) { found = null; }
            _creatureFiles[key] = found; return found;
        }
        /// <summary>
        /// True when the beast has its own picture or an entry in the "creatures" sheet.
        /// BuildBestiaryBook then writes the key itself in the fiche marker instead of an "s_"
        /// sketch.
        /// </summary>
        public static bool HasCreature(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (CreatureFile(key) != null) return true;
            Atlas a = LoadAtlas("creatures"); return a != null && a.Rects.ContainsKey(key);
        }

        /// <summary>
        /// Loads name.png and name.txt together; if either file is missing, the sheet is null and a
        /// warning is logged.
        /// </summary>
        static Atlas LoadAtlas(string name)
        {
            Atlas atlas;
            if (_atlases.TryGetValue(name, out atlas)) return atlas;
            atlas = null;
            try
            {
                string dir = Path.GetDirectoryName(typeof(NotebookView).Assembly.Location);
                string png = Path.Combine(dir, name + ".png"), txt = Path.Combine(dir, name + ".txt");
                if (File.Exists(png) && File.Exists(txt))
                {
                    Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    t.hideFlags = HideFlags.HideAndDontSave;
                    if (ImageConversion.LoadImage(t, File.ReadAllBytes(png)))
                    {
                        t.filterMode = FilterMode.Bilinear;
                        atlas = new Atlas();
                        atlas.Tex = t;
                        foreach (string line in File.ReadAllLines(txt))
                        {
                            // "nom x y largeur hauteur", toute autre ligne ignorée
                            string[] p = line.Trim().Split(' ');
                            // Lines that do not have exactly five space-separated fields are
                            // skipped. A field that does not parse as a number throws, and the
                            // catch below then discards the whole sheet.
                            if (p.Length != 5) continue;
                            float x = float.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture);
                            float y = float.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture);
                            float w = float.Parse(p[3], System.Globalization.CultureInfo.InvariantCulture);
                            float h = float.Parse(p[4], System.Globalization.CultureInfo.InvariantCulture);
                            // Example: a 1024-pixel-high sheet with the line "loup 10 20 100 50"
                            // gives Rect(10, 1024 − 20 − 50 = 954, 100, 50).
                            atlas.Rects[p[0]] = new Rect(x, t.height - y - h, w, h);  // y compté depuis le haut dans le fichier, depuis le bas dans Unity
                        }
                    }
                }
                else Plugin.Log.LogWarning("Journal : planche de croquis introuvable : " + png);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Journal : planche " + name + " : " + e.Message); atlas = null; }
            // The result is cached even when null.
            _atlases[name] = atlas;
            return atlas;
        }

        /// <summary>
        /// For the "creatures" sheet, a standalone file wins and is loaded with mipmaps. Each call
        /// builds a new texture and sprite; repeated lookups are avoided by SketchSprite's cache.
        /// Any name left over is looked up in the sheet's rectangles, and the result is null when
        /// neither source has it.
        /// </summary>
        static Sprite AtlasSprite(string atlas, string name)
        {
            // croquis à part d'abord ; ce qui manque retombe sur la planche
            if (atlas == "creatures")
            {
                string f = CreatureFile(name);
                if (f != null)
                    try
                    {
                        Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                        t.hideFlags = HideFlags.HideAndDontSave;
                        if (ImageConversion.LoadImage(t, File.ReadAllBytes(f)))
                        {
                            t.filterMode = FilterMode.Bilinear;
                            return Sprite.Create(t, new Rect(0, 0, t.width, t.height),
                                new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
                        }
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("Journal : croquis " + name + " : " + e.Message); }
            }
            Atlas a = LoadAtlas(atlas);
            Rect r;
            if (a == null || !a.Rects.TryGetValue(name, out r)) return null;
            return Sprite.Create(a.Tex, r, new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
        }

        // l'icône telle que le jeu l'affiche, demandée au ResourcesPrefabManager du jeu
        static Sprite ItemIcon(string idText)
        {
            // A non-numeric id returns null. The chain ResourcesPrefabManager, Instance,
            // GetItemPrefab(id) and ItemIcon is walked through Rx calls, and any exception is
            // logged at debug level and gives null.
            try
            {
                int id; if (!int.TryParse(idText, out id)) return null;
                Type rpm = Rx.FindType("ResourcesPrefabManager");
                object inst = Rx.GetStatic(rpm, "Instance");
                object item = Rx.Call(inst, "GetItemPrefab", id);
                return Rx.Get(item, "ItemIcon") as Sprite;
            }
            catch (Exception e) { Plugin.Log.LogDebug("ItemIcon : " + e.Message); return null; }
        }

        // copie lisible de l'icône d'un objet, entourée d'un cadre de bois au grain irrégulier
        static Sprite FramedIcon(Sprite src)
        {
            // No icon gives no framed copy, so SketchSprite caches null for that key.
            if (src == null) return null;
            RenderTexture rt = null;
            // The active render texture is saved so that the finally block can restore it and
            // release the temporary one even when an exception leaves early.
            RenderTexture prev = RenderTexture.active;
            try
            {
                // Copy size follows the sprite rectangle, at least 8×8 so the border loop always
                // has room.
                int w = Mathf.Max(8, Mathf.RoundToInt(src.rect.width));
                int h = Mathf.Max(8, Mathf.RoundToInt(src.rect.height));
                Texture tex = src.texture;
                rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
                // Scale and offset pick the sprite's sub-rectangle out of a texture that may hold
                // many sprites. Blit copies only that region, and ReadPixels from the active
                // render texture gives a copy that can be edited even when the source texture is
                // not readable.
                Vector2 scale = new Vector2(src.rect.width / tex.width, src.rect.height / tex.height);
                Vector2 offset = new Vector2(src.rect.x / tex.width, src.rect.y / tex.height);
                Graphics.Blit(tex, rt, scale, offset);
                RenderTexture.active = rt;
                Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
                t.hideFlags = HideFlags.HideAndDontSave;
                t.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                // Border thickness is the shorter side over 28, rounded, and at least 2. For
                // example, 64×64 gives round(2.29) = 2 and 128×128 gives round(4.57) = 5.
                int border = Mathf.Max(2, Mathf.RoundToInt(Mathf.Min(w, h) / 28f));
                Color32[] px = t.GetPixels32();
                // Seeded from the size, so icons of equal size always get the same wood grain.
                System.Random rnd = new System.Random(w * 31 + h);
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        // Distance to the nearest edge. Pixels deeper than the border keep the
                        // icon, the ring at exactly the border depth gets a dark line, and the
                        // outer rings get noisy wood colour.
                        int ed = Mathf.Min(Mathf.Min(x, w - 1 - x), Mathf.Min(y, h - 1 - y));
                        if (ed >= border + 1) continue;
                        Color32 c;
                        if (ed == border) c = new Color32(48, 30, 18, 255);       // filet sombre côté image
                        else
                        {
                            int n = rnd.Next(-28, 29);
                            // Noise n lies in −28..28 and shifts all channels, blue by half. For
                            // example, n = 10 gives (206, 134, 71).
                            c = new Color32((byte)Mathf.Clamp(196 + n, 0, 255), (byte)Mathf.Clamp(124 + n, 0, 255), (byte)Mathf.Clamp(66 + n / 2, 0, 255), 255);
                        }
                        px[y * w + x] = c;
                    }
                t.SetPixels32(px); t.Apply(false);
                t.filterMode = FilterMode.Bilinear;
                // The 100 pixels-per-unit value matches the other sprites built here.
                return Sprite.Create(t, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
            }
            catch (Exception e) { Plugin.Log.LogDebug("FramedIcon : " + e.Message); return src; }
            finally
            {
                RenderTexture.active = prev;
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
            }
        }

        // Carte de recette : cadre dessiné (filet d'encre, second fil, pastille à chaque angle)
        const float CardIndent = 12f, FramePad = 0f;

        /// <summary>
        /// Frame drawn to the exact pixel size of a card and cached per size. Below 40×20 it
        /// returns null; PlacePics then skips the frame but still places the card icon.
        /// </summary>
        static Sprite CardFrameSprite(int w, int h)
        {
            if (w < 40 || h < 20) return null;
            string key = w + "x" + h;
            Sprite cached; if (_cardFrames.TryGetValue(key, out cached) && cached != null) return cached;
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.filterMode = FilterMode.Bilinear;
            Color32 ink = new Color32(98, 64, 34, 235), fil = new Color32(130, 92, 52, 190), clous = new Color32(122, 42, 28, 240);
            Color32[] px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Distance to the nearest edge: the two outermost rings are ink and ring 5 is
                    // the inner thread.
                    int ed = Mathf.Min(Mathf.Min(x, y), Mathf.Min(w - 1 - x, h - 1 - y));
                    Color32 c = new Color32(0, 0, 0, 0);
                    if (ed <= 1) c = ink;
                    else if (ed == 5) c = fil;                        // second fil suivant le bord
                    // Each pixel is measured against the corner point of its quarter, 7 pixels in
                    // from both edges. For example, with w = 300, the corner centres are x = 7 on
                    // the left half and x = 292 on the right.
                    int cx = x < w / 2 ? 7 : w - 8, cy = y < h / 2 ? 7 : h - 8;
                    // Manhattan distance, so a stud is a small diamond: 3 or less is filled red,
                    // and exactly 4 gets an ink outline only where the pixel was still
                    // transparent.
                    int d = Math.Abs(x - cx) + Math.Abs(y - cy);
                    if (d <= 3) c = clous;                            // pastille à chaque angle
                    else if (d == 4 && c.a == 0) c = ink;
                    px[y * w + x] = c;
                }
            t.SetPixels32(px); t.Apply();
            Sprite s = Sprite.Create(t, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
            _cardFrames[key] = s;
            return s;
        }

        /// <summary>
        /// Each pair of a sprite and its tried flag makes the matching file load at most once, and
        /// a failure is remembered too.
        /// </summary>
        static Sprite _frameSprite;
        static bool _frameTried;
        static Sprite _cadreSprite;
        static Sprite _inconnuSprite;
        static bool _cadreTried;
        static bool _inconnuTried;

        // cadre en neuf parties (frame.png), bords de 10 px
        static Sprite FrameSprite()
        {
            // Nine-slice sprite with 10-pixel borders on each side, so an Image of type Sliced
            // stretches only the middle.
            if (_frameTried) return _frameSprite;
            _frameTried = true;
            try
            {
                string p = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "frame.png");
                if (!File.Exists(p)) { Plugin.Log.LogWarning("Journal : cadre introuvable : " + p); return null; }
                Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                t.hideFlags = HideFlags.HideAndDontSave;
                if (!ImageConversion.LoadImage(t, File.ReadAllBytes(p))) return null;
                t.filterMode = FilterMode.Bilinear;
                _frameSprite = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f, 0,
                    SpriteMeshType.FullRect, new Vector4(10f, 10f, 10f, 10f));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Journal : cadre : " + e.Message); }
            return _frameSprite;
        }

        /// <summary>
        /// Shows or hides a "Frame" child on a pooled image, creating it the first time it is
        /// needed. On a turning leaf the child gets its own PageCurlMesh so it bends with the page.
        /// PlacePics calls this with false for drawings, which hides any frame left on a reused
        /// image.
        /// </summary>
        void SetFrame(Image img, bool on, Leaf leaf)
        {
            Transform fr = img.transform.Find("Frame");
            if (!on || FrameSprite() == null)
            {
                if (fr != null) fr.gameObject.SetActive(false);
                return;
            }
            if (fr == null)
            {
                GameObject go = new GameObject("Frame", typeof(RectTransform));
                go.layer = img.gameObject.layer;
                go.transform.SetParent(img.transform, false);
                Image fi = go.AddComponent<Image>();
                fi.raycastTarget = false;
                fi.sprite = _frameSprite;
                fi.type = Image.Type.Sliced;
                fi.fillCenter = false;
                if (leaf != null)
                {
                    PageCurlMesh fx = go.AddComponent<PageCurlMesh>();
                    fx.State = _curl; fx.LeafRt = leaf.Rt; fx.IsText = true;
                    leaf.PicFx.Add(fx);
                }
                fr = go.transform;
            }
            RectTransform rt = (RectTransform)fr;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // FramePad is zero, so the frame covers the image exactly.
            rt.offsetMin = new Vector2(-FramePad, -FramePad);
            rt.offsetMax = new Vector2(FramePad, FramePad);
            rt.localScale = Vector3.one;
            fr.gameObject.SetActive(true);
        }

        // image du pool, créée au besoin ; sur une feuille qui tourne elle se déforme avec elle
        Image AcquirePic(RectTransform area, List<Image> pool, int idx, Leaf leaf)
        {
            // Reuses pool[idx] when it exists, otherwise creates a Pic child of area and appends
            // it. Callers pass their running count as idx, so the pool grows one image at a time.
            Image img = idx < pool.Count ? pool[idx] : null;
            if (img == null)
            {
                GameObject go = new GameObject("Pic", typeof(RectTransform));
                go.layer = area.gameObject.layer;
                go.transform.SetParent(area, false);
                img = go.AddComponent<Image>();
                img.raycastTarget = false;
                pool.Add(img);
                // Images on a leaf get a PageCurlMesh registered in leaf.PicFx, so UseLeaves and
                // Flip can set its Front flag with the rest of the leaf.
                if (leaf != null)
                {
                    PageCurlMesh fx = go.AddComponent<PageCurlMesh>();
                    fx.State = _curl; fx.LeafRt = leaf.Rt; fx.IsText = true;
                    leaf.PicFx.Add(fx);
                }
            }
            return img;
        }

        // pose une image depuis le coin haut gauche de la zone (y vers le bas)
        static void PutPic(Image img, Sprite sp, float x, float y, float w, float h)
        {
            // Anchors and pivot at the top-left corner, so x and y are offsets from the area's
            // top-left with y going down, the same frame as TextHeight measurements.
            RectTransform rt = img.rectTransform;
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.localScale = Vector3.one;
            img.sprite = sp;
            img.color = Color.white;
            img.gameObject.SetActive(true);
        }

        // Images d'une page : dessins saisis, cartes de recettes, fiche du bestiaire et icônes de
        // statistiques, placés à la hauteur de leur repère dans le texte.
        void PlacePics(RectTransform area, string pageText, List<Image> pool, Leaf leaf)
        {
            // Counts every image placed from the pool, of any kind. The final loop hides all
            // pooled images past this count, even when an exception stops placement midway.
            int used = 0;
            try
            {
                // Cheap substring scans decide which kinds are present; nothing is measured when
                // none is.
                bool hasPic = !string.IsNullOrEmpty(pageText) && (pageText.IndexOf("[dessin:", StringComparison.Ordinal) >= 0 || pageText.IndexOf("[icone:", StringComparison.Ordinal) >= 0);
                bool hasCard = !string.IsNullOrEmpty(pageText) && pageText.IndexOf("[carte:", StringComparison.Ordinal) >= 0;
                bool hasFiche = !string.IsNullOrEmpty(pageText) && pageText.IndexOf("[fiche:", StringComparison.Ordinal) >= 0;
                bool hasStat = !string.IsNullOrEmpty(pageText) && StatMarkRx.IsMatch(pageText);
                if (hasPic || hasFiche || hasStat || hasCard)
                {
                    // top is the height of one line, and lineH is what a second line adds. A
                    // marker's y is the height of the text before it plus "M", minus top, which is
                    // the top of the marker's line. For example, a marker on the third line gives
                    // about 2 × lineH.
                    float top = TextHeight("M");
                    float lineH = TextHeight("M\nM") - top;
                    float areaW = area.rect.width;
                    float areaH = area.rect.height;
                    // Fallback sizes for when the area has no layout yet.
                    if (areaW < 50f) areaW = TextW;
                    if (areaH < 50f) areaH = PageHeight();

                    if (hasPic)
                    {
                        foreach (Match m in PicRx.Matches(pageText))
                        {
                            // At most 8 images in this loop. A drawing (not an icon) is placed
                            // only while fewer than 3 images are on the page, and the loop stops
                            // at the first drawing beyond that.
                            if (used >= 8) break;
                            bool icon = m.Groups[1].Value == "icone";
                            float y = TextHeight(pageText.Substring(0, m.Index) + "M") - top;
                            // Each reserved line is a newline plus a no-break space, two
                            // characters, and there are at least 3 lines. For example, 10
                            // characters after the marker give 1 + 5 = 6 lines, drawn 6 × lineH ×
                            // 0.95 tall.
                            int lines = 1 + m.Groups[3].Value.Length / 2;
                            if (lines < 3) lines = 3;
                            // An icon starts one line lower and sits at the left margin; a drawing
                            // is centred across the page.
                            if (icon) y += lineH;
                            if (!icon && used >= 3) break;
                            float h = lineH * lines * 0.95f;
                            float room = areaH - y;
                            // Skipped when less than 60% of its height fits below the marker,
                            // otherwise shrunk to the room that is left.
                            if (room < h * 0.6f) continue;
                            if (room < h) h = room;
                            // Icon names get the "i_" prefix, so SketchSprite builds them from the
                            // game's item icons.
                            Sprite sp = SketchSprite(icon ? "i_" + m.Groups[2].Value : m.Groups[2].Value);
                            if (sp == null) continue;
                            float aspect = sp.rect.width / Mathf.Max(1f, sp.rect.height);
                            float w = h * aspect;
                            // Width is capped at the page width and the height reduced to keep the
                            // aspect ratio.
                            if (w > areaW) { w = areaW; h = w / aspect; }
                            Image img = AcquirePic(area, pool, used, leaf);
                            PutPic(img, sp, icon ? 2f : (areaW - w) * 0.5f, y + lineH * 0.15f, w, h);
                            SetFrame(img, false, leaf);
                            used++;
                        }
                    }

                    if (hasCard)
                    {
                        // Counts both frames and icons, so the cap of 16 means at most 8 cards
                        // that have both.
                        int cards = 0;
                        foreach (Match m in CardRx.Matches(pageText))
                        {
                            if (cards >= 16) break;
                            string id = m.Groups[1].Value;
                            // Lines declared in the marker. The frame is one line taller and
                            // starts half a line below the marker line; for example, a 3-line card
                            // gets a frame 4 × lineH high.
                            int lines = int.Parse(m.Groups[2].Value);
                            float y = TextHeight(pageText.Substring(0, m.Index) + "M") - top;
                            float ch = lineH * (lines + 1);
                            float cw = areaW - 2f;
                            // Rounded to whole pixels, which is also the frame cache key.
                            Sprite frame = CardFrameSprite(Mathf.RoundToInt(cw), Mathf.RoundToInt(ch));
                            if (frame != null)
                            {
                                PutPic(AcquirePic(area, pool, used, leaf), frame, 1f, y + lineH * 0.5f, cw, ch);
                                used++; cards++;
                            }
                            // "x" is the id BuildRecipeBook writes for unknown recipes and gets
                            // the inconnu.png picture; other ids use the framed item icon.
                            Sprite icon = id == "x" ? InconnuSprite() : SketchSprite("i_" + id);
                            if (icon != null)
                            {
                                // The icon is three lines tall, one line below the frame top, and
                                // 14 pixels in, inside the blank indent that BuildRecipeBook puts
                                // before the card text.
                                float ih = lineH * 3f * 0.95f;
                                float iw = ih * (icon.rect.width / Mathf.Max(1f, icon.rect.height));
                                PutPic(AcquirePic(area, pool, used, leaf), icon, 14f, y + lineH + lineH * 0.15f, iw, ih);
                                used++; cards++;
                            }
                        }
                    }

                    // Only the first fiche marker on a page is drawn.
                    Match fiche = hasFiche ? FicheRx.Match(pageText) : null;
                    if (fiche != null && fiche.Success)
                    {
                        string key = fiche.Groups[1].Value;
                        // "?" is an unknown beast, "s_name" a generic sketch, and any other key a
                        // creature sketch looked up as "k_" + key.
                        Sprite sp = key == "?" ? InconnuSprite()
                            : key.StartsWith("s_", StringComparison.Ordinal) ? SketchSprite(key.Substring(2)) : SketchSprite("k_" + key);
                        // The fiche covers the page plus CardIndent (12 pixels) in each dimension.
                        // Its 26-pixel border is scaled from the 402-wide page; for example, fw =
                        // 353 gives a border of about 22.8.
                        float fw = areaW + CardIndent, fh = areaH + CardIndent;
                        float border = 26f * fw / 402f;
                        if (sp != null)
                        {
                            // Scale that fits the sketch inside the border, never more than 1.6
                            // times its size.
                            float k = Mathf.Min((fw - 2f * border) / sp.rect.width, (fh - 2f * border) / sp.rect.height, 1.6f);
                            float w = sp.rect.width * k, h = sp.rect.height * k;
                            // Centred on the page area.
                            PutPic(AcquirePic(area, pool, used, leaf), sp, (areaW - w) * 0.5f, (areaH - h) * 0.5f, w, h);
                            used++;
                        }
                        Sprite cadre = CadreSprite();
                        if (cadre != null)
                        {
                            // Takes a later pool index than the sketch, so when both were created
                            // in this order it is drawn above it. Shifting by −6 splits the 12
                            // extra pixels between both sides.
                            PutPic(AcquirePic(area, pool, used, leaf), cadre, -6f, -6f, fw, fh);
                            used++;
                        }
                    }

                    if (hasStat)
                    {
                        // Icons are 0.92 of a line high, centred vertically in their line at x =
                        // 2, inside the padding that BuildBestLeft's iconPad leaves.
                        float size = lineH * 0.92f;
                        foreach (Match m in StatMarkRx.Matches(pageText))
                        {
                            if (used >= 24) break;
                            // The character's offset from U+E000 picks the stat name; values
                            // outside StatNames are skipped.
                            int n = m.Value[0] - 0xE000;
                            if (n < 1 || n >= StatNames.Length) continue;
                            float y = TextHeight(pageText.Substring(0, m.Index) + "M") - top;
                            Sprite sp = StatIcon(StatNames[n]);
                            if (sp == null) continue;
                            PutPic(AcquirePic(area, pool, used, leaf), sp, 2f, y + (lineH - size) * 0.5f, size, size);
                            used++;
                        }
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Journal : croquis : " + e.Message); }
            // Hides every pooled image this pass did not use, so a page with fewer pictures shows
            // no stale ones.
            for (int k = used; k < pool.Count; k++) pool[k].gameObject.SetActive(false);
        }

        static Sprite CadreSprite()
        {
            // Loaded on first request only; a failure is remembered and returns null from then on.
            if (!_cadreTried) { _cadreTried = true; _cadreSprite = LoadPlainSprite("cadre.png"); }
            return _cadreSprite;
        }
        static Sprite InconnuSprite()
        {
            if (!_inconnuTried) { _inconnuTried = true; _inconnuSprite = LoadPlainSprite("inconnu.png"); }
            return _inconnuSprite;
        }
        /// <summary>
        /// Builds a new texture and sprite on each call; its callers keep the result.
        /// </summary>
        static Sprite LoadPlainSprite(string file)
        {
            try
            {
                string p = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), file);
                if (!File.Exists(p)) { Plugin.Log.LogWarning("Journal : image introuvable : " + p); return null; }
                Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                t.hideFlags = HideFlags.HideAndDontSave;
                if (!ImageConversion.LoadImage(t, File.ReadAllBytes(p))) return null;
                t.filterMode = FilterMode.Bilinear;
                return Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Journal : " + file + " : " + e.Message); }
            return null;
        }
        /// <summary>
        /// The first call scans every loaded sprite once and keeps the first one found per wanted
        /// name. After that only this dictionary is searched, so sprites loaded later are not
        /// found.
        /// </summary>
        static Sprite GameSprite(string wanted)
        {
            try
            {
                if (_gameSprites == null)
                {
                    _gameSprites = new Dictionary<string, Sprite>();
                    HashSet<string> wantedSet = new HashSet<string>(GameIconNames.Values);
                    foreach (Sprite s in Resources.FindObjectsOfTypeAll<Sprite>())
                        if (s != null && wantedSet.Contains(s.name) && !_gameSprites.ContainsKey(s.name)) _gameSprites[s.name] = s;
                }
                Sprite found; if (_gameSprites.TryGetValue(wanted, out found) && found != null) return found;
            }
            catch (Exception e) { Plugin.Log.LogDebug("icone du jeu : " + e.Message); }
            return null;
        }
        static Dictionary<string, Sprite> _gameSprites;

        // icône de statistique : d'abord le jeu lui-même ; sinon une image posée à côté de la dll ;
        // sinon un dessin.
        static Sprite StatIcon(string name)
        {
            // A cached null is ignored, so a stat without a sprite is resolved again next time.
            Sprite cached;
            if (_statIcons.TryGetValue(name, out cached) && cached != null) return cached;
            Sprite s = null;
            // Order of sources: the game's sprite, then ic_<name>.png beside the dll, then the
            // drawn icon.
            string gname; if (GameIconNames.TryGetValue(name, out gname)) s = GameSprite(gname);
            if (s == null) s = LoadPlainSprite("ic_" + name + ".png");
            if (s == null) s = DrawStatIcon(name);
            _statIcons[name] = s; return s;
        }

        /// <summary>
        /// 40×40 icon with a 2-pixel dark border. Shapes are painted in order, each overwriting the
        /// last. Texture row 0 is the bottom, so y grows upward; the "pv" highlight at (16, 24)
        /// sits left of and above the centre.
        /// </summary>
        static Sprite DrawStatIcon(string name)
        {
            const int N = 40;
            Color32[] buf = new Color32[N * N];
            Color32 fill = new Color32(176, 150, 112, 255), line = new Color32(66, 46, 28, 255);
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                    buf[y * N + x] = (x < 2 || y < 2 || x >= N - 2 || y >= N - 2) ? line : fill;

            // Fills pixels whose centre lies within r of (cx, cy).
            Action<float, float, float, Color32> disk = (cx, cy, r, c) =>
            {
                for (int y = 0; y < N; y++)
                    for (int x = 0; x < N; x++)
                    {
                        float dx = x + 0.5f - cx, dy = y + 0.5f - cy;
                        if (dx * dx + dy * dy <= r * r) buf[y * N + x] = c;
                    }
            };
            // Even-odd ray-crossing test per pixel centre; pts holds x, y pairs of a closed
            // polygon.
            Action<float[], Color32> poly = (pts, c) =>
            {
                int n = pts.Length / 2;
                for (int y = 0; y < N; y++)
                    for (int x = 0; x < N; x++)
                    {
                        float px = x + 0.5f, py = y + 0.5f;
                        bool inside = false;
                        for (int i = 0, j = n - 1; i < n; j = i++)
                        {
                            float xi = pts[2 * i], yi = pts[2 * i + 1], xj = pts[2 * j], yj = pts[2 * j + 1];
                            if ((yi > py) != (yj > py) && px < (xj - xi) * (py - yi) / (yj - yi) + xi) inside = !inside;
                        }
                        if (inside) buf[y * N + x] = c;
                    }
            };
            // Fills pixels whose centre lies within w/2 of the segment, comparing squared distance
            // against w²/4. A zero-length segment becomes a dot.
            Action<float, float, float, float, float, Color32> thick = (x0, y0, x1, y1, w, c) =>
            {
                float dx = x1 - x0, dy = y1 - y0, len2 = dx * dx + dy * dy;
                for (int y = 0; y < N; y++)
                    for (int x = 0; x < N; x++)
                    {
                        float px = x + 0.5f - x0, py = y + 0.5f - y0;
                        float t = len2 > 0 ? Mathf.Clamp01((px * dx + py * dy) / len2) : 0f;
                        float ex = px - t * dx, ey = py - t * dy;
                        if (ex * ex + ey * ey <= w * w * 0.25f) buf[y * N + x] = c;
                    }
            };

            // Unknown names fall to the default brown disk.
            switch (name)
            {
                case "pv":
                    disk(20f, 20f, 12f, new Color32(110, 8, 8, 255));
                    disk(20f, 20f, 10f, new Color32(205, 20, 20, 255));
                    disk(16f, 24f, 3f, new Color32(255, 150, 150, 255));
                    break;
                case "impact":
                    thick(11f, 10f, 27f, 29f, 3f, new Color32(70, 48, 36, 255));
                    thick(23f, 35f, 33f, 25f, 8f, new Color32(112, 112, 118, 255));
                    thick(23f, 35f, 33f, 25f, 4f, new Color32(150, 150, 156, 255));
                    break;
                case "physique":
                    thick(9f, 9f, 31f, 31f, 3f, new Color32(140, 140, 146, 255));
                    thick(9f, 31f, 31f, 9f, 3f, new Color32(140, 140, 146, 255));
                    thick(8f, 14f, 14f, 8f, 3f, new Color32(80, 70, 60, 255));
                    thick(8f, 26f, 14f, 32f, 3f, new Color32(80, 70, 60, 255));
                    break;
                case "decline":
                    disk(20f, 22f, 11f, new Color32(112, 192, 62, 255));
                    poly(new float[] { 14f, 9f, 26f, 9f, 25f, 17f, 15f, 17f }, new Color32(112, 192, 62, 255));
                    disk(16f, 23f, 2.8f, new Color32(26, 52, 22, 255));
                    disk(24f, 23f, 2.8f, new Color32(26, 52, 22, 255));
                    break;
                case "gel":
                    poly(new float[] { 20f, 5f, 34f, 20f, 20f, 35f, 6f, 20f }, new Color32(110, 120, 250, 255));
                    poly(new float[] { 20f, 12f, 27f, 20f, 20f, 28f, 13f, 20f }, new Color32(180, 185, 255, 255));
                    break;
                case "etheree":
                    disk(20f, 20f, 12.5f, new Color32(150, 50, 150, 255));
                    disk(20f, 20f, 7f, new Color32(70, 22, 80, 255));
                    disk(20f, 20f, 3.5f, new Color32(235, 130, 235, 255));
                    break;
                case "foudre":
                    poly(new float[] { 23f, 36f, 10f, 20f, 19f, 20f, 15f, 5f, 31f, 24f, 21f, 24f, 27f, 36f }, new Color32(246, 214, 28, 255));
                    break;
                case "feu":
                    poly(new float[] { 20f, 36f, 29f, 22f, 32f, 14f, 26f, 6f, 14f, 6f, 8f, 14f, 12f, 22f, 16f, 17f, 20f, 27f }, new Color32(214, 54, 30, 255));
                    disk(20f, 13f, 4.5f, new Color32(250, 170, 40, 255));
                    break;
                default:
                    disk(20f, 20f, 9f, new Color32(120, 100, 80, 255));
                    break;
            }

            Texture2D t = new Texture2D(N, N, TextureFormat.RGBA32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.filterMode = FilterMode.Bilinear;
            t.SetPixels32(buf); t.Apply(false);
            return Sprite.Create(t, new Rect(0f, 0f, N, N), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// One-time diagnostic that writes icones.log in BepInEx's config folder under
        /// OutwardJournal. It lists loaded sprites prefixed "S  " and textures prefixed "T  " whose
        /// names contain any hint word, in sorted order and capped at 1500 lines. Duplicate names
        /// collapse into one key.
        /// </summary>
        static void LogIconCandidates()
        {
            // diagnostic ponctuel : liste les noms d'images du jeu susceptibles d'être les icônes
            // de statistiques
            if (_iconLogged) return;
            // Set before the work starts, so a failure is not retried either.
            _iconLogged = true;
            try
            {
                string[] hints = { "damage", "dmg", "physical", "ethereal", "decay", "electric", "lightning", "frost", "fire", "flame", "impact", "health", "resist", "protect", "skull", "hammer", "stat" };
                SortedDictionary<string, string> names = new SortedDictionary<string, string>();
                foreach (Sprite s in Resources.FindObjectsOfTypeAll<Sprite>())
                    if (s != null && !string.IsNullOrEmpty(s.name)) names["S  " + s.name] = s.rect.width.ToString("0") + "x" + s.rect.height.ToString("0");
                foreach (Texture2D t in Resources.FindObjectsOfTypeAll<Texture2D>())
                    if (t != null && !string.IsNullOrEmpty(t.name)) names["T  " + t.name] = t.width + "x" + t.height;
                StringBuilder sb = new StringBuilder();
                int shown = 0;
                foreach (KeyValuePair<string, string> kv in names)
                {
                    string low = kv.Key.ToLowerInvariant();
                    bool ok = false;
                    foreach (string h in hints) if (low.Contains(h)) { ok = true; break; }
                    if (ok)
                    {
                        sb.AppendLine(kv.Key + "  (" + kv.Value + ")");
                        if (++shown >= 1500) break;
                    }
                }
                string dir = Path.Combine(Paths.ConfigPath, "OutwardJournal");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "icones.log"), "images trouvees : " + shown + " sur " + names.Count + Environment.NewLine + sb, Encoding.UTF8);
            }
            catch (Exception e) { Plugin.Log.LogDebug("icones.log : " + e.Message); }
        }

        // Croquis .................................................
        static Sprite SketchSprite(string key)
        {
            // The cache also holds nulls, so a missing sketch is looked up only once.
            Sprite cached;
            if (_sketches.TryGetValue(key, out cached)) return cached;
            // nom commençant par "i_" : icône d'objet du jeu, en cache aussi
            if (key.StartsWith("i_", StringComparison.Ordinal))
            {
                // "i_" followed by an item id gives the item's game icon with a wood frame.
                Sprite ip = FramedIcon(ItemIcon(key.Substring(2))); _sketches[key] = ip; return ip;
            }
            // "b_" : planche du bestiaire, "k_" : croquis de bête ; ce qui manque retombe sur
            // le crâne
            if (key.StartsWith("b_", StringComparison.Ordinal) || key.StartsWith("k_", StringComparison.Ordinal))
            {
                // "k_" keys read the creatures sources and "b_" keys the bestiary sheet. Anything
                // missing falls back to the "crane" sketch, which is cached under its own key as
                // well.
                Sprite s = key[0] == 'k' ? AtlasSprite("creatures", key.Substring(2)) : AtlasSprite("bestiary", key.Substring(2));
                if (s == null) s = SketchSprite("crane");
                _sketches[key] = s; return s;
            }
            Sprite sprite = null;
            try
            {
                // sketches.png is read once; a missing file leaves _sketchTex null, and every
                // later plain name then gets a null sprite.
                if (!_sketchTried)
                {
                    _sketchTried = true;
                    string dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
                    string path = Path.Combine(dir, "sketches.png");
                    if (File.Exists(path))
                    {
                        Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        t.hideFlags = HideFlags.HideAndDontSave;
                        if (ImageConversion.LoadImage(t, File.ReadAllBytes(path)))
                        {
                            t.filterMode = FilterMode.Bilinear;
                            _sketchTex = t;
                        }
                    }
                    else Plugin.Log.LogWarning("Journal : planche de croquis introuvable : " + path);
                }
                if (_sketchTex != null)
                {
                    // planche de 3 colonnes sur 2 rangées, comptées depuis le haut à gauche
                    int col, row;
                    // A 3×2 grid counted from the top-left. "crane" and any other unlisted name
                    // take cell (1, 1). For example, on a 768×512 sheet, "loup" (column 0, row 1)
                    // is Rect(0, 0, 256, 256) and "oiseau" is Rect(0, 256, 256, 256).
                    switch (key)
                    {
                        case "oiseau": col = 0; row = 0; break;
                        case "bandit": col = 1; row = 0; break;
                        case "hyene":  col = 2; row = 0; break;
                        case "loup":   col = 0; row = 1; break;
                        case "creature": col = 2; row = 1; break;
                        default:       col = 1; row = 1; break;
                    }
                    float cw = _sketchTex.width / 3f, cht = _sketchTex.height / 2f;
                    sprite = Sprite.Create(_sketchTex,
                        new Rect(col * cw, _sketchTex.height - (row + 1) * cht, cw, cht),
                        new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Journal : croquis : " + e.Message); }
            // Cached even when null.
            _sketches[key] = sprite;
            return sprite;
        }
        static Texture2D _sketchTex;
        static bool _sketchTried;

        // portion rectangulaire de la maquette, en coordonnées image (y vers le bas)
        static Sprite SpriteOf(Texture2D tex, float x0, float y0, float x1, float y1)
        {
            // Scales from 1024×700 layout units to the real texture size and flips y. For example,
            // a 2048×1400 texture and the box 44..512 × 80..632 give Rect(88, 1400 − 1264 = 136,
            // 936, 1104).
            float sx = tex.width / ImgW, sy = tex.height / ImgH;
            Rect r = new Rect(x0 * sx, tex.height - y1 * sy, (x1 - x0) * sx, (y1 - y0) * sy);
            return Sprite.Create(tex, r, new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
        }

        /// <summary>
        /// Creates every object in sibling order, which is also drawing order: background, top and
        /// bottom plates, pages, settings panel, table-of-contents link, then the two leaves.
        /// </summary>
        void Build(RectTransform canvasRt)
        {
            GameObject wgo = new GameObject("OJ_Book", typeof(RectTransform));
            wgo.layer = canvasRt.gameObject.layer;
            _winRt = wgo.transform as RectTransform;
            _winRt.SetParent(canvasRt, false);
            // Centred on the canvas at a fixed size; all children are anchored in fractions of it.
            _winRt.anchorMin = new Vector2(0.5f, 0.5f);
            _winRt.anchorMax = new Vector2(0.5f, 0.5f);
            _winRt.pivot = new Vector2(0.5f, 0.5f);
            _winRt.sizeDelta = new Vector2(WinW, WinH);
            _winRt.anchoredPosition = Vector2.zero;
            _winRt.localScale = Vector3.one;
            _window = wgo;

            // Plays the page sound in 2D (spatialBlend 0).
            _audio = wgo.AddComponent<AudioSource>();
            _audio.playOnAwake = false;
            _audio.spatialBlend = 0f;

            // le livre : image peinte plein cadre
            Texture2D book = BookTexture();
            Image bg = wgo.AddComponent<Image>();
            if (book != null)
            {
                bg.sprite = SpriteOf(book, 0, 0, ImgW, ImgH);
                bg.color = Color.white;
            }
            else
                bg.color = new Color(0.55f, 0.4f, 0.25f, 1f);   // repli minimal si l'image est introuvable
            // The full-size background takes clicks, so clicks on the book do not reach the game
            // UI beneath it.
            bg.raycastTarget = true;      // l'image couvre tout le livre et reçoit les clics

            // Zone de déplacement du carnet, en haut : une image invisible avec un
            // « EventTrigger », car il faut un graphique pour recevoir le glisser.
            Component dragGo = ImgRect("Drag", _winRt, 0f, 0f, 860f, 76f);
            // Fully transparent, but an Image is still needed for the EventTrigger to receive drag
            // events.
            Image dragImg = dragGo.gameObject.AddComponent<Image>();
            dragImg.color = new Color(0, 0, 0, 0);
            EventTrigger dragTrigger = dragGo.gameObject.AddComponent<EventTrigger>();
            EventTrigger.Entry drag = new EventTrigger.Entry();
            drag.eventID = EventTriggerType.Drag;
            drag.callback.AddListener(delegate(BaseEventData d)
            {
                PointerEventData pd = d as PointerEventData;
                if (pd == null) return;
                // pd.delta is in screen pixels. Dividing by the canvas scale factor turns it into
                // canvas units, so the book follows the pointer at any UI scale. Scale factors
                // near zero are treated as 1.
                float s = (_canvas != null && _canvas.scaleFactor > 0.01f) ? _canvas.scaleFactor : 1f;
                _winRt.anchoredPosition = _winRt.anchoredPosition + pd.delta / s;
            });
            dragTrigger.triggers.Add(drag);

            // Header text shrinks between 16 and 26 to fit long character names.
            _head = NewText(ImgRect("Head", _winRt, 424, 16, 712, 68), "Carnet", 26, TextAnchor.MiddleCenter, Gold);
            _head.resizeTextForBestFit = true; _head.resizeTextMinSize = 16; _head.resizeTextMaxSize = 26;
            // "out _" discards the label, which is not needed afterwards.
            NewPlateButton(ImgRect("Close", _winRt, 868, 16, 932, 68), "X", out _, 22, delegate { CloseWindow(true); });

            NewPlateButton(ImgRect("New", _winRt, LX0, 644, 320, 686), "+ Nouvelle entrée", out _, 20, NewEntry);
            // GoSpread clamps the target, so these buttons do nothing on the first or last spread.
            NewPlateButton(ImgRect("Prev", _winRt, 404, 644, 452, 686), "<", out _, 22, delegate { GoSpread(_spread - 1); });
            _counter = NewText(ImgRect("Counter", _winRt, 458, 644, 566, 686), "1-2 / 2", 18, TextAnchor.MiddleCenter, Gold);
            NewPlateButton(ImgRect("Next", _winRt, 572, 644, 620, 686), ">", out _, 22, delegate { GoSpread(_spread + 1); });

            // réglages : plaque sans texte, l'engrenage est une icône dessinée posée dessus
            NewPlateButton(ImgRect("Gear", _winRt, 736, 20, 856, 64), "", out _, 17, ToggleSettings);
            // The gear is drawn over a blank plate and takes no raycasts, so clicks reach the
            // plate's button.
            Component gearBox = ImgRect("GearIcon", _winRt, 778, 24, 814, 60);
            Image gearImg = gearBox.gameObject.AddComponent<Image>();
            gearImg.sprite = GearSprite();
            gearImg.raycastTarget = false;

            // Onglets : Journal, Bestiaire, Recettes.
            NewPlateButton(ImgRect("TabJ", _winRt, 60, 20, 170, 64), "Journal", out _tabLabel[0], 20, delegate { SetTab(0); });
            NewPlateButton(ImgRect("TabC", _winRt, 176, 20, 286, 64), "Bestiaire", out _tabLabel[1], 18, delegate { SetTab(1); });
            NewPlateButton(ImgRect("TabR", _winRt, 292, 20, 402, 64), "Recettes", out _tabLabel[2], 18, delegate { SetTab(2); });
            _infoLabel = NewText(ImgRect("Info", _winRt, 708, 644, 932, 686), "", 17, TextAnchor.MiddleCenter, Gold);
            _infoLabel.resizeTextForBestFit = true; _infoLabel.resizeTextMinSize = 9; _infoLabel.resizeTextMaxSize = 17;

            // Les deux pages de saisie.
            BuildPage(0, LX0, TY0, LX1, TY1, "Écris ici...");
            BuildPage(1, RX0, TY0, RX1, TY1, "");
            BuildSettings();

            // Retour au sommaire des recettes, sous la page de gauche
            Component tocGo = ImgRect("TocBtn", _winRt, 82, 604, 284, 630);
            Text tocLbl = NewText((RectTransform)tocGo, "« Sommaire", 17, TextAnchor.MiddleLeft, new Color(0.48f, 0.165f, 0.11f, 1f));
            tocLbl.fontStyle = FontStyle.Bold; tocLbl.horizontalOverflow = HorizontalWrapMode.Overflow;
            // Unlike StyleText's default, this label takes raycasts because it is the button's
            // only graphic.
            tocLbl.raycastTarget = true;
            Button btn = tocGo.gameObject.AddComponent<Button>();
            btn.targetGraphic = tocLbl;
            ColorBlock cb = btn.colors;
            cb.highlightedColor = new Color(0.75f, 0.45f, 0.30f, 1f);
            cb.pressedColor = new Color(0.60f, 0.35f, 0.25f, 1f);
            btn.colors = cb;
            btn.navigation = new Navigation { mode = Navigation.Mode.None };
            // Acts only on the recipes tab and outside a flip; spread 0 is where the table of
            // contents begins.
            btn.onClick.AddListener(delegate { if (_tab == 2 && !_animating) GoSpread(0); });
            // Hidden until UpdateTabs or Tick finds the reader past the table-of-contents pages.
            _tocBtn = tocGo.gameObject; _tocBtn.SetActive(false);

            // Les feuilles qui tournent, découpées dans l'image du livre, une par côté
            _leafL = BuildLeaf("LeafL", book, PageX0, PageGut, LX0, LX1, new Vector2(1f, 0.5f));
            _leafR = BuildLeaf("LeafR", book, PageGut, PageX1, RX0, RX1, new Vector2(0f, 0.5f));

            // Everything stays hidden until OpenWindow.
            _window.SetActive(false);
        }

        void BuildPage(int i, float x0, float y0, float x1, float y1, string placeholder)
        {
            Slot s = _slots[i];
            // Deco receives the rich-text overlay that SyncDeco renders over the field.
            s.Field = NewPageInput(ImgRect("Page" + (i + 1), _winRt, x0, y0, x1, y1), placeholder, out s.Deco);
            // numéro de page sous la page
            s.Number = NewText(ImgRect("Num" + (i + 1), _winRt, x0, y1 + 4, x1, y1 + 40), "", 16, TextAnchor.MiddleCenter, InkSoft);

            int idx = i;
            // Listeners carry the slot index so both pages share OnEdited and OnEndEdit.
            s.Field.onValueChanged.AddListener(delegate(string v) { OnEdited(idx, v); });
            s.Field.onEndEdit.AddListener(delegate(string v) { OnEndEdit(idx, v); });
        }

        /// <summary>
        /// Builds a turning page: an image cropped from the book (or a flat colour when the image
        /// is missing), with a text child and curl effects on both.
        /// </summary>
        Leaf BuildLeaf(string name, Texture2D book, float ax0, float ax1, float tx0, float tx1, Vector2 pivot)
        {
            Leaf l = new Leaf();
            l.Rt = ImgRect(name, _winRt, ax0, PageY0, ax1, PageY1);
            l.Rt.pivot = pivot;
            l.Img = l.Rt.gameObject.AddComponent<Image>();
            if (book != null)
            {
                l.Img.sprite = SpriteOf(book, ax0, PageY0, ax1, PageY1);
                l.Img.color = Color.white;
            }
            else
                l.Img.color = new Color(0.9f, 0.82f, 0.62f, 1f);
            l.Img.raycastTarget = true;

            // texte en enfant, pour qu'il se déforme avec sa page
            RectTransform tr = new GameObject("Text", typeof(RectTransform)).transform as RectTransform;
            tr.gameObject.layer = l.Rt.gameObject.layer;
            tr.SetParent(l.Rt, false);
            float w = ax1 - ax0, h = PageY1 - PageY0;
            // Places the leaf text over the writing area. For the right leaf (512..980, 468 wide),
            // x runs from 26/468 ≈ 0.056 to 428/468 ≈ 0.915 and y from 1 − 504/552 ≈ 0.087 to 1 −
            // 26/552 ≈ 0.953.
            tr.anchorMin = new Vector2((tx0 - ax0) / w, 1f - 504f / h);
            tr.anchorMax = new Vector2((tx1 - ax0) / w, 1f - 26f / h);
            tr.offsetMin = new Vector2(6, 6);
            tr.offsetMax = new Vector2(-6, -6);
            tr.localScale = Vector3.one;
            // Same font size, colour and 6-pixel insets as the page fields, so text does not jump
            // when a leaf replaces a page.
            l.Txt = StyleText(tr.gameObject.AddComponent<Text>(), "", 20, TextAnchor.UpperLeft, Ink);
            l.Txt.verticalOverflow = VerticalWrapMode.Truncate;
            l.Txt.supportRichText = true;
            // déformation de la page et de son texte pendant qu'elle tourne
            l.ImgFx = l.Rt.gameObject.AddComponent<PageCurlMesh>();
            l.ImgFx.State = _curl; l.ImgFx.LeafRt = l.Rt; l.ImgFx.IsText = false;
            l.TxtFx = tr.gameObject.AddComponent<PageCurlMesh>();
            l.TxtFx.State = _curl; l.TxtFx.LeafRt = l.Rt; l.TxtFx.IsText = true;

            l.Rt.gameObject.SetActive(false);
            return l;
        }

        void OpenWindow()
        {
            try
            {
                // Every open starts on the journal tab with settings closed.
                _tab = 0;
                HideSettings();
                // Clearing the id makes RefreshCharacter reload data from Store even for the same
                // character.
                _charId = null;
                RefreshCharacter();
                _window.SetActive(true);
                _winRt.SetAsLastSibling();           // devant tout le reste du canvas
                // Forces layout so the page rects have real sizes before PageHeight and TextHeight
                // measure with them.
                Canvas.ForceUpdateCanvases();
                _animating = false;
                SetInteractable(!string.IsNullOrEmpty(_charId));
                RebuildPages();
                // Setting the maximum and clamping opens the book on its last spread, where the
                // newest writing is.
                _spread = Int32.MaxValue; ClampSpread();
                RefreshSlots();
                HideHost(true);
                // Starts the 0.5 s grace period during which Tick does not auto-close.
                _openedAt = Time.unscaledTime;
                Plugin.Log.LogInfo("[Diag] carnet ouvert (" + _winRt.rect.width.ToString("0") + "x" + _winRt.rect.height.ToString("0") + ", " + _starts.Count.ToString() + " page(s)).");
            }
            catch (Exception e) { Plugin.Log.LogError("Journal : ouverture du carnet : " + e); }
        }

        /// <summary>
        /// Saves, drops focus, gives the game menu back its look and clicks, and hides both leaves.
        /// userClose also closes the game's quest log; Tick passes false because that menu has
        /// already gone.
        /// </summary>
        void CloseWindow(bool userClose)
        {
            HideSettings();
            SaveIfDirty();
            Deselect();
            HideHost(false);
            _animating = false;
            _leafL.Rt.gameObject.SetActive(false);
            _leafR.Rt.gameObject.SetActive(false);
            _window.SetActive(false);
            if (userClose) HideGameMenu();
        }

        static readonly Color Ink = new Color(0.17f, 0.11f, 0.06f, 1f);
        static readonly Color InkSoft = new Color(0.42f, 0.32f, 0.20f, 1f);
        static readonly Color Gold = new Color(0.93f, 0.78f, 0.45f, 1f);

        // Sommaires et fiches des onglets Recettes et Bestiaire : débuts de page et positions
        readonly List<int> _recTocStarts = new List<int>();
        /// <summary>
        /// Absolute offset in _book of each recipe card, in table-of-contents order;
        /// BuildRecipeBook shifts them by _recBodyStart.
        /// </summary>
        readonly List<int> _recOffsets = new List<int>();
        /// <summary>
        /// Bestiary entries in table-of-contents order; index n matches the U+E100 + n mark.
        /// </summary>
        readonly List<BestSlot> _bestSlots = new List<BestSlot>();
        /// <summary>
        /// Page starts of the whole bestiary book: the table-of-contents pages, then two pages per
        /// beast.
        /// </summary>
        readonly List<int> _bestStarts = new List<int>();

        // ------ Page plaquée sur la page affichée ------

        class Slot
        {
            public InputField Field;
            public Text Number;
            public Text Deco;
            /// <summary>
            /// Text last shown or typed in this slot; OnEndEdit puts it back when the field ends
            /// with something else.
            /// </summary>
            public string Last = "";
            /// <summary>
            /// A one-character start value that differs from the empty text of a new field, so the
            /// first SyncDeco always renders.
            /// </summary>
            public string DecoSrc = "\x01";
            /// <summary>
            /// Image pool for this page's pictures, reused by PlacePics.
            /// </summary>
            public readonly List<Image> Pics = new List<Image>();
            /// <summary>
            /// Pool of invisible click zones reused by PlaceToc.
            /// </summary>
            public readonly List<Image> Tocs = new List<Image>();
        }

        // Feuille qui tourne : image de page, texte et images posées dessus.
        class Leaf
        {
            public RectTransform Rt;
            public Image Img;
            public Text Txt;
            public PageCurlMesh ImgFx, TxtFx;
            public readonly List<Image> Pics = new List<Image>();
            /// <summary>
            /// Curl effects of this leaf's images and frames. They are added when those objects are
            /// created and flipped to front or back in UseLeaves and Flip.
            /// </summary>
            public readonly List<PageCurlMesh> PicFx = new List<PageCurlMesh>();
        }

        // Une fiche du bestiaire : bête de la liste du jeu ou entrée notée à part.
        class BestSlot
        {
            public string Key;
            public string Name;
            public string Sketch;
            /// <summary>
            /// Saved record of the beast; null for a listed beast never recorded. Kills &gt; 0 is
            /// what counts as discovered.
            /// </summary>
            public BestEntry E;
        }

        // ------ État ------

        static void DirtyLeaf(Leaf l)
        {
            // Marks the meshes for rebuilding so the curl effects run again with the new angle;
            // only active pictures are touched.
            l.Img.SetVerticesDirty(); l.Txt.SetVerticesDirty();
            foreach (Image pi in l.Pics)
                if (pi != null && pi.gameObject.activeSelf) pi.SetVerticesDirty();
        }

        void CurlTo(Leaf front, Leaf back, float theta)
        {
            // Computes the curl for theta once, then dirties both leaves.
            _curl.Compute(theta); DirtyLeaf(front); DirtyLeaf(back);
        }

        static void Deselect()
        {
            // Clearing the selection ends editing in any focused page field.
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
        }

        bool AnySlotFocused()
        {
            return (_slots[0].Field != null && _slots[0].Field.isFocused) || (_slots[1].Field != null && _slots[1].Field.isFocused);
        }

        // ------ UI ------

        Text NewText(RectTransform rt, string text, int size, TextAnchor anchor, Color color)
        {
            // Adds a Text to rt's own object and styles it.
            return StyleText(rt.gameObject.AddComponent<Text>(), text, size, anchor, color);
        }

        /// <summary>
        /// Rich text is off by default, so literal "&lt;" shows as typed; only the Deco overlays
        /// and leaf texts enable it.
        /// </summary>
        Text StyleText(Text t, string text, int size, TextAnchor anchor, Color color)
        {
            t.font = _font; t.fontSize = size; t.alignment = anchor;
            t.color = color; t.text = text; t.supportRichText = false;
            t.raycastTarget = false;                 // le clic doit traverser pour frapper le bouton
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            return t;
        }

        /// <summary>
        /// Child filling its parent exactly.
        /// </summary>
        static RectTransform Child(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.layer = parent.gameObject.layer;
            RectTransform rt = go.transform as RectTransform;
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.localScale = Vector3.one;
            return rt;
        }

        /// <summary>
        /// The plates are painted in the book image, so the button's own image stays transparent at
        /// rest and only the hover and press tints show.
        /// </summary>
        void NewPlateButton(RectTransform rt, string label, out Text labelText, int size, UnityEngine.Events.UnityAction onClick)
        {
            // Les plaques sont peintes dans l'image du livre : le bouton n'ajoute qu'un halo au survol.
            Image img = rt.gameObject.AddComponent<Image>();
            img.color = Color.white;
            Button btn = rt.gameObject.AddComponent<Button>();
            btn.targetGraphic = img;
            ColorBlock cb = btn.colors;
            cb.normalColor = new Color(1f, 1f, 1f, 0f);
            cb.highlightedColor = new Color(1.0f, 0.85f, 0.5f, 0.22f);
            cb.pressedColor = new Color(1.0f, 0.8f, 0.4f, 0.4f);
            cb.selectedColor = new Color(1f, 1f, 1f, 0f);
            cb.disabledColor = new Color(1f, 1f, 1f, 0f);
            btn.colors = cb;
            // Navigation is off so keyboard or gamepad navigation never moves focus onto these
            // buttons.
            btn.navigation = new Navigation { mode = Navigation.Mode.None };
            btn.onClick.AddListener(onClick);

            RectTransform labelRt = Child("Label", rt);
            labelText = StyleText(labelRt.gameObject.AddComponent<Text>(), label, size, TextAnchor.MiddleCenter, Gold);
            labelText.horizontalOverflow = HorizontalWrapMode.Overflow;
        }

        InputField NewPageInput(RectTransform rt, string placeholder, out Text deco)
        {
            // Transparent : la page blanche de l'image sert de fond, le texte s'empile par-dessus.
            Image img = rt.gameObject.AddComponent<Image>();
            // Transparent: the blank page in the book image is the visible background.
            img.color = new Color(0, 0, 0, 0);

            RectTransform textRt = Child("Text", rt);
            textRt.offsetMin = new Vector2(6, 6);
            textRt.offsetMax = new Vector2(-6, -6);
            Text txt = StyleText(textRt.gameObject.AddComponent<Text>(), "", 20, TextAnchor.UpperLeft, Ink);
            // Text beyond the page height is cut; pagination keeps each page short enough to fit.
            txt.verticalOverflow = VerticalWrapMode.Truncate;

            RectTransform phRt = Child("Placeholder", rt);
            phRt.offsetMin = new Vector2(6, 6);
            phRt.offsetMax = new Vector2(-6, -6);
            Text ph = StyleText(phRt.gameObject.AddComponent<Text>(), placeholder, 20, TextAnchor.UpperLeft, InkSoft);
            ph.fontStyle = FontStyle.Italic;

            // Rendu : une copie mise en forme de la saisie, posée par-dessus le texte à l'encre
            // transparente. Le champ garde le texte brut ; seul le rendu change.
            txt.color = new Color(Ink.r, Ink.g, Ink.b, 0f);
            // Created after Text and Placeholder, so it draws above both. The field's own text is
            // transparent ink, and the caret and selection come from that raw text.
            RectTransform decoRt = Child("Deco", rt);
            decoRt.offsetMin = new Vector2(6, 6);
            decoRt.offsetMax = new Vector2(-6, -6);
            deco = StyleText(decoRt.gameObject.AddComponent<Text>(), "", 20, TextAnchor.UpperLeft, Ink);
            deco.verticalOverflow = VerticalWrapMode.Truncate;
            deco.supportRichText = true;
            deco.raycastTarget = false;

            // The InputField holds the raw text. Text and Placeholder are bound here, and Deco is
            // only reached through Slot.Deco.
            InputField inp = rt.gameObject.AddComponent<InputField>();
            inp.targetGraphic = img;
            inp.textComponent = txt;
            inp.placeholder = ph;
            // Enter inserts a newline instead of ending the edit.
            inp.lineType = InputField.LineType.MultiLineNewline;
            // Zero means no length limit.
            inp.characterLimit = 0;
            inp.caretColor = Ink;
            inp.customCaretColor = true;
            inp.selectionColor = new Color(0.55f, 0.40f, 0.15f, 0.45f);
            inp.navigation = new Navigation { mode = Navigation.Mode.None };
            return inp;
        }

        /// <summary>
        /// Draws the gear once and caches it. The centre is at 23.5 on the 48-pixel grid. cos(8a)
        /// &gt; 0 gives eight teeth at radius 22.08 with valleys at 0.78 × 22.08 ≈ 17.2, and the
        /// hole inside 0.32 × 22.08 ≈ 7.1 stays transparent.
        /// </summary>
        static Sprite GearSprite()
        {
            if (_gearSprite != null) return _gearSprite;
            Texture2D t = new Texture2D(48, 48, TextureFormat.RGBA32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            Color32[] px = new Color32[48 * 48];
            float c = 23.5f, r = 22.08f;
            for (int y = 0; y < 48; y++)
                for (int x = 0; x < 48; x++)
                {
                    float dx = x - c, dy = y - c;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.Atan2(dy, dx);
                    float outer = Mathf.Cos(8f * a) > 0f ? r : r * 0.78f;   // huit dents
                    bool on = d <= outer && d >= r * 0.32f;
                    px[y * 48 + x] = on ? new Color32(236, 198, 104, 255) : new Color32(0, 0, 0, 0);
                }
            t.SetPixels32(px); t.Apply();
            _gearSprite = Sprite.Create(t, new Rect(0, 0, 48, 48), new Vector2(0.5f, 0.5f), 100f);
            return _gearSprite;
        }

        /// <summary>
        /// Solid brown buttons with an outline for the settings panel, unlike the transparent plate
        /// buttons. The highlight tint above 1 brightens on hover.
        /// </summary>
        Text SimpleButton(RectTransform rt, string label, int size, UnityAction onClick)
        {
            Image img = rt.gameObject.AddComponent<Image>();
            img.color = new Color(0.38f, 0.24f, 0.12f, 1f);
            Outline ol = rt.gameObject.AddComponent<Outline>();
            ol.effectColor = new Color(0.69f, 0.5f, 0.24f, 1f);
            ol.effectDistance = new Vector2(2f, -2f);
            Button btn = rt.gameObject.AddComponent<Button>();
            btn.targetGraphic = img;
            ColorBlock cb = btn.colors;
            cb.highlightedColor = new Color(1.15f, 1.05f, 0.9f, 1f);
            cb.pressedColor = new Color(0.8f, 0.7f, 0.55f, 1f);
            btn.colors = cb;
            btn.navigation = new Navigation { mode = Navigation.Mode.None };
            btn.onClick.AddListener(onClick);
            Text t = StyleText(Child("Label", rt).gameObject.AddComponent<Text>(), label, size, TextAnchor.MiddleCenter, Gold);
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            return t;
        }

        // ------ Réglages ------

        void BuildSettings()
        {
            // Covers the whole window and is built after the pages, so it draws over them when
            // shown.
            RectTransform root = ImgRect("Settings", _winRt, 0f, 0f, ImgW, ImgH);
            _settings = root.gameObject;
            Image bg = ImgRect("Bg", root, 76f, 102f, 944f, 588f).gameObject.AddComponent<Image>();
            bg.color = new Color(0.91f, 0.84f, 0.68f, 1f);
            Outline ol = bg.gameObject.AddComponent<Outline>();
            ol.effectColor = new Color(0.69f, 0.5f, 0.24f, 1f);
            ol.effectDistance = new Vector2(2f, -2f);
            NewText(ImgRect("Title", root, LX0, 116f, RX1, 160f), "Réglages", 28, TextAnchor.MiddleCenter, new Color(0.42f, 0.12f, 0.08f, 1f)).fontStyle = FontStyle.Bold;
            NewText(ImgRect("L1", root, 114f, 190f, 910f, 224f), "Touche d'ouverture du carnet", 20, TextAnchor.MiddleLeft, Ink);
            // The returned label is kept so UpdateKeyLabel can show the current key or the prompt.
            _keyLabel = SimpleButton(ImgRect("KeyBtn", root, 114f, 230f, 414f, 274f), "", 20, StartRebind);
            NewText(ImgRect("KeyHint", root, 434f, 230f, 910f, 274f), "Clique, puis appuie sur la touche voulue (Échap pour annuler).", 16, TextAnchor.MiddleLeft, InkSoft);
            NewText(ImgRect("L2", root, 114f, 306f, 910f, 340f), "Bestiaire automatique", 20, TextAnchor.MiddleLeft, Ink);
            _setAutoLabel = SimpleButton(ImgRect("AutoBtn", root, 114f, 346f, 244f, 390f), "Oui", 20, ToggleAuto);
            NewText(ImgRect("AutoHint", root, 264f, 346f, 910f, 390f), "Note automatiquement les ennemis vaincus.", 16, TextAnchor.MiddleLeft, InkSoft);
            SimpleButton(ImgRect("BackBtn", root, 114f, 522f, 334f, 564f), "« Retour au carnet", 18, ToggleSettings);
            _settings.SetActive(false);
        }

        /// <summary>
        /// Opens or closes the settings panel. Closing it cancels a pending rebind, and opening it
        /// drops page focus so typed keys are not taken as text.
        /// </summary>
        void ToggleSettings()
        {
            if (_settings == null) return;
            bool show = !_settings.activeSelf;
            if (!show && _rebinding) _rebinding = false;
            _settings.SetActive(show);
            if (show)
            {
                Deselect();
                _winRt.SetAsLastSibling();
            }
            UpdateKeyLabel();
            UpdateAutoLabel();
        }

        /// <summary>
        /// Closes the panel if open and always ends a pending rebind.
        /// </summary>
        void HideSettings()
        {
            if (_settings != null && _settings.activeSelf) _settings.SetActive(false);
            _rebinding = false;
        }

        void StartRebind()
        {
            _rebinding = true;
            UpdateKeyLabel();
        }

        /// <summary>
        /// Shows the prompt while waiting, otherwise the configured key, or "?" when Plugin.Hotkey
        /// is null.
        /// </summary>
        void UpdateKeyLabel()
        {
            if (_keyLabel == null) return;
            _keyLabel.text = _rebinding ? "Appuie sur une touche..." : Plugin.Hotkey != null ? Plugin.Hotkey.Value.ToString() : "?";
        }

        // première touche enfoncée, boutons de souris exclus ; Échap annule
        void PollRebind()
        {
            // The first key pressed in enum order wins, mouse buttons excluded. Escape ends
            // waiting without changing the key.
            if (!_rebinding) return;
            foreach (KeyCode k in AllKeys)
            {
                if (k == KeyCode.None) continue;
                if (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6) continue;
                if (!Input.GetKeyDown(k)) continue;
                if (k != KeyCode.Escape && Plugin.Hotkey != null) Plugin.Hotkey.Value = k;
                _rebinding = false;
                UpdateKeyLabel();
                return;
            }
        }

        /// <summary>
        /// Shows the table-of-contents link on the recipes tab once the left page index is past the
        /// table-of-contents pages; for example, with 2 such pages, from spread 1 on.
        /// </summary>
        void UpdateTabs()
        {
            if (_tocBtn != null)
                _tocBtn.SetActive(_tab == 2 && _recTocStarts.Count > 0 && _spread * 2 >= _recTocStarts.Count);
            UpdateKeyLabel();
            for (int i = 0; i < 3; i++)
            {
                if (_tabLabel[i] == null) continue;
                _tabLabel[i].color = i == _tab ? Gold : new Color(0.6f, 0.5f, 0.38f, 0.8f);
                _tabLabel[i].fontStyle = i == _tab ? FontStyle.Bold : FontStyle.Normal;
            }
            // The left placeholder shows only when the left field is empty, so its text is chosen
            // per tab.
            Text ph = _slots[0].Field.placeholder as Text;
            if (ph != null)
                ph.text = _tab == 0 ? "Écris ici..." : _tab == 1 ? "Aucun combat noté pour l'instant." : "";
        }

        /// <summary>
        /// Needs a character and saves at once, without waiting for the next SaveIfDirty.
        /// </summary>
        void ToggleAuto()
        {
            if (string.IsNullOrEmpty(_charId)) return;
            _data.AutoOff = !_data.AutoOff;
            _dirty = true;
            SaveIfDirty();
            UpdateAutoLabel();
        }

        // jour, heure et lieu en bas à droite du carnet
        void UpdateInfo()
        {
            // Parts the game does not provide are left out, so the label may read just the place,
            // or nothing.
            if (_infoLabel == null) return;
            try
            {
                string place = Rx.GetPlaceName();
                string time = Rx.GetGameTime();
                int day = Rx.GetGameDay();
                List<string> parts = new List<string>();
                if (day > 0) parts.Add("Jour " + day);
                if (!string.IsNullOrEmpty(time)) parts.Add(time);
                if (!string.IsNullOrEmpty(place)) parts.Add(place);
                _infoLabel.text = string.Join(" - ", parts.ToArray());
            }
            catch (Exception e) { Plugin.Log.LogDebug("info : " + e.Message); }
        }

        /// <summary>
        /// Also refreshes the day, time and place label.
        /// </summary>
        void UpdateAutoLabel()
        {
            UpdateInfo();
            if (_setAutoLabel != null) _setAutoLabel.text = _data.AutoOff ? "Non" : "Oui";
        }

        public bool AutoOn { get { return !_data.AutoOff; } }

        /// <summary>
        /// True only when the window is open and bound to that character id.
        /// </summary>
        public bool IsOpenFor(string id)
        {
            return _window != null && _window.activeSelf && !string.IsNullOrEmpty(_charId) && _charId == id;
        }

        // ------ Son ------

        struct Svf
        {
            /// <summary>
            /// State of a Chamberlin state-variable filter; Process returns its band-pass output.
            /// </summary>
            public float Low, Band;
            public float Process(float x, float fc, float q, int sr)
            {
                // The cutoff is capped at 7 kHz; at 44.1 kHz that gives f = 2 sin(π × 7000/44100)
                // ≈ 0.96, and q sets the damping.
                float f = 2f * Mathf.Sin(Mathf.PI * Mathf.Min(fc, 7000f) / sr);
                Low += f * Band;
                float high = x - Low - q * Band;
                Band += f * high;
                return Band;
            }
        }

        /// <summary>
        /// The clip is built once on first use, and each play gets a random pitch between 0.96 and
        /// 1.04 so turns do not all sound alike.
        /// </summary>
        void PlayPageSound()
        {
            try
            {
                if (_pageClip == null) _pageClip = MakePageClip();
                if (_audio != null && _pageClip != null)
                {
                    _audio.pitch = 0.96f + 0.08f * UnityEngine.Random.value;
                    _audio.PlayOneShot(_pageClip, 0.8f);
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("PlayPageSound : " + e.Message); }
        }

        /// <summary>
        /// Son de page tournée, synthétisé : frottement de papier filtré, petits claquements
        /// pendant le trajet, puis choc sourd de la page qui retombe.
        /// </summary>
        static AudioClip MakePageClip()
        {
            // 0.8 s of mono at 44.1 kHz, which is 35280 samples. The fixed seed 11 gives the same
            // clip every time it is built.
            const float dur = 0.80f;
            int sr = 44100;
            int n = (int)(sr * dur);
            float[] d = new float[n];
            System.Random rnd = new System.Random(11);

            Svf lp = default(Svf), hp = default(Svf), thud = default(Svf);
            float shift = 0f, prevNoise = 0f;
            float flapEnd = 0.558f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)sr;
                float w = ((float)rnd.NextDouble() * 2f - 1f);
                float o = 0f;
                // First 0.28 s: low-passed noise whose cutoff wobbles around 1800 Hz, shaped by a
                // sin² swell and a judder term.
                if (t < 0.28f)
                {
                    float uA = Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / 0.28f)); uA *= uA;
                    float judder = 0.6f + 0.40f * Mathf.Sin(t * 95f + 0.7f) * Mathf.Sin(t * 41f);
                    o += lp.Process(w, 1800f + 900f * Mathf.Sin(t * 30f), 0.9f, sr) * uA * judder * 0.45f;
                }
                // From 0.08 s to the flap end, band-passed noise sweeps from 1200 Hz up to 4500 Hz
                // (where the power of 0.8 of the progress equals 0.5) and back, under a sin²
                // envelope.
                if (t > 0.08f && t < flapEnd)
                {
                    float uB = (t - 0.08f) / (flapEnd - 0.08f);
                    float band = Mathf.Sin(Mathf.PI * uB); band *= band;
                    float fb = 1200f + 3300f * Mathf.Sin(Mathf.PI * Mathf.Pow(uB, 0.8f));
                    o += hp.Process(w, fb, 0.55f, sr) * band * 0.55f;
                }

                // Chance per sample of a new click: 0.0016 before 0.35 s, about 70 per second, and
                // 0.0004 later, about 18 per second.
                float ticRate = t < 0.35f ? 0.0016f : 0.0004f;
                if (t < flapEnd && rnd.NextDouble() < ticRate) shift = 0.5f + (float)rnd.NextDouble() * 0.7f;  // claquements du trajet
                // Click strength decays by 0.9965 per sample, halving about every 198 samples,
                // roughly 4.5 ms.
                shift *= 0.9965f;
                float noise = (w * shift);
                // A one-pole smoother follows the noise; subtracting it leaves only the sharp part
                // of each click.
                prevNoise += (noise - prevNoise) * 0.35f;
                o += (noise - prevNoise) * 0.6f;

                // After 0.558 s, for 0.22 s: a falling low tone with exponential decay plus a
                // filtered tap, the page landing.
                float lt = t - flapEnd;
                if (lt >= 0f && lt < 0.22f)
                {
                    float imp = Mathf.Sin(2f * Mathf.PI * (95f - 280f * lt) * lt) * Mathf.Exp(-lt * 38f);
                    float tap = thud.Process(w, 2400f, 1.1f, sr) * Mathf.Exp(-lt * 24f);
                    o += imp * 0.55f + tap * 0.50f;
                }

                // Fades the last 50 ms linearly to zero.
                float fade = Mathf.Clamp01((dur - t) / 0.05f);
                d[i] = o * fade;
            }

            // Normalises the peak to 0.85; the 0.0001 floor avoids dividing by zero on silence.
            float peak = 0.0001f;
            for (int i = 0; i < n; i++) peak = Mathf.Max(peak, Mathf.Abs(d[i]));
            float k = 0.85f / peak;
            for (int i = 0; i < n; i++) d[i] *= k;

            AudioClip c = AudioClip.Create("OJ_page", n, 1, sr, false);
            c.SetData(d, 0);
            return c;
        }

        // ------ Hôte : le menu du jeu sous le carnet ------

        /// <summary>Masque le menu du jeu sous le carnet et lui retire les clics, ou le rétablit.</summary>
        void HideHost(bool hide)
        {
            // Finds the CharacterMenus ancestor of the quest log once and reuses its CanvasGroup
            // or adds one; without that ancestor nothing happens.
            try
            {
                if (_hostGroup == null)
                {
                    Transform p = null; for (Transform t = _qld.transform; t != null; t = t.parent) if (t.name == "CharacterMenus") { p = t; break; }
                    if (p == null) return;
                    _hostGroup = p.GetComponent<CanvasGroup>() ?? p.gameObject.AddComponent<CanvasGroup>();
                }
                if (hide)
                {
                    // The menu's alpha and raycast values are saved only on the first hide, since
                    // Tick calls this every frame while the notebook is open.
                    if (!_hostHidden) { _hostAlpha = _hostGroup.alpha; _hostBlocks = _hostGroup.blocksRaycasts; }
                    _hostGroup.alpha = 0f; _hostGroup.blocksRaycasts = false; _hostHidden = true;
                }
                else if (_hostHidden)
                {
                    // An alpha saved as 0.01 or less is restored as 1, so the menu does not stay
                    // invisible.
                    _hostGroup.alpha = _hostAlpha <= 0.01f ? 1f : _hostAlpha;
                    _hostGroup.blocksRaycasts = _hostBlocks;
                    _hostHidden = false;
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("HideHost : " + e.Message); }
        }

        /// <summary>
        /// The enum of menu screens is read from the parameter type of a one-argument ShowMenu; the
        /// result is null when no such overload exists.
        /// </summary>
        static Type MenuScreensType(object ui)
        {
            foreach (MethodInfo m in ui.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (m.Name != "ShowMenu") continue;
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length == 1 && ps[0].ParameterType.IsEnum) return ps[0].ParameterType;
            }
            return null;
        }

        // Ferme le menu Journal du jeu quand le joueur referme le carnet.
        void HideGameMenu()
        {
            try
            {
                object ui = CharacterUI;
                Type menuScreens = ui == null ? null : MenuScreensType(ui);
                if (menuScreens == null) return;
                // Enum.Parse throws when the enum has no QuestLog member; the catch below logs
                // that at debug level.
                Rx.Call(ui, "HideMenu", Enum.Parse(menuScreens, "QuestLog"), false);
            }
            catch (Exception e) { Plugin.Log.LogDebug("HideGameMenu : " + e.Message); }
        }

        /// <summary>
        /// Returns the last known state between checks; a failed check keeps the previous value.
        /// </summary>
        bool IsHostDisplayed()
        {
            // état du menu Journal du jeu, relu au plus toutes les 0,15 s
            if (Time.unscaledTime >= _nextHostCheck)
            {
                _nextHostCheck = Time.unscaledTime + 0.15f;
                try
                {
                    object ui = CharacterUI;
                    Type menuScreens = ui == null ? null : MenuScreensType(ui);
                    if (menuScreens != null)
                    {
                        object d = Rx.Call(ui, "GetIsMenuDisplayed", Enum.Parse(menuScreens, "QuestLog"));
                        if (d is bool) _hostDisplayed = (bool)d;
                    }
                }
                catch { }
            }
            return _hostDisplayed;
        }

        /// <summary>
        /// Uses the target character of the game's character UI, else the local character; with
        /// neither, everything is reset to empty.
        /// </summary>
        void RefreshCharacter()
        {
            object c = Rx.Get(Rx.Get(_qld, "m_characterUI"), "TargetCharacter") ?? Rx.GetLocalCharacter();
            _char = c;
            if (c == null)
            {
                _charId = null;
                _charName = null;
                _data = new JournalData();
                _book = "";
                return;
            }

            string id = null;
            object oid = Rx.Get(c, "UID");
            if (oid != null) id = oid.ToString();
            string nm = Rx.Get(c, "Name") as string;
            // Falls back to the name, then to "inconnu", when the UID is missing.
            if (string.IsNullOrEmpty(id)) id = nm ?? "inconnu";

            // Data is reloaded only when the id changes; OpenWindow clears _charId first to force
            // a reload.
            if (id != _charId)
            {
                _charId = id;
                _charName = string.IsNullOrEmpty(nm) ? "Aventurier" : nm;
                _data = Store.Load(_charId);
                MigrateOldEntries();
                if (Bestiary.MigrateOld(_data)) { _dirty = true; Plugin.Log.LogInfo("[Diag] ancien onglet Combat converti en bestiaire."); }
                _book = Intro + _data.Book;              // le mode d'emploi est du texte comme un autre
            }
        }

        // Les anciennes entrées séparées sont réunies en un livre continu.
        void MigrateOldEntries()
        {
            // Runs only when the saved book is empty and older separate entries exist; they are
            // joined with Sep, cleared, and marked dirty so the next save writes the new form.
            if (!string.IsNullOrEmpty(_data.Book)) return;   // un livre existant prime
            if (_data.Entries == null || _data.Entries.Count == 0) return;

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < _data.Entries.Count; i++)
            {
                if (i > 0) sb.Append(Sep);
                sb.Append(_data.Entries[i].Text ?? "");
            }
            _data.Book = sb.ToString();
            _data.Entries = new List<JournalEntry>();
            _dirty = true;
            Plugin.Log.LogInfo("[Diag] anciennes entrées converties dans le nouveau format.");
        }

        // ------ Pagination ------

        float PageHeight()
        {
            // Height of slot 0's text area, with the computed fallback while the layout is still
            // zero.
            float h = _slots[0].Field.textComponent.rectTransform.rect.height;
            return h > 50f ? h : ((TY1 - TY0) * (WinH / ImgH) - 12f);   // repli si la mise en page n'est pas encore calculée
        }

        // Hauteur d'un texte sur une page, mesurée avec le générateur de texte du champ.
        float TextHeight(string t)
        {
            // Measures with slot 0's text settings at the page width, or TextW ≈ 341 before
            // layout, so every page is paginated at one width.
            Text txt = _slots[0].Field.textComponent;
            float width = txt.rectTransform.rect.width;
            if (width < 50f) width = TextW;
            TextGenerator gen = txt.cachedTextGeneratorForLayout;
            TextGenerationSettings s = txt.GetGenerationSettings(new Vector2(width, 0f));
            // The generator works in scaled pixels; dividing by pixelsPerUnit gives layout units.
            return gen.GetPreferredHeight(t, s) / txt.pixelsPerUnit;
        }

        /// <summary>
        /// A 100000-unit box never wraps, giving the single-line width that FitLine and the dot
        /// leaders need.
        /// </summary>
        float TextWidth(string t)
        {
            Text txt = _slots[0].Field.textComponent;
            TextGenerator gen = txt.cachedTextGeneratorForLayout;
            TextGenerationSettings s = txt.GetGenerationSettings(new Vector2(100000f, 0f));
            return gen.GetPreferredWidth(t, s) / txt.pixelsPerUnit;
        }

        /// <summary>
        /// Plus grand nombre de caractères commençant à <paramref name="pos"/> pour que le
        /// texte tienne dans une page, en coupant si possible au dernier espace ou retour à la
        /// ligne. Toujours positif tant qu'il reste du texte.
        /// </summary>
        int FitLength(int pos)
        {
            // Zero means nothing is left; Reflow then stops adding pages.
            int left = _book.Length - pos;
            if (left <= 0) return 0;
            // le mode d'emploi sur la première page : jamais coupé
            if (pos == 0 && IntroLen > 0 && left >= IntroLen) return IntroLen;
            // A 4-unit margin keeps the last line from touching the truncation edge.
            float max = PageHeight() - 4f;
            // au plus 2500 caractères par page
            int span = Math.Min(left, 2500);
            // The common case: the rest of the book, up to 2500 characters, fits on one page.
            if (TextHeight(_book.Substring(pos, span)) <= max) return span;

            // dichotomie : plus grand préfixe qui tient
            int lo = 1, hi = span;
            // Binary search for the longest prefix that fits. mid rounds up so the loop ends, and
            // lo starts at 1, so the result is at least one character even when that does not fit
            // and Reflow always moves forward. With span 2500 failing, the first probe is mid =
            // 1251.
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (TextHeight(_book.Substring(pos, mid)) <= max) lo = mid;
                else hi = mid - 1;
            }

            // carte de recette : une [carte:...] ne se coupe pas en deux, elle passe entière sur la page suivante
            if (_tab == 2)
            {
                // On the recipes tab, a card marker inside the fitted text, after the page start,
                // ends the page right before the card so the card moves whole to the next page. A
                // card starting exactly at pos is not pushed.
                int m = _book.LastIndexOf("[carte:", Math.Min(_book.Length - 1, pos + lo), StringComparison.Ordinal);
                if (m > pos) return m - pos;
            }

            // au dernier espace, s'il est dans la seconde moitié de la page
            for (int k = pos + lo - 1; k > pos + lo / 2 && k > pos; k--)
            {
                // Breaks after the last space or newline in the second half of the fitted text.
                // For example, with lo = 800 it searches from 799 down to 401 characters in;
                // without a break there it cuts hard at lo.
                char c = _book[k];
                if (c == ' ' || c == '\n') return k + 1 - pos;
            }
            return lo;
        }

        void RebuildPages()
        {
            // The bestiary uses its precomputed page starts as they are. The recipes keep their
            // table-of-contents pages and reflow only the card body, from its first page on.
            _starts.Clear();
            // bestiaire et recettes : les pages du sommaire et des fiches sont déjà découpées
            if (_tab == 1 && _bestStarts.Count > 0)
            { _starts.AddRange(_bestStarts); return; }
            if (_tab == 2 && _recTocStarts.Count > 0)
            {
                _starts.AddRange(_recTocStarts);
                _starts.Add(_recBodyStart);
                Reflow(_starts.Count - 1);
                return;
            }
            // The journal, or a tab without precomputed starts, is paginated from offset 0.
            _starts.Add(0);
            Reflow(0);
            if (_tab == 0 && TextHeight(Intro) > PageHeight() - 4f)
                Plugin.Log.LogWarning("Journal : le mode d'emploi est trop long pour une page.");
        }

        /// <summary>Recoupe les pages à partir de la page <paramref name="from"/> jusqu'à la fin du livre.</summary>
        void Reflow(int from)
        {
            // from is clamped into the list; every page after it is dropped and recut, while its
            // own start is kept.
            if (from > _starts.Count - 1) from = _starts.Count - 1;
            if (from < 0) from = 0;
            _starts.RemoveRange(from + 1, _starts.Count - (from + 1));

            int i = _starts[from];
            while (true)
            {
                // Stops on an empty fit or at the end of the book, so a book that ends exactly on
                // a page boundary gets no empty trailing page.
                int len = FitLength(i);
                i += len;
                if (len <= 0 || i >= _book.Length) break;
                _starts.Add(i);
            }
        }

        /// <summary>
        /// Pages past the end start and end at the book length and have empty text.
        /// </summary>
        int PageStart(int p) { return p < _starts.Count ? _starts[p] : _book.Length; }
        int PageEnd(int p) { return p + 1 < _starts.Count ? _starts[p + 1] : _book.Length; }
        string PageText(int p) { return p < _starts.Count ? _book.Substring(_starts[p], PageEnd(p) - _starts[p]) : ""; }

        /// <summary>
        /// Last page whose start is before off, so an offset equal to a page start belongs to the
        /// page before it and a caret at the end of a page stays there. With starts [0, 500, 900],
        /// off 500 gives page 0, off 501 page 1, and off 0 page 0.
        /// </summary>
        int PageOfOffset(int off)
        {
            int p = 0;
            for (int k = 1; k < _starts.Count; k++)
            {
                if (_starts[k] >= off) break;
                p = k;
            }
            return p;
        }

        /// <summary>
        /// Pages are paired, with at least one spread; 3 pages give 2 spreads, and 0 pages give 1.
        /// </summary>
        int SpreadCount() { return Mathf.Max(1, (_starts.Count + 1) / 2); }
        void ClampSpread()
        {
            int max = SpreadCount() - 1;
            if (_spread > max) _spread = max;
            if (_spread < 0) _spread = 0;
        }

        /// <summary>Page non modifiable : la première page du journal et tout le bestiaire et les recettes.</summary>
        bool PageLocked(int p) { return _tab != 0 || p == 0; }

        /// <summary>
        /// Locked pages stay non-interactable even when on is true.
        /// </summary>
        void SetInteractable(bool on)
        {
            _slots[0].Field.interactable = on && !PageLocked(_spread * 2);
            _slots[1].Field.interactable = on && !PageLocked(_spread * 2 + 1);
        }

        /// <summary>
        /// Pushes the current spread's page texts into both fields, updates labels, locks and
        /// numbers, then the overlays.
        /// </summary>
        void RefreshSlots()
        {
            bool on = !string.IsNullOrEmpty(_charId);
            _head.text = on ? "Carnet de " + _charName : "Carnet";
            int n = SpreadCount();
            // Shows "spread / spread count", even though the Build placeholder reads like page
            // numbers.
            _counter.text = (_spread + 1) + " / " + n;
            UpdateAutoLabel();
            UpdateTabs();
            for (int i = 0; i < 2; i++)
            {
                Slot s = _slots[i];
                int p = _spread * 2 + i;
                string t = on ? PageText(p) : "";
                // SetTextWithoutNotify, sans quoi le champ se relit et déplace le curseur
                if (s.Field.text != t) s.Field.SetTextWithoutNotify(t);
                // Last follows what is shown, so OnEndEdit can restore it.
                s.Last = t;
                s.Field.readOnly = PageLocked(p);
                // During a flip, interactable is left to Flip, which sets it again at the end.
                if (!_animating) s.Field.interactable = on && !s.Field.readOnly;
                s.Number.text = "- " + (p + 1) + " -";
            }
            SyncDeco();
        }

        /// <summary>Le rendu reflète le texte saisi ; ignoré s'il n'a pas changé depuis le dernier passage.</summary>
        void SyncDeco()
        {
            // Runs every frame from Tick but does real work only for a slot whose text changed
            // since the last render.
            for (int i = 0; i < 2; i++)
            {
                Slot s = _slots[i];
                if (s.Deco == null) continue;
                string t = s.Field.text;
                if (t == s.DecoSrc) continue;         // seul ce qui a changé est retraité
                s.DecoSrc = t;
                // Images go on the fixed pages with no leaf, so they do not curl.
                s.Deco.text = Decorate(t);
                PlacePics(s.Deco.rectTransform, t, s.Pics, null);
                PlaceToc(s.Deco.rectTransform, t, s.Tocs);
            }
        }

        // Mise en forme à l'affichage, en texte enrichi : les balises ne sont jamais saisies ni enregistrées
        static string Decorate(string t)
        {
            // Empty text renders as empty; otherwise each line is rendered on its own and joined
            // again with newlines.
            if (string.IsNullOrEmpty(t)) return "";
            StringBuilder sb = new StringBuilder(t.Length + 64);
            string[] lines = t.Split('\n');
            for (int k = 0; k < lines.Length; k++)
            {
                // Invisible marks (input marks, stat marks, table-of-contents marks) are removed
                // first, so they neither show nor block the patterns below, such as a
                // table-of-contents line starting with U+E100 + n.
                string raw = AnyMarkRx.Replace(lines[k], "");
                // Tests use the trimmed line, while most output keeps the untrimmed text so
                // leading no-break spaces still centre titles.
                string line = raw.Trim();
                // First match wins: image markers are hidden, except an [icone:] line after the
                // first, which becomes an ornament. Then come dash-only lines of 11 or more
                // characters as ornaments, filter lines, greyed table-of-contents lines, "§ "
                // headings, kill counts and day or time headings. Text placed inside tags has each
                // "<" followed by a zero-width space so it cannot open a rich-text tag.
                if (PicLineRx.IsMatch(line))
                {
                    // repère d'image : invisible, sauf une icône hors première ligne qui devient un séparateur
                    if (k > 0 && line.StartsWith("[icone:", StringComparison.Ordinal))
                        sb.Append("<color=#7A2A1C>~ ~ ~ ~ ~ ~  †  ~ ~ ~ ~ ~ ~</color>");
                }
                else if (line.Length >= 11 && line.Replace("-", "").Replace(" ", "").Length == 0) sb.Append("<color=#7A2A1C>~ ~ ~ ~ ~ ~  †  ~ ~ ~ ~ ~ ~</color>");
                else if (line.StartsWith("[ Afficher", StringComparison.Ordinal))
                    sb.Append("<b><color=#7A2A1C>» ").Append(raw.Replace("<", "<\u200B")).Append("</color></b>");
                else if (GreyRx.IsMatch(line)) sb.Append("<color=#6E5C48>").Append(raw).Append("</color>");
                else if (line.StartsWith("§ ", StringComparison.Ordinal)) sb.Append("<b><color=#6B1E14>").Append(raw.Replace("§ ", "").Replace("<", "<\u200B")).Append("</color></b>");
                else if (CountRx.IsMatch(line)) sb.Append("<b>").Append(raw).Append("</b>");
                else if (HeaderRx.IsMatch(line)) sb.Append("<b><color=#6B1E14>").Append(raw.Replace("<", "<\u200B")).Append("</color></b>");   // titre de jour ou d'horaire : en rubrique
                else sb.Append(raw.Replace("<", "<\u200B"));
                // No newline after the last line, so the line count matches the raw text.
                if (k < lines.Length - 1) sb.Append('\n');
            }
            return sb.ToString();
        }

        // ------ Sommaires ------

        // Zones cliquables invisibles posées sur les lignes marquées du sommaire.
        void PlaceToc(RectTransform area, string pageText, List<Image> pool)
        {
            // Same pooling as PlacePics: zones beyond the used count are hidden at the end.
            int used = 0;
            try
            {
                // Zones exist only on the bestiary and recipes tabs, and only on pages holding a
                // table-of-contents mark.
                if ((_tab == 1 || _tab == 2) && !string.IsNullOrEmpty(pageText) && TocMarkRx.IsMatch(pageText))
                {
                    float top = TextHeight("M");
                    float lineH = TextHeight("M\nM") - top;
                    float w = area.rect.width;
                    if (w < 50f) w = TextW;
                    foreach (Match m in TocMarkRx.Matches(pageText))
                    {
                        if (used >= 40) break;
                        int code = m.Value[0];
                        // U+E0F1 is the filter toggle, U+E0F0 "back", and U+E100 + n entry n.
                        string target = code == 0xE0F1 ? "filter" : code == 0xE0F0 ? "back" : (code - 0xE100).ToString();
                        float y = TextHeight(pageText.Substring(0, m.Index) + "M") - top;
                        Image img = used < pool.Count ? pool[used] : null;
                        if (img == null)
                        {
                            GameObject go = new GameObject("Toc", typeof(RectTransform));
                            go.layer = area.gameObject.layer;
                            go.transform.SetParent(area, false);
                            img = go.AddComponent<Image>();
                            img.color = Color.white;
                            Button btn = go.AddComponent<Button>();
                            btn.targetGraphic = img;
                            ColorBlock cb = btn.colors;
                            cb.normalColor = new Color(1f, 1f, 1f, 0f);
                            cb.highlightedColor = new Color(1f, 0.82f, 0.4f, 0.28f);
                            cb.pressedColor = new Color(1f, 0.75f, 0.3f, 0.45f);
                            cb.selectedColor = new Color(1f, 1f, 1f, 0f);
                            cb.disabledColor = new Color(1f, 1f, 1f, 0f);
                            btn.colors = cb;
                            btn.navigation = new Navigation { mode = Navigation.Mode.None };
                            GameObject captured = go;
                            // The handler reads the object's name at click time, so a reused zone
                            // follows the target written into its name below.
                            btn.onClick.AddListener(delegate { OnTocClick(captured.name); });
                            pool.Add(img);
                        }
                        RectTransform rt = img.rectTransform;
                        rt.anchorMin = new Vector2(0f, 1f);
                        rt.anchorMax = new Vector2(0f, 1f);
                        rt.pivot = new Vector2(0f, 1f);
                        // Full width, one line high, at the top of the marked line.
                        rt.sizeDelta = new Vector2(w, lineH);
                        rt.anchoredPosition = new Vector2(0f, -y);
                        rt.localScale = Vector3.one;
                        img.sprite = null;
                        img.raycastTarget = true;
                        img.gameObject.name = "Toc_" + target;
                        img.gameObject.SetActive(true);
                        used++;
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Journal : sommaire : " + e.Message); }
            for (int k = used; k < pool.Count; k++) pool[k].gameObject.SetActive(false);
        }

        /// <summary>
        /// Ignored off the list tabs and during a flip.
        /// </summary>
        void OnTocClick(string goName)
        {
            if ((_tab != 1 && _tab != 2) || _animating) return;
            string target = goName.StartsWith("Toc_", StringComparison.Ordinal) ? goName.Substring(4) : goName;
            if (target == "back") { GoSpread(0); return; }
            // Toggles "known only" on the recipes tab, saves it, rebuilds the recipe book and
            // returns to its first spread.
            if (target == "filter" && _tab == 2)
            {
                _data.RecOnlyKnown = !_data.RecOnlyKnown;
                _dirty = true;
                SaveIfDirty();
                _book = BuildRecipeBook();
                RebuildPages();
                _spread = 0; ClampSpread();
                RefreshSlots();
                return;
            }
            int n;
            if (!int.TryParse(target, out n) || n < 0) return;
            if (_tab == 1)
            {
                // Each beast has one spread after the table of contents.
                if (n < _bestSlots.Count) GoSpread(_bestFirstSpread + n);
            }
            else if (n < _recOffsets.Count)
                GoSpread(PageOfOffset(_recOffsets[n] + 1) / 2);
        }

        /// <summary>
        /// Lines of a list's table of contents cut into pages of maxLines. The title is centred
        /// with no-break spaces: (maxW − 1.1 × title width) / 2 / cw, so maxW 333, title width 150
        /// and cw 5 give 18 spaces. The count line shows found / total when a known list is given,
        /// else the number of names.
        /// </summary>
        List<string> BuildListToc(string subtitle, List<string> names, List<bool> known, int total, string filterLine, float maxW, float cw, int maxLines)
        {
            List<string> lines = new List<string>();
            string title = "Table des matières";
            float tw = TextWidth(title) * 1.1f;
            lines.Add(new string('\u00A0', Mathf.Max(0, Mathf.FloorToInt((maxW - tw) / 2f / cw))) + "§ " + title);
            int found = 0;
            if (known != null)
                foreach (bool k in known) if (k) found++;
            lines.Add(subtitle + " : " + (known != null ? found + " / " + total : names.Count.ToString()));
            // The filter line carries U+E0F1, so PlaceToc puts a toggle zone on it.
            if (filterLine != null) lines.Add("\uE0F1" + filterLine);
            lines.Add("");
            for (int j = 0; j < names.Count; j++)
            {
                string num = (j + 1).ToString("000") + "\u00A0\u00A0";
                // Unknown entries get no mark and become grey "???" lines. Known ones carry U+E100
                // + j with j capped at 511, which keeps them within U+E100..U+E2FF matched by
                // TocMarkRx, and their names are shortened to fit.
                if (known != null && !known[j]) lines.Add(num + "???");
                else lines.Add((char)(0xE100 + Mathf.Min(j, 511)) + num + FitLine(num, names[j], maxW));
            }
            List<string> pages = new List<string>();
            // Consecutive chunks of maxLines lines, the last one possibly shorter.
            for (int p = 0; p < lines.Count; p += maxLines)
                pages.Add(string.Join("\n", lines.GetRange(p, Mathf.Min(maxLines, lines.Count - p)).ToArray()));
            // An odd page count is padded with an empty page, so the first entry page begins a new
            // spread.
            if (pages.Count % 2 == 1) pages.Add("");     // le sommaire finit sur une double page
            return pages;
        }

        /// <summary>
        /// Same layout as BuildListToc for the bestiary; a beast counts as discovered when it has
        /// at least one kill.
        /// </summary>
        List<string> BuildBestToc(float maxW, float cw, int maxLines)
        {
            int found = 0;
            foreach (BestSlot s in _bestSlots) if (s.E != null && s.E.Kills > 0) found++;
            List<string> lines = new List<string>();
            string title = "Table des matières";
            float tw = TextWidth(title) * 1.1f;
            lines.Add(new string('\u00A0', Mathf.Max(0, Mathf.FloorToInt((maxW - tw) / 2f / cw))) + "§ " + title);
            lines.Add("Ennemis découverts : " + found + " / " + _bestSlots.Count);
            lines.Add("");
            for (int j = 0; j < _bestSlots.Count; j++)
            {
                BestSlot s = _bestSlots[j];
                string num = (j + 1).ToString("000") + "\u00A0\u00A0";
                if (s.E != null && s.E.Kills > 0) lines.Add((char)(0xE100 + j) + num + FitLine(num, s.Name, maxW));
                else lines.Add(num + "???");
            }
            List<string> pages = new List<string>();
            for (int p = 0; p < lines.Count; p += maxLines)
                pages.Add(string.Join("\n", lines.GetRange(p, Mathf.Min(maxLines, lines.Count - p)).ToArray()));
            if (pages.Count % 2 == 1) pages.Add("");
            return pages;
        }

        // ------ Bestiaire ------

        // Sommaire puis une double page par bête : statistiques à gauche, croquis encadré à droite.
        string BuildBestiaryBook()
        {
            // Also rebuilds _bestSlots and _bestStarts, which OnTocClick, RebuildPages and
            // PlaceToc read.
            _bestStarts.Clear();
            _bestSlots.Clear();
            HashSet<string> listed = new HashSet<string>();
            // The game's listing comes first, then saved entries that are not in it, keeping their
            // own sketch names.
            foreach (Bestiary.Listed l in Bestiary.Listing())
            {
                listed.Add(l.Key);
                _bestSlots.Add(new BestSlot { Key = l.Key, Name = l.Name, E = Bestiary.Find(_data, l.Key) });
            }
            if (_data.Bestiary != null)
                foreach (BestEntry e in _data.Bestiary)
                    if (e != null && !listed.Contains(e.Key))
                        _bestSlots.Add(new BestSlot { Key = e.Key, Name = e.Name, E = e, Sketch = e.Sketch });

            try
            {
                float top = TextHeight("M");
                float lineH = TextHeight("M\nM") - top;
                float width = _slots[0].Field.textComponent.rectTransform.rect.width;
                if (width < 50f) width = TextW;
                // Width of one no-break space, averaged over 20 characters, falling back to a
                // normal space and then to 4 when the font reports nearly nothing.
                float cw = TextWidth(new string('\u00A0', 20)) / 20f;
                if (cw < 1f) cw = TextWidth(new string(' ', 20)) / 20f;
                if (cw < 1f) cw = 4f;
                float dotW = Mathf.Max(1f, TextWidth("..........") / 10f);
                // Lines per page, at least 8; a page 408 high with 23-unit lines gives 17.
                int maxLines = Mathf.Max(8, (int)((PageHeight() - 4f) / Mathf.Max(1f, lineH)));
                StringBuilder sb = new StringBuilder();
                List<string> toc = BuildBestToc(width - 8f, cw, maxLines);
                foreach (string page in toc)
                {
                    _bestStarts.Add(sb.Length);
                    sb.Append(page);
                }
                // The table of contents always has an even page count, so this is a whole spread.
                _bestFirstSpread = toc.Count / 2;
                foreach (BestSlot s in _bestSlots)
                {
                    // Each beast adds two page starts: its stat page on the left and its fiche
                    // marker alone on the right.
                    _bestStarts.Add(sb.Length);
                    sb.Append(BuildBestLeft(s, width - 8f, cw, dotW, lineH, maxLines));
                    _bestStarts.Add(sb.Length);
                    // Undiscovered beasts get "?". Discovered ones use their own key when a
                    // creature picture exists, else "s_" plus their sketch or "crane".
                    string pic = !(s.E != null && s.E.Kills > 0) ? "?"
                        : HasCreature(s.Key) ? s.Key : "s_" + (string.IsNullOrEmpty(s.Sketch) ? "crane" : s.Sketch);
                    sb.Append("[fiche:").Append(pic).Append(']');
                }
                LogIconCandidates();
                return sb.ToString();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Journal : onglet Bestiaire : " + e);
                // The empty _bestStarts sends RebuildPages to plain pagination of this message.
                _bestStarts.Clear();
                return "Le bestiaire n'est pas disponible pour l'instant.";
            }
        }

        /// <summary>
        /// Left page of a beast sheet: centred title, HP and impact rows, resistances, weaknesses,
        /// kill count, first and last victory, and a link back to the table of contents, trimmed to
        /// fit maxLines.
        /// </summary>
        string BuildBestLeft(BestSlot s, float maxW, float cw, float dotW, float lineH, int maxLines)
        {
            bool seen = s.E != null && s.E.Kills > 0;
            bool stats = seen && s.E.HasStats;
            // No-break spaces wide enough for a stat icon plus 8 units, at least 2. With lineH 23
            // and cw 5: (21.16 + 8) / 5 = 5.8, rounded up to 6.
            string iconPad = new string('\u00A0', Mathf.Max(2, Mathf.CeilToInt((lineH * 0.92f + 8f) / cw)));
            // ligne « icône libellé ....... valeur », pointillés jusqu'au bord droit
            Func<char, string, string, float, string> row = (ic, label, val, boldK) =>
            {
                // The icon mark goes first and takes no width once Decorate removes it; the dots
                // fill the rest up to the right edge.
                string head = iconPad + label;
                float taken = TextWidth(head) + TextWidth(val) * boldK;
                // At least 2 dots. With maxW 333, 200 units taken, cw 5 and dotW 4: (333 − 200 −
                // 15) / 4 = 29.5, giving 29 dots.
                int dots = Mathf.Max(2, Mathf.FloorToInt((maxW - taken - 3f * cw) / dotW));
                return (ic == 0 ? "" : ic.ToString()) + head + "\u00A0" + new string('.', dots) + "\u00A0" + val;
            };

            List<string> lines = new List<string>();
            string title = seen ? s.Name : "? ? ?";
            float tw = TextWidth(title) * 1.1f;
            lines.Add(new string('\u00A0', Mathf.Max(0, Mathf.FloorToInt((maxW - tw) / 2f / cw))) + "§ " + title);
            int gapAfterTitle = lines.Count;
            lines.Add("");
            lines.Add(row(stats ? '\uE001' : '\0', "Points de vie", stats ? Mathf.RoundToInt(s.E.Hp).ToString() : "???", 1f));
            lines.Add(row(stats ? '\uE002' : '\0', "Résistance à l'impact", stats ? Mathf.RoundToInt(s.E.Impact).ToString() : "???", 1f));

            List<string> res = new List<string>();
            List<string> weak = new List<string>();
            if (stats)
                for (int x = 0; x < 6; x++)
                {
                    // A positive fraction is a resistance and a negative one a weakness; zero is
                    // left out. For example, −0.25 becomes "+25 % de dégâts".
                    int pct = Mathf.RoundToInt((s.E.Res != null && x < s.E.Res.Length ? s.E.Res[x] : 0f) * 100f);
                    if (pct > 0) res.Add(row((char)(0xE003 + x), Bestiary.ResNames[x], pct + " %", 1f));
                    else if (pct < 0) weak.Add(row((char)(0xE003 + x), Bestiary.ResNames[x], "+" + (-pct) + " % de dégâts", 1f));
                }
            lines.Add("§ Résistances");
            if (!stats) lines.Add("???");
            else if (res.Count == 0) lines.Add("Aucune");
            else lines.AddRange(res);
            lines.Add("§ Faiblesses");
            if (!stats) lines.Add("???");
            else if (weak.Count == 0) lines.Add("Aucune");
            else lines.AddRange(weak);

            int gapAfterStats = lines.Count;
            lines.Add("");
            string kills = (seen ? s.E.Kills : 0).ToString();
            string head2 = "§ Victimes";
            // Heading and count widths are taken 10% wider because the heading renders bold.
            int dots2 = Mathf.Max(2, Mathf.FloorToInt((maxW - TextWidth(head2) * 1.1f - TextWidth(kills) * 1.1f - 3f * cw) / dotW));
            lines.Add(head2 + "\u00A0" + new string('.', dots2) + "\u00A0" + kills);

            int firstAt = -1, lastAt = -1;
            if (seen)
            {
                if (!string.IsNullOrEmpty(s.E.First))
                {
                    firstAt = lines.Count;
                    lines.Add("Première victoire :");
                    // Victory places are cut to one line, CardIndent narrower than the other rows.
                    lines.Add("\u00A0\u00A0\u00A0" + FitLine("\u00A0\u00A0\u00A0", s.E.First, maxW - CardIndent));
                }
                if (!string.IsNullOrEmpty(s.E.Last) && s.E.Last != s.E.First)
                {
                    lastAt = lines.Count;
                    lines.Add("Dernière victoire :");
                    lines.Add("\u00A0\u00A0\u00A0" + FitLine("\u00A0\u00A0\u00A0", s.E.Last, maxW - CardIndent));
                }
            }
            else lines.Add("Vaincs-en un pour remplir cette page.");
            lines.Add("");
            int backAt = lines.Count;
            lines.Add("\uE0F0« Retour au sommaire");

            // trop long pour la page : on retire d'abord les dates, puis le retour, puis les blancs
            if (lines.Count > maxLines && lastAt >= 0)
            {
                // Too tall for the page: remove the last victory, then the first victory, then the
                // back link with its blank line, then the blank after the stats, then the one
                // after the title. backAt moves up by 2 whenever a removed pair came before it.
                lines.RemoveRange(lastAt, 2);
                if (backAt > lastAt) backAt -= 2;
                lastAt = -1;
            }
            if (lines.Count > maxLines && firstAt >= 0)
            {
                lines.RemoveRange(firstAt, 2);
                if (backAt > firstAt) backAt -= 2;
                firstAt = -1;
            }
            if (lines.Count > maxLines)
            {
                lines.RemoveAt(backAt);
                lines.RemoveAt(backAt - 1);
            }
            // gapAfterStats and gapAfterTitle still point at their blank lines, because everything
            // removed so far came after them.
            if (lines.Count > maxLines) lines.RemoveAt(gapAfterStats);
            if (lines.Count > maxLines) lines.RemoveAt(gapAfterTitle);
            return string.Join("\n", lines.ToArray());
        }

        /// <summary>
        /// Records kills through Bestiary.Apply and saves. The bestiary pages are rebuilt only
        /// while that tab is shown; other tabs rebuild on the next SetTab.
        /// </summary>
        public void ApplyCombat(List<KillInfo> kills, string when)
        {
            Bestiary.MigrateOld(_data);
            Bestiary.Apply(_data, kills, when);
            _dirty = true;
            SaveIfDirty();
            if (_tab == 1)
            {
                _book = BuildBestiaryBook();
                RebuildPages();
                ClampSpread();
                if (!_animating) RefreshSlots();
            }
        }

        // ------ Recettes ------

        // Sommaire puis une carte par recette, l'icône de l'objet dans la marge gauche de la carte.
        string BuildRecipeBook()
        {
            // Returns one of two messages when Collect gives null or no recipes. Otherwise it
            // builds the table of contents and the cards and fills _recTocStarts, _recOffsets and
            // _recBodyStart.
            try
            {
                _recTocStarts.Clear();
                _recOffsets.Clear();
                List<RecipeInfo> recipes = RecipeBook.Collect(_char, true);
                if (recipes == null) return "Les recettes ne sont pas disponibles pour l'instant.";
                if (recipes.Count == 0) return "Aucune recette trouvée pour l'instant.";
                // The total counts every recipe before filtering, so the table of contents reads
                // found / all.
                int total = recipes.Count;
                // When "known only" leaves nothing, all recipes are shown anyway.
                if (_data != null && _data.RecOnlyKnown)
                {
                    List<RecipeInfo> knownOnly = recipes.FindAll(x => x.Known);
                    if (knownOnly.Count > 0) recipes = knownOnly;
                }
                string filterLine = _data != null && _data.RecOnlyKnown ? "[ Afficher : recettes connues ]" : "[ Afficher : toutes les recettes ]";
                float top = TextHeight("M");
                float lineH = TextHeight("M\nM") - top;

                // proportions d'une icône d'objet, pour réserver sa place à gauche du texte
                float aspect = 0.75f;
                // The aspect ratio of the first known icon found sizes the blank indent for every
                // card; 0.75 is the default.
                foreach (RecipeInfo r in recipes)
                {
                    if (!r.Known) continue;
                    Sprite ic = ItemIcon(r.IconId.ToString());
                    if (ic != null) { aspect = ic.rect.width / Mathf.Max(1f, ic.rect.height); break; }
                }
                float width = _slots[0].Field.textComponent.rectTransform.rect.width;
                if (width < 50f) width = TextW;
                char padChar = '\u00A0';
                // Uses no-break-space padding, or normal spaces when the font gives that character
                // almost no width.
                float cw = TextWidth(new string(padChar, 20)) / 20f;
                if (cw < 1f) { padChar = ' '; cw = TextWidth(new string(padChar, 20)) / 20f; }
                // Indent in characters: CardIndent plus the icon width. With cw 5, lineH 23 and
                // aspect 0.75: 12/5 rounds up to 3, the icon takes 23 × 3 × 0.95 × 0.75 + 14 ≈
                // 63.2, so 13 more, for 16 characters in all.
                int indentN = Mathf.Max(1, Mathf.CeilToInt(CardIndent / Mathf.Max(1f, cw)));
                float iconW = lineH * 3f * 0.95f * Mathf.Clamp(aspect, 0.4f, 1.2f) + 2f * FramePad + 14f;
                int iconN = Mathf.Max(1, Mathf.CeilToInt(iconW / Mathf.Max(1f, cw)));
                string indent = new string(padChar, indentN + iconN);
                // Card text width, 32 units less than the page to leave room inside the frame.
                float lineW = width - 8f - 24f;

                StringBuilder body = new StringBuilder();
                _recTocStarts.Clear();
                _recOffsets.Clear();
                for (int i = 0; i < recipes.Count; i++)
                {
                    RecipeInfo r = recipes[i];
                    if (i > 0) body.Append('\n');
                    // Offset taken before the card marker, so a table-of-contents click lands on
                    // the marker's page.
                    _recOffsets.Add(body.Length);
                    List<string> card = new List<string>();
                    if (r.Known)
                    {
                        // A quantity appears only when more than one can be made, as "×n" or
                        // "×min–max".
                        string name = r.QtyMax > 1
                            ? r.Name + " ×" + (r.QtyMin == r.QtyMax ? r.QtyMax.ToString() : r.QtyMin + "–" + r.QtyMax)
                            : r.Name;
                        card.Add(indent + "§ " + FitLine(indent + "§ ", name, lineW));
                        foreach (string ing in r.Ingredients) card.Add(indent + FitLine(indent, ing, lineW));
                        card.Add(indent + FitLine(indent, "[" + r.Station + "]", lineW));
                        while (card.Count < 3) card.Insert(card.Count - 1, indent);
                    }
                    else
                    {
                        card.Add(indent + "§ ???");
                        card.Add(indent + "Recette non découverte");
                        card.Add(indent + "[???]");
                    }
                    // The marker records the card's line count, which PlacePics reads to size the
                    // frame; unknown recipes use "x".
                    body.Append("[carte:").Append(r.Known ? r.IconId.ToString() : "x").Append(':').Append(card.Count).Append("]\n");
                    body.Append(string.Join("\n", card.ToArray())).Append("\n\u00A0");
                }

                int maxLines = Mathf.Max(8, (int)((PageHeight() - 4f) / Mathf.Max(1f, lineH)));
                List<string> names = new List<string>();
                List<bool> known = new List<bool>();
                // noms en double : précisés par le poste, ou par les premiers ingrédients
                Dictionary<string, int> counts = new Dictionary<string, int>();
                // Counts known names so duplicates can be told apart in the table of contents.
                foreach (RecipeInfo r in recipes)
                {
                    if (!r.Known) continue;
                    int c; counts.TryGetValue(r.Name, out c);
                    counts[r.Name] = c + 1;
                }
                foreach (RecipeInfo r in recipes)
                {
                    string name = r.Name;
                    int c;
                    // A duplicated name gets its station when no other known recipe of that name
                    // uses the same station, else its first two ingredients. For example, one
                    // "Stew" at Kitchen and one at Campfire become "Stew (Kitchen)" and "Stew
                    // (Campfire)".
                    if (r.Known && counts.TryGetValue(name, out c) && c > 1)
                    {
                        int sameStation = 0;
                        foreach (RecipeInfo o in recipes)
                            if (o.Known && o.Name == name && o.Station == r.Station) sameStation++;
                        string hint = sameStation == 1 ? r.Station
                            : string.Join(", ", r.Ingredients.GetRange(0, Math.Min(2, r.Ingredients.Count)).ToArray());
                        if (hint.Length > 0) name = name + " (" + hint + ")";
                    }
                    names.Add(name);
                    known.Add(r.Known);
                }
                // Table-of-contents pages go in front of the body; card offsets are then moved
                // past them.
                List<string> toc = BuildListToc("Recettes découvertes", names, known, total, filterLine, width - 8f, cw, maxLines);
                StringBuilder sb = new StringBuilder();
                foreach (string page in toc)
                {
                    _recTocStarts.Add(sb.Length);
                    sb.Append(page);
                }
                _recBodyStart = sb.Length;
                for (int i = 0; i < _recOffsets.Count; i++) _recOffsets[i] += _recBodyStart;
                return sb.ToString() + body.ToString();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Journal : onglet Recettes : " + e);
                return "Les recettes ne sont pas disponibles pour l'instant.";
            }
        }

        // texte sur une seule ligne, raccourci avec « … » s'il dépasse la largeur
        string FitLine(string prefix, string text, float maxW)
        {
            // Empty text gives "". Newlines become spaces. Longer text loses one character at a
            // time until it fits with "…"; down to one character it is returned as is.
            if (string.IsNullOrEmpty(text)) return "";
            text = text.Replace("\n", " ");
            if (TextWidth(prefix + text) <= maxW) return text;
            while (text.Length > 1)
            {
                text = text.Substring(0, text.Length - 1);
                if (TextWidth(prefix + text + "…") <= maxW) return text + "…";
            }
            return text;
        }

        // ------ Livre et saisie ------

        void StoreBook()
        {
            // Only the journal tab is written back, without the intro, so generated tabs never
            // overwrite the saved book.
            if (_tab != 0) return;
            _data.Book = _book.StartsWith(Intro, StringComparison.Ordinal) ? _book.Substring(Intro.Length) : _book;
        }

        /// <summary>
        /// Needs a character and no flip. Clicking the current tab sends the list tabs back to
        /// their table of contents. Switching first saves the journal, then builds the new tab's
        /// text and opens its first spread.
        /// </summary>
        void SetTab(int t)
        {
            if (string.IsNullOrEmpty(_charId) || _animating) return;
            HideSettings();
            if (t == _tab)
            {
                if (t != 0) GoSpread(0);
                return;
            }
            StoreBook();
            SaveIfDirty();
            Deselect();
            _tab = t;
            _book = _tab == 0 ? Intro + _data.Book : _tab == 2 ? BuildRecipeBook() : BuildBestiaryBook();
            RebuildPages();
            _spread = 0; ClampSpread();
            RefreshSlots();
        }

        /// <summary>
        /// Trims trailing newlines and spaces, then adds Sep before the entry; an empty or null
        /// book gets the entry alone. "a\n" plus "b" becomes "a" + Sep + "b".
        /// </summary>
        public static string Append(string book, string entry)
        {
            if (book == null) book = "";
            if (book.Length > 0) book = book.TrimEnd('\n', ' ') + Sep;
            return book + entry;
        }

        /// <summary>
        /// Appends a finished entry and saves it. On another tab it goes straight into the saved
        /// journal: Intro is put in front so that Append treats the book as non-empty and adds Sep,
        /// then the intro is cut off again.
        /// </summary>
        public void AppendRaw(string entry)
        {
            // Sur un autre onglet, l'entrée va au journal enregistré, pas au texte de l'onglet.
            if (_tab != 0) { _data.Book = Append(Intro + _data.Book, entry).Substring(Intro.Length); _dirty = true; SaveIfDirty(); return; }
            // On the journal tab the visible book is extended and repaginated, and refreshed
            // unless a flip is running.
            _book = Append(_book, entry);
            StoreBook();
            _dirty = true;
            SaveIfDirty();
            RebuildPages();
            ClampSpread();
            if (!_animating) RefreshSlots();
        }

        /// <summary>
        /// Clamps the target; the current spread is a no-op. Saves before turning.
        /// </summary>
        void GoSpread(int spread)
        {
            if (string.IsNullOrEmpty(_charId) || _animating) return;
            spread = Mathf.Clamp(spread, 0, SpreadCount() - 1);
            if (spread == _spread) return;
            SaveIfDirty();
            Deselect();
            StartFlip(spread, -1, 0);
        }

        /// <summary>
        /// Slot page % 2 gets focus now; Tick places the caret two frames later.
        /// </summary>
        void FocusPage(int page, int caretInPage)
        {
            Slot s = _slots[page % 2];
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(s.Field.gameObject);
            s.Field.ActivateInputField();
            _fixCaretSlot = s;
            _fixCaretPos = caretInPage;
            _fixCaretFrame = Time.frameCount + 2;
        }

        // Nouvelle entrée : jour, heure et lieu en tête, à la fin du livre, curseur derrière.
        void NewEntry()
        {
            // Journal tab only. The header joins day, time and place with " - " and is followed by
            // a blank line; it is empty when the game gives none of them.
            if (string.IsNullOrEmpty(_charId) || _animating || _tab != 0) return;
            string place = Rx.GetPlaceName();
            string time = Rx.GetGameTime();
            int day = Rx.GetGameDay();
            string dayText = day > 0 ? "Jour " + day : "";
            List<string> parts = new List<string>();
            if (dayText.Length > 0) parts.Add(dayText);
            if (time.Length > 0) parts.Add(time);
            if (place.Length > 0) parts.Add(place);
            string header = parts.Count > 0 ? string.Join(" - ", parts.ToArray()) + "\n\n" : "";
            Plugin.Log.LogInfo("[Diag] nouvelle entrée : " + Rx.DescribeTime());
            // A separator goes in only when the book holds more than the intro.
            if (_book.Length > IntroLen) _book = _book.TrimEnd('\n', ' ') + Sep;
            _book += header;
            StoreBook();
            _dirty = true;
            SaveIfDirty();
            RebuildPages();
            // The caret goes to the very end of the book, on the last page, turning the leaf when
            // that page is on another spread.
            int page = PageOfOffset(_book.Length);
            int caret = _book.Length - PageStart(page);
            int spread = page / 2;
            if (spread != _spread)
            {
                Deselect();
                StartFlip(spread, page, caret);
                return;
            }
            RefreshSlots();
            FocusPage(page, caret);
        }

        // Saisie dans une page : le livre est recomposé et repaginé, le curseur suit le texte.
        void OnEdited(int idx, string s)
        {
            // Pages are spliced back into _book by offsets. A locked page gets its text reset and
            // nothing is stored.
            if (_animating || string.IsNullOrEmpty(_charId)) return;
            Slot slot = _slots[idx];
            int page = _spread * 2 + idx;
            if (PageLocked(page))
            {
                slot.Field.SetTextWithoutNotify(PageText(0));
                return;
            }
            slot.Last = s;
            int start = PageStart(page);
            int end = PageEnd(page);
            int caret = Mathf.Clamp(slot.Field.caretPosition, 0, s.Length);
            // The edited page replaces its old range in the book.
            _book = _book.Substring(0, start) + s + _book.Substring(end);
            StoreBook();
            _dirty = true;
            // Absolute caret offset, used to find where the caret lands after repagination.
            int off = start + caret;
            // Pages before the edited one cannot change, so reflow starts at it.
            Reflow(Mathf.Min(page, _starts.Count - 1));
            int newPage = PageOfOffset(off);
            int spread = newPage / 2;
            if (spread == _spread)
            {
                RefreshSlots();
                // When typing pushes the caret onto the other page of the same spread, focus
                // follows it there.
                if (newPage != page) FocusPage(newPage, off - PageStart(newPage));
            }
            else
            {
                RefreshSlots();
                StartFlip(spread, newPage, off - PageStart(newPage));
            }
        }

        /// <summary>
        /// Puts back the last text when the field ends with something else, such as the text
        /// InputField restores when editing is cancelled, and then saves.
        /// </summary>
        void OnEndEdit(int idx, string s)
        {
            Slot slot = _slots[idx];
            if (_animating) return;
            if (s != slot.Last) slot.Field.SetTextWithoutNotify(slot.Last);
            SaveIfDirty();
        }

        /// <summary>
        /// Does nothing without a character or without changes.
        /// </summary>
        public void SaveIfDirty()
        {
            if (!_dirty || string.IsNullOrEmpty(_charId)) return;
            if (Store.Save(_charId, _data)) _dirty = false;
        }

        // ------ Feuille qui tourne ------

        void StartFlip(int newSpread, int focusPage, int caretInPage)
        {
            // Without a plugin instance to run coroutines, or with the window hidden, the spread
            // changes at once with no animation.
            if (Plugin.Instance == null || !_window.activeInHierarchy)
            {
                _spread = newSpread;
                RefreshSlots();
                if (focusPage >= 0) FocusPage(focusPage, caretInPage);
                return;
            }
            Plugin.Instance.StartCoroutine(Flip(newSpread, focusPage, caretInPage));
        }

        /// <summary>
        /// Sets the front and back roles on every curl effect of both leaves and shows them; front
        /// is moved last, then back, so back ends up last in sibling order.
        /// </summary>
        void UseLeaves(Leaf front, Leaf back)
        {
            front.ImgFx.Front = true; front.TxtFx.Front = true;
            back.ImgFx.Front = false; back.TxtFx.Front = false;
            front.Img.color = Color.white;
            back.Img.color = Color.white;
            foreach (PageCurlMesh fx in front.PicFx) fx.Front = true;
            foreach (PageCurlMesh fx in back.PicFx) fx.Front = false;
            front.Rt.gameObject.SetActive(true);
            back.Rt.gameObject.SetActive(true);
            front.Rt.SetAsLastSibling();
            back.Rt.SetAsLastSibling();
        }

        // La feuille porte l'ancienne page au recto et la nouvelle au verso ; les pages fixes
        // dessous montrent déjà ce qui sera découvert.
        IEnumerator Flip(int newSpread, int focusPage, int caretInPage)
        {
            // Locks every handler and both fields for the whole turn.
            _animating = true;
            SetInteractable(false);
            PlayPageSound();
            // Going forward, the right leaf lifts carrying the old right page and shows the new
            // left page on its back; going backward it is the mirror.
            bool forward = newSpread > _spread;
            string oldL = _slots[0].Field.text;
            string oldR = _slots[1].Field.text;
            string newL = PageText(newSpread * 2);
            string newR = PageText(newSpread * 2 + 1);
            Leaf front = forward ? _leafR : _leafL;
            Leaf back = forward ? _leafL : _leafR;
            front.Txt.text = Decorate(forward ? oldR : oldL);
            back.Txt.text = Decorate(forward ? newL : newR);
            // The fixed page under the lifting leaf already shows its new text, so it is revealed
            // as the leaf turns.
            if (forward) _slots[1].Field.SetTextWithoutNotify(newR);
            else _slots[0].Field.SetTextWithoutNotify(newL);
            SyncDeco();

            _curl.Dir = forward ? 1f : -1f;
            _curl.W = front.Rt.rect.width;
            _curl.H = front.Rt.rect.height;
            _curl.Active = true;
            UseLeaves(front, back);
            PlacePics(front.Txt.rectTransform, forward ? oldR : oldL, front.Pics, front);
            PlacePics(back.Txt.rectTransform, forward ? newL : newR, back.Pics, back);
            // PlacePics may just have created images whose effects were added after UseLeaves ran,
            // so the roles are set again.
            foreach (PageCurlMesh fx in front.PicFx) fx.Front = true;
            foreach (PageCurlMesh fx in back.PicFx) fx.Front = false;
            // Draws the leaves flat for one frame before the turn starts.
            CurlTo(front, back, 0f);
            yield return null;

            for (float t = 0f; t < FlipTime; t += Time.unscaledDeltaTime)
            {
                float u = Mathf.Clamp01(t / FlipTime);
                // Smoothstep: starts and ends slowly, reaching π at t = FlipTime.
                float e = u * u * (3f - 2f * u);
                CurlTo(front, back, e * Mathf.PI);
                yield return null;
            }
            CurlTo(front, back, Mathf.PI);
            yield return null;

            // The other fixed page changes only now that the leaf has landed on it.
            if (forward) _slots[0].Field.SetTextWithoutNotify(newL);
            else _slots[1].Field.SetTextWithoutNotify(newR);
            SyncDeco();
            _curl.Active = false;
            _leafL.Rt.gameObject.SetActive(false);
            _leafR.Rt.gameObject.SetActive(false);
            // The spread changes at the end, so RefreshSlots and FocusPage use the new pages.
            _spread = newSpread;
            ClampSpread();
            _animating = false;
            SetInteractable(!string.IsNullOrEmpty(_charId));
            RefreshSlots();
            if (focusPage >= 0) FocusPage(focusPage, caretInPage);
        }

        // ------ Cycle ------

        public void Tick()
        {
            // Nothing runs before Build.
            if (_window == null) return;

            // ouverture demandée : on attend que le menu Journal du jeu soit affiché
            if (_openRequestUntil > 0f)
            {
                // An expired request is dropped. Otherwise the window opens as soon as the game's
                // quest log reports itself displayed, followed by NewEntry when one was asked for.
                if (Time.unscaledTime > _openRequestUntil)
                {
                    _openRequestUntil = 0f;
                    Plugin.Log.LogInfo("[Diag] le menu Journal ne s'est pas affiché à temps : carnet non ouvert.");
                }
                else if (!_window.activeSelf && IsHostDisplayed())
                {
                    // The request is cleared before opening, so it is used once.
                    _openRequestUntil = 0f;
                    OpenWindow();
                    if (_newEntryOnOpen)
                    {
                        _newEntryOnOpen = false;
                        NewEntry();
                    }
                }
            }

            bool open = _window.activeSelf;
            // A rebind pending while the window is closed is cancelled.
            if (!open && _rebinding)
            {
                _rebinding = false;
                UpdateKeyLabel();
            }
            if (open)
            {
                // Polls the rebind, refreshes info once per second and the table-of-contents link,
                // renders changed overlays, and keeps the book on top with the host hidden.
                PollRebind();
                if (Time.unscaledTime >= _nextInfo)
                {
                    _nextInfo = Time.unscaledTime + 1f;
                    UpdateInfo();
                }
                if (_tocBtn != null)
                {
                    bool show = _tab == 2 && !_animating && _recTocStarts.Count > 0 && _spread * 2 >= _recTocStarts.Count;
                    if (show != _tocBtn.activeSelf) _tocBtn.SetActive(show);
                }
                SyncDeco();
                _winRt.SetAsLastSibling();
                // The notebook closes by itself once 0.5 s have passed since opening and the game
                // menu is no longer displayed, but not while a page has focus or a leaf is
                // turning.
                HideHost(true);
                // le menu du jeu s'est refermé : le carnet aussi
                if (Time.unscaledTime > _openedAt + 0.5f && !IsHostDisplayed() && !AnySlotFocused() && !_animating)
                    CloseWindow(false);

                // Retour arrière au début de la page de droite : on passe à la fin de la page de gauche
                InputField right = _slots[1].Field;
                // Backspace at the very start of the right page, with no selection, moves to the
                // end of the left page. This is skipped on the recipes tab and on the first
                // journal spread, whose left page is the locked intro.
                if (!_animating && right.isFocused && Input.GetKeyDown(KeyCode.Backspace) && right.caretPosition == 0
                    && right.selectionAnchorPosition == right.selectionFocusPosition && _spread * 2 < _starts.Count
                    && (_tab != 0 || _spread != 0) && _tab != 2)
                    FocusPage(_spread * 2, PageText(_spread * 2).Length);
            }

            // Applies the caret from FocusPage two frames later, only if that field still has
            // focus, and clears the selection to the same position.
            if (_fixCaretFrame >= 0 && Time.frameCount >= _fixCaretFrame)
            {
                _fixCaretFrame = -1;
                InputField f = _fixCaretSlot != null ? _fixCaretSlot.Field : null;
                if (f != null && f.isFocused)
                {
                    int pos = _fixCaretPos < 0 ? f.text.Length : Mathf.Clamp(_fixCaretPos, 0, f.text.Length);
                    f.caretPosition = pos;
                    f.selectionAnchorPosition = pos;
                    f.selectionFocusPosition = pos;
                }
            }

            // pendant la saisie, les touches ne doivent pas agir sur le personnage
            bool active = _window.activeInHierarchy;
            // Leaving the window hidden in the hierarchy triggers a save each frame that data is
            // still dirty.
            bool typing = active && AnySlotFocused();
            if (!active) SaveIfDirty();
            if (typing)
            {
                _lastTyping = Time.unscaledTime;
                // While typing, game input is locked, and the lock is reapplied every 0.2 s.
                if (!_lockApplied || Time.unscaledTime >= _nextLock)
                {
                    Rx.LockGameInput(_char, true);
                    _lockApplied = true;
                    _nextLock = Time.unscaledTime + 0.2f;
                }
            }
            else if (_lockApplied && Time.unscaledTime > _lastTyping + 0.25f)
            {
                // Released 0.25 s after the last frame with a focused page.
                Rx.LockGameInput(_char, false);
                _lockApplied = false;
            }
        }
    }
}
