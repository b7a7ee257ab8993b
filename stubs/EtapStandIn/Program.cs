// Stand-in for ETAP, the host program, which can't be had here: it does ETAP's part in starting the
// query service and no more. It is not ETAP.
using System;
using System.IO;
using DraleVia;
using ETAPInterface;

namespace EtapStandIn {
    public static class Program {
        /// <summary>
        /// Loads the project file (the argument, else the sample beside the exe), hands the ETAP
        /// stand-in to LordelinWCFHelper and serves it until Enter or the end of input.
        /// </summary>
        public static int Main(string[] args) {
            var path = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleProject.json");
            var etap = new EtapServicesStandIn(File.ReadAllText(path));
            var helper = new LordelinWCFHelper(etap);
            if (!helper.StartService()) {
                return 1;
            }

            var port = EtapWCFConfigXml.ReadConfig("etaps", null).Server.Port;
            Console.WriteLine($"ETAP stand-in serves {etap.GetProjectName()} at http://localhost:{port}/EtapQueryServices/iEtapWCF");
            Console.WriteLine("Press <ENTER> to stop.");
            Console.ReadLine();
            helper.StopService();
            return 0;
        }
    }
}
