// Stand-in for the options of MQTTnet 4's managed client (package MQTTnet.Extensions.ManagedClient,
// not released for MQTTnet 5): only the members MQTTCommunication (002_FTAgent) calls.
using System;
using MQTTnet.Server;

namespace MQTTnet.Extensions.ManagedClient
{
    /// <summary>
    /// Holds the managed client's settings: the builder's fluent setters fill one instance, and
    /// Build hands back that same instance, refusing it when no client options are set.
    /// </summary>
    public class ManagedMqttClientOptions
    {
        public MqttClientOptions ClientOptions { get; set; }
        public int MaxPendingMessages { get; set; } = int.MaxValue;
        public MqttPendingMessagesOverflowStrategy PendingMessagesOverflowStrategy { get; set; } = MqttPendingMessagesOverflowStrategy.DropNewMessage;
    }

    public class ManagedMqttClientOptionsBuilder
    {
        private readonly ManagedMqttClientOptions _options = new ManagedMqttClientOptions();

        public ManagedMqttClientOptionsBuilder WithClientOptions(MqttClientOptions value)
        {
            _options.ClientOptions = value;
            return this;
        }

        public ManagedMqttClientOptionsBuilder WithMaxPendingMessages(int value)
        {
            _options.MaxPendingMessages = value;
            return this;
        }

        public ManagedMqttClientOptionsBuilder WithPendingMessagesOverflowStrategy(MqttPendingMessagesOverflowStrategy value)
        {
            _options.PendingMessagesOverflowStrategy = value;
            return this;
        }

        public ManagedMqttClientOptions Build()
        {
            if (_options.ClientOptions == null) throw new InvalidOperationException("The client options are not set.");
            return _options;
        }
    }
}
