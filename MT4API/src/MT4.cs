using System;
using System.Runtime.CompilerServices;
using MT4API.Internal;

namespace MT4API
{
    /// <summary>
    /// Connection to the expert in the terminal, listening on port of this machine: chart values
    /// asked for when read, and OnQuote raised on each tick.
    /// </summary>
    public class MT4
    {
        event EventHandler _OnQuote;

        public event EventHandler OnQuote
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _OnQuote += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _OnQuote -= value; }
        }

        readonly ServerMethods server;
        public readonly OpenArray Open;
        public readonly TimeArray Time;
        public readonly VolumeArray Volume;

        public MT4(int port)
        {
            server = new ServerMethods(port, raiseOnQuote);
            Open = new OpenArray(server);
            Time = new TimeArray(server);
            Volume = new VolumeArray(server);
        }

        public void Connect()
        {
            server.Connect();
        }

        public void Disconnect()
        {
            server.Disconnect();
        }

        void raiseOnQuote()
        {
            _OnQuote?.Invoke(this, EventArgs.Empty);
        }
    }
}
