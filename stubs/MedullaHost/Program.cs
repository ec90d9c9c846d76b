// Stand-in for the Medulla cart host's console (not available): `dotnet run --project stubs/MedullaHost -- [--ghost] [FIELD=VALUE ...]`
// (FIELD=VALUE: init params set before the start, e.g. MCUPort=COM9), then typed commands, one per line.
using System;
using System.Linq;

namespace MedullaHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var runner = new MedullaHostRunner();
            foreach (var arg in args.Where(a => a.Contains('=')))
                Console.WriteLine(runner.Execute("set " + arg.Replace('=', ' ')));
            runner.Start(args.Contains("--ghost"));
            Console.WriteLine(MedullaHostRunner.Help);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine(runner.Execute(line));
                if (line.Trim() == "quit") return;
            }
            runner.Stop();
        }
    }
}
