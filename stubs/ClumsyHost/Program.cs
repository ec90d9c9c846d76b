// Stand-in for the Clumsy pilot host program's start (closed, not available):
//   dotnet run --project stubs/ClumsyHost -- [--config pilot.json] [--port 8008] [--scene scene.json] [--car N] [--pose X,Y,TH]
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
            int port = 8008, car = 1;
            double[] pose = { 0, 0, 0 };
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--config") config = args[i + 1];
                else if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--scene") scene = args[i + 1];
                else if (args[i] == "--car") car = int.Parse(args[i + 1]);  // the cart's number (its CarNum IO)
                else if (args[i] == "--pose") pose = Array.ConvertAll(args[i + 1].Split(','), double.Parse);  // start pose on the map
            }
            var host = new PilotHost(PilotHost.LoadConfig(config), port,
                File.Exists(scene) ? SimScene.Load(scene) : null, car);
            host.Cart.SetPose(pose[0], pose[1], pose[2]);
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
