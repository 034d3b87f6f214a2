using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Processes
{
	/// <summary>
	/// A process that holds a socket on a local port.
	/// </summary>
	public class ProcessPort
	{
		public int Id;
	}

	/// <summary>
	/// Finds the processes holding a UDP socket on a local port, from the socket tables in
	/// /proc/net and the open descriptors in /proc/&lt;pid&gt;/fd.
	/// </summary>
	public static class ProcessPortHelper
	{
		[DllImport("libc", SetLastError = true)]
		private static extern int readlink(string path, byte[] buf, int bufsiz);

		public static List<ProcessPort> GetCurrentProcessPort(int port)
		{
			// Table lines: "sl local_address rem_address st ... inode", the address as hex
			// "ADDR:PORT" and the socket's inode in the tenth field.
			HashSet<string> sockets = new HashSet<string>();
			foreach (string table in new string[] { "/proc/net/udp", "/proc/net/udp6" })
			{
				if (!File.Exists(table))
				{
					continue;
				}
				foreach (string line in File.ReadAllLines(table).Skip(1))
				{
					string[] fields = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
					if (Convert.ToInt32(fields[1].Split(':')[1], 16) == port)
					{
						sockets.Add("socket:[" + fields[9] + "]");
					}
				}
			}

			List<ProcessPort> owners = new List<ProcessPort>();
			if (sockets.Count == 0)
			{
				return owners;
			}
			byte[] target = new byte[256];
			foreach (string dir in Directory.GetDirectories("/proc"))
			{
				int pid;
				if (!int.TryParse(Path.GetFileName(dir), out pid))
				{
					continue;
				}
				try
				{
					foreach (string fd in Directory.GetFiles(dir + "/fd"))
					{
						int length = readlink(fd, target, target.Length);
						if (length > 0 && sockets.Contains(Encoding.ASCII.GetString(target, 0, length)))
						{
							owners.Add(new ProcessPort { Id = pid });
							break;
						}
					}
				}
				catch (Exception)
				{
					// The process ended or its descriptors are not readable.
				}
			}
			return owners;
		}
	}
}
