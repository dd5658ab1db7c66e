// The host: the game stand-in, the engine's frames and the loader, driven by commands that stand
// for the player's keys, clicks and deeds. The example program and the tests both go through it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class Host
{
    public const int Fps = 30;
    static readonly Dictionary<string, string> Containers = new Dictionary<string, string> { { "Poche", "pouch" }, { "Sac", "bag" }, { "Coffre", "stash" } };
    public World World { get; private set; }
    Character _other;

    /// <summary>A fresh engine, the world of the first scene (the game's save in the game folder),
    /// then the loader with the plug-in.</summary>
    public static Host Start(string gameFolder, Assembly plugin)
    {
        Engine.Reset();
        var host = new Host { World = World.Build(System.IO.Path.Combine(gameFolder, "save.txt")) };
        Chainloader.Start(gameFolder, plugin);
        return host;
    }

    public void Wait(float seconds)
    {
        for (int i = 0; i < Math.Round(seconds * Fps); i++) Engine.Step(1f / Fps);
    }

    public void Quit() { Engine.Quit(); }

    /// <summary>Runs one command line ('#' starts a comment); false once the player quits.</summary>
    public bool Run(string line)
    {
        Match m = Regex.Match(line.Split('#')[0].Trim(), @"^(\S+)\s*(.*)$");
        if (!m.Success) return true;
        string arg = m.Groups[2].Value;
        string[] args = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Character player = World.Player;
        switch (m.Groups[1].Value)
        {
            case "wait": Wait(float.Parse(arg, CultureInfo.InvariantCulture)); break;
            case "key": Input.Press(Enum.Parse<KeyCode>(arg, true)); Wait(1f / Fps); break;
            case "use":
                int id = arg.Length > 0 ? int.Parse(arg) : World.JournalId;
                Item item = Carried(id);
                if (item == null) Console.WriteLine("(nothing carried with ID " + id + ")");
                else item.Use(player);
                Wait(1f / Fps);
                break;
            case "menu": player.CharacterUI.HideMenu(MenuScreens.QuestLog, false); Wait(1f / Fps); break;
            case "show": Show(); break;
            case "type": Type(int.Parse(args[0]), arg.Substring(args[0].Length).TrimStart().Replace("\\n", "\n")); break;
            case "click": Click(arg); break;
            case "drag":
                var move = new Vector2(float.Parse(args[0], CultureInfo.InvariantCulture), float.Parse(args[1], CultureInfo.InvariantCulture));
                Book().transform.Find("Drag").GetComponent<EventTrigger>().OnDrag(new PointerEventData(EventSystem.current) { delta = move });
                Wait(1f / Fps);
                break;
            case "time": EnvironmentConditions.GameTime = double.Parse(arg, CultureInfo.InvariantCulture); break;
            case "area": AreaManager.Instance.CurrentArea = new Area(arg); break;
            case "enemy": World.Spawn(args[0], args[1], float.Parse(args[2], CultureInfo.InvariantCulture), true); break;
            case "kill":
            case "hit":
                Character enemy = Enemy(arg), dealer = player;
                if (m.Groups[1].Value == "hit") dealer = _other != null ? _other : _other = World.Spawn("Compagnon", "", 100f, false);
                enemy.ReceiveHit(dealer, enemy.Health);
                Wait(1f / Fps);
                break;
            case "learn":
                foreach (Recipe r in RecipeManager.Instance.Recipes.Where(r => r.Results[0].RefItem.Name == arg))
                    player.Inventory.RecipeKnowledge.LearnRecipe(r);
                break;
            case "deploy": World.Deploy(arg); Wait(1f / Fps); break;
            case "drop":
            case "stash":
                Item carried = Carried(World.JournalId);
                if (carried == null) Console.WriteLine("(no journal carried)");
                else if (m.Groups[1].Value == "stash") player.Stash.AddItem(carried);
                else carried.ChangeParent(null, player.transform.position + player.transform.forward * 0.5f, Quaternion.identity);
                Wait(1f / Fps);
                break;
            case "scene": World.LoadScene(arg); Wait(1f / Fps); break;
            case "where": Where(); break;
            case "language": LocalizationManager.Instance.SetLanguage(args[0], arg.Substring(args[0].Length).Trim()); break;
            case "quit": return false;
            default: Console.WriteLine("(unknown command: " + line + ")"); break;
        }
        return true;
    }

    Item Carried(int id)
    {
        return World.Player.Inventory.Pouch.Items.Concat(World.Player.Inventory.Bag.Items).FirstOrDefault(i => i.ItemID == id);
    }

    /// <summary>Where each copy of the journal is: pouch, bag, stash, or its place in the world.</summary>
    void Where()
    {
        var places = new List<string>();
        foreach (Item i in Resources.FindObjectsOfTypeAll<Item>().Where(i => i.ItemID == World.JournalId))
        {
            Vector3 p = i.transform.position;
            if (i.ParentContainer != null) places.Add(Containers[i.ParentContainer.name]);
            else if (i.IsInWorld) places.Add(string.Format(CultureInfo.InvariantCulture, "world ({0:0.00}, {1:0.00}, {2:0.00}) in {3}", p.x, p.y, p.z, i.gameObject.scene.name));
        }
        Console.WriteLine("journal: " + (places.Count == 0 ? "none" : string.Join("; ", places)));
    }

    /// <summary>The standing enemy of that name, or a new one two metres ahead, its name key
    /// found in the game's text table.</summary>
    Character Enemy(string name)
    {
        return UnityEngine.Object.FindObjectsOfType<Character>().FirstOrDefault(c => c.IsAI && c.Name == name)
            ?? World.Spawn(name, LocalizationManager.Instance.m_generalLocalization.FirstOrDefault(t => t.Value == name).Key ?? "", 2f, true);
    }

    /// <summary>The notebook of the newest Journal menu.</summary>
    static GameObject Book()
    {
        return Resources.FindObjectsOfTypeAll<GameObject>().LastOrDefault(g => g.name == "OJ_Book");
    }

    static string Drawn(Transform book, string path)
    {
        Text t = book.Find(path).GetComponent<Text>();
        return Regex.Replace(t.text, "</?(b|color)[^>]*>", "").Replace("\u200B", "").Replace("\n", "\\n");
    }

    /// <summary>The player clicks into shown page P (1 left, 2 right) at the end of its text, then
    /// types the text at ten keys a second; while a page turns under the typing, the player waits
    /// for it, and a moment more.</summary>
    void Type(int page, string text)
    {
        InputField field = Book().transform.Find("Page" + page).GetComponent<InputField>();
        EventSystem.current.SetSelectedGameObject(field.gameObject);
        field.ActivateInputField();
        bool typing = field.isFocused;
        Func<bool> ready = () => UnityEngine.Object.FindObjectsOfType<InputField>().Any(f => f.isFocused && f.IsInteractable());
        foreach (char c in text)
        {
            if (typing && !ready())
            {
                for (int i = 0; i < 2 * Fps && !ready(); i++) Engine.Step(1f / Fps);
                Wait(0.2f);
            }
            Input.Press(KeyFor(c), c);
            Wait(0.1f);
        }
    }

    static KeyCode KeyFor(char c)
    {
        if (char.IsAsciiLetter(c)) return KeyCode.A + (char.ToLowerInvariant(c) - 'a');
        if (char.IsAsciiDigit(c)) return KeyCode.Alpha0 + (c - '0');
        int i = " \n.,-/".IndexOf(c);
        return i < 0 ? KeyCode.None : new[] { KeyCode.Space, KeyCode.Return, KeyCode.Period, KeyCode.Comma, KeyCode.Minus, KeyCode.Slash }[i];
    }

    /// <summary>The player clicks the active button of that name in the notebook; as with the
    /// event system, a click elsewhere ends the typing in a page first.</summary>
    void Click(string name)
    {
        Button button = Book()?.GetComponentsInChildren<Button>(false).FirstOrDefault(b => b.name == name);
        if (button == null) { Console.WriteLine("(no button " + name + " shown)"); return; }
        EventSystem.current.SetSelectedGameObject(null);
        button.OnPointerClick(new PointerEventData(EventSystem.current));
        Wait(1f / Fps);
    }

    /// <summary>What the screen shows of the notebook, one "label: value" a line.</summary>
    void Show()
    {
        GameObject book = Book();
        Console.WriteLine("notebook: " + (book == null ? "none" : book.activeSelf ? "open" : "closed"));
        if (book != null && book.activeSelf)
        {
            Transform b = book.transform;
            Console.WriteLine("title: " + Drawn(b, "Head"));
            Console.WriteLine("counter: " + Drawn(b, "Counter"));
            for (int p = 1; p <= 2; p++)
                Console.WriteLine("page " + Drawn(b, "Num" + p).Trim('-', ' ') + ": " + Drawn(b, "Page" + p + "/Deco"));
            Console.WriteLine("info: " + Drawn(b, "Info"));
            Console.WriteLine("settings: " + (b.Find("Settings").gameObject.activeSelf ? "open" : "closed")
                + ", key: " + Drawn(b, "Settings/KeyBtn/Label") + ", auto: " + Drawn(b, "Settings/AutoBtn/Label"));
        }
        CanvasGroup menus = World.Player.CharacterUI.transform.Find("CharacterMenus").GetComponent<CanvasGroup>();
        Console.WriteLine("game menus hidden: " + (menus.alpha == 0f ? "yes" : "no"));
    }
}
