using System.ServiceModel;

namespace KactusDiscovery{
    /// <summary>
    /// Builds the channel to the application server at net.tcp://valueA:valueB/AppServer
    /// (valueA the host, valueB the port).
    /// </summary>
    public class ServiceWrapper<T>{
        public T Channel { get; private set; }

        public ServiceWrapper(string valueA, string valueB){
            Channel = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
                new EndpointAddress("net.tcp://" + valueA + ":" + valueB + "/AppServer")).CreateChannel();
        }
    }
}
