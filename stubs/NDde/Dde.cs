// Stand-in for the NDde package (DDE client for .NET), which no registry here serves, and for
// the DDE server of the MetaTrader terminal, which exists only on Windows: clients and servers
// meet in this process. Only the members that MT4DDE, the example and the tests call.
using System;
using System.Collections.Generic;
using NDde.Client;

namespace NDde.Client
{
    public class DdeAdviseEventArgs : EventArgs
    {
        public string Item { get; }
        public string Text { get; }

        internal DdeAdviseEventArgs(string item, string text)
        {
            Item = item;
            Text = text;
        }
    }

    public class DdeClient
    {
        readonly string service, topic;
        readonly HashSet<string> items = new HashSet<string>();
        NDde.Server.DdeServer server;

        public event EventHandler<DdeAdviseEventArgs> Advise;

        public DdeClient(string service, string topic)
        {
            this.service = service;
            this.topic = topic;
        }

        public void Connect()
        {
            server = NDde.Server.DdeServer.find(service, topic);
            server.connect(this);
        }

        public void Disconnect()
        {
            server?.disconnect(this);
            server = null;
            lock (items) items.Clear();
        }

        public void StartAdvise(string item, int format, bool hot, int timeout)
        {
            if (server == null)
                throw new InvalidOperationException("The client is not connected.");
            lock (items) items.Add(item);
        }

        public void StopAdvise(string item, int timeout)
        {
            lock (items) items.Remove(item);
        }

        internal void advise(string item, string text)
        {
            bool advised;
            lock (items) advised = items.Contains(item);
            if (advised)
                Advise?.Invoke(this, new DdeAdviseEventArgs(item, text));
        }
    }
}

namespace NDde.Server
{
    /// <summary>
    /// A server registered under a service name offering one topic; Publish sends a text for an
    /// item to every connected client with an advise loop on that item.
    /// </summary>
    public class DdeServer
    {
        static readonly List<DdeServer> registered = new List<DdeServer>();
        readonly string service, topic;
        readonly List<DdeClient> clients = new List<DdeClient>();

        public DdeServer(string service, string topic)
        {
            this.service = service;
            this.topic = topic;
        }

        public void Register()
        {
            lock (registered) registered.Add(this);
        }

        public void Unregister()
        {
            lock (registered) registered.Remove(this);
        }

        public void Publish(string item, string text)
        {
            DdeClient[] targets;
            lock (clients) targets = clients.ToArray();
            foreach (DdeClient client in targets)
                client.advise(item, text);
        }

        internal static DdeServer find(string service, string topic)
        {
            lock (registered)
            {
                DdeServer server = registered.Find(s => s.service == service && s.topic == topic);
                if (server == null)
                    throw new InvalidOperationException("No DDE server offers " + service + "|" + topic + ".");
                return server;
            }
        }

        internal void connect(DdeClient client)
        {
            lock (clients) clients.Add(client);
        }

        internal void disconnect(DdeClient client)
        {
            lock (clients) clients.Remove(client);
        }
    }
}
