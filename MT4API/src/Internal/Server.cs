/*
 * Serves requests from clients to an expert inside the terminal. accept() takes new loopback
 * connections on the expert's thread and starts one background reader thread per client, and each
 * reader queues that client's requests into a blocking collection. The expert polls waitRequest(),
 * reads the current request's type and parameters, and answers with one set*Response call, which
 * clears the current request. onQuote() sends a quote notice to every client and keeps each one in
 * ticking until that client sends OnQuote back. Servers are registered by integer id in a static
 * table.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

namespace MT4API.Internal
{
    /// <summary>
    /// The side that runs inside the terminal: the expert calls it through MT4Bridge, on its own
    /// thread, and answers the clients' requests one at a time. A client sends object[] { code,
    /// object[] parameters }; the server answers object[] { value }, or tells of a quote with
    /// RequestType.OnQuote.
    /// </summary>
    public class Server
    {
        /// <summary>
        /// Maps the ids handed to the expert to their servers; every access locks the dictionary
        /// itself.
        /// </summary>
        static readonly Dictionary<int, Server> instances = new Dictionary<int, Server>();
        static readonly Logger log = new Logger("Server");
        /// <summary>
        /// Ids start at 1 and only grow, so a closed server's id is never handed out again.
        /// </summary>
        static int lastId;

        readonly int id;
        readonly bool isOnQuote, backtest;
        readonly TcpListener listener;
        readonly List<TcpClient> clients = new List<TcpClient>();
        // Clients told of the last quote whose handlers have not returned yet.
        readonly HashSet<TcpClient> ticking = new HashSet<TcpClient>();
        readonly BlockingCollection<Request> requests = new BlockingCollection<Request>();
        /// <summary>
        /// The request being answered; null before the first waitRequest, after a timeout and after
        /// a response.
        /// </summary>
        Request current;

        class Request
        {
            internal TcpClient Client;
            internal object[] Message;
        }

        Server(int port, bool isOnQuote, bool backtest)
        {
            this.isOnQuote = isOnQuote;
            this.backtest = backtest;
            // Listens only on the loopback address. If Start throws, for example because the port
            // is taken, the instance is never registered.
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            lock (instances)
            {
                id = ++lastId;
                instances.Add(id, this);
            }
        }

        /// <summary>
        /// The returned id is what the expert passes to getInstance for every later call.
        /// </summary>
        public static int initInstance(int port, bool isOnQuote, bool backtest)
        {
            Server server = new Server(port, isOnQuote, backtest);
            log.info("Instance " + server.id + " listens on " + server.listener.LocalEndpoint
                + (isOnQuote ? ", tells its clients of each quote" : "") + (backtest ? ", backtest" : ""));
            return server.id;
        }

        public static Server getInstance(int id)
        {
            lock (instances)
            {
                Server server;
                if (!instances.TryGetValue(id, out server))
                    throw new ArgumentException("No server instance " + id + ".");
                return server;
            }
        }

        public void close()
        {
            // Unregistered first, so getInstance with this id throws from now on.
            lock (instances) instances.Remove(id);
            listener.Stop();
            foreach (TcpClient client in connected())
                drop(client);
        }

        public bool waitRequest()
        {
            accept();
            // Takes pending connections first, then waits up to 100 ms. On timeout TryTake sets
            // current to null and returns false, so the parameter getters throw until the next
            // successful wait.
            return requests.TryTake(out current, 100);
        }

        public int requestType()
        {
            // The code arrives boxed as RequestType, so it must be unboxed to that enum before
            // converting; unboxing straight to int would throw.
            return (int)(RequestType)message()[0];
        }

        public int intParam(int i)
        {
            // Unboxing needs the exact sent type, so a parameter sent as a long or a float throws
            // InvalidCastException here.
            return (int)param(i);
        }

        public bool boolParam(int i)
        {
            return (bool)param(i);
        }

        public double doubleParam(int i)
        {
            return (double)param(i);
        }

        public string stringParam(int i)
        {
            return (string)param(i);
        }

        public void setResponse(object value)
        {
            // Throws if no request is current, so a request is answered at most once.
            message();
            TcpClient client = current.Client;
            // Cleared before sending, so even if the send throws, the request counts as answered.
            current = null;
            send(client, new object[] { value });
        }

        public void setDatetimeResponse(int value)
        {
            setResponse(toDateTime(value));
        }

        public void setColorResponse(int value)
        {
            // MQL colors are 0x00BBGGRR.
            setResponse(Color.FromArgb(value & 0xFF, (value >> 8) & 0xFF, (value >> 16) & 0xFF));
        }

        public void setQuoteResponse(double bid, double ask)
        {
            setResponse(new Quote(bid, ask));
        }

        public void setDatetimeArrayResponse(int[] values)
        {
            setResponse(Array.ConvertAll(values, toDateTime));
        }

        public void setVoidResponse()
        {
            setResponse(null);
        }

        public void onQuote()
        {
            if (!isOnQuote)
                return;
            accept();
            foreach (TcpClient client in connected())
            {
                // Added before sending, so a reply that arrives at once on the reader thread finds
                // the entry to remove.
                lock (ticking) ticking.Add(client);
                try { send(client, RequestType.OnQuote); }
                catch (Exception) { drop(client); }
            }
        }

        public bool onQuoteDone()
        {
            // In backtest the tester must not run ahead of a client that is still handling the quote.
            if (!backtest)
                return true;
            lock (ticking) return ticking.Count == 0;
        }

        internal static void send(TcpClient client, object message)
        {
            // The lock keeps two messages to one client from interleaving on its stream.
            lock (client) new BinaryFormatter().Serialize(client.GetStream(), message);
        }

        internal static object receive(TcpClient client)
        {
            return new BinaryFormatter().Deserialize(client.GetStream());
        }

        static DateTime toDateTime(int seconds)
        {
            // Counts seconds from the Unix epoch, so 86400 gives one day after it; the result's
            // Kind is Unspecified.
            return new DateTime(1970, 1, 1).AddSeconds(seconds);
        }

        object[] message()
        {
            if (current == null)
                throw new InvalidOperationException("No request is current.");
            return current.Message;
        }

        object param(int i)
        {
            // The parameters are the second element, as an object[]; an index past its end throws.
            return ((object[])message()[1])[i];
        }

        TcpClient[] connected()
        {
            lock (clients) return clients.ToArray();
        }

        // Connections are taken on the expert's thread, so a client whose Connect has returned is
        // told of the next quote.
        void accept()
        {
            while (listener.Pending())
            {
                TcpClient client = listener.AcceptTcpClient();
                lock (clients) clients.Add(client);
                // The threads are background threads, so a reader that is still blocked does not
                // keep the process alive.
                new Thread(() => read(client)) { IsBackground = true }.Start();
            }
        }

        void read(TcpClient client)
        {
            try
            {
                while (true)
                {
                    object[] message = (object[])receive(client);
                    // An OnQuote from a client acknowledges the last quote; anything else is
                    // queued for the expert in arrival order.
                    if ((RequestType)message[0] == RequestType.OnQuote)
                        lock (ticking) ticking.Remove(client);
                    else
                        requests.Add(new Request { Client = client, Message = message });
                }
            }
            catch (Exception)
            {
                // The client has gone.
                drop(client);
            }
        }

        void drop(TcpClient client)
        {
            // Removing an absent client does nothing, so a client dropped by both close and its
            // reader thread is handled.
            lock (clients) clients.Remove(client);
            lock (ticking) ticking.Remove(client);
            client.Close();
        }
    }
}
