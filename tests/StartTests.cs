/*
 * These tests cover start-up: the config sections and keys written on load, and the three hooks
 * reported with their method counts. They check that each journal menu gets one notebook and that
 * rebuilding the menu replaces it. They check the hotkey, which needs the journal and toggles the
 * notebook with the game menu. They also check that using the journal item opens the notebook at
 * most once a second.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

/// <summary>Jobs 1 to 4: load, the notebook in each Journal menu, the hotkey, the item's use.</summary>
public class StartTests
{
    /// <summary>
    /// FindObjectsOfTypeAll also returns inactive objects, so a hidden notebook still counts.
    /// </summary>
    static GameObject[] Books() { return Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.name == "OJ_Book").ToArray(); }

    [Fact]
    public void Load_binds_three_settings_and_installs_three_hooks()
    {
        using var play = new Play();
        string cfg = File.ReadAllText(Path.Combine(play.Config, "outwardjournal.adventurer.cfg"));
        // "[^\[]*" keeps each match inside one section, so the key must belong to that section.
        Assert.Matches(@"\[Raccourci\][^\[]*Touche = K", cfg);
        Assert.Matches(@"\[Feu de camp\][^\[]*Question = true[^\[]*Touche = Y", cfg);
        foreach (string hook in new[] { "détection du feu de camp installée", "suivi de l'utilisation de l'objet installé", "suivi des combats installé" })
            Assert.Matches(Regex.Escape(hook) + @" \([1-9]\d* méthode", play.Output);
        Assert.Contains("Journal d'Aventure 0.21.3 chargé.", play.Output);
    }

    [Fact]
    public void Each_journal_menu_gets_one_notebook_and_a_destroyed_menu_drops_it()
    {
        using var play = new Play();
        play.Run("wait 2");
        GameObject old = Assert.Single(Books());
        Assert.Equal(play.Host.World.Player.CharacterUI.transform, old.transform.parent);

        Object.Destroy(play.Host.World.Player.CharacterUI.gameObject);
        CharacterUI ui = World.BuildMenus(play.Host.World.Player);
        play.Run("wait 2");
        // Unity's overloaded == reports the destroyed old notebook as null once the menu is
        // rebuilt.
        Assert.True(old == null);
        Assert.Equal(ui.transform, Assert.Single(Books()).transform.parent);

        play.AwaitJournal();
        play.Run("key K", "wait 1");
        Assert.Contains("notebook: open", play.Run("show"));
    }

    [Fact]
    public void Hotkey_needs_the_journal_then_opens_and_closes_the_notebook_with_the_game_menu()
    {
        using var play = new Play();
        Assert.Contains("[notification] Tu n'as pas ton journal sur toi.", play.Run("key K"));
        play.AwaitJournal();
        QuestLogDisplay menu = play.Host.World.Player.CharacterUI.QuestLog;

        string shown = play.Run("key K", "wait 1", "show");
        Assert.Contains("notebook: open", shown);
        Assert.Contains("title: Carnet de Elwen", shown);
        // Opening the notebook hides the game menus and displays the quest log; closing it
        // restores both.
        Assert.Contains("game menus hidden: yes", shown);
        Assert.True(menu.IsDisplayed);

        shown = play.Run("key K", "wait 1", "show");
        Assert.Contains("notebook: closed", shown);
        Assert.Contains("game menus hidden: no", shown);
        Assert.False(menu.IsDisplayed);

        Assert.Contains("notebook: open", play.Run("key K", "wait 1", "show"));
        // Closing the game menu also closes the notebook.
        Assert.Contains("notebook: closed", play.Run("menu close", "wait 1", "show"));
    }

    [Fact]
    public void Using_the_journal_item_opens_the_notebook_at_most_once_a_second()
    {
        using var play = new Play();
        play.AwaitJournal();
        // Using an item other than the journal leaves the notebook closed.
        Assert.Contains("notebook: closed", play.Run("use " + World.BreadId, "wait 1", "show"));
        Assert.Contains("notebook: open", play.Run("use", "wait 1", "show"));
        // The last use comes right after the one before it, so it is ignored and the notebook
        // stays closed.
        Assert.Contains("notebook: closed", play.Run("key K", "wait 1", "use", "key K", "use", "wait 0.5", "show"));
        Assert.Contains("notebook: open", play.Run("wait 1", "use", "wait 1", "show"));
    }
}
