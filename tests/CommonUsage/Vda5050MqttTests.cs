/*
 * Starts a private MQTT broker on a free loopback port before each test. It connects a client
 * standing for the fleet manager, subscribed to every topic under the AGV's prefix. Tests either
 * publish order, instantActions and changeCarFields from the fleet side and check the listeners,
 * or publish from the AGV side and check arrival and retention at the fleet. Expected arrivals are
 * registered in a shared list before anything is published. Broker events tell the tests when the
 * AGV has connected or subscribed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using CommonUsage.Protocols.VDA5050;
using CommonUsage.Protocols.VDA5050.Messages;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;
using Xunit;

namespace Tests.CommonUsage
{
    // VDA5050 over MQTT: MQTTCommunication against an MQTTnet.Server 5.2 broker started per test on 127.0.0.1.
    public class Vda5050MqttTests : IAsyncLifetime
    {
        internal static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
        /// <summary>
        /// The client id the broker sees for the AGV; the subscription and connect events and the
        /// forced disconnect filter on it.
        /// </summary>
        private const string AgvClient = "AGV-Client-jallerelAGV";
        private const string Topic = "vda5050/jallerelAGV/";
        /// <summary>
        /// Pending expectations: a message on the full topic completes Done with its payload when
        /// the payload contains Text. The list is locked because the receive handler and the tests
        /// use it from different threads.
        /// </summary>
        private readonly List<(string Topic, string Text, TaskCompletionSource<string> Done)> _waits = new();
        private int _port;
        private MqttServer _broker;
        private IMqttClient _fleet;

        /// <summary>
        /// Binding port 0 lets the OS pick a free port; the listener is stopped at once so the
        /// broker or the HTTP server can bind it.
        /// </summary>
        internal static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public async Task InitializeAsync()
        {
            _port = FreePort();
            var options = new MqttServerOptionsBuilder().WithDefaultEndpoint()
                .WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(_port).Build();
            _broker = new MqttServerFactory().CreateMqttServer(options);
            await _broker.StartAsync();

            // the fleet manager's side: sees everything the AGV publishes
            _fleet = new MqttClientFactory().CreateMqttClient();
            // Completes every wait whose topic matches exactly and whose text appears in the
            // payload; one message can complete several waits.
            _fleet.ApplicationMessageReceivedAsync += e =>
            {
                string payload = e.ApplicationMessage.ConvertPayloadToString();
                lock (_waits)
                    foreach (var w in _waits.Where(w => w.Topic == e.ApplicationMessage.Topic && payload.Contains(w.Text)))
                        w.Done.TrySetResult(payload);
                return Task.CompletedTask;
            };
            await _fleet.ConnectAsync(new MqttClientOptionsBuilder().WithClientId("fleet").WithTcpServer("127.0.0.1", _port).Build());
            // "#" is the multi-level wildcard, so every subtopic of the AGV prefix reaches the
            // handler above.
            await _fleet.SubscribeAsync(Topic + "#");
        }

        public async Task DisposeAsync()
        {
            _fleet.Dispose();
            await _broker.StopAsync();
            _broker.Dispose();
        }

        private Task<string> Arrives(string topic, string text)
        {
            // RunContinuationsAsynchronously keeps the awaiting test from resuming inline inside
            // the receive handler while it holds the lock.
            var done = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_waits) _waits.Add((Topic + topic, text, done));
            // Must be called before the AGV publishes, or a message that arrives first is missed.
            return done.Task.WaitAsync(Timeout);
        }

        /// <summary>
        /// Completes once the AGV client has subscribed to the given number of distinct topic
        /// filters; a repeated filter counts once. It must be set up before the AGV is created so
        /// none of its subscriptions are missed.
        /// </summary>
        private Task AgvSubscribed(int topics)
        {
            var seen = new HashSet<string>();
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _broker.ClientSubscribedTopicAsync += e =>
            {
                lock (seen)
                    if (e.ClientId == AgvClient && seen.Add(e.TopicFilter.Topic) && seen.Count == topics) done.TrySetResult();
                return Task.CompletedTask;
            };
            return done.Task.WaitAsync(Timeout);
        }

        private Task FleetPublish(string topic, string json)
        {
            return _fleet.PublishStringAsync(Topic + topic, json);
        }

        [Fact]
        public async Task OrderInstantActionsAndChangeCarFieldsReachTheirListeners()
        {
            // Waiting for three subscriptions before publishing matters: the broker keeps no
            // non-retained message for a subscriber that comes later.
            var subscribed = AgvSubscribed(3);
            var agv = CommunicationProtocolFactory.CreateProtocol("mqtt", "127.0.0.1", _port);
            var order = new TaskCompletionSource<orderMessage>();
            var actions = new TaskCompletionSource<instanceAction>();
            var fields = new TaskCompletionSource<string>();
            agv.SetupOrderListener(o => order.TrySetResult(o));
            agv.SetUpInstanActionListener(a => actions.TrySetResult(a));
            agv.SetUpImmediateCommandListener(s => fields.TrySetResult(s));
            await subscribed;

            await FleetPublish("order", "{\"headerId\":1,\"orderId\":\"order-7\",\"orderUpdateId\":2,\"nodes\":[],\"edges\":[]}");
            await FleetPublish("instantActions", "{\"headerId\":5,\"actions\":[{\"actionId\":\"a1\",\"actionType\":\"pick\",\"actionStatus\":\"RUNNING\"}]}");
            // changeCarFields carries plain text, not JSON, and the listener receives it
            // unchanged.
            await FleetPublish("changeCarFields", "MaxSpeed=0.5");

            var o = await order.Task.WaitAsync(Timeout);
            Assert.Equal(("order-7", 2u), (o.orderId, o.orderUpdateId));
            var a = await actions.Task.WaitAsync(Timeout);
            Assert.Equal((5u, "a1"), (a.headerId, a.actions.Single().actionId));
            Assert.Equal("MaxSpeed=0.5", await fields.Task.WaitAsync(Timeout));
        }

        [Fact]
        public async Task ConnectionIsRetainedAndFactSheetStateAndVisualizationReachTheFleet()
        {
            var online = Arrives("connection", "\"connectionState\":\"ONLINE\"");
            var factsheet = Arrives("factsheet", "\"serialNumber\":\"agv-9\"");
            // orderUpdateId 0 is expected though only orderId is set, so the state is sent with
            // its default value.
            var state = Arrives("state", "\"orderId\":\"order-7\",\"orderUpdateId\":0");
            var visualization = Arrives("visualization", "\"x\":1.5");
            var agv = new MQTTCommunication("127.0.0.1", _port);

            await agv.PublishConnectionStatus("ONLINE");
            await agv.PublishFactSheet(new factsheetMessage { serialNumber = "agv-9" });
            await agv.SendMessageAsync(new stateMessage { orderId = "order-7" }, Topic + "state");
            await agv.SendVisualizationMessageAsync(new { x = 1.5 }, Topic + "visualization");

            await Task.WhenAll(online, factsheet, state, visualization);
            var retained = await _broker.GetRetainedMessagesAsync();
            // After delivery the broker still holds the connection message as retained, so a fleet
            // manager connecting later would see ONLINE.
            Assert.Contains("ONLINE", retained.Single(m => m.Topic == Topic + "connection").ConvertPayloadToString());
        }

        [Fact]
        public async Task WillMarksConnectionBrokenWhenTheAgvDrops()
        {
            var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _broker.ClientConnectedAsync += e =>
            {
                if (e.ClientId == AgvClient) connected.TrySetResult();
                return Task.CompletedTask;
            };
            var broken = Arrives("connection", "\"connectionState\":\"CONNECTIONBROKEN\"");
            var agv = new MQTTCommunication("127.0.0.1", _port);
            // Waiting for the broker's connect event makes sure there is an AGV session to drop
            // before the forced disconnect.
            await connected.Task.WaitAsync(Timeout);

            // This reason code has the broker publish the AGV's last-will message, as on an
            // unexpected drop.
            await _broker.DisconnectClientAsync(AgvClient, MqttDisconnectReasonCode.DisconnectWithWillMessage);

            await broken;
            var retained = await _broker.GetRetainedMessagesAsync();
            // The will is retained too: it is what the connection topic now holds.
            Assert.Contains("CONNECTIONBROKEN", retained.Single(m => m.Topic == Topic + "connection").ConvertPayloadToString());
        }
    }
}
