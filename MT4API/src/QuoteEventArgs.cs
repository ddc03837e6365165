/*
 * Data for one price update: the DDE item name as Symbol, plus bid and ask, fixed at construction.
 */
using System;

namespace MT4API
{
    public class QuoteEventArgs:EventArgs
    {
        public readonly string Symbol;
        public readonly double Bid;
        public readonly double Ask;

        internal QuoteEventArgs(string symbol, double bid, double ask)
        {
            this.Symbol = symbol;
            this.Bid = bid;
            this.Ask = ask;
        }
    }
}
