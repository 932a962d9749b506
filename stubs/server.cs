// Stand-in for the realm server, which cannot be had: serves a realm kept as lines (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace com.lanritro.nirvana.stubs
{
	public class server
	{
		private static List<String> kept;
		private static List<StreamWriter> clients = new List<StreamWriter>();

		private static void Main(String[] args)
		{
			kept = new List<String>(File.ReadAllLines(args[1]));
			TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
			listener.Start();
			Console.WriteLine("Realm server on nsp://localhost:" + args[0]);
			new Thread(readInput) { IsBackground = true }.Start();
			while (true)
			{
				StreamWriter client = new StreamWriter(listener.AcceptTcpClient().GetStream());
				lock (kept)
				{
					clients.Add(client);
					send(client, kept.Append("."));
				}
			}
		}
		private static void readInput()
		{
			String line;
			while ((line = Console.ReadLine()) != null)
			{
				String[] words = line.Split(' ');
				lock (kept)
				{
					if (words[0] == "-")
					{
						kept.RemoveAll(k => k.StartsWith("+ " + words[1] + " " + words[2] + " "));
					}
					else
					{
						kept.Add(line);
					}
					foreach (StreamWriter client in clients.ToArray())
					{
						send(client, new String[] { line });
					}
				}
			}
		}
		private static void send(StreamWriter client, IEnumerable<String> lines)
		{
			try
			{
				foreach (String line in lines)
				{
					client.WriteLine(line);
				}
				client.Flush();
			}
			catch (IOException)
			{
				clients.Remove(client);
			}
		}
	}
}
