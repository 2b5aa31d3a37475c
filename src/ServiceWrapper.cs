using System.ServiceModel;


namespace KactusDiscovery
{
    /// <summary>
    /// Builds the channel to the application server: servidor is its host name and puerto its TCP
    /// port; the address ends with the contract's name.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string servidor, string puerto) {
            var direccion = new EndpointAddress("net.tcp://" + servidor + ":" + puerto + "/" + typeof(T).Name);
            Channel = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), direccion).CreateChannel();
        }
    }
}
