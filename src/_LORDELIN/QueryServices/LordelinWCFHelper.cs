/*
 * Hosts a query service over HTTP on the local machine, using settings read from the "etaps"
 * config. When the config enables the server, the constructor wraps the given services object in
 * one service instance and a ServiceHost, and adds a single unsecured HTTP endpoint with the
 * configured timeouts and message size. StartService opens that host and StopService closes it,
 * and both report success when the server is disabled. Errors are written to the console instead
 * of being thrown, except for a null argument.
 */
using ETAPInterface;
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;

namespace DraleVia
{
    /// <summary>
    /// Helper class for initializing and starting/stopping the WCF service for LORDELIN Query Services
    /// </summary>
    public class LordelinWCFHelper
    {
        LordelinWCFBaseCmds wcfService;
        ServiceHost serviceHost;
        /// <summary>
        /// True only when the config has a Server section with Enable set; it is assigned before
        /// the host is built, so a later exception leaves it true while serviceHost stays null.
        /// </summary>
        bool wcfEnabled;

        public LordelinWCFHelper(iEtapServices pObj)
        {
            if (pObj == null) { throw new ArgumentNullException("pObj"); }

            try
            {
                // Reading config file
                WCFConfig config = EtapWCFConfigXml.ReadConfig("etaps", null);
                wcfEnabled = config.Server != null && config.Server.Enable;

                if (wcfEnabled)
                {
                    // Creating URI
                    string uri = string.Format("http://localhost{0}/EtapQueryServices/iEtapWCF", config.Server.Port > 0 ? string.Format(":{0}", config.Server.Port) : "");

                    // Creating WCF Service
                    wcfService = new LordelinWCFBaseCmds(pObj);

                    // Creating WCF host
                    serviceHost = new ServiceHost(wcfService);

                    // Metadata?
                    ServiceMetadataBehavior metadataBehavior = serviceHost.Description.Behaviors.Find<ServiceMetadataBehavior>();

                    // Metadata publishing over HTTP and HTTPS GET is turned off only when the
                    // behavior is already present; none is added otherwise.
                    if (metadataBehavior != null)
                    {
                        metadataBehavior.HttpGetEnabled = false;
                        metadataBehavior.HttpsGetEnabled = false;
                    }

                    // Creating binding parameters
                    WSHttpBinding binding = new WSHttpBinding(SecurityMode.None);

                    // For each of these settings, zero or less keeps the binding's own default.
                    if (config.Server.OpenTimeoutMs > 0) { binding.OpenTimeout = TimeSpan.FromMilliseconds(config.Server.OpenTimeoutMs); }
                    if (config.Server.CloseTimeoutMs > 0) { binding.CloseTimeout = TimeSpan.FromMilliseconds(config.Server.CloseTimeoutMs); }
                    if (config.Server.SendTimeoutMs > 0) { binding.SendTimeout = TimeSpan.FromMilliseconds(config.Server.SendTimeoutMs); }
                    if (config.Server.ReceiveTimeoutMs > 0) { binding.ReceiveTimeout = TimeSpan.FromMilliseconds(config.Server.ReceiveTimeoutMs); }
                    if (config.Server.BufferSizeInBytes > 0) { binding.MaxReceivedMessageSize = config.Server.BufferSizeInBytes; }

                    // Listening on localhost only (set on the transport, where Mono reads it)
                    CustomBinding custom = new CustomBinding(binding);
                    // Wrapping the binding in a CustomBinding exposes its HTTP transport element,
                    // so the exact host name comparison can be set on that element.
                    custom.Elements.Find<HttpTransportBindingElement>().HostNameComparisonMode = HostNameComparisonMode.Exact;
                    serviceHost.AddServiceEndpoint(typeof(iETAPWCF), custom, uri);
                }
                else
                {
                    Console.WriteLine("WCF disabled");
                }
            }
            catch (Exception ex)
            {
                // The object is still built after this, and the start and stop methods read
                // wcfEnabled and serviceHost to decide what to do.
                Console.WriteLine(string.Format("WCF error: {0}", ex.Message));
                return;
            }
        }

        public bool StartService()
        {
            // Open is skipped when the host is already open, opening or faulted, so a second call
            // does not reopen it.
            if (wcfEnabled && serviceHost != null &&
                serviceHost.State != CommunicationState.Opened && serviceHost.State != CommunicationState.Opening && serviceHost.State != CommunicationState.Faulted)
            {
                try
                {
                    serviceHost.Open();

                    if (serviceHost == null || serviceHost.State == CommunicationState.Faulted)
                    {
                        Console.WriteLine("WCF service failed to open");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(string.Format("Error starting service: {0}", ex.Message));
                    return false;
                }
            }

            // When disabled this reports true; when enabled it reports false if the host was never
            // built or has faulted, even when Open was skipped.
            return wcfEnabled ? serviceHost != null && serviceHost.State != CommunicationState.Faulted : true;
        }

        public bool StopService()
        {
            // A failed Close is logged and returns false.
            if (wcfEnabled)
            {
                try
                {
                    serviceHost.Close();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(string.Format("Error stopping service: {0}", ex.Message));
                    return false;
                }
            }

            return true;
        }
    }
}
