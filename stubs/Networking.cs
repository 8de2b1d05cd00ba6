// Stand-in for the Windows Runtime Bluetooth API with a simulated radio: an RFCOMM socket is
// real TCP on this machine's loopback, so whatever listens on a service's port plays the
// device's serial port.
using System.Net.Sockets;
using Windows.Devices.Bluetooth;

namespace Windows.Networking
{
    public sealed class HostName
    {
        internal HostName(string hostName) => RawName = hostName;

        internal string RawName { get; }
    }
}

namespace Windows.Networking.Sockets
{
    public enum SocketProtectionLevel { PlainSocket }

    public sealed class StreamSocket : IDisposable
    {
        private readonly TcpClient _client = new();
        private SimulatedDevice? _device;

        public Stream InputStream => _client.GetStream();
        public Stream OutputStream => _client.GetStream();

        public async Task ConnectAsync(HostName remoteHostName, string remoteServiceName, SocketProtectionLevel protectionLevel)
        {
            var port = int.Parse(remoteServiceName);
            await _client.ConnectAsync(remoteHostName.RawName, port).ConfigureAwait(false);
            // The device whose service this port plays counts as connected while the link is open.
            _device = SimulatedRadio.Devices.FirstOrDefault(d => d.Services.ContainsValue(port));
            if (_device is not null) Interlocked.Increment(ref _device.OpenLinks);
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _device, null) is { } device) Interlocked.Decrement(ref device.OpenLinks);
            _client.Dispose();
        }
    }
}

namespace Windows.Storage.Streams
{
    public enum ByteOrder { LittleEndian }

    public enum InputStreamOptions { Partial }

    public sealed class DataReader : IDisposable
    {
        private Stream? _stream;
        private byte[] _loaded = [];

        public DataReader(Stream inputStream) => _stream = inputStream;

        public InputStreamOptions InputStreamOptions { get; set; }
        public ByteOrder ByteOrder { get; set; }

        /// <summary>Completes with what has arrived, up to count bytes; 0 at the end of the stream.</summary>
        public async Task<uint> LoadAsync(uint count)
        {
            var buffer = new byte[count];
            var read = await _stream!.ReadAsync(buffer).ConfigureAwait(false);
            _loaded = [.. _loaded, .. buffer[..read]];
            return (uint)read;
        }

        public void ReadBytes(byte[] value)
        {
            _loaded[..value.Length].CopyTo(value, 0);
            _loaded = _loaded[value.Length..];
        }

        public Stream? DetachStream() => Interlocked.Exchange(ref _stream, null);

        public void Dispose() => _stream?.Dispose();
    }

    public sealed class DataWriter : IDisposable
    {
        private Stream? _stream;
        private readonly MemoryStream _pending = new();

        public DataWriter(Stream outputStream) => _stream = outputStream;

        public ByteOrder ByteOrder { get; set; }

        public void WriteBytes(byte[] value) => _pending.Write(value);

        public async Task<uint> StoreAsync()
        {
            var bytes = _pending.ToArray();
            _pending.SetLength(0);
            await _stream!.WriteAsync(bytes).ConfigureAwait(false);
            return (uint)bytes.Length;
        }

        public Stream? DetachStream() => Interlocked.Exchange(ref _stream, null);

        public void Dispose() => _stream?.Dispose();
    }
}
