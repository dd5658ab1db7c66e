/*
 * Drives a scripted session through Play commands to check the campfire rule. Deploying a campfire
 * while the journal is held asks to record the journey, Y opens the notebook on a new entry, and
 * each deployment is written to deploy.log. No question comes without the journal or once it is
 * turned off in the config, and Y does nothing past 45 seconds.
 */
using System.IO;
using System.Linq;
using Xunit;

/// <summary>Job 13: the deployment log and the campfire's question.</summary>
public class CampfireTests
{
    const string Question = "[notification] Voulez-vous consigner votre voyage ? Appuyez sur Y pour ouvrir le carnet.";

    static string[] Log(Play play) { return File.ReadAllLines(Path.Combine(play.Dir, "deploy.log")); }

    [Fact]
    public void A_campfire_asks_to_record_the_journey_and_the_answer_opens_a_new_entry()
    {
        using var play = new Play();
        play.AwaitJournal();
        Assert.DoesNotContain(Question, play.Run("deploy Tente", "wait 4"));
        Assert.Contains(Question, play.Run("deploy Feu de camp", "wait 1"));
        Assert.EndsWith("| id=5000020 | nom=Tente | objet=Tente | feu_de_camp=non", Log(play)[0]);
        Assert.EndsWith("| id=5000010 | nom=Feu de camp | objet=Feu de camp | feu_de_camp=oui", Log(play)[1]);

        string shown = play.Run("key Y", "wait 2", "show");
        Assert.Contains("notebook: open", shown);
        // The output shows newlines as \n, so the new page holds the day, hour and place, then a
        // blank line.
        Assert.Contains("page 2: Jour 1 - 08h00 - Maison\\n\\n", shown);
    }

    [Fact]
    public void No_question_without_the_journal_or_with_the_question_off_nor_an_answer_after_45_s()
    {
        string game;
        using (var play = new Play())
        {
            game = play.Game;
            Assert.DoesNotContain(Question, play.Run("deploy Feu de camp", "wait 4"));
            play.AwaitJournal();
            Assert.Contains(Question, play.Run("deploy Feu de camp", "wait 46"));
            Assert.Contains("notebook: closed", play.Run("key Y", "wait 2", "show"));
            string cfg = Path.Combine(play.Config, "outwardjournal.adventurer.cfg");
            // The config file outlives the session, so the next Play over the same game reads
            // Question = false.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("Question = true", "Question = false"));
        }
        using (var play = new Play(game))
        {
            // The journal is still carried, so only the setting holds the question back.
            Assert.Equal(1, play.Host.World.Player.Inventory.ItemCount(World.JournalId));
            Assert.DoesNotContain(Question, play.Run("deploy Feu de camp", "wait 1"));
        }
    }

    [Fact]
    public void Only_a_campfire_name_counts_and_never_a_tent()
    {
        using var play = new Play();
        string[] names = { "Campfire", "Kit de feu de camp", "camp_fire_01", "Tente feu de camp", "Campfire tent", "Feu de joie" };
        int id = 5100000;
        foreach (string name in names)
        {
            ResourcesPrefabManager.Instance.AddPrefab(++id, name).gameObject.AddComponent<Deployable>();
            play.Run("deploy " + name, "wait 4");
        }
        // Split('=').Last() keeps the text after the last '=': names with tent or Tente, and Feu
        // de joie, don't count as campfires.
        Assert.Equal(new[] { "oui", "oui", "oui", "non", "non", "non" }, Log(play).Select(l => l.Split('=').Last()));
    }
}
