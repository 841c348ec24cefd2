// The example host: does the host program's part for the plug-in on the stand-ins. It loads the
// stand-in loader, the stand-in plug-ins it is asked for and ItemRoulettePlugin, then reads one
// command a line from stdin and prints what the game shows.
using System;
using System.IO;

namespace ItemRoulette.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string with = "";
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "--with") with = args[i + 1];

            using var session = new HostSession(Console.Out, with.Split(',', StringSplitOptions.RemoveEmptyEntries));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (!session.Execute(line)) break;
            }
            return 0;
        }
    }
}
