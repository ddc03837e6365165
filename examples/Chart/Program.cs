// Plays the terminal's part (the expert calling the bridge, and the DDE server) and a .NET
// program's part (MT4 and MT4DDE) on the files named on the command line:
//   Chart <port> <history.csv> <quotes.txt>
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using MT4API;
using MT4API.Internal;
using NDde.Server;

unsafe class Program
{
    /// <summary>
    /// The DDE server below registers as "MT4" plus this id, and MT4DDE is given the same id, so
    /// that its client finds that server.
    /// </summary>
    const string DdeId = "1";

    static int Main(string[] args)
    {
        int port = int.Parse(args[0]);
        // History fields: 0 is the date, 1 the time, 2 the open and 6 the volume; quote fields:
        // symbol, bid and ask. Empty lines are dropped.
        string[][] bars = File.ReadAllLines(args[1]).Where(line => line != "").Select(line => line.Split(',')).ToArray();
        string[][] quotes = File.ReadAllLines(args[2]).Where(line => line != "").Select(line => line.Split(' ')).ToArray();

        // The terminal's part: its expert starts the bridge, and the terminal offers quotes over DDE.
        int started;
        sbyte* text = stackalloc sbyte[128];
        MqlStr err = new MqlStr { ptr = text };
        // Log level 1 and backtest 1, as in the tests' start helper; in backtest onQuoteDone
        // reports done only after the client's OnQuote handlers have returned.
        if (Module1.initInstance(0, 1, port, &started, 1, 1, &err) == 0)
        {
            Console.WriteLine("The bridge did not start: " + new string(err.ptr, 0, err.len));
            return 1;
        }
        // The lambda below uses id, because a local whose address is taken cannot be captured.
        int id = started;
        DdeServer dde = new DdeServer("MT4" + DdeId, "QUOTE_");
        dde.Register();

        // The client's part.
        MT4 mt4 = new MT4(port);
        // Each read of Open, Time or Volume is a request that the terminal thread's serve answers;
        // ServerMethods runs this handler off its reading thread, so those responses can still be
        // read.
        mt4.OnQuote += (sender, e) => Console.WriteLine("Tick: Open[0] {0}, Time[0] {1:yyyy.MM.dd HH:mm}, Volume[0] {2}",
            mt4.Open[0], mt4.Time[0], mt4.Volume[0]);
        mt4.Connect();
        MT4DDE quoteClient = new MT4DDE(DdeId);
        quoteClient.OnQuote += (sender, e) => Console.WriteLine("Quote: {0} bid {1} ask {2}", e.Symbol, e.Bid, e.Ask);
        quoteClient.Connect();
        string[] symbols = quotes.Select(quote => quote[0]).Distinct().ToArray();
        foreach (string symbol in symbols)
            quoteClient.Subscribe(symbol);

        // ticked means every quote has been played; finished means the main thread no longer needs
        // requests served.
        ManualResetEvent ticked = new ManualResetEvent(false), finished = new ManualResetEvent(false);
        Thread terminal = new Thread(() =>
        {
            foreach (string[] quote in quotes)
            {
                // The text is bid and ask separated by a space, the form MT4DDE parses.
                dde.Publish(quote[0], quote[1] + " " + quote[2]);
                Module1.onQuote(id);
                int done = 0;
                // serve returns at once when nothing is pending, so this loop keeps polling until
                // the tick is done.
                while (done == 0)
                {
                    serve(id, bars);
                    Module1.onQuoteDone(id, &done);
                }
            }
            ticked.Set();
            // Bars read on the main thread after ticked still need serving here.
            while (!finished.WaitOne(0))
                serve(id, bars);
            Module1.deinitInstance(id);
        });
        terminal.Start();

        ticked.WaitOne();
        // Bar 0 is the last history line, bar 2 the third from last.
        for (int bar = 0; bar < 3; bar++)
            Console.WriteLine("Bar {0}: Open {1}, Time {2:yyyy.MM.dd HH:mm}, Volume {3}", bar, mt4.Open[bar], mt4.Time[bar], mt4.Volume[bar]);
        foreach (string symbol in symbols)
            quoteClient.Unubscribe(symbol);
        quoteClient.Disconnect();
        mt4.Disconnect();
        // Set after both disconnects, so serving stops only once the client is gone.
        finished.Set();
        terminal.Join();
        dde.Unregister();
        return 0;
    }

    // Serves the next request, if one comes, from the history, whose last line is bar 0.
    static void serve(int id, string[][] bars)
    {
        int pending, type, bar;
        // No pending request: nothing to answer this time.
        Module1.waitRequest(id, &pending);
        if (pending == 0)
            return;
        Module1.requestType(id, &type);
        Module1.intParam(id, 0, &bar);
        // With 10 history lines, bar 1 reads bars[8].
        string[] line = bars[bars.Length - 1 - bar];
        switch ((RequestType)type)
        {
            case RequestType.Open:
                Module1.doubleResponse(id, double.Parse(line[2], CultureInfo.InvariantCulture));
                break;
            case RequestType.Time:
                DateTime time = DateTime.ParseExact(line[0] + " " + line[1], "yyyy.MM.dd HH:mm", CultureInfo.InvariantCulture);
                // Seconds since 1970-01-01, truncated to int; 1970.01.02 00:00 gives 86400.
                Module1.datetimeResponse(id, (int)(time - new DateTime(1970, 1, 1)).TotalSeconds);
                break;
            case RequestType.Volume:
                Module1.doubleResponse(id, double.Parse(line[6], CultureInfo.InvariantCulture));
                break;
        }
    }
}
