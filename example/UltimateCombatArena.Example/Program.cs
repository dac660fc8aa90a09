/*
 * The example's entry point: the folder that stands for the loader's root, then console lines
 * from the command line or, when there are none, from standard input.
 * dotnet run --project example/UltimateCombatArena.Example -- <folder> [--until-quit] ["command" ...]
 * With --until-quit the game runs on after the lines until it quits by itself (as a dev scenario
 * with QuitAfterScenario does), and lines read from standard input are typed in as they arrive.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace UltimateCombatArena.Example
{
    internal static class Program
    {
        private const string UntilQuit = "--until-quit";

        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: <folder> [" + UntilQuit + "] [\"console line\" ...]");
                return 2;
            }

            GameHost.Start(args[0]);
            string[] given = args.Skip(1).Where(a => a != UntilQuit).ToArray();
            if (args.Contains(UntilQuit))
            {
                RunUntilQuit(given);
                return 0;
            }
            IEnumerable<string> lines = given.Length > 0 ? given : ReadLines();
            foreach (string line in lines)
            {
                if (!Submit(line))
                {
                    break;
                }
            }
            return 0;
        }

        /// <summary>Runs frames until the game quits, typing each line in as it arrives.</summary>
        private static void RunUntilQuit(string[] given)
        {
            var waiting = new ConcurrentQueue<string>(given);
            if (given.Length == 0)
            {
                new Thread(() =>
                {
                    foreach (string line in ReadLines())
                    {
                        waiting.Enqueue(line);
                    }
                }) { IsBackground = true }.Start();
            }
            while (!Engine.QuitRequested)
            {
                while (waiting.TryDequeue(out string line) && Submit(line))
                {
                }
                GameHost.RunFrames(1);
            }
        }

        private static bool Submit(string line)
        {
            Console.WriteLine("> " + line);
            return GameHost.Submit(line);
        }

        private static IEnumerable<string> ReadLines()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                yield return line;
            }
        }
    }
}
