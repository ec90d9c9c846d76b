// Stand-in for MQTTnet 4's managed client (package MQTTnet.Extensions.ManagedClient, not released for
// MQTTnet 5), over MQTTnet 5's IMqttClient: StartAsync returns at once, the client connects and
// reconnects in the background, re-applies its subscriptions on each connect and publishes the queued
// messages while connected. Only the members MQTTCommunication (002_FTAgent) calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet.Protocol;
using MQTTnet.Server;

namespace MQTTnet.Extensions.ManagedClient
{
    public interface IManagedMqttClient
    {
        event Func<MqttApplicationMessageReceivedEventArgs, Task> ApplicationMessageReceivedAsync;
        int PendingApplicationMessagesCount { get; }
        Task StartAsync(ManagedMqttClientOptions options);
        Task SubscribeAsync(string topic, MqttQualityOfServiceLevel qualityOfServiceLevel);
        Task EnqueueAsync(MqttApplicationMessage applicationMessage);
    }

    internal class ManagedMqttClient : IManagedMqttClient
    {
        /// <summary>
        /// The retry and idle-poll interval is fixed at one second here and ignores the options,
        /// whereas MQTTnet 4's managed client takes its reconnect wait from
        /// ManagedMqttClientOptions.AutoReconnectDelay, which defaults to five seconds.
        /// </summary>
        private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(1);
        private readonly IMqttClient _client;
        private readonly LinkedList<MqttApplicationMessage> _pending = new LinkedList<MqttApplicationMessage>();
        private readonly Dictionary<string, MqttQualityOfServiceLevel> _subscriptions = new Dictionary<string, MqttQualityOfServiceLevel>();
        private readonly SemaphoreSlim _wakeUp = new SemaphoreSlim(0);
        private ManagedMqttClientOptions _options;

        public event Func<MqttApplicationMessageReceivedEventArgs, Task> ApplicationMessageReceivedAsync;

        public ManagedMqttClient(IMqttClient client)
        {
            _client = client;
            _client.ApplicationMessageReceivedAsync += async e =>
            {
                var handlers = ApplicationMessageReceivedAsync;
                if (handlers == null) return;
                foreach (Func<MqttApplicationMessageReceivedEventArgs, Task> handler in handlers.GetInvocationList())
                    await handler(e);
            };
            _client.DisconnectedAsync += e =>
            {
                if (e.ClientWasConnected) _wakeUp.Release();
                return Task.CompletedTask;
            };
        }

        public int PendingApplicationMessagesCount
        {
            get { lock (_pending) return _pending.Count; }
        }

        public Task StartAsync(ManagedMqttClientOptions options)
        {
            if (_options != null) throw new InvalidOperationException("The managed client is already started.");
            _options = options ?? throw new ArgumentNullException(nameof(options));
            Task.Run(MaintainConnectionAsync);
            return Task.CompletedTask;
        }

        public async Task SubscribeAsync(string topic, MqttQualityOfServiceLevel qualityOfServiceLevel)
        {
            lock (_subscriptions) _subscriptions[topic] = qualityOfServiceLevel;
            if (!_client.IsConnected) return; // applied on the next connect
            try
            {
                await _client.SubscribeAsync(topic, qualityOfServiceLevel);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"MQTT subscribe to {topic} deferred: {ex.Message}");
            }
        }

        public Task EnqueueAsync(MqttApplicationMessage applicationMessage)
        {
            if (applicationMessage == null) throw new ArgumentNullException(nameof(applicationMessage));
            lock (_pending)
            {
                if (_options != null && _pending.Count >= _options.MaxPendingMessages)
                {
                    if (_options.PendingMessagesOverflowStrategy == MqttPendingMessagesOverflowStrategy.DropNewMessage)
                        return Task.CompletedTask;
                    _pending.RemoveFirst();
                }
                _pending.AddLast(applicationMessage);
            }
            _wakeUp.Release();
            return Task.CompletedTask;
        }

        private async Task MaintainConnectionAsync()
        {
            bool reported = false;
            while (true)
            {
                try
                {
                    if (!_client.IsConnected)
                    {
                        await _client.ConnectAsync(_options.ClientOptions);
                        KeyValuePair<string, MqttQualityOfServiceLevel>[] subscriptions;
                        lock (_subscriptions) subscriptions = _subscriptions.ToArray();
                        foreach (var subscription in subscriptions)
                            await _client.SubscribeAsync(subscription.Key, subscription.Value);
                        reported = false;
                    }

                    await PublishPendingAsync();
                    await _wakeUp.WaitAsync(ReconnectDelay);
                }
                catch (Exception ex)
                {
                    if (!reported) Console.WriteLine($"MQTT client {_options.ClientOptions.ClientId}: {ex.Message}; retrying");
                    reported = true;
                    await Task.Delay(ReconnectDelay);
                }
            }
        }

        private async Task PublishPendingAsync()
        {
            while (_client.IsConnected)
            {
                MqttApplicationMessage message;
                lock (_pending)
                {
                    if (_pending.Count == 0) return;
                    message = _pending.First.Value;
                }

                await _client.PublishAsync(message);
                lock (_pending) _pending.Remove(message);
            }
        }
    }
}
