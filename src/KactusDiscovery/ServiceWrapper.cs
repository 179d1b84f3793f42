using System.ServiceModel;

namespace KactusDiscovery{
    /// <summary>
    /// Builds the channel to the application server at net.tcp://servidor:puerto/AppServer
    /// (servidor the host, puerto the port).
    /// </summary>
    public class ServiceWrapper<T>{
        public T Channel { get; private set; }

        public ServiceWrapper(string servidor, string puerto){
            Channel = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
                new EndpointAddress("net.tcp://" + servidor + ":" + puerto + "/AppServer")).CreateChannel();
        }
    }
}
