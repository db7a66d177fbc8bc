using System.Collections.Generic;
using System.Runtime.Serialization;

namespace EvriVex
{
    /// <summary>
    /// The _EvriVex.json that VhdDiskCreateThread writes next to the VHDs and SetSetting reads at
    /// start: the host name and the static IPv4 settings of each adapter, by MAC.
    /// </summary>
    [DataContract]
    public class Setting
    {
        [DataMember]
        public string hostName;

        [DataMember]
        public List<Network> networks;

        [DataContract]
        public class Network
        {
            /// <summary>
            /// Claimed by an adapter while SetSetting assigns the entries; not saved.
            /// </summary>
            public bool isUsed;

            /// <summary>
            /// Dash form, e.g. 00-11-22-33-44-55.
            /// </summary>
            [DataMember]
            public string mac;

            [DataMember]
            public string addressIp;

            [DataMember]
            public string netmaskIp;

            [DataMember]
            public string gatewayIp;

            [DataMember]
            public List<string> dnsIps;
        }
    }
}
