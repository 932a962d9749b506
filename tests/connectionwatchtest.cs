/*
 * Runs the built connectionwatch program against stub realm servers, each in its own dotnet
 * process, and checks what it prints. A test picks free loopback rnames with freeRname, starts a
 * server with serve and then starts connectionwatch with the rname. It then polls the watcher's
 * collected standard output with waitFor. Lines typed into a server's standard input are sent to
 * its connected clients as realm changes. The using blocks dispose in reverse order, so the
 * watcher's process tree is killed before the servers'.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace com.lanritro.nirvana.nAdminAPI.apps.tests
{
	// Runs the built programs as a user does, each in its own process.
	public class connectionwatchtest
	{
		private class program : IDisposable
		{
			private Process process;
			private StringBuilder output = new StringBuilder();
			public program(String dll, String args)
			{
				ProcessStartInfo info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, dll) + " " + args);
				info.RedirectStandardInput = true;
				info.RedirectStandardOutput = true;
				process = Process.Start(info);
				process.OutputDataReceived += (sender, line) => { lock (output) output.AppendLine(line.Data); };
				process.BeginOutputReadLine();
			}
			private String seen()
			{
				lock (output) return output.ToString();
			}
			public String waitFor(String text)
			{
				// Polls every 100 ms for at most 300 rounds, about 30 seconds, then asserts so
				// that missing text fails the test showing the whole output; the return value is
				// all output so far, not just the part after the match.
				for (int i = 0; i < 300 && !seen().Contains(text); i++)
				{
					Thread.Sleep(100);
				}
				Assert.Contains(text, seen());
				return seen();
			}
			public bool ended()
			{
				return process.WaitForExit(30000);
			}
			public void type(String line)
			{
				process.StandardInput.WriteLine(line);
			}
			public void Dispose()
			{
				process.Kill(true);
			}
		}

		private static String freeRname()
		{
			// Port 0 lets the system choose a free port, which is released again so that the stub
			// server can bind it.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return "nsp://localhost:" + port;
		}

		private static program serve(String rname, String realm)
		{
			String file = Path.GetTempFileName();
			File.WriteAllText(file, realm);
			// The port and the realm file match the server's args[0] and args[1].
			program server = new program("stubs.dll", new Uri(rname).Port + " " + file);
			server.waitFor("Realm server on " + rname);
			return server;
		}

		[Fact]
		public void usage()
		{
			using (program watch = new program("connectionwatch.dll", "-?"))
			{
				// With -? the program must exit by itself within 30 seconds, print the usage and
				// not connect.
				Assert.True(watch.ended());
				Assert.DoesNotContain("Connecting", watch.waitFor("<rname> - the rname of the server to connect to"));
			}
		}

		[Fact]
		public void masterWithQuorum()
		{
			String rname = freeRname();
			using (program server = serve(rname, "realm r1\ncluster true " + rname + "\n"))
			using (program watch = new program("connectionwatch.dll", rname))
			{
				Assert.Contains("Cluster is OK - has quorum: True", watch.waitFor("Found master realm r1 Connected True"));
			}
		}

		[Fact]
		public void noQuorum()
		{
			String rname = freeRname();
			using (program server = serve(rname, "realm r2\ncluster false " + rname + "\n"))
			using (program watch = new program("connectionwatch.dll", rname))
			{
				watch.waitFor("Master realm not found using r2");
			}
		}

		[Fact]
		public void connectionWatch()
		{
			String rname = freeRname(), master = freeRname();
			// Realm a names a master on a second port, so the watcher must reach server b; the
			// line "+ /orders 2 bob@host;sue@host durable" splits into id 2, subjects bob@host and
			// sue@host, and named subscriber durable, so Subject[1] is sue@host.
			using (program server = serve(rname, "realm a\ncluster true " + master + "\nchannel /orders\n+ / 1 ann@host\n+ /orders 2 bob@host;sue@host durable\n"))
			using (program masterServer = serve(master, "realm b\ncluster true " + master + "\n"))
			using (program watch = new program("connectionwatch.dll", rname))
			{
				watch.waitFor("User [ann@host] Realm: New Connection : : New Connection : 1 Subject:ann@host");
				watch.waitFor("Chan: /orders with name [durable]: New Connection :2");
				watch.waitFor("Subject[1] sue@host");
				Thread.Sleep(6000);
				// The server drops the kept "+ / 1 ann@host" line and broadcasts this one, which
				// reaches the client's del path because its first word is "-".
				server.type("- / 1 ann@host");
				watch.waitFor("User [ann@host] Realm: Del Connection : : Del Connection : 1");
				server.type("channel /news/today");
				server.type("+ /news/today 7 joe@host live");
				// Splitting on the text into exactly 2 pieces proves the deletion was printed
				// once.
				Assert.Equal(2, watch.waitFor("User [joe@host] Chan: /news/today with name [live]: New Connection : 7 Subject:joe@host").Split("Del Connection : 1").Length);
			}
		}

		[Fact]
		public void nothingListening()
		{
			using (program watch = new program("connectionwatch.dll", freeRname()))
			{
				// With no listener the client's TCP connect fails, and the program must report an
				// exception.
				watch.waitFor("Exception ");
			}
		}
	}
}
