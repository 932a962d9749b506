/*
 * Connects to the realm named on the command line and runs up to 1000 passes: each one builds a
 * realm node, attaches listeners across its namespace, looks up the cluster master, closes that
 * master's cluster, then closes the realm. Registration walks the node tree recursively. Each leaf
 * gets an nChannelWatch, containers and nested realms are descended into, and each realm also gets
 * an nRealmWatch and this object as an observer. Both listener types report through newConnection
 * and delConnection, which print timestamped lines with the connection's subjects and id.
 */
using System;
using com.lanritro.nirvana.client;
using com.lanritro.nirvana.nAdminAPI;

namespace com.lanritro.nirvana.nAdminAPI.apps {
	public class connectionwatch : IObserver
	{
		private String realmUrl;
		public connectionwatch(String[] args)
		{
			try
			{
				processArgs(args);
				Console.WriteLine("Connecting to "+realmUrl);
				nSessionAttributes attributes = new nSessionAttributes(realmUrl);
				// Each pass catches its own exceptions and sleeps 5 seconds, so a failed connect
				// or lookup does not end the loop. A pass waits up to 5 seconds for the namespace
				// and then sleeps another 5.
				for(int i=0;i<1000;i++)
				{
					try
					{

						nRealmNode realm = new nRealmNode(attributes);
						realm.waitForEntireNameSpace(5000);
						// Listeners must be attached before getMaster, because getMaster can block
						// for a long time waiting on the cluster.
						register(realm);
						nRealmNode masterRealm = getMaster(realm);
						if (masterRealm !=null)
						{
							Console.WriteLine("Found master realm " + masterRealm.Name
								+ " Connected " + masterRealm.isConnected());
							masterRealm.getCluster().close();
							System.Threading.Thread.Sleep(5000);
						}
						else
						{
							Console.WriteLine("Master realm not found using " + realm.Name);
							System.Threading.Thread.Sleep(5000);
						}
						realm.close();

					}
					catch(Exception e)
					{
						Console.WriteLine("Exception " + e.Message);
						Console.WriteLine(e.StackTrace);
						System.Threading.Thread.Sleep(5000);
					}
				}
				
				Console.WriteLine("Press any key to quit !");
				try
				{
					Console.ReadLine();
				}
				catch(Exception)
				{

				}
				
			}
			catch(Exception e)
			{
				Console.WriteLine(e.StackTrace);
			}
		}

		/// <summary>
		/// Polls getCluster once a second with no limit, so this blocks until the realm reports a
		/// cluster. It returns the master only when the cluster has quorum. It returns null when
		/// there is no quorum or when getMaster(5000) throws.
		/// </summary>
		public nRealmNode getMaster(nRealmNode initialRealm)
		{
			nClusterNode clusterNode = initialRealm.getCluster();
			while (clusterNode == null)
			{
				System.Threading.Thread.Sleep(1000);
				clusterNode = initialRealm.getCluster();
			}
			Console.WriteLine("Cluster is " + ((clusterNode != null) ? ("OK - has quorum: "+ clusterNode.hasquorum()) : "NULL"));
			if (clusterNode != null && clusterNode.hasquorum())
			{
				try
				{
					return clusterNode.getMaster(5000);
				}
				catch (Exception)
				{
				}
			}
			else
			{
				return null;
			}
			return null;
		}

		private static void Main(String[] args)
		{
			new connectionwatch(args);
		}
		/// <summary>
		/// With no arguments it prints usage and exits with code 1, and a lone "-?" exits with code
		/// 0. Otherwise the first argument becomes the realm URL and any extra arguments are
		/// ignored.
		/// </summary>
		private void processArgs(String[] args)
		{
			switch (args.Length)
			{
				case 0 :	
					Usage();
					Environment.Exit(1);
					return;
				case 1 :	
					if (args[0].Equals("-?")) 
					{
						Usage();
						Environment.Exit(0);
						return;
					}
					getOptions(args);
					break;
				default:
					getOptions(args);
					break;
			}
		}
		public virtual void getOptions(String[] args)
		{
			realmUrl = args[0];

			if (realmUrl == null)
			{
				Usage();
				Environment.Exit(1);
			}
		}
		/// <summary>
		/// Tags events with the channel's absolute path. add reports only
		/// nChannelConnectionDetails, so it can include the named subscriber, while del reports
		/// every removal.
		/// </summary>
		public class nChannelWatch : nConnectionListener
		{
			internal nLeafNode myChannel;
			private connectionwatch myWatcher;

