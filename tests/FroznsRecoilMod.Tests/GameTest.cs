/*
 * Runs each test in its own temporary folder with Console.Out redirected into a StringWriter, so a
 * Game built by Start reads and writes UserData/MelonPreferences.cfg there and everything it
 * prints ends up in Log. Tests drive the game with text commands through Do. Menu parses the reply
 * to the menu command, and Number, Value, Open, Press and Step all find items by their shown name
 * through it. Dispose undoes the process-wide changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using StandInGame;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FroznsRecoilMod.Tests
{
    /// <summary>
    /// Each test plays a fresh stand-in game in an empty working folder (so an empty UserData), with
    /// the console captured as its log.
    /// </summary>
    public abstract class GameTest : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the original directory and
        /// Console.Out are captured before the switch to the temporary folder.
        /// </summary>
        private readonly string _home = Directory.GetCurrentDirectory();
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _log = new StringWriter();
        private readonly string _folder = Directory.CreateTempSubdirectory("recoil-").FullName;
        protected Game Game;

        protected GameTest()
        {
            Directory.SetCurrentDirectory(_folder);
            Console.SetOut(_log);
        }

        protected string Log => _log.ToString();
        protected string Cfg => File.ReadAllText("UserData/MelonPreferences.cfg");
        protected float Pitch => Game.ViewAngles.x;

        /// <summary>
        /// A cfg given here is written before the Game is built, so the game starts from those
        /// settings. With null, UserData does not exist at all.
        /// </summary>
        protected void Start(string cfg = null, bool android = false)
        {
            if (cfg != null)
            {
                Directory.CreateDirectory("UserData");
                File.WriteAllText("UserData/MelonPreferences.cfg", cfg);
            }
            Game = new Game(android);
        }

        protected void Do(params string[] lines)
        {
            foreach (string line in lines)
                Game.Execute(line);
        }

        /// <summary>The items of the open menu page, as the menu command lists them.</summary>
        protected List<(string Name, string Value)> Menu()
        {
            // Only output after this offset is parsed, so older log lines never leak in. A line
            // like "4. [Kind] Snap Up = 0.69" yields ("Snap Up", "0.69"), and a line without " = "
            // yields an empty value.
            int start = _log.GetStringBuilder().Length;
            Do("menu");
            return Log.Substring(start).Split('\n')
                .Select(line => Regex.Match(line.TrimEnd('\r'), @"^\d+\. \[\w+\] (.+?)(?: = (.*))?$"))
                .Where(match => match.Success).Select(match => (match.Groups[1].Value, match.Groups[2].Value)).ToList();
        }

        protected string Number(string name)
        {
            int index = Menu().FindIndex(item => item.Name == name);
            Assert.True(index >= 0, "no menu item " + name);
            return (index + 1).ToString();
        }

        protected string Value(string name) { return Menu().First(item => item.Name == name).Value; }

        protected void Open(params string[] path)
        {
            // Six backs return to the root from any page up to six levels deep. OpenGun goes five
            // deep.
            for (int i = 0; i < 6; i++)
                Do("back");
            foreach (string name in path)
                Do("select " + Number(name));
        }

        protected void OpenGun(string gun, string page)
        {
            Open("Garlador's Recoil", "04 · Gun Handling", "Individual Gun Profiles", gun, page);
        }

        protected void Press(string name) { Do("select " + Number(name)); }

        protected void Step(string name, int times)
        {
            string number = Number(name);
            // A negative count steps left, a positive one right, and zero not at all. The item
            // number is looked up once before stepping.
            for (int i = 0; i < Math.Abs(times); i++)
                Do((times < 0 ? "left " : "right ") + number);
        }

        public void Dispose()
        {
            // Game is null if Start never ran. The directory is restored before the folder is
            // deleted, so the folder is not current while it is removed.
            Game?.Quit();
            Console.SetOut(_console);
            Directory.SetCurrentDirectory(_home);
            Directory.Delete(_folder, true);
        }
    }
}
