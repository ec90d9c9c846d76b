/*
 * Picks a transport by name: "http" or "mqtt", in any letter case, yields the matching
 * IVDACommunicationProtocol, and any other name throws NotSupportedException.
 */
using System;

namespace CommonUsage.Protocols.VDA5050
{
    public class CommunicationProtocolFactory
    {
        public static IVDACommunicationProtocol CreateProtocol(string protocolType, string host, int port)
        {
            // ToLower lets "MQTT" match too. Choosing mqtt connects broker clients inside the
            // constructor before this returns.
            return protocolType.ToLower() switch
            {
                "http" => new HTTPCommunication(host, port),
                "mqtt" => new MQTTCommunication(host, port),
                _ => throw new NotSupportedException($"Protocol {protocolType} is not supported")
            };
        }
    }
}
