using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace QuaviBex
{
	public static class LANTools
	{


		/// <summary>
		/// True only for an existing file's folder or an existing directory on a network drive; a
		/// bad path gives false.
		/// </summary>
		internal static bool IsNetworked(string path)
		{
			if (path == null) return false;

			DirectoryInfo dir = null;
			try
			{
				// Treat path as a file first; if that fails, it is tried as a directory below.
				FileInfo info = new FileInfo(path);
				dir = info.Directory;
			}
			catch (Exception)
			{

			}
			try
			{
				if (dir == null)
				{
					dir = new DirectoryInfo(path);
				}
				if (!dir.Exists) return false;
			}
			catch (Exception)
			{
				return false;
			}

			if (Tools.IsOSWindows())
			{
				try
				{
					//Most of the time this works properly
					DriveType type = new DriveInfo(dir.Root.FullName).DriveType;
					return type.ToString().Equals(nameof(DriveType.Network));
				}
				catch (Exception)
				{
					// When the drive type can't be read, a UNC path ("\\server\...") still counts
					// as networked.
					if (dir.FullName.StartsWith(@"\\")) return true;
					return false;
				}
			}
			else
			{
				foreach (DriveInfo di in DriveInfo.GetDrives())
				{
					// Drives are checked in listed order and the first prefix match decides; names
					// shorter than 3 characters, such as "/", are skipped.
					if (di.Name.Length >= 3 && dir.FullName.StartsWith(di.Name, StringComparison.OrdinalIgnoreCase))
					{
						return di.DriveType.ToString().Equals(nameof(DriveType.Network));
					}
				}
				return false;
			}
		}

		public static string GetLocalIPv4()
		{
			string[] ips = GetLocalIPv4Addresses();
			// Null when the host has no IPv4 address; otherwise the first one as resolved by DNS.
			if (ips.Length == 0) return null;
			return ips[0];
		}

		public static string[] GetLocalIPv4Addresses()
		{
			// An empty host name resolves the local machine's own addresses.
			IPAddress[] addresses = Array.FindAll(Dns.GetHostEntry(string.Empty).AddressList, address => address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
			string[] ret = new string[addresses.Length];
			for (int i =0; i < addresses.Length; i++)
			{
				ret[i] = addresses[i].MapToIPv4().ToString();
			}
			return ret;
		}

		public static void ShowNetworkInterfaces()
		{

			NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
			if (adapters == null || adapters.Length < 1)
			{
				Console.WriteLine("  No network interfaces found.");
				return;
			}

			Console.WriteLine("  Number of interfaces .................... : {0}", adapters.Length);

			foreach (NetworkInterface adapter in adapters)
			{

				string mac = GetMacAddress(adapter);

				Console.WriteLine(string.Format("{0} Name: {1} Type: {2} MAC:{3}", adapter.Description, adapter.Name, adapter.NetworkInterfaceType, mac));
			}
		}
		public static string[] GetAllMacAddresses()
		{
			NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
			if (adapters == null || adapters.Length < 1)
			{
				return new string[] { };
			}

			List<string> ret = new List<string>();

			foreach (NetworkInterface adapter in adapters)
			{

				string mac = GetMacAddress(adapter);
				// Adapters with no physical address, such as loopback, give an empty string and
				// are left out.
				if (!string.IsNullOrWhiteSpace(mac))
				{
					ret.Add(mac);
				}
			}
			return ret.ToArray();
		}
		/// <summary>
		/// Bytes as two hex digits each with no separators, e.g. 00-1A-2B becomes "001A2B"; the
		/// dash goes to the console only.
		/// </summary>
		public static string GetMacAddress(NetworkInterface adapter)
		{
			byte[] bytes = adapter.GetPhysicalAddress().GetAddressBytes();
			string mac = string.Empty;

			for (int i = 0; i < bytes.Length; i++)
			{
				mac += bytes[i].ToString("X2");
				if (i != bytes.Length - 1)
				{
					Console.Write("-");
				}
			}
			return mac;
		}
		public static string SendTcpMessage(string ip, int port, string message)
		{
			return SendTcpMessage(ip, port, message, 5000); //Default 5 second timeout
		}
		public static string SendTcpMessage(string ip, int port, string message, int timeout)
		{
			// The connection is opened here, before the timeouts are set, so connecting is not
			// bound by timeout.
			using TcpClient client = new TcpClient(ip, port);
			NetworkStream stream = client.GetStream();
			client.SendTimeout = timeout;
			client.ReceiveTimeout = timeout;

			// Translate the passed message into ASCII and store it as a Byte array.
			Byte[] data = System.Text.Encoding.ASCII.GetBytes(message);

			Console.WriteLine("Sending : " + message);
			// Send the message to the connected TcpServer. 
			stream.Write(data, 0, data.Length);

			// Receive the TcpServer.response.
			// Buffer to store the response bytes.
			data = new Byte[client.ReceiveBufferSize];

			// String to store the response ASCII representation.
			String responseData = "";

			// Read the first batch of the TcpServer response bytes.
			int bytes = stream.Read(data, 0, client.ReceiveBufferSize);

			responseData = System.Text.Encoding.ASCII.GetString(data, 0, bytes);

			Console.WriteLine("Received : " + responseData);

			// Close everything.
			client.Close();

			return responseData;
		}
	}

	/// <summary>
	/// Result of an operation; reason is null when built with only a flag.
	/// </summary>
	public class Result
	{
		public string[] data;
		public object other;
		public bool result;
		public int num = -1;
		public string reason = "";

		public Result(bool result)
		{
			this.result = result;
			this.reason = null;
		}

		public Result(bool result, string reason)
		{
			this.result = result;
			this.reason = reason;
		}

		public Result(bool result, string reason, string[] data)
		{
			this.result = result;
			this.reason = reason;
			this.data = data;
		}
	}

	public class LongFileInfo
	{
		/// <summary>
		/// Prefix that lets Windows accept paths past the normal length limit.
		/// </summary>
		public const string LONG_PREFIX = @"\\?\";
		public bool isLong { get; private set; }
		public FileInfo info { get; private set; }
		/// <summary>
		/// FullName is given back without the prefix, so it matches the path the caller passed in.
		/// </summary>
		public string FullName { get { if (info == null) return null; if (isLong) return info.FullName.Substring(LONG_PREFIX.Length); return info.FullName; } }
		public long Length { get { return info.Length; } }
		public bool Exists { get { return info.Exists; } }
		public string Extension { get { return info.Extension; } }
		public string Name { get { return info.Name; } }
		public string DirectoryName { get { return info.DirectoryName; } }
		public DirectoryInfo Directory { get { return info.Directory; } }
		public LongFileInfo(string path)
		{
			if (path == null) return;
			// Paths over 248 characters get the prefix.
			isLong = path.Length > 248;
			if (isLong) path = LONG_PREFIX + path;
			info = new FileInfo(path);
		}
	}
}
