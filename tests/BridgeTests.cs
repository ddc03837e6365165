/*
 * Drives Module1's exported server functions directly, playing the expert's side, while an MT4 or
 * a ServerMethods client connects to the same loopback port. Each test starts an instance on a
 * free port, answers requests through the expert helper on a task of its own, and stops the
 * instance with deinitInstance. Together they check failed starts, chart values, each response and
 * parameter kind, and the backtest tick handshake in which onQuoteDone waits for the client's
 * handlers.
 */
using System;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MT4API;
using MT4API.Internal;
using Xunit;

public unsafe class BridgeTests
{
    /// <summary>
    /// Port 0 lets the system pick a free port; the listener is stopped at once so that the server
    /// under test can bind that port.
    /// </summary>
    static int freePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // Starts a server as the expert does; 0 when it fails, with the reason in err.
    static int start(int port, int logLevel, out int id, out string err, int backtest = 0)
    {
        // initInstance writes the failure reason into this 128-byte buffer and sets len, and the
        // string is read from those len characters.
        sbyte* text = stackalloc sbyte[128];
        MqlStr mqlErr = new MqlStr { ptr = text };
        int started;
        int result = Module1.initInstance(0, logLevel, port, &started, 1, backtest, &mqlErr);
        id = started;
        err = new string(mqlErr.ptr, 0, mqlErr.len);
        return result;
    }

    /// <summary>
    /// Log level 1; the assertion fails the test if the start does not return 1.
    /// </summary>
    static int start(int port, int backtest = 0)
    {
        Assert.Equal(1, start(port, 1, out int id, out _, backtest));
        return id;
    }

    // Plays the expert for the next request, on a thread of its own.
    static Task expert(int id, Action<int, int> answer)
    {
        // waitRequest returns with pending 0 when no request has arrived, so the task polls it; an
        // assertion failure shows up only where the task is waited on.
        return Task.Run(() =>
        {
            int pending = 0, type, bar;
            while (pending == 0)
                Assert.Equal(1, Module1.waitRequest(id, &pending));
            Assert.Equal(1, Module1.requestType(id, &type));
            Module1.intParam(id, 0, &bar);
            answer(type, bar);
        });
    }

    [Fact]
    public void StartAndStop()
    {
        int port = freePort(), id, pending, type;
        Assert.Equal(1, start(port, 1, out id, out _));
        Assert.Equal(1, Module1.waitRequest(id, &pending));
        Assert.Equal(0, pending);
        // With no request pending, requestType returns 0.
        Assert.Equal(0, Module1.requestType(id, &type));
        // A second instance on a port already in use fails and sets a non-empty reason.
        Assert.Equal(0, start(port, 1, out _, out string err));
        Assert.NotEqual("", err);
        // Log level 99 is refused.
        Assert.Equal(0, start(freePort(), 99, out _, out _));
        Assert.Equal(1, Module1.deinitInstance(id));
        // Once the instance is stopped, waitRequest on its id returns 0.
        Assert.Equal(0, Module1.waitRequest(id, &pending));
    }

    [Fact]
    public void ChartValuesReachTheClient()
    {
        int port = freePort(), id = start(port);
        MT4 mt4 = new MT4(port);
        mt4.Connect();
        Action<int, int> answer = (type, bar) =>
        {
            // For bar 1: Open 1.5 + 1 = 2.5, Time 86400 seconds after 1970-01-01, which is
            // 1970-01-02, and Volume 101.
            if (type == (int)RequestType.Open) Module1.doubleResponse(id, 1.5 + bar);
            if (type == (int)RequestType.Time) Module1.datetimeResponse(id, 86400 * bar);
            if (type == (int)RequestType.Volume) Module1.doubleResponse(id, 100 + bar);
        };
        // The expert is started first, because reading Open[1] blocks until the response arrives.
        Task served = expert(id, answer);
        Assert.Equal(2.5, mt4.Open[1]);
        served = expert(id, answer);
        Assert.Equal(new DateTime(1970, 1, 2), mt4.Time[1]);
        served = expert(id, answer);
        Assert.Equal(101, mt4.Volume[1]);
        mt4.Disconnect();
        Module1.deinitInstance(id);
    }

