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

    public class PilotFixture
    {
        public readonly PilotHost Host;

        public PilotFixture()
        {
            Host = new PilotHost(new PilotConfig { DetourEndpoint = $"127.0.0.1:{FreePort()}" }, FreePort()) { Out = _ => { } };
        }

        /// <summary>The live config: tests may change it (short distances, small timeouts).</summary>
        public PilotConfig Conf => PilotDefinition.Conf;
        public PilotDefinition Self => PilotDefinition.Self;

        public static int FreePort()
        {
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
            int askedBefore = ClumsyCore.UI.Asked;
            string answer = Host.Handle(line);
            if (!line.StartsWith("test ") || !answer.StartsWith("started")) return answer;
            int asked = askedBefore;
            foreach (var a in answers)
            {
                var watch = System.Diagnostics.Stopwatch.StartNew();
                while (ClumsyCore.UI.Asked == asked || ClumsyCore.UI.Prompt == null)
                {
                    Assert.True(watch.ElapsedMilliseconds < timeoutMs && Host.RunningName != null, $"'{line}' asked no more input");
                    Thread.Sleep(5);
                }
                asked = ClumsyCore.UI.Asked;
                Host.Handle(a);
            }
            Assert.True(Host.WaitTest(timeoutMs), $"'{line}' still running after {timeoutMs} ms");
            return Host.LastResult;
        }

        /// <summary>Puts the resting cart back at the origin, heading 0.</summary>
        public void ResetPose()
        {
            Thread.Sleep(600);  // the drives stop once their commands lapse
            Host.Cart.SetPose(0, 0, 0);
        }
    }
}
