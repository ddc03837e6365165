/*
 * Checks MT4DDE against a DdeServer registered as "MT4" plus its id with topic QUOTE_: only
 * subscribed symbols raise OnQuote, bid and ask are parsed whatever the current culture, and a
 * connect with no server throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using MT4API;
using NDde.Server;
using Xunit;

public class DdeTests
{
    [Fact]
    public void QuotesOfSubscribedSymbols()
    {
        DdeServer server = new DdeServer("MT41", "QUOTE_");
        server.Register();
        MT4DDE dde = new MT4DDE("1");
        List<QuoteEventArgs> quotes = new List<QuoteEventArgs>();
        // Publish calls the handler synchronously, so the list can be checked right after each
        // Publish.
        dde.OnQuote += (sender, e) => quotes.Add(e);
        dde.Connect();
        dde.Subscribe("EURUSD");
        dde.Subscribe("GBPUSD");
        server.Publish("EURUSD", "1.1012 1.1014");
        QuoteEventArgs quote = Assert.Single(quotes);
        Assert.Equal(new object[] { "EURUSD", 1.1012, 1.1014 }, new object[] { quote.Symbol, quote.Bid, quote.Ask });
        dde.Unubscribe("EURUSD");
        server.Publish("EURUSD", "1.1013 1.1015");
        Assert.Single(quotes);
        CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        // In de-DE the comma is the decimal separator, yet "1.2701" must still parse as 1.2701.
        Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
        try { server.Publish("GBPUSD", "1.2701 1.2703"); }
        finally { Thread.CurrentThread.CurrentCulture = culture; }
        Assert.Equal(new object[] { "GBPUSD", 1.2701, 1.2703 }, new object[] { quotes[1].Symbol, quotes[1].Bid, quotes[1].Ask });
        // A text with only a bid has no second field.
        Assert.Throws<IndexOutOfRangeException>(() => server.Publish("GBPUSD", "1.2701"));
        dde.Disconnect();
        server.Unregister();
    }

    [Fact]
    public void ConnectWithoutServerThrows()
    {
        // No server is registered under "MT4none".
        Assert.Throws<InvalidOperationException>(() => new MT4DDE("none").Connect());
    }
}
