using System;

namespace WiRNS
{
	/// <summary>
	/// Where calls meant for an outside host go instead when a plugin serves them.
	/// </summary>
	public class DNSProxy
	{
		/// <summary>
		/// The host that stands in for host for the named plugin's service: the backup unit
		/// directory (configuration rddns_rns).
		/// </summary>
		public static string getPluginHost(string host, string pluginName)
		{
			return WiRNSMain.config.rddns_rns;
		}
	}
}
