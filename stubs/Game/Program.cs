// The start: `dotnet run --project stubs/Game [--android]`, then one command a line until `quit` or
// the end of input, which unloads the mod.
using System;
using System.Linq;
using StandInGame;

var game = new Game(args.Contains("--android"));
string line;
while ((line = Console.ReadLine()) != null && game.Execute(line))
{
}
game.Quit();
