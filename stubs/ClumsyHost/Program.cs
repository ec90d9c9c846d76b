// Stand-in for the Clumsy pilot host program's start (closed, not available):
//   dotnet run --project stubs/ClumsyHost -- [--config pilot.json] [--port 8008] [--scene scene.json]
using System;
using System.IO;
using ClumsySim;

namespace ClumsyHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string config = null, scene = Path.Combine(AppContext.BaseDirectory, "scene.json");
            int port = 8008;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--config") config = args[i + 1];
                else if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--scene") scene = args[i + 1];
            }
            var host = new PilotHost(PilotHost.LoadConfig(config), port,
                File.Exists(scene) ? SimScene.Load(scene) : null);
            Console.WriteLine($"pilot started, HTTP on 127.0.0.1:{port}; commands: list, test NAME, stop, agv METHOD ARGS..., pose, quit");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string answer = host.Handle(line);
                if (answer.Length > 0) Console.WriteLine(answer);
                if (answer == "bye") break;
            }
        }
    }
}
