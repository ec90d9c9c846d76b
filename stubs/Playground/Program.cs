// Stand-in for the Playground simulator (not available here): its web API only, as PlaygroundWebApi (001) calls it.
// Holds the robots' poses (mm, deg) in a rectangular arena and the simulation's motion-enabled flag; listens on 127.0.0.1.
//   GET  /api/robots/{name}        -> {x, y, yawDeg}
//   POST /api/robots/{name}/move   {x, y, yawDeg, clampToArena} sets the pose (clamped to the arena when asked)
//   GET  /api/motion               -> {motionEnabled, feedback}
//   POST /api/motion/resume
//   POST /api/motion/pause         {feedback}
// An unknown robot or path answers 404.
// dotnet run --project stubs/Playground -- [--port 18090] [--robot NAME]... (default robots: agv_multi_1, agv_multi_2)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Playground
{
    public class PlaygroundServer
    {
        public class Robot
        {
            public float X, Y, YawDeg;
        }

        // Arena (mm).
        public float MinX = -10000, MinY = -10000, MaxX = 10000, MaxY = 10000;

        public readonly Dictionary<string, Robot> Robots = new Dictionary<string, Robot>();
        public bool MotionEnabled = true;
        public string Feedback = "";

        private readonly object sync = new object();
        private readonly HttpListener listener = new HttpListener();
        private Thread thread;

        public PlaygroundServer(int port, IEnumerable<string> robotNames)
        {
            int i = 0;
            foreach (var name in robotNames)
                Robots[name] = new Robot { X = 0, Y = -2000 * i++, YawDeg = 0 };
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public void Start()
        {
            listener.Start();
            thread = new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); }
                    catch (Exception) { break; }
                    try { Handle(ctx); }
                    catch (Exception ex)
                    {
                        try { Reply(ctx, 400, new { error = ex.Message }); }
                        catch (Exception) { }
                    }
                }
            }) { IsBackground = true, Name = "Playground" };
            thread.Start();
        }

        public void Stop()
        {
            listener.Stop();
            listener.Close();
        }

        private void Handle(HttpListenerContext ctx)
        {
            var method = ctx.Request.HttpMethod;
            var parts = ctx.Request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();

            lock (sync)
            {
                if (parts.Length >= 3 && parts[0] == "api" && parts[1] == "robots")
                {
                    if (!Robots.TryGetValue(parts[2], out var r))
                    {
                        Reply(ctx, 404, new { error = $"unknown robot {parts[2]}" });
                        return;
                    }
                    if (parts.Length == 3 && method == "GET")
                    {
                        Reply(ctx, 200, new { x = r.X, y = r.Y, yawDeg = r.YawDeg });
                        return;
                    }
                    if (parts.Length == 4 && parts[3] == "move" && method == "POST")
                    {
                        var jo = JsonDocument.Parse(body).RootElement;
                        float x = jo.GetProperty("x").GetSingle(), y = jo.GetProperty("y").GetSingle();
                        if (jo.TryGetProperty("clampToArena", out var clamp) && clamp.GetBoolean())
                        {
                            x = Math.Clamp(x, MinX, MaxX);
                            y = Math.Clamp(y, MinY, MaxY);
                        }
                        r.X = x;
                        r.Y = y;
                        r.YawDeg = NormalizeDeg(jo.GetProperty("yawDeg").GetSingle());
                        Console.WriteLine($"{parts[2]} -> ({r.X:f0},{r.Y:f0},{r.YawDeg:f1})");
                        Reply(ctx, 200, new { x = r.X, y = r.Y, yawDeg = r.YawDeg });
                        return;
                    }
                }
                else if (parts.Length >= 2 && parts[0] == "api" && parts[1] == "motion")
                {
                    if (parts.Length == 2 && method == "GET")
                    {
                        Reply(ctx, 200, new { motionEnabled = MotionEnabled, feedback = Feedback });
                        return;
                    }
                    if (parts.Length == 3 && parts[2] == "resume" && method == "POST")
                    {
                        MotionEnabled = true;
                        Feedback = "";
                        Console.WriteLine("motion resumed");
                        Reply(ctx, 200, new { motionEnabled = MotionEnabled });
                        return;
                    }
                    if (parts.Length == 3 && parts[2] == "pause" && method == "POST")
                    {
                        MotionEnabled = false;
                        Feedback = body.Length > 0 && JsonDocument.Parse(body).RootElement.TryGetProperty("feedback", out var f) ? f.GetString() : "";
                        Console.WriteLine($"motion paused (feedback {Feedback})");
                        Reply(ctx, 200, new { motionEnabled = MotionEnabled });
                        return;
                    }
                }
            }
            Reply(ctx, 404, new { error = "not found" });
        }

        private static float NormalizeDeg(float deg)
        {
            deg %= 360;
            if (deg >= 180) deg -= 360;
            if (deg < -180) deg += 360;
            return deg;
        }

        private static void Reply(HttpListenerContext ctx, int status, object o)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(o);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        public static void Main(string[] args)
        {
            int port = 18090;
            var robots = new List<string>();
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[++i]);
                else if (args[i] == "--robot") robots.Add(args[++i]);
            }
            if (robots.Count == 0) robots.AddRange(new[] { "agv_multi_1", "agv_multi_2" });

            var server = new PlaygroundServer(port, robots);
            server.Start();
            Console.WriteLine($"Playground stand-in on http://127.0.0.1:{port}/, robots: {string.Join(", ", robots)}");
            var quit = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; quit.Set(); };
            quit.WaitOne();
            server.Stop();
        }
    }
}
