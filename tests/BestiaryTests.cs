/*
 * Checks the bestiary's stored text and its rules: an Encode and Decode round trip, moving old
 * kill blocks out of the combat text, choosing a sketch by name and a second string, and reading
 * stats from any object.
 */
using System.Collections.Generic;
using System.Linq;
using OutwardJournal;
using Xunit;

public class BestiaryTests
{
    [Fact]
    public void Encode_then_Decode_keeps_odd_names_and_skips_short_lines()
    {
        var e = new BestEntry { Key = "k|1%", Name = "Loup|des %\nneiges", Sketch = "b_loup", Kills = 3, First = "Jour 1", Last = "Jour 2", HasStats = true, Hp = 12.5f, Impact = 3f };
        e.Res[4] = -0.25f;
        // A line with too few fields is appended; Single proves Decode skips it, while a key and
        // name holding the separator, a percent sign and a newline come back unchanged.
        string text = Bestiary.Encode(new List<BestEntry> { e }) + "a|b|c\n";

        BestEntry back = Assert.Single(Bestiary.Decode(text));
        Assert.Equal(e.Key, back.Key);
        Assert.Equal(e.Name, back.Name);
        Assert.Equal(3, back.Kills);
        Assert.True(back.HasStats);
        Assert.Equal(12.5f, back.Hp);
        Assert.Equal(-0.25f, back.Res[4]);
    }
}

public class BestiaryRuleTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test here starts with Plugin.Log set.
    /// </summary>
    public BestiaryRuleTests() { Plugin.Log = new BepInEx.Logging.ManualLogSource("test"); }

    [Fact]
    public void MigrateOld_turns_four_line_blocks_into_entries()
    {
        var data = new JournalData { Combat = "§ Loup\nVaincus : 3\nPremière victoire : Jour 2\nDernière victoire : Jour 5\n\n"
            + "§ Rat géant  \r\nVaincus : 1\r\nPremière victoire : Jour 4\r\nDernière victoire : Jour 4\n§ Incomplet\nVaincus : 2\n" };
        data.Bestiary.Add(new BestEntry { Key = "Enemy_Wolf", Name = "Loup", Kills = 2, First = "Jour 1", Last = "Jour 1" });

        // Loup merges into the existing Enemy_Wolf entry by name: 2 + 3 kills give 5, the earlier
        // Jour 1 stays first and Jour 5 becomes last. Rat géant, trimmed of spaces and carriage
        // returns, gets a ? key. The block without dates is dropped, and a second call returns
        // false.
        Assert.True(Bestiary.MigrateOld(data));
        Assert.Equal(new[] { ("Enemy_Wolf", 5, "Jour 1", "Jour 5"), ("?Rat géant", 1, "Jour 4", "Jour 4") },
            data.Bestiary.Select(e => (e.Key, e.Kills, e.First, e.Last)));
        Assert.Equal("", data.Combat);
        Assert.False(Bestiary.MigrateOld(data));
    }

    [Fact]
    public void SketchFor_tries_the_specific_names_first()
    {
        Assert.Equal("b_loup_garou", AutoEntries.SketchFor("Loup-garou", ""));
        Assert.Equal("b_loup_neiges", AutoEntries.SketchFor("Loup", "wolf_snow_01"));
        Assert.Equal("b_ours", AutoEntries.SketchFor("Ours brun", ""));
        // Coursier holds the letters of ours yet falls back to crane, so a name is not matched by
        // a loose substring.
        Assert.Equal("crane", AutoEntries.SketchFor("Coursier", "Couvert"));
        Assert.Equal("b_ver_sables", AutoEntries.SketchFor("Ver des sables", ""));
        Assert.Equal("b_elem_glace", AutoEntries.SketchFor("Élémentaire de glace", ""));
    }

    [Fact]
    public void Snapshot_reads_what_there_is()
    {
        Assert.False(Bestiary.Snapshot(new { Name = "sans stats" }).HasStats);
        BestEntry bare = Bestiary.Snapshot(new { Stats = new { m_maxHealthStat = 80f, m_totalImpactResistance = 5f } });
        // Health and impact are read from the Stats member by name, yet HasStats stays false, so
        // those two values alone don't make full stats.
        Assert.Equal((false, 80f, 5f), (bare.HasStats, bare.Hp, bare.Impact));

        var world = World.Build(null);
        BestEntry wolf = Bestiary.Snapshot(world.Spawn("Loup", "Enemy_Wolf", 5f, true));
        Assert.Equal((true, 130f, 10f), (wolf.HasStats, wolf.Hp, wolf.Impact));
        Assert.Equal(new[] { 0f, 0f, 0.2f, 0f, 0.5f, -0.3f }, wolf.Res);
    }
}
