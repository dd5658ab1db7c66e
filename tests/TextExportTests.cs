/*
 * These tests check that the game's text table is exported to localisation_<language>.txt without
 * a UTF-8 BOM, with its line-break escapes reduced to "\n". A 99-line table is not written, but a
 * 121-line one is. An existing file for a language is left as it is.
 */
using System.IO;
using System.Linq;
using Xunit;

/// <summary>Job 16: the game's text table written once per language.</summary>
public class TextExportTests
{
    [Fact]
    public void The_text_table_is_written_once_per_language_once_it_is_loaded()
    {
        string game = Directory.CreateTempSubdirectory("oj").FullName;
        string small = Path.Combine(game, "petit.txt"), big = Path.Combine(game, "grand.txt");
        File.WriteAllLines(small, Enumerable.Range(0, 99).Select(i => "Cle" + i + "\tTexte " + i));
        File.WriteAllLines(big, Enumerable.Range(0, 120).Select(i => "Cle" + i + "\tTexte " + i).Append("Deux\tUne ligne\\r\\nune autre\\nla fin"));
        string written = Path.Combine(game, "BepInEx", "config", "OutwardJournal", "localisation_Test.txt");
        using (var play = new Play(game))
        {
            play.Run("language Test " + small, "wait 6");
            // The 99-line table leaves no file, while the 121-line table below is written.
            Assert.False(File.Exists(written));
            play.Run("language Test " + big, "wait 6");
        }
        byte[] bytes = File.ReadAllBytes(written);
        Assert.NotEqual(0xEF, bytes[0]);
        string[] lines = File.ReadAllText(written).Split('\n');
        // 121 lines plus a final newline split into 122 parts.
        Assert.Equal(122, lines.Length);
        Assert.Contains("Cle7\tTexte 7", lines);
        // The "\r\n" escape in the text is written as "\n".
        Assert.Contains("Deux\tUne ligne\\nune autre\\nla fin", lines);

        string french = Path.Combine(Path.GetDirectoryName(written), "localisation_Francais.txt");
        File.WriteAllText(french, "déjà là");
        using (var play = new Play(game)) play.Run("wait 12");
        // An existing French export is not overwritten on the next launch.
        Assert.Equal("déjà là", File.ReadAllText(french));
    }
}
