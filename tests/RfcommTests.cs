/*
 * Runs the helper with two paired devices. One has a Serial Port service whose port is a
 * TcpListener on loopback; the other has no services. Connect sends rfcomm.connect, then waits for
 * the helper's TCP connection and its rfcomm.connected reply. It returns the listener's end of the
 * link and the session id. The tests then move bytes both ways, end the link from either side or
 * by shutdown, and check the error codes.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;
using static Briberix.BtLinkHelper.Tests.HelperProcess;

namespace Briberix.BtLinkHelper.Tests;

/// <summary>A loopback listener plays the device's Serial Port service.</summary>
public sealed class RfcommTests : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port, which the constructor reads back after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly HelperProcess _helper;

    public RfcommTests()
    {
        _listener.Start();
        var port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _helper = new HelperProcess([
            Device("00:21:13:01:9C:4E", paired: true, rssi: -55, sppPort: port),
            Device("00:1A:7D:DA:71:13", paired: true, rssi: -60),
        ]);
    }

    private (NetworkStream Device, string SessionId) Connect()
    {
        _helper.Send("""{"id":"c","op":"rfcomm.connect","args":{"address":"00:21:13:01:9C:4E"}}""");
        // The accept starts after the request is sent, but a started listener queues incoming
        // connections, so the helper's connection is not missed.
        var accept = _listener.AcceptTcpClientAsync().AsTask();
        Assert.True(accept.Wait(5000), "the helper did not connect");
        var ev = _helper.Reply("c").GetProperty("event");
        Assert.Equal("rfcomm.connected", ev.GetProperty("type").GetString());
        var device = accept.Result.GetStream();
        device.ReadTimeout = 5000;
        return (device, ev.GetProperty("sessionId").GetString()!);
    }

    [Fact]
    public void A_link_carries_bytes_both_ways_until_it_is_disconnected()
    {
        var (device, sessionId) = Connect();

        device.Write("ping"u8);
        // Bytes the device sends come out as a line whose kind is data, carrying the session id
        // and the bytes in base64 under binary.
        var data = _helper.Until(e => e.GetProperty("kind").GetString() == "data").GetProperty("binary");
        Assert.Equal(sessionId, data.GetProperty("sessionId").GetString());
        Assert.Equal("ping", Encoding.ASCII.GetString(Convert.FromBase64String(data.GetProperty("dataB64").GetString()!)));

        _helper.Send($$$"""{"id":"w","op":"rfcomm.write","args":{"sessionId":"{{{sessionId}}}","dataB64":"{{{Convert.ToBase64String("pong"u8)}}}"}}""");
        var buffer = new byte[4];
        device.ReadExactly(buffer);
        Assert.Equal("pong", Encoding.ASCII.GetString(buffer));

        _helper.Send($$$"""{"id":"d","op":"rfcomm.disconnect","args":{"sessionId":"{{{sessionId}}}"}}""");
        Assert.True(IsEvent(_helper.Reply("d"), "rfcomm.disconnected"));
        // Read returning 0 shows the helper closed its end of the TCP link on disconnect.
        Assert.Equal(0, device.Read(buffer));
        _helper.Send("""{"id":"after","op":"paired.snapshot"}""");
        // The snapshot reply serves as a marker: reaching it without a second rfcomm.disconnected
        // shows the disconnect was reported only once.
        Assert.False(IsEvent(_helper.Until(e => IsEvent(e, "rfcomm.disconnected") || IsEvent(e, "paired.snapshot")), "rfcomm.disconnected"));
    }

    [Fact]
    public void A_link_the_device_closes_is_reported_and_removed()
    {
        var (device, sessionId) = Connect();

        // Closing the listener's side plays the device dropping the link.
        device.Close();

        var closed = _helper.Until(e => IsEvent(e, "rfcomm.disconnected")).GetProperty("event");
        Assert.Equal(sessionId, closed.GetProperty("sessionId").GetString());
        _helper.Send($$$"""{"id":"w","op":"rfcomm.write","args":{"sessionId":"{{{sessionId}}}","dataB64":"AA=="}}""");
        Assert.Equal("no-session", _helper.Reply("w").GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public void Bad_addresses_missing_services_unknown_sessions_and_bad_base64_are_errors()
    {
        _helper.Send("""{"id":"a","op":"rfcomm.connect","args":{"address":"00:21:13"}}""");
        Assert.Equal("bad-address", _helper.Reply("a").GetProperty("error").GetProperty("code").GetString());

        _helper.Send("""{"id":"n","op":"rfcomm.connect","args":{"address":"00:1A:7D:DA:71:13"}}""");
        // This device has no Serial Port entry in the device file, so connecting to it fails with
        // no-spp.
        Assert.Equal("no-spp", _helper.Reply("n").GetProperty("error").GetProperty("code").GetString());

        // Bad base64 is reported as dispatch-failed even with an unknown session, which the next
        // request, with valid data, reports as no-session.
        _helper.Send("""{"id":"b","op":"rfcomm.write","args":{"sessionId":"none","dataB64":"!!"}}""");
        Assert.Equal("dispatch-failed", _helper.Reply("b").GetProperty("error").GetProperty("code").GetString());

        _helper.Send("""{"id":"s","op":"rfcomm.write","args":{"sessionId":"none","dataB64":"AA=="}}""");
        Assert.Equal("no-session", _helper.Reply("s").GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public void Shutdown_with_a_link_open_closes_it_and_exits_with_0()
    {
        var (device, sessionId) = Connect();

        _helper.Send("""{"id":"q","op":"shutdown"}""");

        var closed = _helper.Until(e => IsEvent(e, "rfcomm.disconnected")).GetProperty("event");
        Assert.Equal(sessionId, closed.GetProperty("sessionId").GetString());
        Assert.Equal("shutdown", closed.GetProperty("reason").GetString());
        Assert.Equal(0, _helper.WaitForExit());
        Assert.Equal(0, device.Read(new byte[1]));
    }

    public void Dispose()
    {
        _helper.Dispose();
        _listener.Stop();
    }
}
