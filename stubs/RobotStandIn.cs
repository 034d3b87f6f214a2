// Stand-in for the robot, a device that is not here: plays one or more robots on 127.0.0.x
// addresses and answers the selector's UDP requests from its command line, printing each request
// it gets and each answer it sends.
//
// mono RobotStandIn.exe [options] address,host,name,serial[,sixth] ...
//   --checkauth STATE     CHECKAUTH answer: AUTHED (default), AUTHCANCEL or anything else
//   --requestauth ANSWER  REQUESTAUTH answer: AUTHOK (default) or anything else
//   --launch ANSWER       answer to the launcher command: ACK (default), VERSION, BUSY or SILENT
//   --version VERSION     version in the launch answer (default 4.0)
//   --appport PORT        after a launch ACK, send "REQ READY CTRP" from this port until answered
//                         (default 50080; 0: never)
//   --hold                hold port 50071 as another searching program would
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

class RobotStandIn
{
	const int RobotPort = 50070;
	const int SelectorPort = 50071;
	static string checkAuth = "AUTHED";
	static string requestAuth = "AUTHOK";
	static string launch = "ACK";
	static string version = "4.0";
	static int appPort = 50080;
	static List<KeyValuePair<UdpClient, string>> robots = new List<KeyValuePair<UdpClient, string>>();

	static void Main(string[] args)
	{
		UdpClient held = null;
		for (int i = 0; i < args.Length; i++)
		{
			switch (args[i])
			{
				case "--checkauth": checkAuth = args[++i]; break;
				case "--requestauth": requestAuth = args[++i]; break;
				case "--launch": launch = args[++i]; break;
				case "--version": version = args[++i]; break;
				case "--appport": appPort = int.Parse(args[++i]); break;
				case "--hold":
					// Not shared, as another program's search holds it (Mono shares ports by default).
					held = new UdpClient();
					held.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
					held.Client.Bind(new IPEndPoint(IPAddress.Any, SelectorPort));
					break;
				default:
					string[] fields = args[i].Split(new char[] { ',' }, 2);
					robots.Add(new KeyValuePair<UdpClient, string>(Bind(IPAddress.Parse(fields[0]), RobotPort), "ACK HOSTNAME2 " + fields[1].Replace(',', ' ')));
					break;
			}
		}
		foreach (KeyValuePair<UdpClient, string> robot in robots)
		{
			KeyValuePair<UdpClient, string> self = robot;
			new Thread(() => Serve(self.Key, self.Value)).Start();
		}
		// The discovery broadcast reaches this listener, and every robot answers it.
		UdpClient listener = Bind(IPAddress.Any, RobotPort);
		Console.WriteLine("ready" + (held != null ? ", holding port " + SelectorPort : ""));
		while (true)
		{
			IPEndPoint from = null;
			string request = Receive(listener, ref from);
			if (request == "REQ HOSTNAME2")
			{
				foreach (KeyValuePair<UdpClient, string> robot in robots)
				{
					Send(robot.Key, robot.Value, new IPEndPoint(from.Address, SelectorPort));
				}
			}
		}
	}

	static UdpClient Bind(IPAddress address, int port)
	{
		UdpClient client = new UdpClient();
		client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
		client.Client.Bind(new IPEndPoint(address, port));
		return client;
	}

	static string Receive(UdpClient client, ref IPEndPoint from)
	{
		string message = Encoding.UTF8.GetString(client.Receive(ref from));
		Console.WriteLine(client.Client.LocalEndPoint + " got \"" + message + "\" from " + from);
		return message;
	}

	static void Send(UdpClient client, string message, IPEndPoint to)
	{
		byte[] bytes = Encoding.UTF8.GetBytes(message);
		client.Send(bytes, bytes.Length, to);
		Console.WriteLine(client.Client.LocalEndPoint + " sent \"" + message + "\" to " + to);
	}

	static void Serve(UdpClient robot, string hostname)
	{
		while (true)
		{
			IPEndPoint from = null;
			string request = Receive(robot, ref from);
			IPEndPoint pc = new IPEndPoint(from.Address, SelectorPort);
			if (request == "REQ HOSTNAME2")
			{
				Send(robot, hostname, pc);
			}
			else if (request == "REQ CHECKAUTH")
			{
				Send(robot, "ACK CHECKAUTH " + checkAuth, pc);
			}
			else if (request.StartsWith("REQ REQUESTAUTH "))
			{
				Send(robot, "ACK REQUESTAUTH " + requestAuth, pc);
			}
			else if (request == "REQ CANCELAUTH")
			{
				Send(robot, "ACK CANCELAUTH", pc);
			}
			else if (launch == "ACK")
			{
				Send(robot, "ACK LAUNCH CTRP " + version, pc);
				if (appPort != 0)
				{
					IPAddress address = ((IPEndPoint)robot.Client.LocalEndPoint).Address;
					new Thread(() => Ready(address, pc)).Start();
				}
			}
			else if (launch != "SILENT")
			{
				Send(robot, "NAK LAUNCH CTRP " + version + " " + launch, pc);
			}
		}
	}

	// The started application asks the PC again and again until it answers on the application port.
	static void Ready(IPAddress address, IPEndPoint pc)
	{
		using (UdpClient application = Bind(address, appPort))
		{
			application.Client.ReceiveTimeout = 500;
			for (int i = 0; i < 120; i++)
			{
				Send(application, "REQ READY CTRP", pc);
				try
				{
					IPEndPoint from = null;
					if (Receive(application, ref from) == "ACK READY CTRP")
					{
						return;
					}
				}
				catch (SocketException)
				{
					// No answer yet.
				}
			}
		}
	}
}
