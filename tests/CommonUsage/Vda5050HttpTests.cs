/*
 * Runs the "http" protocol object from CommunicationProtocolFactory against the host's static
 * PicoHttpServer. The server is started on a fresh port per test and stopped afterwards. POSTs to
 * /order and /instanceAction must reach the registered listeners. A connection status must arrive
 * as JSON at a handler the test installs, and an unknown protocol name must be refused.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using CommonUsage.Protocols.VDA5050;
using CommonUsage.Protocols.VDA5050.Messages;
using FundamentalLib;
using Xunit;

namespace Tests.CommonUsage
{
    // VDA5050 over HTTP: HTTPCommunication with the host's PicoHttpServer (static: one collection for its users).
    [Collection("PicoHttpServer")]
    public class Vda5050HttpTests : IDisposable
    {
        /// <summary>
        /// An OS-assigned loopback port, taken from the MQTT tests, so runs do not clash on a fixed
        /// port.
        /// </summary>
        private readonly int _port = Vda5050MqttTests.FreePort();

        public Vda5050HttpTests()
        {
            // xUnit builds a new instance for each test, so the server starts and stops once per
            // test.
            PicoHttpServer.Start(_port);
        }

        public void Dispose()
        {
            PicoHttpServer.Stop();
        }

        [Fact]
        public async Task OrderAndInstantActionsPostedToPicoHttpServerReachTheirListeners()
        {
            var agv = CommunicationProtocolFactory.CreateProtocol("http", "127.0.0.1", _port);
            var order = new TaskCompletionSource<orderMessage>();
            var actions = new TaskCompletionSource<instanceAction>();
            // TrySetResult ignores any later call, so a repeated delivery cannot throw inside the
            // listener.
            agv.SetupOrderListener(o => order.TrySetResult(o));
            agv.SetUpInstanActionListener(a => actions.TrySetResult(a));

            using var http = new HttpClient();
            var r1 = await http.PostAsync($"http://127.0.0.1:{_port}/order",
                new StringContent("{\"orderId\":\"order-7\",\"orderUpdateId\":2}", Encoding.UTF8, "application/json"));
            var r2 = await http.PostAsync($"http://127.0.0.1:{_port}/instanceAction",
                new StringContent("{\"headerId\":5,\"actions\":[{\"actionId\":\"a1\",\"actionStatus\":\"WAITING\"}]}", Encoding.UTF8, "application/json"));

            Assert.True(r1.IsSuccessStatusCode && r2.IsSuccessStatusCode);
            // WaitAsync bounds each wait by the shared 5 s timeout and throws TimeoutException if
            // nothing arrived.
            Assert.Equal("order-7", (await order.Task.WaitAsync(Vda5050MqttTests.Timeout)).orderId);
            Assert.Equal("a1", (await actions.Task.WaitAsync(Vda5050MqttTests.Timeout)).actions[0].actionId);
        }

        [Fact]
        public async Task ConnectionStatusIsPostedAsJsonToHostPortTopic()
        {
            var body = new TaskCompletionSource<string>();
            // The handler only captures the posted text; it answers with an empty body.
            PicoHttpServer.AddPostTextHandler("/vda5050/connection", new dummy(), (dummy _, string str) =>
            {
                body.TrySetResult(str);
                return "";
            });
            var agv = CommunicationProtocolFactory.CreateProtocol("http", "127.0.0.1", _port);

            await agv.PublishConnectionStatus("ONLINE");

            Assert.Contains("\"connectionState\":\"ONLINE\"", await body.Task.WaitAsync(Vda5050MqttTests.Timeout));
        }

        [Fact]
        public void FactoryRefusesAnUnknownProtocol()
        {
            Assert.Throws<NotSupportedException>(() => CommunicationProtocolFactory.CreateProtocol("amqp", "127.0.0.1", _port));
        }
    }
}
