using System.Collections.Generic;
using OutwardJournal;
using Xunit;

public class BestiaryTests
{
    [Fact]
    public void Encode_then_Decode_keeps_odd_names_and_skips_short_lines()
    {
        var e = new BestEntry { Key = "k|1%", Name = "Loup|des %\nneiges", Sketch = "b_loup", Kills = 3, First = "Jour 1", Last = "Jour 2", HasStats = true, Hp = 12.5f, Impact = 3f };
        e.Res[4] = -0.25f;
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
