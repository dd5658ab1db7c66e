using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.Loader;
using Xunit;

// The plug-in keeps static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A fresh game started through the example's host: the loader loads the plug-in anew
/// (its own copy, as a new launch of the game would), and the console is captured.</summary>
/// <remarks>Harmony tells patch methods apart by module ID, so each copy gets a new one.</remarks>
sealed class Play : IDisposable
{
    readonly StringWriter _out = new StringWriter();
    readonly TextWriter _console = Console.Out;
    public readonly string Game;
    public readonly Host Host;

    public Play(string game = null)
    {
        Game = game ?? Directory.CreateTempSubdirectory("oj").FullName;
        Console.SetOut(_out);
        Host = Host.Start(Game, Install());
    }

    /// <summary>The plug-in and its files in &lt;game&gt;/BepInEx/plugins, loaded with a new module ID.</summary>
    Assembly Install()
    {
        string dir = Directory.CreateDirectory(Path.Combine(Game, "BepInEx", "plugins")).FullName;
        foreach (string f in Directory.GetFiles(AppContext.BaseDirectory, "*.png").Append(Path.Combine(AppContext.BaseDirectory, "liste_ennemis.txt")))
            File.Copy(f, Path.Combine(dir, Path.GetFileName(f)), true);
        byte[] image = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "OutwardJournal.dll"));
        byte[] mvid;
        using (var pe = new PEReader(new MemoryStream(image)))
        {
            var md = pe.GetMetadataReader();
            mvid = md.GetGuid(md.GetModuleDefinition().Mvid).ToByteArray();
        }
        byte[] fresh = Guid.NewGuid().ToByteArray();
        for (int i = 0; i <= image.Length - 16; i++)
            if (image.AsSpan(i, 16).SequenceEqual(mvid)) fresh.CopyTo(image, i);
        File.WriteAllBytes(Path.Combine(dir, "OutwardJournal.dll"), image);
        return new AssemblyLoadContext(null).LoadFromAssemblyPath(Path.Combine(dir, "OutwardJournal.dll"));
    }

    public string Config { get { return Path.Combine(Game, "BepInEx", "config"); } }
    public string Dir { get { return Path.Combine(Config, "OutwardJournal"); } }
    public string Output { get { return _out.ToString(); } }

    /// <summary>Runs the commands and returns what they printed.</summary>
    public string Run(params string[] lines)
    {
        int from = _out.GetStringBuilder().Length;
        foreach (string line in lines) Host.Run(line);
        return Output.Substring(from);
    }

    /// <summary>Waits for the plug-in to hand the player the journal.</summary>
    public void AwaitJournal()
    {
        for (int i = 0; i < 40 && Host.World.Player.Inventory.ItemCount(World.JournalId) == 0; i++) Run("wait 1");
        Assert.Equal(1, Host.World.Player.Inventory.ItemCount(World.JournalId));
    }

    /// <summary>The game quits (the game and the plug-in save), and the plug-in's hooks go (by
    /// owner: Harmony's UnpatchAll finds patches by method objects, which .NET may re-create).</summary>
    public void Dispose()
    {
        Host.Quit();
        var harmony = new HarmonyLib.Harmony("tests");
        foreach (MethodBase original in HarmonyLib.Harmony.GetAllPatchedMethods().ToList())
            harmony.Unpatch(original, HarmonyLib.HarmonyPatchType.All, "*");
        Console.SetOut(_console);
    }
}