			public nChannelWatch(nLeafNode chan, connectionwatch watch)
			{
				myChannel = chan;
				myWatcher = watch;
			}
			public virtual void add(nConnectionDetails cd)
			{
				if (cd is nChannelConnectionDetails ccd) 
				{
					myWatcher.newConnection("Chan: "+ myChannel.getAbsolutePath() +" with name [" + ccd.getNamedSubscriber() +"]",ccd);
				}
			}
			public virtual void del(nConnectionDetails cd)
			{
				myWatcher.delConnection("Chan: "+ myChannel.getAbsolutePath(),cd);
			}
		}
		public class nRealmWatch : nConnectionListener
		{
			private connectionwatch myWatcher;
			public nRealmWatch(connectionwatch watch)
			{
				myWatcher = watch;
			}
			public virtual void add(nConnectionDetails cd)
			{
				myWatcher.newConnection("Realm: New Connection : ",cd);
			}
			public virtual void del(nConnectionDetails cd)
			{
				myWatcher.delConnection("Realm: Del Connection : ",cd);
			}
		}
		/// <summary>
		/// Recurses through containers and nested realms. A nested realm goes through
		/// register(nRealmNode), so it also gets its own observer and realm listener.
		/// </summary>
		private void register(System.Collections.IEnumerator nodes)
		{
			while (nodes.MoveNext()) 
			{
				Object obj = nodes.Current;
				if (obj is nLeafNode leaf) 
				{
					leaf.addListener(new nChannelWatch(leaf, this));
				} 
				else 
				{
					if (obj is nContainer container) 
					{
						register(container.getNodes());
					} 
					else 
					{
						if (obj is nRealmNode realm) 
						{
							register(realm);
						}
					}
				}
			}
		} 
		/// <summary>
		/// Synchronized on the instance, so the header and per-subject lines of one connection are
		/// not interleaved with another newConnection call.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		private void newConnection(String target,nConnectionDetails cd)
		{
			// One subject prints a single line. Otherwise it prints a header plus one indexed line
			// per subject; for example, three subjects give four lines.
			if (cd.getSubject().Length == 1)
			{
					Console.WriteLine(DateTime.Now+ 
						" User ["+cd.getSubject()[0]+"] "+target
						+": New Connection : " +cd.getId()
						+" Subject:"+cd.getSubject()[0]);
			} 
			else
			{
				Console.WriteLine(DateTime.Now+ 
					" User ["+cd.getSubject()[0]+"] "+target
					+": New Connection :"+cd.getId());
				for(int i=0;i<cd.getSubject().Length;i++)
				{
					Console.WriteLine(DateTime.Now+ 
						" Subject["+i+"] "+cd.getSubject()[i]);
				}
			}
		}

		private void delConnection(String target,nConnectionDetails cd)
		{
			Console.WriteLine(DateTime.Now+ 
				" User ["+cd.getSubject()[0]+"] "+target
				+": Del Connection : " +cd.getId());
		}
		private void register(nRealmNode realm)
		{
			realm.addObserver(this);
			realm.addConnectionListener(new nRealmWatch(this));
			register(realm.getNodes());
		}
		/// <summary>
		/// Passes null, which matches neither type test in the two-argument overload, so this call
		/// does nothing.
		/// </summary>
		public virtual void update(Observable obs)
		{
			update(obs,null);
		}
		
		/// <summary>
		/// Covers nodes added after the initial walk, giving new leaves a channel listener and
		/// walking new containers. Exceptions are only printed, so one bad node does not stop later
		/// notifications.
		/// </summary>
		public virtual void update(Observable obs, Object obj)
		{
			try 
			{
				if (obj is nLeafNode leaf) 
				{
					leaf.addListener(new nChannelWatch(leaf, this));
				} 
				else 
				{
					if (obj is nContainer container) 
					{
						register(container.getNodes());
					}
				}
			}
			catch (Exception e) 
			{
				Console.WriteLine(e.StackTrace);
			}
		}
		static void Usage()
		{
			Console.WriteLine("Usage ...\n");
			Console.WriteLine("nconnectionwatch <rname> \n");
			Console.WriteLine("<rname> - the rname of the server to connect to");
		}
	}
}
