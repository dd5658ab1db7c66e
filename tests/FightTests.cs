/*
 * Plays scripted fights and checks what they leave behind. The checks cover the grouped kill
 * notice, bestiary entries saved in joueur-1.json, and the kills.log and stats.log lines. They
 * also cover the switch for automatic entries, the Bestiary tab and its navigation, and the F8
 * dump of nearby enemies.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using OutwardJournal;
using UnityEngine;
using Xunit;

/// <summary>Jobs 9, 10 and 12: the combat log, the Bestiary tab, F8.</summary>
public class FightTests
{
    static int Count(string text, string part) { return Regex.Matches(text, Regex.Escape(part)).Count; }

    static BestEntry[] Bestiary(Play play)
    {
        string json = File.ReadAllText(Path.Combine(play.Dir, "joueur-1.json"));
        // The save keeps the bestiary as one encoded string in BestData, read back with
        // Bestiary.Decode.
        return OutwardJournal.Bestiary.Decode(JsonUtility.FromJson<JournalData>(json).BestData).ToArray();
    }

    [Fact]
    public void Kills_of_the_player_are_grouped_then_entered_and_every_death_is_logged()
    {
        using var play = new Play();
        string said = play.Run("wait 3", "enemy Bandit Enemy_Bandit 10", "kill Bandit", "kill Bandit", "kill Loup", "enemy Hyène Enemy_Hyena 5", "hit Hyène", "wait 11");
        // Eleven seconds after the kills no notice has come; two seconds later exactly one groups
        // them as 2 x Bandit, Loup.
        Assert.DoesNotContain("victoire notée", said);
        said = play.Run("wait 2");
        Assert.Equal(1, Count(said, "[notification] Carnet : victoire notée (2 x Bandit, Loup)."));

        BestEntry[] entries = Bestiary(play);
        Assert.Equal(new[] { ("Enemy_Bandit", "Bandit", 2), ("Enemy_Wolf", "Loup", 1) }, entries.Select(e => (e.Key, e.Name, e.Kills)));
        Assert.Equal(220f, entries[0].Hp);
        // Index 3 is Electric, in the order the F8 dump prints: Physical, Ethereal, Decay,
        // Electric, Frost, Fire.
        Assert.Equal(-0.2f, entries[0].Res[3]);
        Assert.Equal("Jour 1, Maison", entries[0].First);

        string kills = File.ReadAllText(Path.Combine(play.Dir, "kills.log"));
        Assert.Equal(3, Count(kills, "tué_par_moi=oui"));
        Assert.Equal(1, Count(kills, "nom=Hyène | objet=Hyène | faction=Wildlife | ia=oui | joueur=non | tué_par_moi=non | touché_par=pnj-"));
        // Three player kills plus the hyena felled by a non-player make four deaths, each logged
        // in stats.log.
        Assert.Equal(4, Count(File.ReadAllText(Path.Combine(play.Dir, "stats.log")), "=== MORT"));
    }

    [Fact]
    public void Kills_go_to_the_open_notebook_and_none_are_entered_with_automatic_entries_off()
    {
        using var play = new Play();
        play.AwaitJournal();
        play.Run("key K", "wait 1", "type 2 Une embuscade.", "kill Bandit", "wait 13", "key Escape", "key K", "wait 1");
        Assert.Contains("Une embuscade.", File.ReadAllText(Path.Combine(play.Dir, "joueur-1.json")));
        // The kill made with the notebook open is still entered, and the typed text survives
        // closing it.
        Assert.Equal(1, Assert.Single(Bestiary(play)).Kills);

        string said = play.Run("key K", "wait 1", "click Gear", "click AutoBtn", "kill Bandit", "wait 13", "key K", "wait 1", "kill Loup", "wait 13");
        Assert.DoesNotContain("victoire notée", said);
        // Once AutoBtn is clicked, neither the bandit nor the wolf is entered, so the bestiary
        // keeps one entry with one kill.
        Assert.Equal(1, Assert.Single(Bestiary(play)).Kills);
    }

    [Fact]
    public void Bestiary_tab_lists_the_enemies_and_turns_to_a_seen_one_and_back()
    {
        using var play = new Play();
        play.AwaitJournal();
        play.Run("kill Bandit", "kill Bandit", "wait 13");
        string toc = play.Run("key K", "wait 1", "click TabC", "wait 1", "show");
        Assert.Contains("Ennemis découverts : 1 / 5\\n\\n001\u00A0\u00A0Bandit\\n002\u00A0\u00A0???\\n003\u00A0\u00A0???", toc);
        // Unseen enemies show ??? and get no button, so only a seen one opens.
        Assert.Contains("(no button Toc_1 shown)", play.Run("click Toc_1"));

        string page = play.Run("click Toc_0", "wait 2", "show");
        Assert.Matches(@"page 3: \s*Bandit\\n.*Victimes\u00A0\.+\u00A02\\nPremière victoire :", page);
        Assert.Contains("counter: 1 / 6", play.Run("click Toc_back", "wait 2", "show"));
    }

    [Fact]
    public void F8_lists_the_enemies_within_40_metres()
    {
        using var play = new Play();
        play.Run("enemy Bandit Enemy_Bandit 10", "enemy Loup Enemy_Wolf 50", "key F8");
        string log = File.ReadAllText(Path.Combine(play.Dir, "stats.log"));
        // The last enemy argument is the distance: the bandit at 10 m is listed, while the wolf at
        // 50 m lies beyond 40 m.
        Assert.Contains("--- Bandit | cle=Enemy_Bandit | distance 10 m\n  Character.Health = 220", log);
        Assert.Contains("  GetDamageResistance : Physical=0.1, Ethereal=0, Decay=0, Electric=-0.2, Frost=0, Fire=0", log);
        Assert.DoesNotContain("Loup", log);
        Assert.DoesNotContain("Elwen", log);

        play.Run("kill Bandit", "key F8");
        // With the bandit dead, F8 writes only the empty notice; carriage returns are removed so
        // the check holds on either line ending.
        Assert.EndsWith("===\n(aucun ennemi dans un rayon de 40 m)\n", File.ReadAllText(Path.Combine(play.Dir, "stats.log")).Replace("\r", ""));
    }
}
