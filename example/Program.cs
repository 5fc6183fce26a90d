// The example game's main loop: commands from standard input, one a line (frames N, key F11,
// key alt+F11, key F12, load <Scene>, show, quit); the end of input quits. While no command is
// waiting, the game keeps running frames, one every 16 ms, as a game's player loop does.
using System;
using System.Collections.Concurrent;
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
            // A reader thread hands the lines over; frames, the plug-in and the output stay on this thread.
            BlockingCollection<string> lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string read;
                while ((read = Console.ReadLine()) != null) lines.Add(read);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();
            string line;
            while (!lines.IsCompleted)
            {
                if (!lines.TryTake(out line, 16))
                {
                    Game.Frame(Console.Out);
                    continue;
                }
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
