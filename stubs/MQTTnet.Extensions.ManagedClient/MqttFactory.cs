// Stand-in for MQTTnet 4's MqttFactory as MQTTCommunication (002_FTAgent) uses it: it only creates
// the managed client; MQTTnet 5 split the factory into MqttClientFactory and MqttServerFactory.
using MQTTnet.Extensions.ManagedClient;

namespace MQTTnet
{
    public class MqttFactory
    {
        public IManagedMqttClient CreateManagedMqttClient()
        {
            return new ManagedMqttClient(new MqttClientFactory().CreateMqttClient());
        }
    }
}
