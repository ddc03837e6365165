/*
 * Named integer codes for modes, order operations, timeframes and indicator parameters. Members
 * with explicit values must keep those numbers, and members without them count up from 0 in
 * declaration order.
 */
using System;

namespace MT4API
{
    /// <summary>
    /// The values are explicit and have gaps (no 3, 4, 6, 7 or 8), so each number must stay exactly
    /// as written.
    /// </summary>
    public enum InfoMode
    {
        LOW = 1,
        HIGH = 2,
        TIME = 5,
        BID = 9,
        ASK = 10,
        POINT = 11,
        DIGITS = 12,
        SPREAD = 13,
        STOPLEVEL = 14,
        LOTSIZE = 15,
        TICKVALUE = 16,
        TICKSIZE = 17,
        SWAPLONG = 18,
        SWAPSHORT = 19,
        STARTING = 20,
        EXPIRATION = 21,
        TRADEALLOWED = 22,
        MINLOT = 23,
        LOTSTEP = 24,
        MAXLOT = 25,
        SWAPTYPE = 26,
        PROFITCALCMODE = 27,
        MARGINCALCMODE = 28,
        MARGININIT = 29,
        MARGINMAINTENANCE = 30,
        MARGINHEDGED = 31,
        MARGINREQUIRED = 32,
        FREEZELEVEL = 33
    }
    public enum SelectMode
    {
        BY_POS,
        BY_TICKET
    }
    public enum PoolMode
    {
        TRADES,
        HISTORY
    }
    /// <summary>
    /// The values are implicit, 0 to 5 in order, so inserting or moving a member renumbers every
    /// member after it.
    /// </summary>
    public enum Op
    {
        BUY,
        SELL,
        BUYLIMIT,
        SELLLIMIT,
        BUYSTOP,
        SELLSTOP
    }
    /// <summary>
    /// Each value is the bar length in minutes, e.g. H4 = 4 × 60 = 240, D1 = 24 × 60 = 1440, W1 = 7
    /// × 1440 = 10080 and MN1 = 30 × 1440 = 43200, while Chart is 0.
    /// </summary>
    public enum Timeframe
    {
        M1 = 1,
        M5 = 5,
        M15 = 15,
        M30 = 30,
        H1 = 60,
        H4 = 240,
        D1 = 1440,
        W1 = 10080,
        MN1 = 43200,
        Chart = 0
    }
    public enum SeriesMode
    {
        OPEN,
        LOW,
        HIGH,
        CLOSE,
        VOLUME,
        TIME
    }
    public enum MaMethod
    {
        SMA,
        EMA,
        SMMA,
        LWMA
    }
    public enum AppliedPrice
    {
        CLOSE,
        OPEN,
        HIGH,
        LOW,
        MEDIAN,
        TYPICAL,
        WEIGHTED
    }
    /// <summary>
    /// Parameter used by Bollinger Bands
    /// </summary>
    public enum UpperLower
    {
        UPPER = 1,
        /// <summary>
        /// Takes 2 implicitly, following UPPER = 1.
        /// </summary>
        LOWER
    }
    /// <summary>
    /// Parameter used by Average Directional Movement Index indicator 
    /// </summary>
    public enum AdxMode
    {
        MAIN,
        PLUSDI,
        MINUSDI
    }
    /// <summary>
    /// Parameter used by Moving Averages Convergence/Divergence indicator
    /// </summary>
    public enum MainSignal
    {
        MAIN = 0,
        SIGNAL = 1
    }
}
