/*
 * Wraps an NDde client that receives DDE price updates and re-raises each one as an OnQuote event.
 * The constructor wires the advise handler, and callers then Connect, Subscribe per symbol, and
 * later Unubscribe and Disconnect. Each update's text is parsed into bid and ask.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using NDde.Client;

namespace MT4API
{
    public class MT4DDE
    {
        /// <summary>
        /// Backing delegate: the synchronized accessors lock the instance, so concurrent add and
        /// remove calls don't lose handlers.
        /// </summary>
        event EventHandler<QuoteEventArgs> _OnQuote;

        public event EventHandler<QuoteEventArgs> OnQuote
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _OnQuote += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _OnQuote -= value; }
        }

        DdeClient client;

        public MT4DDE(string ddeID)
        {
            client = new DdeClient("MT4" + ddeID, "QUOTE_");
            client.Advise += new EventHandler<DdeAdviseEventArgs>(client_Advise);
        }
        public void Connect()
        {
            client.Connect();
        }
        public void Disconnect()
        {
            client.Disconnect();
        }
        public void Subscribe(string symbol)
        {
            // Hot advise with format 1, so text arrives on every change, and a 3000 ms timeout.
            client.StartAdvise(symbol, 1, true, 3000);
        }
        public void Unubscribe(string symbol)
        {
            client.StopAdvise(symbol, 3000);
        }

        void client_Advise(object sender, DdeAdviseEventArgs e)
        {
            // The local copy keeps a handler removed on another thread after the null check from
            // causing a null call.
            EventHandler<QuoteEventArgs> onQuote = _OnQuote;
            if (onQuote == null)
                return;
            // Expects "bid ask" separated by a space; a missing part or non-numeric text throws.
            // Prices have dot decimals whatever the culture.
            string[] parts = e.Text.Split(new char[] { ' ' });

            double bid = double.Parse(parts[0], CultureInfo.InvariantCulture);
            double ask = double.Parse(parts[1], CultureInfo.InvariantCulture);

            onQuote(this, new QuoteEventArgs(e.Item, bid, ask));
        }
    }
}
