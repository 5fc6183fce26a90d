// The example game's main loop: commands from standard input, one a line (frames N, key F11,
// key alt+F11, key F12, load <Scene>, show, quit); the end of input quits.
using System;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Example GAME_DIR");
                return 2;
            }
            string gameDir = System.IO.Path.GetFullPath(args[0]);
            Game.Start(gameDir);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                string argument = words.Length > 1 ? words[1].Trim() : "";
                switch (words[0])
                {
                    case "frames":
                        int count = int.Parse(argument);
                        for (int i = 0; i < count; i++)
                        {
                            Game.Frame(Console.Out);
                            Thread.Sleep(16);
                        }
                        break;
                    case "key":
                        bool alt = argument.StartsWith("alt+", StringComparison.OrdinalIgnoreCase);
                        Player.QueueKey(Enum.Parse<KeyCode>(alt ? argument.Substring(4) : argument, true), alt);
                        Game.Frame(Console.Out);
                        break;
                    case "load":
                        try
                        {
                            SceneManager.LoadScene(argument);
                        }
                        catch (ArgumentException ex)
                        {
                            Console.Error.WriteLine(ex.Message);
                        }
                        Game.Frame(Console.Out);
                        break;
                    case "show":
                        foreach (string shown in Game.Show(gameDir)) Console.WriteLine(shown);
                        break;
                    case "quit":
                        return 0;
                    default:
                        Console.Error.WriteLine("unknown command: " + line);
                        break;
                }
            }
            return 0;
        }
    }
}
