using System;
using System.Threading.Tasks;
using CommonUsage.Protocols.VDA5050.Messages;

namespace CommonUsage.Protocols.VDA5050
{
    /// <summary>
    /// Transport contract shared by the HTTP and MQTT classes. It publishes connection status and
    /// factsheets, sends generic or visualization messages to a topic, and registers callbacks for
    /// orders, instant actions, immediate commands and test messages. Implementations throw
    /// NotSupportedException for members they do not provide.
    /// </summary>
    public interface IVDACommunicationProtocol
    {
        Task PublishConnectionStatus(string status);
        Task SendMessageAsync<T>(T message, string topic);
        Task SendVisualizationMessageAsync<T>(T msg, string topic);
        void SetupOrderListener(Action<orderMessage> orderReceived);
        void SetUpInstanActionListener(Action<instanceAction> onInstanceActionReceived);
        void SetUpImmediateCommandListener(Action<string> onChangeCarFieldsReceived);
        void SetupTestListener(Action<string> testMsg);
        Task PublishFactSheet(factsheetMessage message);

    }
}
