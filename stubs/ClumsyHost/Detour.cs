// Stand-in for Detour's relocalisation service (the maker's localisation, closed, not available): it serves
// GET /setLocation?x=&y=&th= (mm, deg) on the pilot's DetourEndpoint (this machine). A new pose starts a
// relocalisation: the simulated cart is put there and the answer says l_step 1 (relocalising); asked again for the
// same pose it answers l_step 2 (localised) with the cart's pose. Answers are SetLocationRes JSON.
using System;
using System.Globalization;
using System.Net;
using System.Text;
using System.Threading;
using ClumsySim;
using Newtonsoft.Json;

namespace ClumsyHost
{
    public class Detour
    {
        readonly SimCart _cart;
        readonly HttpListener _listener = new HttpListener();
        readonly object _lock = new object();
        double[] _asked;

        public Detour(SimCart cart, string endpoint)
        {
            _cart = cart;
            _listener.Prefixes.Add($"http://{endpoint}/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "Detour" }.Start();
        }

        void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch (Exception) { return; }
                string body = ctx.Request.Url.AbsolutePath == "/setLocation" ? SetLocation(ctx.Request.QueryString) : null;
                var bytes = Encoding.UTF8.GetBytes(body ?? "not found");
                try
                {
                    ctx.Response.StatusCode = body == null ? 404 : 200;
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                }
                catch (Exception) { }   // the client gave up waiting
            }
        }

        string SetLocation(System.Collections.Specialized.NameValueCollection q)
        {
            var pose = new double[3];
            string[] names = { "x", "y", "th" };
            for (int i = 0; i < 3; i++)
                if (!double.TryParse(q[names[i]], NumberStyles.Float, CultureInfo.InvariantCulture, out pose[i]))
                    return JsonConvert.SerializeObject(new { l_step = 0, tick = DateTime.Now.Ticks, error = $"bad {names[i]}: '{q[names[i]]}'" });
            int step = 2;
            lock (_lock)
                if (_asked == null || _asked[0] != pose[0] || _asked[1] != pose[1] || _asked[2] != pose[2])
                {
                    _asked = pose;
                    _cart.SetPose(pose[0], pose[1], pose[2]);
                    step = 1;
                }
            var l = _cart.GetLocation();
            return JsonConvert.SerializeObject(new { x = l.x, y = l.y, th = l.th, l_step = step, tick = l.tick, error = "" });
        }
    }
}
