/*
 * Serializable, immutable bid and ask pair that only this assembly can create.
 */
using System;

namespace MT4API
{
    [Serializable]
    public class Quote
    {
        public readonly double Bid;
        public readonly double Ask;

        internal Quote(double bid, double ask)
        {
            this.Bid = bid;
            this.Ask = ask;
        }
    }
}
