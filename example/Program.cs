// The start: builds the stand-in game, starts the loader with the plug-in beside this program,
// runs 30 frames per game second and reads the player's commands from standard input.
//   dotnet run --project example -- [game folder]
using System;
using System.IO;
using System.Reflection;

string game = Path.GetFullPath(args.Length > 0 ? args[0] : "game");
var host = Host.Start(game, Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "OutwardJournal.dll")));
string line;
while ((line = Console.ReadLine()) != null && host.Run(line)) { }
host.Quit();
