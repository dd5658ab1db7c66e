// The host: the game stand-in, the engine's frames and the loader, driven by commands that stand
// for the player's keys, clicks and deeds. The example program and the tests both go through it.
using System;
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
    public World World { get; private set; }

    /// <summary>A fresh engine, the world of the first scene, then the loader with the plug-in.</summary>
    public static Host Start(string gameFolder, Assembly plugin)
    {
        Engine.Reset();
        var host = new Host { World = World.Build() };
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
            case "wait": Wait(float.Parse(arg, System.Globalization.CultureInfo.InvariantCulture)); break;
            case "key": Input.Press(Enum.Parse<KeyCode>(arg, true)); Wait(1f / Fps); break;
            case "use":
                int id = arg.Length > 0 ? int.Parse(arg) : World.JournalId;
                Item item = player.Inventory.Pouch.Items.Concat(player.Inventory.Bag.Items).FirstOrDefault(i => i.ItemID == id);
                if (item == null) Console.WriteLine("(nothing carried with ID " + id + ")");
                else item.Use(player);
                Wait(1f / Fps);
                break;
            case "menu": player.CharacterUI.HideMenu(MenuScreens.QuestLog, false); Wait(1f / Fps); break;
            case "show": Show(); break;
            case "quit": return false;
            default: Console.WriteLine("(unknown command: " + line + ")"); break;
        }
        return true;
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
