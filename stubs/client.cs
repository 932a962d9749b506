// Stand-in for the realm client library, which cannot be had: only the members that
// connectionwatch calls, reading a realm from the stand-in realm server (server.cs) as lines.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace com.lanritro.nirvana.client
{
	public class nSessionAttributes
	{
		internal String rname;
		internal Uri uri;
		public nSessionAttributes(String rname)
		{
			uri = new Uri(rname);
			this.rname = rname;
		}
	}
}

namespace com.lanritro.nirvana.nAdminAPI
{
	using com.lanritro.nirvana.client;

	public interface IObserver
	{
		void update(Observable obs, Object obj);
	}

	public interface nConnectionListener
	{
		void add(nConnectionDetails cd);
		void del(nConnectionDetails cd);
	}

	public class Observable
	{
		private List<IObserver> observers = new List<IObserver>();
		public void addObserver(IObserver observer)
		{
			lock (this)
			{
				observers.Add(observer);
			}
		}
		protected void notifyObservers(Object obj)
		{
			foreach (IObserver observer in observers)
			{
				observer.update(this, obj);
			}
		}
	}

	public class nConnectionDetails
	{
		private String id;
		private String[] subject;
		public nConnectionDetails(String id, String[] subject)
		{
			this.id = id;
			this.subject = subject;
		}
		public String getId()
		{
			return id;
		}
		public String[] getSubject()
		{
			return subject;
		}
	}

	public class nChannelConnectionDetails : nConnectionDetails
	{
		private String namedSubscriber;
		public nChannelConnectionDetails(String id, String[] subject, String namedSubscriber) : base(id, subject)
		{
			this.namedSubscriber = namedSubscriber;
		}
		public String getNamedSubscriber()
		{
			return namedSubscriber;
		}
	}

	public class nContainer
	{
		internal ConcurrentDictionary<String, Object> nodes = new ConcurrentDictionary<String, Object>();
		public IEnumerator getNodes()
		{
			return nodes.Values.GetEnumerator();
		}
	}

	/// <summary>
	/// A channel, or with the path "/" the realm itself: its connections and their listeners.
	/// </summary>
	public class nLeafNode
	{
		private String path;
		private Dictionary<String, nConnectionDetails> connections = new Dictionary<String, nConnectionDetails>();
		private List<nConnectionListener> listeners = new List<nConnectionListener>();
		public nLeafNode(String path)
		{
			this.path = path;
		}
		public String getAbsolutePath()
		{
			return path;
		}
		public void addListener(nConnectionListener listener)
		{
			lock (this)
			{
				listeners.Add(listener);
				foreach (nConnectionDetails cd in connections.Values)
				{
					listener.add(cd);
				}
			}
		}
		internal void change(String[] words)
		{
			String[] subject = words[3].Split(';');
			nConnectionDetails cd = words.Length > 4 ? new nChannelConnectionDetails(words[2], subject, words[4]) : new nConnectionDetails(words[2], subject);
			bool added = words[0] == "+";
			lock (this)
			{
				if (added)
				{
					connections[cd.getId()] = cd;
				}
				else
				{
					connections.Remove(cd.getId());
				}
				foreach (nConnectionListener listener in listeners)
				{
					if (added)
					{
						listener.add(cd);
					}
					else
					{
						listener.del(cd);
					}
				}
			}
		}
	}

	public class nRealmNode : Observable
	{
		internal nSessionAttributes attributes;
		private TcpClient client;
		private ManualResetEvent loaded = new ManualResetEvent(false);
		private nContainer root = new nContainer();
		private ConcurrentDictionary<String, nLeafNode> channels = new ConcurrentDictionary<String, nLeafNode>();
		private nClusterNode cluster;
		public String Name { get; private set; }

		public nRealmNode(nSessionAttributes attributes)
		{
			this.attributes = attributes;
			channels["/"] = new nLeafNode("/");
			client = new TcpClient(attributes.uri.Host, attributes.uri.Port);
			StreamReader reader = new StreamReader(client.GetStream());
			new Thread(() => read(reader)) { IsBackground = true }.Start();
		}
		public void waitForEntireNameSpace(int timeout)
		{
			loaded.WaitOne(timeout);
		}
		public bool isConnected()
		{
			return client.Connected;
		}
		public nClusterNode getCluster()
		{
			return cluster;
		}
		public IEnumerator getNodes()
		{
			return root.getNodes();
		}
		public void addConnectionListener(nConnectionListener listener)
		{
			channels["/"].addListener(listener);
		}
		public void close()
		{
			client.Close();
		}
		private void read(StreamReader reader)
		{
			try
			{
				String line;
				while ((line = reader.ReadLine()) != null)
				{
					lock (this)
					{
						process(line.Split(' '));
					}
				}
			}
			catch (Exception)
			{
				// The connection was closed.
			}
		}
		private void process(String[] words)
		{
			switch (words[0])
			{
				case "realm":
					Name = words[1];
					break;
				case "cluster":
					cluster = new nClusterNode(this, bool.Parse(words[1]), words[2]);
					break;
				case "channel":
					addChannel(words[1]);
					break;
				case ".":
					loaded.Set();
					break;
				default:
					channels[words[1]].change(words);
					break;
			}
		}
		// The observers are told of the topmost node that is new.
		private void addChannel(String path)
		{
			String[] names = path.Substring(1).Split('/');
			nContainer parent = root;
			Object added = null;
			for (int i = 0; i < names.Length - 1; i++)
			{
				Object child;
				if (!parent.nodes.TryGetValue(names[i], out child))
				{
					child = new nContainer();
					parent.nodes[names[i]] = child;
					added = added ?? child;
				}
				parent = (nContainer)child;
			}
			nLeafNode channel = new nLeafNode(path);
			parent.nodes[names[names.Length - 1]] = channel;
			channels[path] = channel;
			notifyObservers(added ?? channel);
		}
	}

	public class nClusterNode
	{
		private nRealmNode realm;
		private bool quorum;
		private String master;
		public nClusterNode(nRealmNode realm, bool quorum, String master)
		{
			this.realm = realm;
			this.quorum = quorum;
			this.master = master;
		}
		public bool hasquorum()
		{
			return quorum;
		}
		public nRealmNode getMaster(int timeout)
		{
			if (master == realm.attributes.rname)
			{
				return realm;
			}
			nRealmNode node = new nRealmNode(new nSessionAttributes(master));
			node.waitForEntireNameSpace(timeout);
			return node;
		}
		public void close()
		{
			realm.close();
		}
	}
}
