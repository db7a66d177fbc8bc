// Stand-in for the NetFwTypeLib interop types of the Windows Firewall type library (FirewallAPI.dll,
// typelib {58FBCF7C-E7A9-467C-80B3-FC65E8FCCA08}), which cannot be referenced here. Only the members
// the sources call; the values are those of the type library. wFirewall reaches the firewall's COM
// objects by late binding, so no interface declarations are needed.
namespace NetFwTypeLib {
	public enum NET_FW_IP_PROTOCOL_ {
		NET_FW_IP_PROTOCOL_TCP = 6,
	}
}
