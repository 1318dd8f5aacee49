using System;
using System.Net;
using System.Xml;

namespace WiRNS.Replay
{
	/// <summary>
	/// A unit as it describes itself: its UPnP description (/Device_Descr.xml) and its IVS unit
	/// information (/ivs-IVSGetUnitInfo on its IVS port).
	/// </summary>
	public class ReplayDevice
	{
		public string friendlyName = "";
		public string serialNumber = "";
		public string modelNumber = "";
		public string ip;
		public string isn = "";
		public string port;
		public string ivsNickname = "";

		/// <summary>
		/// ip is "address" or "address:port" of the unit's web server; port is its IVS port,
		/// null or "" for that same web server's port.
		/// </summary>
		public ReplayDevice(string ip, string port)
		{
			this.ip = ip;
			string[] hostPort = ip.Split(':');
			this.port = (port != null && port != "") ? port : (hostPort.Length > 1) ? hostPort[1] : "80";
			XmlDocument description = new XmlDocument();
			description.LoadXml(HTTPClient.GetAsString("http://" + ip + "/Device_Descr.xml"));
			friendlyName = Text(description, "friendlyName");
			modelNumber = Text(description, "modelNumber");
			serialNumber = Text(description, "serialNumber");
			try
			{
				XmlDocument unitInfo = new XmlDocument();
				unitInfo.LoadXml(HTTPClient.GetAsString("http://" + hostPort[0] + ":" + this.port + "/ivs-IVSGetUnitInfo", 5000));
				isn = unitInfo.DocumentElement.GetAttribute("isn");
				ivsNickname = unitInfo.DocumentElement.GetAttribute("nickname");
			}
			catch (Exception e)
			{
				WiRNSMain.DebugLogger.Log("No IVS unit information from " + ip + ": " + e.Message);
			}
		}

		private static string Text(XmlDocument document, string element)
		{
			XmlNodeList nodes = document.GetElementsByTagName(element);
			return (nodes.Count > 0) ? nodes[0].InnerText.Trim() : "";
		}

		public int GetModelNumber()
		{
			return Convert.ToInt32(modelNumber);
		}

		/// <summary>
		/// An ISN for this server as a unit, made of its IP address and IVS port.
		/// </summary>
		public static string GetLocalISN(string nickname, string host, string port, string ip)
		{
			byte[] address = IPAddress.Parse(ip).GetAddressBytes();
			ushort ivsPort = Convert.ToUInt16(port);
			return WiRNSMain.DecodeISN(new byte[] { (byte)ivsPort, (byte)(ivsPort >> 8), address[3], address[2], address[1], address[0] });
		}
	}
}
