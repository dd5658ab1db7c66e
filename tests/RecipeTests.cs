/*
 * These tests cover the Recipes tab and RecipeBook.Collect. The tab lists all recipes by number
 * and shows unknown ones as "???". A filter shows only known recipes and is stored as RecOnlyKnown
 * in the save. Choosing an entry turns to its card of indented ingredients and station. Collect
 * merges variants, sorts by station, marks known recipes, and returns null when no RecipeManager
 * exists.
 */
using System.IO;
using System.Linq;
using OutwardJournal;
using UnityEngine;
using Xunit;

/// <summary>Job 11: the Recipes tab; and RecipeBook.Collect's rules.</summary>
public class RecipeTests
{
    /// <summary>
    /// Reads the filter flag from the saved journal, so the checks below see what was persisted,
    /// not just what was shown.
    /// </summary>
    static bool OnlyKnown(Play play) { return JsonUtility.FromJson<JournalData>(File.ReadAllText(Path.Combine(play.Dir, "joueur-1.json"))).RecOnlyKnown; }

    [Fact]
    public void Recipes_tab_lists_all_recipes_filters_the_known_and_turns_to_a_card()
    {
        using var play = new Play();
        play.AwaitJournal();
        string toc = play.Run("learn Potion de soin", "learn Sandwich", "key K", "wait 1", "click TabR", "wait 1", "show");
        // Five entries are numbered 001 to 005 with two non-breaking spaces, and unlearned ones
        // read "???".
        Assert.Contains("Recettes découvertes : 2 / 5\\n» [ Afficher : toutes les recettes ]\\n\\n"
            + "001\u00A0\u00A0Potion de soin\\n002\u00A0\u00A0???\\n003\u00A0\u00A0Sandwich\\n004\u00A0\u00A0???\\n005\u00A0\u00A0???", toc);

        toc = play.Run("click Toc_filter", "wait 1", "show");
        // With the filter on, the two known recipes are renumbered 001 and 002.
        Assert.Contains("» [ Afficher : recettes connues ]\\n\\n001\u00A0\u00A0Potion de soin\\n002\u00A0\u00A0Sandwich", toc);
        Assert.DoesNotContain("???", toc);
        Assert.True(OnlyKnown(play));

        string cards = play.Run("click Toc_1", "wait 2", "show");
        // Ingredients are indented by ten non-breaking spaces, a count shows as "×2", and the
        // station closes the card in brackets.
        Assert.Contains("Potion de soin\\n" + new string('\u00A0', 10) + "Eau claire\\n" + new string('\u00A0', 10) + "Herbe des marais ×2\\n"
            + new string('\u00A0', 10) + "[Kit d'alchimie]", cards);
        Assert.Contains("Sandwich\\n" + new string('\u00A0', 10) + "N'importe quel pain\\n", cards);
        Assert.Contains("[Marmite (chaudron)]", cards);

        // TocBtn returns to the contents, shown as the first of two double pages.
        Assert.Contains("counter: 1 / 2", play.Run("click TocBtn", "wait 2", "show"));
        Assert.Contains("003\u00A0\u00A0Sandwich", play.Run("click Toc_filter", "wait 1", "show"));
        Assert.False(OnlyKnown(play));
        // The log counts six recipes and two learned, while the tab lists five entries after
        // merging.
        Assert.Contains("total=6 apprises=2", File.ReadAllText(Path.Combine(play.Dir, "recettes.log")));
    }

    [Fact]
    public void Collect_merges_variants_sorts_by_station_and_leaves_the_unknown_out_unless_asked()
    {
        using var play = new Play();
        play.Run("wait 3");
        Plugin.Log = new BepInEx.Logging.ManualLogSource("test");
        Character player = play.Host.World.Player;
        player.Inventory.RecipeKnowledge.LearnRecipe(RecipeManager.Instance.Recipes.Last());
        // Learning the manager's first and last recipes leaves exactly Potion de soin and Flèches
        // known.
        player.Inventory.RecipeKnowledge.LearnRecipe(RecipeManager.Instance.Recipes.First());

        var all = RecipeBook.Collect(player, true);
        Assert.Equal(new[] { "Potion de soin", "Ragoût", "Sandwich", "Flèches", "Torche" }, all.Select(r => r.Name));
        RecipeInfo arrows = all[3];
        // The arrow variants are merged into one entry whose output ranges from 3 to 5.
        Assert.Equal((3, 5, true), (arrows.QtyMin, arrows.QtyMax, arrows.Known));
        Assert.Equal(new[] { true, false, false, true, false }, all.Select(r => r.Known));
        Assert.Equal(new[] { "N'importe quelle viande", "N'importe quel légume", "N'importe quelle eau" }, all[1].Ingredients);

        Assert.Equal(new[] { "Potion de soin", "Flèches" }, RecipeBook.Collect(player, false).Select(r => r.Name));
        RecipeManager.Instance = null;
        // Without a RecipeManager, Collect returns null rather than an empty list.
        Assert.Null(RecipeBook.Collect(player, true));
    }
}
