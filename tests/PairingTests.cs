/*
 * Drives pair.start and unpair against one simulated device. Each outcome is checked both in the
 * reply event and in a later paired.snapshot.
 */
using Xunit;
using static Briberix.BtLinkHelper.Tests.HelperProcess;

namespace Briberix.BtLinkHelper.Tests;

public class PairingTests
{
    /// <summary>
    /// Sends a snapshot request with id snap and returns the listed addresses. Tests call it after
    /// the op they check, so it shows the pairing state that op left behind.
    /// </summary>
    private static string[] SnapshotAddresses(HelperProcess helper)
    {
        helper.Send("""{"id":"snap","op":"paired.snapshot"}""");
        return helper.Reply("snap").GetProperty("event").GetProperty("devices").EnumerateArray()
            .Select(d => d.GetProperty("address").GetString()!).ToArray();
    }

    [Fact]
    public void Pairing_with_the_right_pin_pairs_the_device()
    {
        // The device file gives this device the PIN 1234, so pairing succeeds only when the PIN
        // passed along matches it.
        using var helper = new HelperProcess([Device("98:D3:31:F5:2A:07", paired: false, rssi: -70, pin: "1234")]);

        helper.Send("""{"id":"p","op":"pair.start","args":{"address":"98:D3:31:F5:2A:07","pin":"1234"}}""");

        var ev = helper.Reply("p").GetProperty("event");
        Assert.Equal("pair.completed", ev.GetProperty("type").GetString());
        Assert.Equal("ok", ev.GetProperty("status").GetString());
        Assert.Equal(["98:D3:31:F5:2A:07"], SnapshotAddresses(helper));
    }

    [Fact]
    public void Pairing_fails_on_a_wrong_pin_an_unknown_device_or_no_address()
    {
        using var helper = new HelperProcess([Device("98:D3:31:F5:2A:07", paired: false, rssi: -70, pin: "1234")]);

        helper.Send("""{"id":"w","op":"pair.start","args":{"address":"98:D3:31:F5:2A:07","pin":"0000"}}""");
        var wrongPin = helper.Reply("w").GetProperty("event");
        Assert.Equal("pair.failed", wrongPin.GetProperty("type").GetString());
        Assert.Equal("pin-mismatch", wrongPin.GetProperty("reason").GetString());

        helper.Send("""{"id":"u","op":"pair.start","args":{"address":"11:22:33:44:55:66","pin":"1234"}}""");
        Assert.Equal("device-not-found", helper.Reply("u").GetProperty("event").GetProperty("reason").GetString());

        // A pair.start with no address is answered with the unknown-op error code, not a
        // pair.failed event.
        helper.Send("""{"id":"n","op":"pair.start","args":{"pin":"1234"}}""");
        Assert.Equal("unknown-op", helper.Reply("n").GetProperty("error").GetProperty("code").GetString());
        // None of the three attempts, the wrong PIN included, left the device paired.
        Assert.Empty(SnapshotAddresses(helper));
    }

    [Fact]
    public void Unpairing_removes_the_device_from_the_paired_snapshot()
    {
        // The device is paired but out of range; unpairing it still succeeds and is reported as
        // pair.completed.
        using var helper = new HelperProcess([Device("00:1A:7D:DA:71:13", paired: true, rssi: null)]);

        helper.Send("""{"id":"u","op":"unpair","args":{"address":"00:1A:7D:DA:71:13"}}""");

        var ev = helper.Reply("u").GetProperty("event");
        Assert.Equal("pair.completed", ev.GetProperty("type").GetString());
        Assert.Equal("ok", ev.GetProperty("status").GetString());
        Assert.Empty(SnapshotAddresses(helper));
    }
}
