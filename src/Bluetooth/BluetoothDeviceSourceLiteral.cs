namespace Briberix.BtLinkHelper.Bluetooth;

/// <summary>
/// String tags naming the source of a device entry.
/// </summary>
internal static class BluetoothDeviceSourceLiteral
{
    /// <summary>
    /// Tag for a device entry reported by a live source.
    /// </summary>
    public const string Live = "live";
    public const string PairedCache = "paired-cache";
}
