using System;
using NetFwTypeLib;

namespace wLibrary {
	/// <summary>
	/// Windows Firewall through its COM objects (HNetCfg.FwPolicy2, HNetCfg.FWRule), bound late so
	/// no interop assembly is needed. Failures, such as no firewall service or no rights, are quiet.
	/// </summary>
	public static class wFirewall {
		private const int NET_FW_RULE_DIR_IN = 1;
		private const int NET_FW_ACTION_ALLOW = 1;
		private const int NET_FW_PROFILE2_ALL = 0x7fffffff;

		/// <summary>
		/// Makes one inbound allow rule named ruleName for the ports; an existing rule of that name is
		/// kept when it already covers the same protocol and ports, otherwise replaced.
		/// </summary>
		public static void addLocalPorts(string ruleName, NET_FW_IP_PROTOCOL_ protocol, int[] ports) {
			try {
				var policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2", false);
				var ruleType = Type.GetTypeFromProgID("HNetCfg.FWRule", false);
				if (policyType == null || ruleType == null) {
					return;
				}

				dynamic policy = Activator.CreateInstance(policyType);
				var localPorts = string.Join(",", ports);

				try {
					dynamic oldRule = policy.Rules.Item(ruleName);
					if ((int)oldRule.Protocol == (int)protocol && (string)oldRule.LocalPorts == localPorts && (bool)oldRule.Enabled) {
						return;
					}
					policy.Rules.Remove(ruleName);
				} catch {
				}

				dynamic rule = Activator.CreateInstance(ruleType);
				rule.Name = ruleName;
				rule.Protocol = (int)protocol;
				rule.LocalPorts = localPorts;
				rule.Direction = NET_FW_RULE_DIR_IN;
				rule.Action = NET_FW_ACTION_ALLOW;
				rule.Profiles = NET_FW_PROFILE2_ALL;
				rule.Enabled = true;

				policy.Rules.Add(rule);
			} catch {
			}
		}
	}
}
