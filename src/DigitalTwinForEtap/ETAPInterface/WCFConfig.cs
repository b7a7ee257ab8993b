using System;
using System.IO;
using System.Xml.Serialization;

namespace ETAPInterface {
    /// <summary>
    /// WCF settings of an ETAP service, read from its &lt;name&gt;.WCFConfig.xml file.
    /// </summary>
    public class WCFConfig {
        public WCFServerConfig Server { get; set; }
    }

    /// <summary>
    /// Server side of the WCF settings; a timeout or size of 0 keeps the binding's default.
    /// </summary>
    public class WCFServerConfig {
        public bool Enable { get; set; }
        public int Port { get; set; }
        public int OpenTimeoutMs { get; set; }
        public int CloseTimeoutMs { get; set; }
        public int SendTimeoutMs { get; set; }
        public int ReceiveTimeoutMs { get; set; }
        public long BufferSizeInBytes { get; set; }
    }

    public static class EtapWCFConfigXml {
        /// <summary>
        /// Reads &lt;folder&gt;/&lt;name&gt;.WCFConfig.xml; a null folder means the program's own directory.
        /// </summary>
        public static WCFConfig ReadConfig(string name, string folder) {
            var path = Path.Combine(folder ?? AppDomain.CurrentDomain.BaseDirectory, name + ".WCFConfig.xml");
            using (var stream = File.OpenRead(path)) {
                return (WCFConfig) new XmlSerializer(typeof(WCFConfig)).Deserialize(stream);
            }
        }
    }
}
