/*
 * MQTT transport built on MQTTnet managed clients. The constructor starts two clients and blocks
 * until each StartAsync finishes. The main client has a retained last-will message on the
 * connection topic reporting CONNECTIONBROKEN; a separate visualization client has a smaller
 * queue. Each listener setup method subscribes the main client to one topic and attaches a handler
 * to the shared ApplicationMessageReceivedAsync event, so every handler sees every message and
 * filters by exact topic. Sends go through EnqueueAsync, and received messages and most sent ones
 * are appended to daily log files, one per direction and topic, under Logs.
 */
using CommonUsage.Protocols.VDA5050.Messages;
using MQTTnet;
using MQTTnet.Extensions.ManagedClient;
using MQTTnet.Protocol;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace CommonUsage.Protocols.VDA5050
{
    public class MQTTCommunication : IVDACommunicationProtocol
    {
        private readonly string _host;
        private readonly int _port;
        /// <summary>
        /// Main client for orders, instant actions, commands, connection status, factsheets and
        /// generic sends; it is created in InitializeClient.
        /// </summary>
        private IManagedMqttClient _client;
        /// <summary>
        /// Second client, used only by SendVisualizationMessageAsync, so position updates queue
        /// apart from protocol traffic.
        /// </summary>
        private IManagedMqttClient _visualizationClient;

        /// <summary>
        /// Fixed topic strings. Incoming messages are matched against these by exact string
        /// equality.
        /// </summary>
        private readonly string _orderTopic = $"vda5050/jallerelAGV/order";
        private readonly string _connectionTopic = $"vda5050/jallerelAGV/connection";
        private readonly string _instantActionsTopic = $"vda5050/jallerelAGV/instantActions";
        private readonly string _factsheetTopic = $"vda5050/jallerelAGV/factsheet";
        private readonly string _changeCarFieldsTopic = $"vda5050/jallerelAGV/changeCarFields";


        public MQTTCommunication(string host, int port)
        {
            _host = host;
            _port = port;
            InitializeClient();
            InitializeVisualizationClient();
        }

        private void InitializeClient()
        {
            // The will payload is serialized once, with the timestamp from client creation. The
            // broker stores that text and publishes it if the client drops without a clean
            // disconnect.
            var willMessage = new connectionMessage
            {
                headerId = 1,
                timestamp = DateTime.Now,
                version = "00",
                manufacturer = "jallerel",
                serialNumber = "test-01",
                connectionState = "CONNECTIONBROKEN"
            };

            string willMessageJson = JsonConvert.SerializeObject(willMessage);

            // The client id is constant, so two instances on one broker share it. MQTT brokers
            // disconnect the older session when a second client connects with the same id.
            var mqttClientOptions = new MqttClientOptionsBuilder()
                .WithClientId($"AGV-Client-jallerelAGV")
                .WithTcpServer(_host, _port, AddressFamily.Unspecified)
                .WithWillTopic(_connectionTopic)
                .WithWillPayload(willMessageJson)
                .WithWillRetain(true)
                .Build();

            // Buffers up to 20 outgoing messages; when a 21st is queued, the oldest waiting one is
            // dropped.
            var managedMqttClientOptions = new ManagedMqttClientOptionsBuilder()
                .WithClientOptions(mqttClientOptions)
                .WithMaxPendingMessages(20)
                .WithPendingMessagesOverflowStrategy(MQTTnet.Server.MqttPendingMessagesOverflowStrategy.DropOldestQueuedMessage)
                .Build();

            _client = new MqttFactory().CreateManagedMqttClient();
            // StartAsync is waited on synchronously, so the constructor cannot return before it
            // finishes.
            _client.StartAsync(managedMqttClientOptions).GetAwaiter().GetResult();

            Console.WriteLine($" >> MQTT client initialized and connected to broker at {_host} - {_port}");
        }

        private void InitializeVisualizationClient()
        {
            // This client has no will message and a different fixed id, so losing it reports
            // nothing on the connection topic.
            var mqttClientOptions = new MqttClientOptionsBuilder()
                .WithClientId("AGV-Visualization")
                .WithTcpServer(_host, _port, AddressFamily.Unspecified)
                .Build();

            // Queue limit of 10 with oldest-dropped overflow. SendVisualizationMessageAsync
            // already stops queuing at 5 pending, so this limit is a second guard.
            var managedMqttClientOptions = new ManagedMqttClientOptionsBuilder()
                .WithClientOptions(mqttClientOptions)
                .WithMaxPendingMessages(10)
                .WithPendingMessagesOverflowStrategy(MQTTnet.Server.MqttPendingMessagesOverflowStrategy.DropOldestQueuedMessage)
                .Build();

            _visualizationClient = new MqttFactory().CreateManagedMqttClient();
            _visualizationClient.StartAsync(managedMqttClientOptions).GetAwaiter().GetResult();

            Console.WriteLine("MQTT Visualization client initialized.");
        }

        public void SetUpImmediateCommandListener(Action<string> onChangeCarFieldsReceived)
        {
            Console.WriteLine($"Subscribed to the topic: {_changeCarFieldsTopic}");
            // Subscribes with QoS 0 and blocks until the broker acknowledges.
            _client.SubscribeAsync(_changeCarFieldsTopic, MqttQualityOfServiceLevel.AtMostOnce).GetAwaiter().GetResult();

            // Each call adds another handler. Calling this method twice makes the callback run
            // twice for every matching message.
            _client.ApplicationMessageReceivedAsync += async e =>
            {
                if (e.ApplicationMessage.Topic == _changeCarFieldsTopic)
                {
                    // Decodes the payload bytes as UTF-8 and passes them on as raw text, without
                    // JSON parsing.
                    var payload = Encoding.UTF8.GetString(e.ApplicationMessage.Payload);

                    LogMessage("RECEIVE-" + e.ApplicationMessage.Topic, e.ApplicationMessage.Topic, payload);

                    Console.WriteLine($"Change car field: {payload}");
                    onChangeCarFieldsReceived(payload);
                }
            };
        }

        public void SetUpInstanActionListener(Action<instanceAction> onInstanceActionReceived)
        {
            Console.WriteLine($"Subscribed to the topic: {_instantActionsTopic}");
            // Same subscribe-then-attach pattern as the command listener, on the instant-actions
            // topic.
            _client.SubscribeAsync(_instantActionsTopic, MqttQualityOfServiceLevel.AtMostOnce).GetAwaiter().GetResult();

            _client.ApplicationMessageReceivedAsync += async e =>
            {
                if (e.ApplicationMessage.Topic == _instantActionsTopic)
                {
                    var payload = Encoding.UTF8.GetString(e.ApplicationMessage.Payload);

                    LogMessage("RECEIVE-" + e.ApplicationMessage.Topic, e.ApplicationMessage.Topic, payload);

                    // Prints the header id, the timestamp and each action's id and type, then
                    // hands the deserialized object to the callback.
                    var actions = JsonConvert.DeserializeObject<instanceAction>(payload);
                    Console.WriteLine($"Received instance action: Header ID = {actions.headerId}, Timestamp = {actions.timestamp}");
                    foreach (var action in actions.actions)
                    {
                        Console.WriteLine($"Action ID: {action.actionId}, Type: {action.actionType}");
                    }
                    onInstanceActionReceived(actions);
                }
            };
        }

        public void SetupTestListener(Action<string> testMsg)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Sent with QoS 1 and the retain flag. The broker keeps this latest state for new
        /// subscribers, and a retained message replaces any earlier retained one on the topic,
        /// including a will that was published before.
        /// </summary>
        public async Task PublishConnectionStatus(string status)
        {
            var message = new connectionMessage
            {
                headerId = 1,
                timestamp = DateTime.Now,
                version = "00",
                manufacturer = "jallerel",
                serialNumber = "test-01",
                connectionState = status
            };

            var payload = JsonConvert.SerializeObject(message);
            var mqttMessage = new MqttApplicationMessageBuilder()
                .WithTopic(_connectionTopic)
                .WithPayload(payload)
                .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
                .WithRetainFlag(true)
                .Build();

            // EnqueueAsync only adds the message to the managed queue. The log entry below is
            // written once it is queued, not when the broker confirms delivery.
            await _client.EnqueueAsync(mqttMessage);

            LogMessage("SEND-" + _connectionTopic, _connectionTopic, payload);
        }

        /// <summary>
        /// Sent with QoS 0 and no retain flag, so only subscribers present at publish time receive
        /// the factsheet.
        /// </summary>
        public async Task PublishFactSheet(factsheetMessage message)
        {
            var payload = JsonConvert.SerializeObject(message);
            var mqttMessage = new MqttApplicationMessageBuilder()
                .WithTopic(_factsheetTopic)
                .WithPayload(payload)
                .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtMostOnce)
                .Build();

            await _client.EnqueueAsync(mqttMessage);

            LogMessage("SEND-" + _factsheetTopic, _factsheetTopic, payload);
        }

        public void SetupOrderListener(Action<orderMessage> orderReceived)
        {

            // Subscribes to the order topic with QoS 0 and blocks until the broker acknowledges.
            // The handler added below filters on that topic and returns a completed task.
            _client.SubscribeAsync(_orderTopic, MqttQualityOfServiceLevel.AtMostOnce).GetAwaiter().GetResult();

            _client.ApplicationMessageReceivedAsync += async e =>
            {
                if (e.ApplicationMessage.Topic == _orderTopic)
                {
                    var payload = Encoding.UTF8.GetString(e.ApplicationMessage.Payload);

                    LogMessage("RECEIVE-" + e.ApplicationMessage.Topic, e.ApplicationMessage.Topic, payload);

                    var order = JsonConvert.DeserializeObject<orderMessage>(payload);
                    orderReceived(order);
                }

                await Task.CompletedTask;
            };
        }

        /// <summary>
        /// Appends one line per order to orders_log.txt in the working directory, prefixed with a
        /// UTC timestamp. Write errors are printed, not thrown.
        /// </summary>
        private void SaveOrderToFile(string orderJson)
        {
            try
            {
                string filePath = "orders_log.txt";
                File.AppendAllText(filePath, $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} - {orderJson}{Environment.NewLine}");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to save order to file: " + ex.Message);
            }
        }

        /// <summary>
        /// Generic send on any topic with QoS 0 through the main client, without retain.
        /// </summary>
        public async Task SendMessageAsync<T>(T message, string topic)
        {
            var payload = JsonConvert.SerializeObject(message);
            var mqttMessage = new MqttApplicationMessageBuilder()
                .WithTopic(topic)
                .WithPayload(payload)
                .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtMostOnce)
                .Build();

            await _client.EnqueueAsync(mqttMessage);

            // Messages to this one visualization topic are queued but not written to the log
            // files.
            if (topic != "vda5050/jallerelAGV/visualization")
            {
                LogMessage("SEND-" + topic, topic, payload);
            }
        }

        /// <summary>
        /// Returns without sending when the visualization client is absent. With 5 or more messages
        /// already pending the update is dropped and a console note is printed: 4 pending queues
        /// it, 5 pending skips it.
        /// </summary>
        public async Task SendVisualizationMessageAsync<T>(T message, string topic)
        {
            if (_visualizationClient == null) return;

            var payload = JsonConvert.SerializeObject(message);
            var mqttMessage = new MqttApplicationMessageBuilder()
                .WithTopic(topic)
                .WithPayload(payload)
                .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtMostOnce) // Use lower QoS
                .Build();

            if (_visualizationClient.PendingApplicationMessagesCount < 5)
            {
                await _visualizationClient.EnqueueAsync(mqttMessage); // Queue only if there's space
            }
            else
            {
                Console.WriteLine("Skipping visualization update to avoid MQTT congestion.");
            }
        }

        /// <summary>
        /// Writes one entry to Logs/&lt;direction&gt;-&lt;date&gt;.log, where each slash in
        /// direction becomes an underscore. For example, "SEND-a/b/order" becomes the file
        /// SEND-a_b_order-yyyy-MM-dd.log. Valid JSON payloads are re-serialized with indentation;
        /// other text is kept as it is.
        /// </summary>
        public void LogMessage(string direction, string topic, string payload)
        {
            string logMessage = payload;
            string logDirectory = "Logs";
            string fileDirection = direction.Replace("/", "_");
            // The local date in the file name starts a new file each day.
            string logFilePath = Path.Combine(logDirectory, $"{fileDirection}-{DateTime.Now:yyyy-MM-dd}.log");

            // Ensure the log directory exists
            if (!Directory.Exists(logDirectory))
                Directory.CreateDirectory(logDirectory);

            try
            {
                // Only JsonReaderException is caught here; any other exception from parsing passes
                // to the caller.
                var jsonObject = JsonConvert.DeserializeObject(payload); // Convert to a JSON object
                logMessage = JsonConvert.SerializeObject(jsonObject, Formatting.Indented); // Re-serialize with proper indentation
            }
            catch (JsonReaderException)
            {
                logMessage = payload; // Keep the original payload if it's not valid JSON
            }

            // Create log entry
            string logEntry = $"[{DateTime.Now:HH:mm:ss}] [{direction}] Topic: {topic}, Payload:\n{logMessage}\n";

            // Rotate log file if it gets too large (e.g., 10MB)
            RotateLogFile(logFilePath, logDirectory);

            // Write the log entry to the log file
            try
            {
                File.AppendAllText(logFilePath, logEntry + Environment.NewLine);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error writing to log file: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs before each write. Past 10 * 1024 * 1024 bytes (10,485,760) the current file is
        /// renamed to log_&lt;timestamp&gt;.log in the same directory, and the next append starts a
        /// fresh file under the old name. Rotated names leave out the direction. File.Move throws
        /// if a file with the same second-resolution name exists, and any error is printed.
        /// </summary>
        private void RotateLogFile(string logFilePath, string logDirectory)
        {
            var logFile = new FileInfo(logFilePath);
            if (logFile.Exists && logFile.Length > 10 * 1024 * 1024) // 10MB
            {
                string newLogFile = Path.Combine(logDirectory, $"log_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.log");
                try
                {
                    File.Move(logFilePath, newLogFile); // Rotate the log file
                    Console.WriteLine($"Log file rotated: {newLogFile}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error rotating log file: " + ex.Message);
                }
            }
        }
    }



}
