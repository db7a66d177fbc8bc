/*
 * Loads a Setting from the first _EvriVex.json found on drive letters A to Z and keeps it in a
 * static field, then configures IPv4 network adapters from it. Once loaded, set() calls setNetwork
 * while isSetNetwork is false and ObvaZa.Common.isTimedout("SetNetwork", 500) returns true.
 * setNetwork logs the adapters when their summary changes and stops early if an adapter already
 * has a usable address and gateway. Otherwise it applies the host name and pairs
 * Win32_NetworkAdapterConfiguration objects with Setting.Network entries. Entries are matched by
 * MAC first, and leftover entries go to unmatched adapters in list order. The per-adapter overload
 * then calls three WMI methods, each in its own try block, so a failure in one does not skip the
 * rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using wLibrary;

namespace EvriVex
{
    public class SetSetting
    {
        /// <summary>
        /// Stays non-null once the first call has finished, so the drive scan runs only once.
        /// </summary>
        private static Setting setting = null;
        /// <summary>
        /// Becomes true only on the two early returns in setNetwork. After a configuration pass it
        /// stays false, so later timed-out calls run the pass again.
        /// </summary>
        private static bool isSetNetwork = false;
        /// <summary>
        /// The last logged adapter summary; an identical summary is not logged again.
        /// </summary>
        private static string lastNetworkInterfacesStr = null;

        public static void set()
        {
            if (setting == null)
            {
                // Drives are scanned A to Z and the first readable _EvriVex.json wins; if none
                // loads, an empty Setting is used so the scan is never repeated.
                for (char j = 'A'; j <= 'Z'; j++)
                {
                    try
                    {
                        string path = string.Format(@"{0}:\_EvriVex.json", j);
                        if (!new wFileInfo(path).exists) continue;
                        // If deserialization throws, the loop moves on to the next drive letter.
                        wJson.deserializeJsonFromFile(out setting, path); break;
                    }
                    catch { }
                }
                if (setting == null) setting = new Setting();
            }

            if (!isSetNetwork && ObvaZa.Common.isTimedout("SetNetwork", 500))
            {
                setNetwork(setting);
            }
        }

        private static void setNetwork(Setting setting)
        {
            // Keeps only adapters whose physical address is exactly 6 bytes long.
            wNetworkInterfaceEntry[] networkInterfaceEntries = wNetworkInterface.get(false, AddressFamily.InterNetwork, false).Where(j => j.physicalAddress?.GetAddressBytes()?.Length == 6).ToArray();

            StringBuilder networkInterfacesStrBuilder = new StringBuilder();
            networkInterfacesStrBuilder.Append("Network interfaces...");
            foreach (wNetworkInterfaceEntry networkInterfaceEntry in networkInterfaceEntries)
            {
                networkInterfacesStrBuilder.AppendLine();
                networkInterfacesStrBuilder.Append(networkInterfaceEntry.ToString());
                foreach (UnicastIPAddressInformation unicastIpAddressInfo in networkInterfaceEntry.unicastIps)
                {
                    if (unicastIpAddressInfo.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        networkInterfacesStrBuilder.Append(string.Format(" ({0}/{1})", unicastIpAddressInfo.Address, unicastIpAddressInfo.PrefixLength));
                    }
                }
            }
            string networkInterfacesStr = networkInterfacesStrBuilder.ToString();
            if (networkInterfacesStr != lastNetworkInterfacesStr)
            {
                lastNetworkInterfacesStr = networkInterfacesStr;
                wLogger.log(networkInterfacesStr);
            }

            if (networkInterfaceEntries.Any(i => i.networkInterface.OperationalStatus == OperationalStatus.Up &&
                i.unicastIps.Any(j => (wCommon.ipAddressToIpUInt(j.Address) & 0xFFFF0000) != 0xA9FE0000) // 169.254로 시작하는 자동 주소가 아닌 것(기존 설정이거나 수동)을 찾음
                && i.gatewayIps.Count > 0))
            {
                // 설정 생략
                isSetNetwork = true; // 이미 정상이면 재시도 없음
                return;
            }

            // The host name is applied on every pass that gets this far, even when the networks
            // list is empty.
            App.setHostName(setting.hostName);

            if (setting.networks == null || setting.networks.Count == 0)
            {
                // 설정 생략
                isSetNetwork = true; // 설정을 사용하는 경우에만 재시도
                return;
            }

            try
            {
                foreach (Setting.Network network in setting.networks)
                {
                    // Every entry is freed at the start of a pass, so each pass matches from
                    // scratch.
                    network.isUsed = false;
                }
                using (ManagementObjectSearcher objSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration"))
                {
                    List<Tuple<ManagementObject, wNetworkInterfaceEntry>> unmatchedAdapters = new List<Tuple<ManagementObject, wNetworkInterfaceEntry>>();
                    foreach (ManagementObject obj in objSearcher.Get())
                    {
                        try
                        {
                            uint? interfaceIndex = obj.GetPropertyValue("InterfaceIndex") as uint?;

                            // WMI objects whose InterfaceIndex does not match a filtered adapter
                            // are skipped.
                            wNetworkInterfaceEntry networkInterfaceEntry = networkInterfaceEntries.FirstOrDefault(i => i.networkInterfaceIndex == interfaceIndex);
                            if (networkInterfaceEntry == null) continue;

                            string macAddress = obj.GetPropertyValue("MACAddress") as string;
                            if (macAddress?.Length != 17) continue;
                            // Requires the 17-character form. Colons become hyphens so the MAC
                            // compares case-insensitively with Setting.Network.mac, for example
                            // 00:1A:2B:3C:4D:5E becomes 00-1A-2B-3C-4D-5E.
                            macAddress = macAddress.Replace(':', '-');

                            // Only unused entries qualify, so two list entries with the same MAC
                            // go to two different adapters.
                            Setting.Network network = setting.networks.Find(i => !i.isUsed && (i.mac?.Equals(macAddress, StringComparison.OrdinalIgnoreCase) == true));
                            if (network == null)
                            {
                                unmatchedAdapters.Add(Tuple.Create(obj, networkInterfaceEntry));
                                continue;
                            }

                            // Marked used before the Up check, so an adapter that is down still
                            // takes its matching entry without being configured.
                            network.isUsed = true;
                            if (networkInterfaceEntry.networkInterface.OperationalStatus != OperationalStatus.Up) continue;

                            wLogger.log(string.Format("Network configuration is found for {0}.{1}{2}", networkInterfaceEntry, Environment.NewLine, wJson.serializeJsonToString(network, true)));
                            setNetwork(obj, network);
                        }
                        catch { }
                    }

                    // Runs after every MAC match has claimed its entry, so each unmatched adapter,
                    // in WMI enumeration order, gets the first entry still unused.
                    foreach (Tuple<ManagementObject, wNetworkInterfaceEntry> unmatchedAdapter in unmatchedAdapters)
                    {
                        ManagementObject obj = unmatchedAdapter.Item1;
                        wNetworkInterfaceEntry networkInterfaceEntry = unmatchedAdapter.Item2;

                        try
                        {
                            Setting.Network network = setting.networks.FirstOrDefault(i => !i.isUsed);

                            // The log is written before the null check, so it appears even when no
                            // entry is left.
                            wLogger.log(string.Format("Network configuration is not found for {0}.{1}{2}", networkInterfaceEntry, Environment.NewLine, wJson.serializeJsonToString(network, true)));

                            if (network == null) continue;

                            network.isUsed = true;
                            // As in the first pass, an adapter that is down still takes the entry.
                            if (networkInterfaceEntry.networkInterface.OperationalStatus != OperationalStatus.Up) continue;

                            setNetwork(obj, network);
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "Failed to set network configuration.");
            }
        }

        /// <summary>
        /// Applies one entry to one WMI adapter. The static address needs both an address and a
        /// mask, the gateway is set with cost metric 1, and DNS servers are passed in list order.
        /// Return codes are only logged.
        /// </summary>
        private static void setNetwork(ManagementObject obj, Setting.Network network)
        {
            try
            {
                if (!string.IsNullOrEmpty(network.addressIp) && !string.IsNullOrEmpty(network.netmaskIp))
                {
                    ManagementBaseObject mboIp = obj.GetMethodParameters("EnableStatic");
                    mboIp["IPAddress"] = new string[] { network.addressIp };
                    mboIp["SubnetMask"] = new string[] { network.netmaskIp };

                    ManagementBaseObject retIpObj = obj.InvokeMethod("EnableStatic", mboIp, null);
                    uint? retIp = retIpObj?.Properties["ReturnValue"].Value as uint?; // 0x0 = 성공, 0x1 = 성공, 재부팅 필요, 0x1388(5000) = DHCP를 사용 중인 것으로 판단, 0x155F(5471) = 액세스 거부됨(관리자 권한이 필요함)

                    wLogger.log(string.Format("Network configuration EnableStatic() result: {0}", retIp));
                }
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "Failed to set network configuration EnableStatic().");
            }

            try
            {
                if (!string.IsNullOrEmpty(network.gatewayIp))
                {
                    ManagementBaseObject mboGateway = obj.GetMethodParameters("SetGateways");
                    mboGateway["DefaultIPGateway"] = new string[] { network.gatewayIp };
                    mboGateway["GatewayCostMetric"] = new int[] { 1 };

                    ManagementBaseObject retGatewayObj = obj.InvokeMethod("SetGateways", mboGateway, null);
                    uint? retGateway = retGatewayObj?.Properties["ReturnValue"].Value as uint?; // 0x0 = 성공, 0x1 = 성공, 재부팅 필요, 0x1389(5001) = 인터페이스 주소가 네트워크와 일치히지 않음, 0x155F(5471) = 액세스 거부됨(관리자 권한이 필요함)

                    wLogger.log(string.Format("Network configuration SetGateways() result: {0}", retGateway));
                }
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "Failed to set network configuration SetGateways().");
            }

            try
            {
                if (network.dnsIps?.Count > 0)
                {
                    ManagementBaseObject mboDns = obj.GetMethodParameters("SetDNSServerSearchOrder");
                    mboDns["DNSServerSearchOrder"] = network.dnsIps.ToArray();

                    ManagementBaseObject retDnsObj = obj.InvokeMethod("SetDNSServerSearchOrder", mboDns, null);
                    uint? retDns = retDnsObj?.Properties["ReturnValue"].Value as uint?; // 0x0 = 성공, 0x1 = 성공, 재부팅 필요, 0x1389(5001) = 인터페이스 주소가 네트워크와 일치히지 않음, 0x155F(5471) = 액세스 거부됨(관리자 권한이 필요함)

                    wLogger.log(string.Format("Network configuration SetDNSServerSearchOrder() result: {0}", retDns));
                }
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "Failed to set network configuration SetDNSServerSearchOrder().");
            }
        }
    }
}
