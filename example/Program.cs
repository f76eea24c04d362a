// The example's start: reads the options, starts a Host and runs the commands read from standard input.
using System;
using System.IO;

namespace HtfExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // By default, data lives in a "data" folder under the current directory, and the
            // "World 1" save is opened.
            string data = Path.Combine(Directory.GetCurrentDirectory(), "data"), save = "World 1";
            bool client = false;
            for (int i = 0; i < args.Length; i++)
            {
                // Options that take a value consume the next argument. An unknown option, or one
                // missing its value, prints the usage and exits with code 2.
                if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
                else if (args[i] == "--save" && i + 1 < args.Length) save = args[++i];
                else if (args[i] == "--client") client = true;
                else { Console.Error.WriteLine("usage: HtfExample [--data DIR] [--save NAME] [--client]"); return 2; }
            }
            // Disposing the host when input ends, or on "quit", removes the Harmony patches and
            // resets the game's statics.
            using (var host = new Host(data, save, client))
            {
                Console.Write(host.StartLog);
                // Echo is turned on only after the start log has been written. The log was
                // captured without echo, so it appears once.
                host.Echo = true;
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    // Blank lines are skipped without being echoed or run.
                    if (line.Trim().Length == 0) continue;
                    // A piped script shows each command before its output.
                    if (Console.IsInputRedirected) Console.WriteLine("> " + line);
                    // The loop stops here, so "quit" is never passed to Run.
                    if (line.Trim() == "quit") break;
                    host.Run(line);
                }
            }
            // Reaching here after input ends or "quit" exits with code 0.
            return 0;
        }
    }
}
