// The example host: does the host program's part for the plug-in on the stand-ins. It loads the
// stand-in loader, the stand-in plug-ins it is asked for and ItemRoulettePlugin, then reads one
// command a line from stdin and prints what the game shows. With --host PORT it takes players who
// join from another process (--join 127.0.0.1:PORT) over loopback TCP.
using System;
using StandIn;

namespace ItemRoulette.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string with = "", host = null, join = null, config = null;
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "--with") with = args[i + 1];
                if (args[i] == "--host") host = args[i + 1];
                if (args[i] == "--join") join = args[i + 1];
                if (args[i] == "--config") config = args[i + 1];
            }

            using var session = new HostSession(Console.Out, with.Split(',', StringSplitOptions.RemoveEmptyEntries), config);
            if (host != null) Console.WriteLine($"listening on 127.0.0.1:{Remote.Host(int.Parse(host))}");
            if (join != null)
            {
                var parts = join.Split(':');
                Remote.Join(parts[0], int.Parse(parts[1]));
                Console.WriteLine($"joined {join}");
            }
            Console.Out.Flush();
            // Over the network the game goes on between commands: frames run while stdin is idle.
            var lines = new System.Collections.Concurrent.BlockingCollection<string>();
            new System.Threading.Thread(() =>
            {
                string read;
                while ((read = Console.ReadLine()) != null) lines.Add(read);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();
            while (!lines.IsCompleted)
            {
                if (!lines.TryTake(out var line, host != null || join != null ? 0 : -1))
                {
                    if (host != null || join != null) World.Step();
                    continue;
                }
                if (!session.Execute(line)) break;
                Console.Out.Flush();
            }
            return 0;
        }
    }
}
