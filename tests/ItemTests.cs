/*
 * These tests start a fresh game through Play, drive it with text commands, and check where the
 * journal item ends up. It goes first to the player's pouch, then to the house stash after each
 * drop, and after two stash deliveries it is left in the world. Other tests check spawn.txt in the
 * plug-in's config folder, which holds "scene|x|y|z". They check that a remembered spot places the
 * journal only in its scene, and that F9 and the arrow keys move the journal and rewrite that
 * file.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using OutwardJournal;
using UnityEngine;
using Xunit;

/// <summary>Jobs 14 and 15: the journal handed to the player, and placed in the world.</summary>
public class ItemTests
{
    static string Spawn(Play play) { return File.ReadAllText(Path.Combine(play.Dir, "spawn.txt")); }
    /// <summary>
    /// Only loose copies count: a journal in a pouch or stash fails the IsInWorld filter, so a
    /// result of length 1 means exactly one copy lies in the scene.
    /// </summary>
    static Item[] InWorld() { return Object.FindObjectsOfType<Item>().Where(i => i.ItemID == World.JournalId && i.IsInWorld).ToArray(); }

    static void AssertAt(Vector3 expected, Vector3 actual)
    {
        // Positions are floats that have been through text and arithmetic, so they are compared
        // within 1e-4, and the message shows both vectors.
        Assert.True(Vector3.Distance(expected, actual) < 1e-4f, expected + " != " + actual);
    }

    [Fact]
    public void A_new_character_gets_the_journal_in_the_pouch_then_the_stash_at_most_three_times()
    {
        using var play = new Play();
        ItemContainer stash = play.Host.World.Player.Stash;
        Assert.Contains("journal: none", play.Run("wait 12", "where"));
        play.AwaitJournal();
        Assert.Contains("journal: pouch", play.Run("wait 20", "where"));
        // While the journal has only been handed out, no joueur-1.carried file exists; it appears
        // only at the end, after the player picks the journal up from the world.
        Assert.False(File.Exists(Path.Combine(play.Dir, "joueur-1.carried")));

        // A drop sends the journal to the stash within four seconds; each of the two destroys
        // below forces another delivery.
        Assert.EndsWith("; stash\n", play.Run("drop", "wait 4", "where"));
        ItemManager.Instance.DestroyItem(stash.Items.Single());
        Assert.EndsWith("; stash\n", play.Run("wait 10", "where"));
        ItemManager.Instance.DestroyItem(stash.Items.Single());
        // After two stash deliveries, the third copy is not stashed but lies in the world in
        // Maison, and the output shows exactly two stash messages.
        Assert.Matches(@"journal: world \([^)]*\) in Maison\n$", play.Run("wait 15", "where"));
        Assert.Equal(2, Regex.Matches(play.Output, "objet ajouté au coffre de la maison").Count);

        play.Host.World.Player.Inventory.TakeItemToPouch(InWorld().Single());
        play.Run("wait 36");
        Assert.True(File.Exists(Path.Combine(play.Dir, "joueur-1.carried")));
    }

    [Fact]
    public void A_remembered_position_places_the_journal_in_its_scene_only_and_keeps_one_copy()
    {
        string game = Directory.CreateTempSubdirectory("oj").FullName;
        Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config", "OutwardJournal"));
        // A remembered position is written before the game starts, in the same "scene|x|y|z" form
        // with dot decimals that F9 writes.
        File.WriteAllText(Path.Combine(game, "BepInEx", "config", "OutwardJournal", "spawn.txt"), "Ailleurs|1.5|0.9|-3.25");
        using var play = new Play(game);
        Assert.Contains("journal: none", play.Run("wait 30", "where"));
        // The journal stays absent in the starting scene and appears at the remembered point only
        // once Ailleurs is loaded.
        Assert.Contains("journal: world (1.50, 0.90, -3.25) in Ailleurs\n", play.Run("scene Ailleurs", "wait 12", "where"));

        // Two extra journals are generated and unparented into the world, making three loose
        // copies; four seconds later only one is left.
        for (int i = 0; i < 2; i++) ItemManager.Instance.GenerateItemNetwork(World.JournalId).ChangeParent(null, Vector3.zero, Quaternion.identity);
        Assert.Equal(3, InWorld().Length);
        play.Run("wait 4");
        Assert.Single(InWorld());
    }

    [Fact]
    public void F9_places_the_journal_ahead_and_up_and_the_arrows_nudge_it()
    {
        using var play = new Play();
        Assert.Contains("[notification] Aucun journal posé : appuie d'abord sur F9.", play.Run("key LeftArrow"));
        play.Run("key F9");
        Item journal = InWorld().Single();
        AssertAt(new Vector3(0.6f, 0.9f, 0f), journal.transform.position);
        // The z field may read "-0", because a negative zero can come out of the placement
        // arithmetic.
        Assert.Matches(@"^Maison\|0\.6\|0\.9\|-?0$", Spawn(play));

        play.Run("key RightArrow", "key PageUp");
        // RightArrow moves the journal 0.03 toward negative z and PageUp raises it 0.02, so 0.9
        // becomes 0.92; each nudge rewrites spawn.txt.
        AssertAt(new Vector3(0.6f, 0.92f, -0.03f), journal.transform.position);
        Assert.Equal("Maison|0.6|0.92|-0.03", Spawn(play));

        play.Run("key F9");
        // A second F9 reuses the same item and resets it to the F9 point instead of creating a
        // copy.
        Assert.Same(journal, InWorld().Single());
        AssertAt(new Vector3(0.6f, 0.9f, 0f), journal.transform.position);
    }

    [Fact]
    public void The_spawn_file_is_kept_in_invariant_culture_and_needs_four_fields()
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        // fr-FR writes decimals with a comma, so the file still showing "0.6" proves invariant
        // formatting.
        CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
        try
        {
            using var play = new Play();
            play.Run("key F9", "key RightArrow");
            Assert.Equal("Maison|0.6|0.9|-0.03", Spawn(play));
            Plugin.Log = new BepInEx.Logging.ManualLogSource("test");
            object[] read = { null, null };
            // LoadSpawn is called by reflection; its two trailing arguments come back filled as
            // the scene name and the position.
            Assert.True((bool)typeof(Plugin).GetMethod("LoadSpawn", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, read));
            Assert.Equal("Maison", read[0]);
            AssertAt(InWorld().Single().transform.position, (Vector3)read[1]);

            File.WriteAllText(Path.Combine(play.Dir, "spawn.txt"), "Maison|0.6|0.9");
            // A line with only three fields is rejected.
            Assert.False((bool)typeof(Plugin).GetMethod("LoadSpawn", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, read));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }
}
