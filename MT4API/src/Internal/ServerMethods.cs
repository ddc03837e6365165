using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MT4API.Internal
{
    /// <summary>
    /// The client's connection to a Server on this machine: one request at a time, each answered
    /// by the expert. Quote notices are handed to onQuote on a thread of their own, so that its
    /// handlers can make requests while this connection reads the responses.
    /// </summary>
    internal class ServerMethods
    {
        readonly int port;
        readonly Action onQuote;
        readonly object requestLock = new object();
        TcpClient client;
        BlockingCollection<object> responses;

        internal ServerMethods(int port, Action onQuote)
        {
            this.port = port;
            this.onQuote = onQuote;
        }

        internal void Connect()
        {
            TcpClient connection = new TcpClient();
            connection.Connect(IPAddress.Loopback, port);
            BlockingCollection<object> received = new BlockingCollection<object>();
            new Thread(() => read(connection, received)) { IsBackground = true }.Start();
            client = connection;
            responses = received;
        }

        internal void Disconnect()
        {
            client.Close();
        }

        internal double Open(int bar)
        {
            return (double)request(RequestType.Open, bar);
        }

        internal DateTime Time(int bar)
        {
            return (DateTime)request(RequestType.Time, bar);
        }

        internal double Volume(int bar)
        {
            return (double)request(RequestType.Volume, bar);
        }

        internal object request(RequestType type, params object[] args)
        {
            lock (requestLock)
            {
                Server.send(client, new object[] { type, args });
                return responses.Take();
            }
        }

        void read(TcpClient connection, BlockingCollection<object> received)
        {
            try
            {
                while (true)
                {
                    object message = Server.receive(connection);
                    if (message is object[] response)
                        received.Add(response[0]);
                    else
                        ThreadPool.QueueUserWorkItem(delegate { handleQuote(connection); });
                }
            }
            catch (Exception)
            {
                // The connection has closed; waiting requests fail.
            }
            received.CompleteAdding();
        }

        void handleQuote(TcpClient connection)
        {
            onQuote();
            try { Server.send(connection, new object[] { RequestType.OnQuote }); }
            catch (Exception) { }
        }
    }
}
