using CommonUsage.Protocols.VDA5050.Messages;
using FundamentalLib;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace CommonUsage.Protocols.VDA5050
{
    public class HTTPCommunication : IVDACommunicationProtocol
    {
        private readonly string _host;
        private readonly int _port;

        public HTTPCommunication(string host, int port)
        {
            _host = host;
            _port = port;
        }

        public async Task PublishConnectionStatus(string status)
        {
            var message = new connectionMessage
            {
                serialNumber = "test-01",
                headerId = 1,
                timestamp = DateTime.Now,
                connectionState = status
            };

            await SendMessageAsync(message, $"vda5050/connection");
        }

        public void SetupOrderListener(Action<orderMessage> orderReceived)
        {
            // Runs for each POST to /order. The body text is parsed as an orderMessage and handed
            // to the callback, and an empty string is returned as the response text. The dummy
            // argument is passed in and ignored by the lambda.
            PicoHttpServer.AddPostTextHandler("/order", new dummy(), (dummy _, string str) =>
            {
                var order = JsonConvert.DeserializeObject<orderMessage>(str);
                orderReceived(order);

                return "";
            });
        }

        public void SetUpInstanActionListener(Action<instanceAction> onInstanceActionReceived)
        {
            // Same pattern as the order handler, on /instanceAction, parsing the body as an
            // instanceAction.
            PicoHttpServer.AddPostTextHandler("/instanceAction", new dummy(), (dummy _, string str) =>
            {
                var actions = JsonConvert.DeserializeObject<instanceAction>(str);
                onInstanceActionReceived(actions);

                return "";
            });
        }

        public void SetUpImmediateCommandListener(Action<string> onChangeCarFieldsReceived)
        {
            throw new NotSupportedException();
        }

        public async Task SendMessageAsync<T>(T message, string topic)
        {
            try
            {
                string url = $"http://{_host}:{_port}/{topic}";
                using (HttpClient client = new HttpClient())
                {
                    HttpResponseMessage response = await client.PostAsync(url,
                        new StringContent(JsonConvert.SerializeObject(message), Encoding.UTF8, "application/json"));

                    if (!response.IsSuccessStatusCode)
                    {
                        Console.WriteLine($" >> Sending Message: Failed to send message. Status Code: {response.StatusCode}");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in sending message: " + ex.Message);
            }
        }

        public async Task SendVisualizationMessageAsync<T>(T msg, string topic)
        {
            throw new NotSupportedException();
        }

        public void SetupTestListener(Action<string> testMsg)
        {
            throw new NotSupportedException();
        }

        public async Task PublishFactSheet(factsheetMessage message)
        {
            throw new NotSupportedException();
        }
    }
}
