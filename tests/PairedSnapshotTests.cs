/*
 * Checks that paired.snapshot lists only the paired device, which is out of range, marks it as
 * coming from the paired cache, and leaves out the unpaired device that is in range.
 */
using Xunit;
using static Briberix.BtLinkHelper.Tests.HelperProcess;

namespace Briberix.BtLinkHelper.Tests;

public class PairedSnapshotTests
{
    [Fact]
    public void Snapshot_lists_paired_devices_from_the_paired_cache()
    {
        using var helper = new HelperProcess([
            Device("00:1A:7D:DA:71:13", paired: true, rssi: null),
            Device("98:D3:31:F5:2A:07", paired: false, rssi: -70),
        ]);

        helper.Send("""{"id":"1","op":"paired.snapshot"}""");

        var ev = helper.Reply("1").GetProperty("event");
        Assert.Equal("paired.snapshot", ev.GetProperty("type").GetString());
        // Single fails if the in-range unpaired device is listed as well.
        var device = Assert.Single(ev.GetProperty("devices").EnumerateArray());
        Assert.Equal("00:1A:7D:DA:71:13", device.GetProperty("address").GetString());
        Assert.Equal("paired-cache", device.GetProperty("source").GetString());
    }
}
