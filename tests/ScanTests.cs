/*
 * Tests scans over one or two in-range devices. scan.start raises scan.started and device.added
 * events carrying RSSI and source. scan.stopped carries a matched count and comes when
 * totalTimeoutMs runs out, on scan.stop, or, for a second scan started during a first, at that
 * second scan's own end. Short slices and expiry get a device reported as removed.
 */
using System.Text.Json;
using Xunit;
using static Briberix.BtLinkHelper.Tests.HelperProcess;

namespace Briberix.BtLinkHelper.Tests;

public class ScanTests
{
    /// <summary>
    /// One unpaired and one paired device, both in range; tests that take only InRange[0] scan the
    /// unpaired one.
    /// </summary>
    private static readonly string[] InRange =
    [
        Device("98:D3:31:F5:2A:07", paired: false, rssi: -70),
        Device("00:21:13:01:9C:4E", paired: true, rssi: -55),
    ];

    private static string? AddedAddress(JsonElement e) =>
        IsEvent(e, "device.added") ? e.GetProperty("event").GetProperty("device").GetProperty("address").GetString() : null;

    [Fact]
    public void Scan_reports_devices_in_range_and_stops_after_its_total_timeout()
    {
        using var helper = new HelperProcess(InRange);

        helper.Send("""{"id":"s","op":"scan.start","args":{"totalTimeoutMs":2500}}""");

        helper.Until(e => IsEvent(e, "scan.started"));
        var unpaired = helper.Until(e => AddedAddress(e) == "98:D3:31:F5:2A:07");
        var paired = helper.Until(e => AddedAddress(e) == "00:21:13:01:9C:4E");
        Assert.Equal(-70, unpaired.GetProperty("event").GetProperty("device").GetProperty("rssi").GetInt32());
        var pairedDevice = paired.GetProperty("event").GetProperty("device");
        Assert.Equal(-55, pairedDevice.GetProperty("rssi").GetInt32());
        // The paired device is reported as live with an RSSI, even though the watcher first adds a
        // paired device without signal strength, which only its later updates carry.
        Assert.Equal("live", pairedDevice.GetProperty("source").GetString());
        var stopped = helper.Until(e => IsEvent(e, "scan.stopped"));
        // Both devices seen during the 2500 ms scan are counted.
        Assert.Equal(2, stopped.GetProperty("event").GetProperty("matched").GetInt32());
    }

    [Fact]
    public void Scan_stop_ends_a_running_scan()
    {
        using var helper = new HelperProcess([InRange[0]]);

        helper.Send("""{"id":"s","op":"scan.start"}""");
        helper.Until(e => AddedAddress(e) == "98:D3:31:F5:2A:07");
        helper.Send("""{"id":"t","op":"scan.stop"}""");

        var stopped = helper.Until(e => IsEvent(e, "scan.stopped"), timeoutMs: 2000);
        Assert.Equal(1, stopped.GetProperty("event").GetProperty("matched").GetInt32());
    }

    [Fact]
    public void A_scan_started_during_another_stops_only_at_its_own_end()
    {
        using var helper = new HelperProcess([InRange[0]]);

        helper.Send("""{"id":"s","op":"scan.start"}""");
        helper.Until(e => AddedAddress(e) == "98:D3:31:F5:2A:07");
        helper.Send("""{"id":"r","op":"scan.start","args":{"totalTimeoutMs":1500}}""");
        helper.Until(e => IsEvent(e, "scan.started"));

        // The first line of either kind must be an update, so starting the second scan did not
        // stop scanning at once; the second scan's own 1500 ms end follows.
        Assert.True(IsEvent(helper.Until(e => IsEvent(e, "scan.stopped") || IsEvent(e, "device.updated")), "device.updated"));
        helper.Until(e => IsEvent(e, "scan.stopped"), timeoutMs: 2000);
    }

    [Fact]
    public void A_device_not_seen_within_the_expiry_is_removed()
    {
        using var helper = new HelperProcess([InRange[0]]);

        helper.Send("""{"id":"s","op":"scan.start","args":{"sliceMs":100,"scanExpiryMs":300}}""");

        helper.Until(e => AddedAddress(e) == "98:D3:31:F5:2A:07");
        var removed = helper.Until(e => IsEvent(e, "device.removed"), timeoutMs: 2000);
        Assert.Equal("98:D3:31:F5:2A:07", removed.GetProperty("event").GetProperty("address").GetString());
    }
}
