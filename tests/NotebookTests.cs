/*
 * These tests cover the notebook: typing that flows across pages, migration of an old save, new
 * dated entries, page turning, and settings. They also call NotebookView's private rules
 * (FitLength, AppendRaw's target, Decorate) directly through reflection. The show command prints
 * "label: value" lines in which newlines appear as the two characters backslash and n. That is why
 * expected page texts use "\\n".
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using OutwardJournal;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>Jobs 5 to 8: writing, new entry, turning pages, settings; and the rules they rest on.</summary>
public class NotebookTests
{
    /// <summary>
    /// Save files separate entries with this plain dashed line, which Decorate shows as an
    /// ornament.
    /// </summary>
    const string Sep = "\n\n- - - - - - - - - - - - - - - - -\n\n";
    /// <summary>
    /// 40 sentences of 30 characters joined by spaces make 1239 characters, enough to fill more
    /// than one double page.
    /// </summary>
    static readonly string Long = string.Join(" ", Enumerable.Repeat("Le vent souffle sur la plaine.", 40));

    /// <summary>
    /// Picks the value after "label: " from one line of the show output, dropping a trailing
    /// carriage return.
    /// </summary>
    static string Value(string shown, string label) { return Regex.Match(shown, "^" + label + ": (.*)$", RegexOptions.Multiline).Groups[1].Value.TrimEnd('\r'); }

    /// <summary>
    /// Writing the save before AwaitJournal lets the plug-in read it when it loads the player's
    /// journal.
    /// </summary>
    static void Save(Play play, string json)
    {
        Directory.CreateDirectory(play.Dir);
        File.WriteAllText(Path.Combine(play.Dir, "joueur-1.json"), json);
    }
    static JournalData Saved(Play play) { return JsonUtility.FromJson<JournalData>(File.ReadAllText(Path.Combine(play.Dir, "joueur-1.json"))); }

    [Fact]
    public void Typing_flows_from_page_to_page_with_the_controls_locked_and_is_kept()
    {
        using var play = new Play();
        play.AwaitJournal();
        play.Run("key K", "wait 1", "type 1 xyz");
        // Text typed into field 1 right after opening does not appear in the shown pages.
        Assert.DoesNotContain("xyz", play.Run("show"));

        // The text is 19 + 700 = 719 characters, too long for the first pages, so its tail must
        // spill onto page 3.
        string text = "Premier kilomètre. " + Long.Substring(0, 700);
        string shown = play.Run("type 2 " + text, "show");
        Assert.Equal("open", Value(shown, "notebook"));
        Assert.False(ControlsInput.IsActive("Movement", 0));
        Assert.Equal("2 / 2", Value(shown, "counter"));
        string page3 = Value(shown, "page 3");
        Assert.True(page3.Length > 20 && text.EndsWith(page3), page3);

        play.Run("key Escape", "wait 1");
        Assert.True(ControlsInput.IsActive("Movement", 0));
        // The whole text is saved as one Book string, whichever pages it spread over.
        Assert.Equal(text, Saved(play).Book);
        Assert.Equal("closed", Value(play.Run("key K", "wait 1", "show"), "notebook"));
        Assert.Equal(page3, Value(play.Run("key K", "wait 1", "show"), "page 3"));
    }

    [Fact]
    public void An_old_save_opens_as_one_book_and_bestiary_entries()
    {
        using var play = new Play();
        Save(play, "{\"Entries\":[{\"Text\":\"Jour un.\"},{\"Text\":\"Jour deux.\"}],"
            + "\"Combat\":\"§ Loup\\nVaincus : 2\\nPremière victoire : Jour 1\\nDernière victoire : Jour 4\"}");
        play.AwaitJournal();
        // The two old entries are joined into one book, and their separator is shown as the
        // ornament line.
        Assert.Equal("Jour un.\\n\\n~ ~ ~ ~ ~ ~  †  ~ ~ ~ ~ ~ ~\\n\\nJour deux.", Value(play.Run("key K", "wait 1", "show"), "page 2"));
        play.Run("key K", "wait 1");

        JournalData data = Saved(play);
        Assert.Equal("Jour un." + Sep + "Jour deux.", data.Book);
        Assert.Empty(data.Entries);
        // Migration empties Entries and Combat; the combat text is re-encoded as one bestiary
        // entry in BestData.
        Assert.Equal("", data.Combat);
        BestEntry wolf = Assert.Single(Bestiary.Decode(data.BestData));
        Assert.Equal(("Loup", 2, "Jour 1", "Jour 4"), (wolf.Name, wolf.Kills, wolf.First, wolf.Last));
    }

    [Fact]
    public void New_entry_appends_day_hour_and_place_after_the_separator_and_turns_to_it()
    {
        using var play = new Play();
        Save(play, "{\"Book\":\"" + Long + "\"}");
        play.AwaitJournal();
        // With time 50.5, the heading reads "Jour 3 - 02h30": 48 hours are two full days, and the
        // remaining 2.5 hours give 02h30.
        play.Run("key K", "wait 1", "click Prev", "wait 2", "time 50.5", "area Xanthe");
        string before = Value(play.Run("show"), "counter");
        string shown = play.Run("click New", "wait 2", "show");

        Assert.Equal(Long + Sep + "Jour 3 - 02h30 - Xanthe\n\n", Saved(play).Book);
        Assert.NotEqual(before, Value(shown, "counter"));
        // The last page line ends with the new heading and the two newlines appended after it.
        Assert.Matches("^page \\d+: .*Jour 3 - 02h30 - Xanthe\\\\n\\\\n$", shown.Split('\n').Last(l => l.StartsWith("page")).TrimEnd('\r'));
        InputField field = Object.FindObjectsOfType<InputField>().Single(f => f.isFocused);
        // The caret is placed at the end of the focused field, ready for typing.
        Assert.Equal(field.text.Length, field.caretPosition);
    }

    [Fact]
    public void Next_and_prev_turn_the_double_page_through_the_curl_with_the_page_sound()
    {
        using var play = new Play();
        Save(play, "{\"Book\":\"" + Long + "\"}");
        play.AwaitJournal();
        Assert.Equal("1 / 2", Value(play.Run("key K", "wait 1", "click Prev", "wait 2", "show"), "counter"));

        play.Run("click Next", "wait 0.2");
        Image leaf = Resources.FindObjectsOfTypeAll<Image>().Single(i => i.name == "LeafR");
        // Mid-turn, the right leaf has drawn 29 × 11 vertices, and a page sound with samples has
        // played.
        Assert.Equal(29 * 11, leaf.drawnVertices.Count);
        AudioClip sound = Resources.FindObjectsOfTypeAll<AudioSource>().Single().lastPlayed;
        Assert.True(sound.samples > 0);

        Assert.Equal("2 / 2", Value(play.Run("wait 1", "show"), "counter"));
        // Once the turn completes, the counter shows the next double page and the leaf is hidden.
        Assert.False(leaf.gameObject.activeInHierarchy);
    }

    [Fact]
    public void Settings_rebind_the_key_and_turn_automatic_entries_off()
    {
        using var play = new Play();
        play.AwaitJournal();
        play.Run("key K", "wait 1", "click Gear", "click KeyBtn", "key J");
        Assert.Contains("key: J", play.Run("show"));
        Assert.Contains("Touche = J", File.ReadAllText(Path.Combine(play.Config, "outwardjournal.adventurer.cfg")));
        // Pressing KeyBtn and then Escape cancels the rebind, so the key stays J.
        Assert.Contains("key: J", play.Run("click KeyBtn", "key Escape", "show"));

        Assert.Contains("auto: Non", play.Run("click AutoBtn", "show"));
        Assert.True(Saved(play).AutoOff);

        play.Run("click BackBtn");
        // K no longer toggles the notebook, so it stays open; the new key J closes it.
        Assert.Equal("open", Value(play.Run("key K", "wait 1", "show"), "notebook"));
        Assert.Equal("closed", Value(play.Run("key J", "wait 1", "show"), "notebook"));
    }

    // ---- rules ----

    static NotebookView View(Play play)
    {
        // Plugin.Log is assigned before Create, and the view is built on the player's quest log
        // without being opened.
        Plugin.Log = new BepInEx.Logging.ManualLogSource("test");
        return NotebookView.Create(play.Host.World.Player.CharacterUI.QuestLog);
    }
    static void Set(object o, string field, object value) { o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(o, value); }
    static object Call(object o, string method, params object[] args)
    {
        // Both instance and static non-public methods are found; pass null as o for a static one
        // such as Decorate.
        return typeof(NotebookView).GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic).Invoke(o, args);
    }

    [Fact]
    public void FitLength_cuts_at_the_last_space_of_the_page_and_never_inside_a_card()
    {
        using var play = new Play();
        NotebookView view = View(play);
        Set(view, "_tab", 1);
        Set(view, "_book", Long);
        int n = (int)Call(view, "FitLength", 0);
        // On tab 1, the first cut lies between a quarter and all of the text, right after a space,
        // and a second call from n still finds text to fit.
        Assert.True(n > Long.Length / 4 && n < Long.Length, n.ToString());
        Assert.Equal(' ', Long[n - 1]);
        Assert.True((int)Call(view, "FitLength", n) > 0);

        string word = new string('m', 2000);
        Set(view, "_book", word);
        // A single 2000-character word has no space, so it is cut inside the word, neither at 0
        // nor past its end.
        Assert.InRange((int)Call(view, "FitLength", 0), 100, 1999);

        string cards = string.Concat(Enumerable.Range(0, 30).Select(i => "[carte:" + i + ":3]\nune ligne\nune autre\n[Cuisine]\n\u00A0\n"));
        Set(view, "_tab", 2);
        Set(view, "_book", cards);
        int cut = (int)Call(view, "FitLength", 0);
        // On tab 2 the cut falls at the start of a "[carte:" block, never inside one.
        Assert.StartsWith("[carte:", cards.Substring(cut));
    }

    [Fact]
    public void An_entry_appended_on_another_tab_goes_to_the_journal()
    {
        using var play = new Play();
        NotebookView view = View(play);
        var data = new JournalData { Book = "Jour un." };
        Set(view, "_data", data);
        Set(view, "_tab", 1);
        Set(view, "_book", "§ Bestiaire");
        // Although tab 1 shows bestiary text in _book, AppendRaw adds the entry to data.Book after
        // the separator.
        view.AppendRaw("Jour deux.");
        Assert.Equal("Jour un." + Sep + "Jour deux.", data.Book);
    }

    [Fact]
    public void Decorate_draws_each_kind_of_line()
    {
        // The expected lines map as follows: "§" titles and day headings are coloured bold, stat
        // lines are bold, and the dashed line becomes the ornament. "[dessin:" becomes an empty
        // line and "[icone:" becomes the ornament. The filter line gets "»", numbered rows are
        // greyed, and the U+E100 prefix is dropped. A "<" gets a zero-width space after it so that
        // rich text cannot read it as a tag.
        string drawn = (string)Call(null, "Decorate", "§ Titre\nVaincus : 3\nJour 2 - 08h00 - Cierzo\n- - - - - - - -\n[dessin:loup]\n"
            + "[icone:x]\n[ Afficher : tout ]\n001\u00A0\u00A0???\n\uE100a < b");
        Assert.Equal(new[]
        {
            "<b><color=#6B1E14>Titre</color></b>", "<b>Vaincus : 3</b>", "<b><color=#6B1E14>Jour 2 - 08h00 - Cierzo</color></b>",
            "<color=#7A2A1C>~ ~ ~ ~ ~ ~  †  ~ ~ ~ ~ ~ ~</color>", "", "<color=#7A2A1C>~ ~ ~ ~ ~ ~  †  ~ ~ ~ ~ ~ ~</color>",
            "<b><color=#7A2A1C>» [ Afficher : tout ]</color></b>", "<color=#6E5C48>001\u00A0\u00A0???</color>", "a <\u200B b"
        }, drawn.Split('\n'));
    }
}
