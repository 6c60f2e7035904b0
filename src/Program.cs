/*
 * Hosts ApiWebService as a WCF service over a basic HTTP binding at a fixed local base address,
 * after loading log4net settings from the configuration file, and keeps it open until Enter is
 * pressed.
 */
using System;
using System.ServiceModel;

namespace SampleWebService
{
    internal static class Program
    {
        private const string _address = "http://localhost:8733/ApiWebService";

        private static void Main()
        {
            log4net.Config.XmlConfigurator.Configure();
            using (ServiceHost host = new ServiceHost(typeof(ApiWebService), new Uri(_address)))
            {
                // The empty relative address puts the endpoint at the base address itself.
                host.AddServiceEndpoint(typeof(IDmeApiWebService), new BasicHttpBinding(), "");
                host.Open();
                Console.WriteLine($"ApiWebService listens at {_address}; press Enter to stop.");
                Console.ReadLine();
                host.Close();
            }
        }
    }
}
