using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WiRNS.Replay
{
	/// <summary>
	/// Finds the units on the network by UPnP (SSDP): a search for their device type, sent from
	/// this server's address (config.wirnsip) to the SSDP group, answered by each unit with the
	/// place of its description.
	/// </summary>
	public class ReplayUPnP
	{
		private const string DeviceType = "urn:replaytv-com:device:ReplayDevice:1";

		/// <summary>
		/// The units that answer within three seconds, keyed by "address[:port]".
		/// </summary>
		public static SortedList DiscoverRTVs()
		{
			SortedList found = new SortedList();
			IPAddress local = (WiRNSMain.config.wirnsip.Length > 0) ? IPAddress.Parse(WiRNSMain.config.wirnsip) : IPAddress.Any;
			UdpClient udp = new UdpClient(new IPEndPoint(local, 0));
			try
			{
				udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, local.GetAddressBytes());
				byte[] search = Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: " + DeviceType + "\r\n\r\n");
				udp.Send(search, search.Length, new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900));
				DateTime end = DateTime.Now.AddSeconds(3);
				while (DateTime.Now < end && udp.Client.Poll(Math.Max(1, (int)(end - DateTime.Now).TotalMilliseconds) * 1000, SelectMode.SelectRead))
				{
					IPEndPoint sender = null;
					string reply = Encoding.ASCII.GetString(udp.Receive(ref sender));
					foreach (string line in reply.Split(new string[] { "\r\n" }, StringSplitOptions.None))
					{
						if (!line.ToUpper().StartsWith("LOCATION:"))
							continue;
						Uri location = new Uri(line.Substring(9).Trim());
						string unit = location.IsDefaultPort ? location.Host : location.Host + ":" + location.Port;
						if (!found.ContainsKey(unit))
						{
							try
							{
								found.Add(unit, new ReplayDevice(unit, null));
							}
							catch (Exception e)
							{
								WiRNSMain.DebugLogger.Log("DiscoverRTVs: no description from " + unit + ": " + e.Message);
							}
						}
					}
				}
			}
			finally
			{
				udp.Close();
			}
			return found;
		}
	}
}
