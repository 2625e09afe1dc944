// Stand-in for the game's executable: dotnet run --project stubs/Host -- GAME_DIR [--locale CODE]
// reads one command a line from standard input until its end or "quit".
using System;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0 || args[0].StartsWith("--", StringComparison.Ordinal))
            {
                Console.Error.WriteLine("usage: Host GAME_DIR [--locale CODE]");
                return 2;
            }
            int at = Array.IndexOf(args, "--locale");
            var runner = new CommandRunner(args[0], at >= 0 && at + 1 < args.Length ? args[at + 1] : "en");
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                Console.Write(runner.Run(line));
            return 0;
        }
    }
}
