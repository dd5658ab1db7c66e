using System;
using System.IO;
using System.Linq;
using System.Runtime.Loader;
using Xunit;

// The plug-in keeps static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A fresh game started through the example's host: the loader loads the plug-in anew
/// (its own copy, as a new launch of the game would), and the console is captured.</summary>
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
        var plugin = new AssemblyLoadContext(null).LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "OutwardJournal.dll"));
        Host = Host.Start(Game, plugin);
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

    /// <summary>The game quits (the game and the plug-in save), and the plug-in's hooks go.</summary>
    public void Dispose()
    {
        Host.Quit();
        new HarmonyLib.Harmony("tests").UnpatchAll();
        Console.SetOut(_console);
    }
}
