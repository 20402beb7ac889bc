// The start: `dotnet run --project stubs/Game [--android]`, then one command a line until `quit` or
// the end of input, which unloads the mod.
using System;
using System.Linq;
using StandInGame;

var game = new Game(args.Contains("--android"));
string line;
while ((line = Console.ReadLine()) != null)
{
    try
    {
        if (!game.Execute(line))
            break;
    }
    catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is IndexOutOfRangeException)
    {
        // A mistyped command or number, or a menu item that isn't there.
        Console.WriteLine("Could not run \"" + line + "\": see the README for the commands.");
    }
}
game.Quit();
