using System.ServiceModel;


namespace KactusDiscovery
{
    /// <summary>
    /// Builds the channel to the application server: valueA is its host name and valueB its TCP
    /// port; the address ends with the contract's name.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string valueA, string valueB) {
            var direccion = new EndpointAddress("net.tcp://" + valueA + ":" + valueB + "/" + typeof(T).Name);
            Channel = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), direccion).CreateChannel();
        }
    }
}
