// STAND-IN: startet den Ersatz für Wikipedia, Wikidata und Ollama auf 127.0.0.1 und dem Port aus der Befehlszeile.
using System;
using System.Threading;

namespace StandIns
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8099;
            using (new StandInServer(port))
            {
                Console.WriteLine($"Stand-in für Wikipedia, Wikidata und Ollama auf http://127.0.0.1:{port}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
