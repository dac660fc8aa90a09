/*
 * The example's entry point: the folder that stands for the loader's root, then console lines
 * from the command line or, when there are none, from standard input.
 * dotnet run --project example/UltimateCombatArena.Example -- <folder> ["command" ...]
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UltimateCombatArena.Example
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: <folder> [\"console line\" ...]");
                return 2;
            }

            GameHost.Start(args[0]);
            IEnumerable<string> lines = args.Length > 1 ? args.Skip(1) : ReadLines();
            foreach (string line in lines)
            {
                Console.WriteLine("> " + line);
                if (!GameHost.Submit(line))
                {
                    break;
                }
            }
            return 0;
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
