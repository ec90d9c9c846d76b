/*
 * Builds a four-module MultiWheelChassis whose wheel delegates write into and read from plain
 * arrays. It runs ten SendMotion ticks, printing each module's commanded angle and left/right
 * speeds, then stops the chassis. Finally it sends one VDA5050 order from a fleet-manager client
 * to the AGV listener through an in-process MQTT broker.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using CommonUsage.Chassis;
using CommonUsage.Protocols.VDA5050;
using MQTTnet;
using MQTTnet.Server;

// The library's example: a chassis of four differential steer modules at (±600, ±400) mm whose
// steering follows the written angle (as a real module does), driven forward with a steer angle.
namespace CommonUsage.Example
{
    public static class Program
    {
        public static void Main()
        {
            var chassis = new MultiWheelChassis();
            var angles = new float[4];
            var left = new float[4];
            var right = new float[4];
            var positions = new[] { new Vector2(600, 400), new Vector2(600, -400), new Vector2(-600, 400), new Vector2(-600, -400) };
            for (int i = 0; i < 4; i++)
            {
                // A per-iteration copy of the index: the lambdas would otherwise capture the
                // shared loop variable and all see 4 after the loop, indexing past the arrays.
                int k = i;
                // The speed writer sets both wheels of a module to one value and the speed reader
                // returns their mean; the last two lambdas set each wheel alone.
                chassis.AddWheel(new DiffSteerWheel(200, positions[k], -120, 120,
                    s => left[k] = right[k] = s, () => (left[k] + right[k]) / 2, a => angles[k] = a, () => angles[k],
                    l => left[k] = l, r => right[k] = r));
            }
            chassis.Initialize();

            for (int tick = 0; tick < 10; tick++)
            {
                bool ok = chassis.SendMotion(0.3f, 10, -10, TimeSpan.FromMilliseconds(100));
                Console.Write($"tick {tick}: ok={ok}");
                foreach (DiffSteerWheel w in chassis.GetSteerWheels())
                    Console.Write($" | {w.Position.X:0},{w.Position.Y:0}: {w.GetSendAngle():0.0}° L={w.GetLeftSendSpeed():0.000} R={w.GetRightSendSpeed():0.000}");
                Console.WriteLine();
                // Sleeps the same 100 ms as the TimeSpan passed to SendMotion.
                Thread.Sleep(100);
            }
            chassis.DriveStop();

            SendOrderOverMqtt();
        }

        // VDA5050 over MQTT: an MQTTnet.Server broker in this process on 127.0.0.1, the AGV side
        // (MQTTCommunication) listening for orders, and a fleet manager client publishing one.
        private static void SendOrderOverMqtt()
        {
            // Binding port 0 lets the OS pick a free loopback port. The listener is stopped at
            // once so the broker can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var options = new MqttServerOptionsBuilder().WithDefaultEndpoint()
                .WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(port).Build();
            using var broker = new MqttServerFactory().CreateMqttServer(options);
            broker.StartAsync().GetAwaiter().GetResult();
            // Set when any client subscribes. An MQTT broker drops a non-retained message that has
            // no subscriber, so publishing waits for the AGV's subscription.
            var subscribed = new ManualResetEventSlim();
            broker.ClientSubscribedTopicAsync += e =>
            {
                subscribed.Set();
                return Task.CompletedTask;
            };

            var agv = CommunicationProtocolFactory.CreateProtocol("mqtt", "127.0.0.1", port);
            var received = new ManualResetEventSlim();
            agv.SetupOrderListener(order =>
            {
                Console.WriteLine($"AGV received order {order.orderId} update {order.orderUpdateId} with {order.nodes.Length} nodes");
                received.Set();
            });
            // Waits at most 5 s. The result is not checked, so on a timeout the publish still
            // happens and the last line reports the outcome.
            subscribed.Wait(TimeSpan.FromSeconds(5));

            using var fleet = new MqttClientFactory().CreateMqttClient();
            fleet.ConnectAsync(new MqttClientOptionsBuilder().WithClientId("fleet").WithTcpServer("127.0.0.1", port).Build()).GetAwaiter().GetResult();
            // With this payload the listener prints "AGV received order order-1 update 0 with 2
            // nodes".
            fleet.PublishStringAsync("vda5050/jallerelAGV/order",
                "{\"headerId\":1,\"orderId\":\"order-1\",\"orderUpdateId\":0,\"nodes\":[{\"nodeId\":\"n1\"},{\"nodeId\":\"n2\"}],\"edges\":[]}").GetAwaiter().GetResult();
            Console.WriteLine(received.Wait(TimeSpan.FromSeconds(5)) ? "order delivered over MQTT" : "order not delivered");
            // The broker is stopped explicitly before the using declarations dispose the client
            // and the broker.
            broker.StopAsync().GetAwaiter().GetResult();
        }
    }
}
