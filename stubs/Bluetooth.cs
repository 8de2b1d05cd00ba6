// Stand-in for the Windows Runtime Bluetooth API with a simulated radio: Bluetooth Classic
// devices and their RFCOMM services, each service a TCP port on this machine's loopback.
using System.Net;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Networking;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothCacheMode { Uncached }

    public enum BluetoothError { Success }

    public sealed class BluetoothDevice
    {
        private readonly SimulatedDevice _device;

        private BluetoothDevice(SimulatedDevice device) => _device = device;

        /// <summary>
        /// The selector is a short "paired:True" or "paired:False" string that only
        /// SimulatedRadio.Select reads, where Windows returns an AQS filter string.
        /// </summary>
        public static string GetDeviceSelectorFromPairingState(bool pairingState) => $"paired:{pairingState}";

        public static string GetDeviceSelectorFromBluetoothAddress(ulong bluetoothAddress) => $"address:{bluetoothAddress:X12}";

        public static Task<BluetoothDevice?> FromBluetoothAddressAsync(ulong bluetoothAddress) =>
            Task.FromResult(SimulatedRadio.Select(GetDeviceSelectorFromBluetoothAddress(bluetoothAddress))
                .Select(d => new BluetoothDevice(d)).FirstOrDefault());

        public Task<RfcommDeviceServicesResult> GetRfcommServicesForIdAsync(RfcommServiceId serviceId, BluetoothCacheMode cacheMode) =>
            Task.FromResult(new RfcommDeviceServicesResult(_device.Services
                .Where(s => s.Key == serviceId.Uuid).Select(s => new RfcommDeviceService(s.Value)).ToList()));
    }
}

namespace Windows.Devices.Bluetooth.Rfcomm
{
    public sealed class RfcommServiceId
    {
        private RfcommServiceId(Guid uuid) => Uuid = uuid;

        internal Guid Uuid { get; }

        public static RfcommServiceId SerialPort { get; } = FromUuid(new Guid("00001101-0000-1000-8000-00805F9B34FB"));

        public static RfcommServiceId FromUuid(Guid uuid) => new(uuid);
    }

    public sealed class RfcommDeviceServicesResult
    {
        internal RfcommDeviceServicesResult(IReadOnlyList<RfcommDeviceService> services) => Services = services;

        /// <summary>
        /// Always Success in this stub, where Windows can report errors such as an unreachable
        /// device.
        /// </summary>
        public BluetoothError Error => BluetoothError.Success;
        public IReadOnlyList<RfcommDeviceService> Services { get; }
    }

    public sealed class RfcommDeviceService
    {
        internal RfcommDeviceService(int port) => ConnectionServiceName = port.ToString();

        public HostName ConnectionHostName { get; } = new(IPAddress.Loopback.ToString());
        public string ConnectionServiceName { get; }
    }
}