    [Fact]
    public void ResponsesAndParameters()
    {
        int port = freePort(), id = start(port);
        ServerMethods client = new ServerMethods(port, () => { });
        client.Connect();
        // Sends an Open request with no parameters and returns whatever the expert's chosen
        // response becomes on the client's side.
        Func<Action, object> ask = respond =>
        {
            Task served = expert(id, (type, bar) => respond());
            object response = client.request(RequestType.Open);
            served.Wait();
            return response;
        };
        Assert.Equal(7, ask(() => Module1.intResponse(id, 7)));
        Assert.Equal(true, ask(() => Module1.boolResponse(id, 1)));
        Assert.Equal("text", ask(() => { fixed (byte* text = Encoding.ASCII.GetBytes("text\0")) Module1.stringResponse(id, (sbyte*)text); }));
        // 0x332211 has red in its low byte: red 0x11, green 0x22, blue 0x33.
        Assert.Equal(Color.FromArgb(0x11, 0x22, 0x33), ask(() => Module1.colorResponse(id, 0x332211)));
        Quote quote = (Quote)ask(() => Module1.quoteResponse(id, 1.1, 1.2));
        Assert.Equal(new[] { 1.1, 1.2 }, new[] { quote.Bid, quote.Ask });
        Assert.Equal(new[] { 0.5, 2.0 }, ask(() => { fixed (double* values = new[] { 0.5, 2.0 }) Module1.doubleArrayResponse(id, values, 2); }));
        Assert.Equal(new[] { new DateTime(1970, 1, 1), new DateTime(1970, 1, 1, 0, 1, 0) },
            ask(() => { fixed (int* values = new[] { 0, 60 }) Module1.datetimeArrayResponse(id, values, 2); }));
        Assert.Null(ask(() => Module1.voidResponse(id)));

        int flag, bar, pending = 0;
        double number;
        sbyte* buffer = stackalloc sbyte[128];
        MqlStr text = new MqlStr { ptr = buffer };
        string longText = new string('x', 120) + new string('y', 180);
        // The request runs on a task, because it blocks until voidResponse below answers it.
        Task asked = Task.Run(() => client.request(RequestType.Open, true, 2.5, longText));
        while (pending == 0)
            Module1.waitRequest(id, &pending);
        Module1.boolParam(id, 0, &flag);
        Module1.doubleParam(id, 1, &number);
        Module1.stringParam(id, 2, &text);
        // Only three parameters were sent, so asking for index 3 returns 0.
        int past = Module1.intParam(id, 3, &bar);
        Module1.voidResponse(id);
        asked.Wait();
        Assert.Equal(new object[] { 1, 2.5, 0 }, new object[] { flag, number, past });
        // Of the 300 characters sent, only the first 127 arrive in the 128-byte buffer.
        Assert.Equal(longText.Substring(0, 127), new string(text.ptr, 0, text.len));
        client.Disconnect();
        Module1.deinitInstance(id);
    }

    [Fact]
    public void BacktestTickWaitsForTheHandler()
    {
        // start(port, 1) sets backtest to 1, the mode in which a tick is not done until the
        // handlers have returned.
        int port = freePort(), id = start(port, 1), done;
        MT4 mt4 = new MT4(port);
        ManualResetEventSlim release = new ManualResetEventSlim();
        double open = 0;
        // The handler makes one Open request and then blocks until release is set.
        mt4.OnQuote += (sender, e) => { open = mt4.Open[0]; release.Wait(); };
        mt4.Connect();
        Assert.Equal(1, Module1.onQuote(id));
        expert(id, (type, bar) => Module1.doubleResponse(id, 1.5)).Wait();
        Module1.onQuoteDone(id, &done);
        // The handler has been answered but is still blocked, so the tick is not done.
        Assert.Equal(0, done);
        release.Set();
        // Polls for up to 500 × 10 ms, about five seconds, while the handler returns and
        // ServerMethods sends OnQuote back.
        for (int i = 0; i < 500 && done == 0; i++)
        {
            Thread.Sleep(10);
            Module1.onQuoteDone(id, &done);
        }
        Assert.Equal(1, done);
        Assert.Equal(1.5, open);
        mt4.Disconnect();
        Module1.deinitInstance(id);
    }
}
