using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ClumsyHost;
using MultiWheelC;
using Xunit;

namespace Tests.Pilot
{
    // PilotDefinition.Self / Conf are static: every pilot test runs in this one collection, on one host,
    // and alone (PicoHttpServer is static too).
    [CollectionDefinition("Pilot", DisableParallelization = true)]
    public class PilotCollection : ICollectionFixture<PilotFixture> { }

    /// <summary>
    /// One instance is shared by the whole Pilot collection.
    /// </summary>
    public class PilotFixture
    {
        public readonly PilotHost Host;

        public PilotFixture()
        {
            // xunit runs these tests on pool threads and they block them (Sleep, Wait); on a small machine the pilot's own
            // pool work (the recorder's sampling timer, HTTP continuations) then waits for the pool's slow thread injection
            // (seen: a 50 ms timer ticking once a second). The Clumsy host does not lend its pool to a test runner.
            ThreadPool.GetMinThreads(out int workers, out int io);
            // Only ever raised, never lowered below the pool's current minimum.
            ThreadPool.SetMinThreads(Math.Max(workers, 32), io);
            // Free ports for the detour endpoint and the host. Out swallows the host's console
            // output.
            Host = new PilotHost(new PilotConfig { DetourEndpoint = $"127.0.0.1:{FreePort()}" }, FreePort()) { Out = _ => { } };
        }

        /// <summary>The live config: tests may change it (short distances, small timeouts).</summary>
        public PilotConfig Conf => PilotDefinition.Conf;
        public PilotDefinition Self => PilotDefinition.Self;

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free port; stopping the listener hands it to the caller.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Types the line; for "test ..." waits until the test ends and returns its result line.</summary>
        /// <summary>Answers are typed, in order, at the test's UI.GetInput / UI.GetPoint prompts.</summary>
        public string Run(string line, int timeoutMs = 20000, params string[] answers)
        {
            // Read before Handle, so a prompt the test raises at once still counts as new.
            int askedBefore = ClumsyCore.UI.Asked;
            string answer = Host.Handle(line);
            // Other commands, and tests that did not start, return the host's answer at once.
            if (!line.StartsWith("test ") || !answer.StartsWith("started")) return answer;
            int asked = askedBefore;
            foreach (var a in answers)
            {
                var watch = System.Diagnostics.Stopwatch.StartNew();
                while (ClumsyCore.UI.Asked == asked || ClumsyCore.UI.Prompt == null)
                {
                    // Also stops waiting once the test has ended without asking.
                    Assert.True(watch.ElapsedMilliseconds < timeoutMs && Host.RunningName != null, $"'{line}' asked no more input");
                    Thread.Sleep(5);
                }
                asked = ClumsyCore.UI.Asked;
                Host.Handle(a);
            }
            Assert.True(Host.WaitTest(timeoutMs), $"'{line}' still running after {timeoutMs} ms");
            return Host.LastResult;
        }

        /// <summary>The cart's pose once it has come to rest (at most 3 s): the drives stop once their commands lapse.</summary>
        public ClumsyCore.Interfaces.Location AtRest()
        {
            Thread.Sleep(300);  // SimCart.WatchdogMs
            var watch = System.Diagnostics.Stopwatch.StartNew();
            var a = Host.Cart.GetLocation();
            while (watch.ElapsedMilliseconds < 3000)
            {
                Thread.Sleep(100);
                var b = Host.Cart.GetLocation();
                // At rest means under 0.1 mm and 0.01 deg of change in 100 ms.
                if (Math.Abs(b.x - a.x) + Math.Abs(b.y - a.y) < 0.1 && Math.Abs(b.th - a.th) < 0.01) break;
                a = b;
            }
            // After 3 s the pose is returned whether or not the cart has settled.
            return Host.Cart.GetLocation();
        }

        /// <summary>Puts the cart, once at rest, back at the origin, heading 0, its wheels forward and its chassis origin
        /// unbiased, as a new host has it (an earlier test leaves its steering and origin bias).</summary>
        public void ResetPose()
        {
            AtRest();
            var watch = System.Diagnostics.Stopwatch.StartNew();
            var wheels = Host.Cart.Chassis.GetSteerWheels();
            // Every wheel is steered to 0, then up to 2 s are allowed for all of them to read
            // within 0.5 deg.
            foreach (var w in wheels) w.WriteAngle(0);
            while (!wheels.TrueForAll(w => Math.Abs(w.ReadAngle()) < 0.5) && watch.ElapsedMilliseconds < 2000) Thread.Sleep(20);
            Host.Cart.Chassis.SetOriginBias(0, 0, 0);
            Host.Cart.SetPose(0, 0, 0);
        }
    }
}
