/*
 * Resolves a Bluetooth address to a device, runs an uncached SDP query for an RFCOMM service, and
 * opens a plain stream socket to the first match. That socket is then registered as a session
 * under a new id. Each session runs a background read loop that forwards received chunks to the
 * transport, tagged with the session id, and writes to a session are serialized. Explicit
 * disconnects, write failures, remote closes, read failures and shutdown all go through
 * DisconnectInternalAsync. It removes the session before disposing it, so only the first caller
 * reports the disconnect.
 */
using System.Collections.Concurrent;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using Briberix.BtLinkHelper.Protocol;
using Briberix.BtLinkHelper.Runtime;

namespace Briberix.BtLinkHelper.Bluetooth;

/// <summary>
/// Manages Bluetooth Classic RFCOMM connections, each tracked as a
/// session. Inbound data is forwarded as binary chunks tagged with the
/// session id; outbound data is written through the session's socket.
/// </summary>
public sealed class RfcommConnectionService : IAsyncDisposable
{
    private readonly StdioTransport _transport;
    /// <summary>
    /// Keys are 32-digit hex Guid strings. A concurrent map is needed because read loops remove
    /// entries from background threads while requests add and look them up.
    /// </summary>
    private readonly ConcurrentDictionary<string, Session> _sessions = new();

    public RfcommConnectionService(StdioTransport transport)
    {
        _transport = transport;
    }

    public async Task ConnectAsync(string requestId, string address, string serviceUuid)
    {
        if (!TryParseBluetoothAddress(address, out var bdaddr))
        {
            await _transport.WriteErrorAsync(requestId, "bad-address",
                $"invalid Bluetooth address: '{address}'").ConfigureAwait(false);
            return;
        }

        BluetoothDevice? device;
        try
        {
            device = await BluetoothDevice.FromBluetoothAddressAsync(bdaddr);
        }
        catch (Exception ex)
        {
            await _transport.WriteErrorAsync(requestId, "device-resolve", ex.Message).ConfigureAwait(false);
            return;
        }
        if (device is null)
        {
            await _transport.WriteErrorAsync(requestId, "device-not-found", address).ConfigureAwait(false);
            return;
        }

        // A null or empty UUID falls back to the Serial Port service id. A non-empty string that
        // is not a valid Guid makes Guid.Parse throw, and that exception is not caught here.
        var svcId = string.IsNullOrEmpty(serviceUuid)
            ? RfcommServiceId.SerialPort
            : RfcommServiceId.FromUuid(Guid.Parse(serviceUuid));

        // Uncached makes the query go to the device instead of reusing stored service records.
        var rfcommServicesResult = await device.GetRfcommServicesForIdAsync(
            svcId,
            BluetoothCacheMode.Uncached);
        if (rfcommServicesResult.Error != BluetoothError.Success
            || rfcommServicesResult.Services.Count == 0)
        {
            await _transport.WriteErrorAsync(requestId, "no-spp",
                $"SDP returned {rfcommServicesResult.Error} / {rfcommServicesResult.Services.Count} services")
                .ConfigureAwait(false);
            return;
        }
        // Only the first service returned is used, even when SDP lists several.
        var svc = rfcommServicesResult.Services[0];

        var socket = new StreamSocket();
        try
        {
            await socket.ConnectAsync(svc.ConnectionHostName, svc.ConnectionServiceName, SocketProtectionLevel.PlainSocket);
        }
        catch (Exception ex)
        {
            // The socket is disposed here because no session has taken ownership of it yet.
            socket.Dispose();
            await _transport.WriteErrorAsync(requestId, "connect-failed", ex.Message).ConfigureAwait(false);
            return;
        }

        var sessionId = Guid.NewGuid().ToString("N");
        var session = new Session(sessionId, address, socket, _transport,
            reason => DisconnectInternalAsync(sessionId, reason));
        // The session is stored before its read loop starts, so an immediate remote close can
        // still find and remove it and report the disconnect.
        _sessions[sessionId] = session;
        session.StartReadLoop();
        await _transport.WriteEventAsync(requestId, new ControlEvent
        {
            Type = "rfcomm.connected",
            SessionId = sessionId,
            Address = address,
        }).ConfigureAwait(false);
    }

    public async Task WriteAsync(string requestId, string sessionId, byte[] data)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
        {
            await _transport.WriteErrorAsync(requestId, "no-session", sessionId).ConfigureAwait(false);
            return;
        }
        try
        {
            await session.WriteAsync(data).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await _transport.WriteErrorAsync(requestId, "write-failed", ex.Message).ConfigureAwait(false);
            // The failed session is torn down after the error is reported. Its disconnected event
            // carries the exception message and no request id.
            await DisconnectInternalAsync(sessionId, ex.Message).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A session id that is unknown or already removed produces no event and no error.
    /// </summary>
    public Task DisconnectAsync(string requestId, string sessionId)
        => DisconnectInternalAsync(sessionId, reason: null, requestId: requestId);

    private async Task DisconnectInternalAsync(string sessionId, string? reason, string? requestId = null)
    {
        // TryRemove makes teardown run at most once per session. When a read failure and an
        // explicit disconnect race, only the caller that removes the entry disposes the session
        // and emits the event.
        if (!_sessions.TryRemove(sessionId, out var session)) return;
        await session.DisposeAsync().ConfigureAwait(false);
        await _transport.WriteEventAsync(requestId, new ControlEvent
        {
            Type = "rfcomm.disconnected",
            SessionId = sessionId,
            Reason = reason,
        }).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // Takes a snapshot first because each disconnect removes entries from the dictionary
        // during the loop.
        foreach (var (sessionId, _) in _sessions.ToArray())
            await DisconnectInternalAsync(sessionId, "shutdown").ConfigureAwait(false);
    }

    // Drops any separators and parses the remaining 12 hex digits.
    private static bool TryParseBluetoothAddress(string address, out ulong bdaddr)
    {
        bdaddr = 0;
        // Keeps only 0-9, a-f and A-F. For example, "01:23:45:67:89:AB" becomes "0123456789AB". A
        // "0x" prefix keeps its 0, giving 13 digits, which is rejected.
        var s = new string(address.Where(Uri.IsHexDigit).ToArray());
        // Twelve hex digits are 48 bits, so a value that passes this check always fits in the
        // ulong.
        if (s.Length != 12) return false;
        return ulong.TryParse(s, System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture, out bdaddr);
    }

    private sealed class Session : IAsyncDisposable
    {
        private readonly string _sessionId;
        private readonly string _address;
        private readonly StreamSocket _socket;
        private readonly StdioTransport _transport;
        /// <summary>
        /// Points back to the owning service's DisconnectInternalAsync, so the session can remove
        /// and report itself when its read loop ends.
        /// </summary>
        private readonly Func<string?, Task> _onClosed;
        private readonly DataWriter _writer;
        private readonly DataReader _reader;
        private CancellationTokenSource? _readCts;
        private readonly SemaphoreSlim _writeLock = new(1, 1);

        public Session(string sessionId, string address, StreamSocket socket, StdioTransport transport,
            Func<string?, Task> onClosed)
        {
            _sessionId = sessionId;
            _address = address;
            _socket = socket;
            _transport = transport;
            _onClosed = onClosed;
            // The byte order affects only typed multi-byte values; the WriteBytes and ReadBytes
            // calls used here copy bytes unchanged.
            _writer = new DataWriter(socket.OutputStream) { ByteOrder = ByteOrder.LittleEndian };
            // Partial lets LoadAsync complete with whatever bytes are available instead of waiting
            // for the full requested count.
            _reader = new DataReader(socket.InputStream)
            {
                InputStreamOptions = InputStreamOptions.Partial,
                ByteOrder = ByteOrder.LittleEndian,
            };
        }

        public void StartReadLoop()
        {
            _readCts = new CancellationTokenSource();
            // The task is not awaited. Exceptions in the loop are caught inside ReadLoopAsync
            // itself.
            _ = Task.Run(() => ReadLoopAsync(_readCts.Token));
        }

        public async Task WriteAsync(byte[] data)
        {
            // One writer at a time, so one call's StoreAsync never flushes bytes buffered by
            // another concurrent call.
            await _writeLock.WaitAsync().ConfigureAwait(false);
            try
            {
                _writer.WriteBytes(data);
                await _writer.StoreAsync();
            }
            finally
            {
                _writeLock.Release();
            }
        }

        private async Task ReadLoopAsync(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // Returns at most 8192 bytes. Larger bursts arrive over several iterations.
                    var count = await _reader.LoadAsync(8192);
                    // Zero bytes means the remote closed the stream; the session is removed and
                    // reported as disconnected.
                    if (count == 0)
                    {
                        // The callback removes and disposes this session, which cancels the token.
                        // The break then ends the loop without reading again.
                        await _onClosed("remote-closed").ConfigureAwait(false);
                        break;
                    }
                    // A fresh array sized exactly to the count is used for each chunk. Chunk
                    // boundaries follow read timing, not the remote side's message boundaries.
                    var buf = new byte[count];
                    _reader.ReadBytes(buf);
                    await _transport.WriteBinaryAsync(_sessionId, buf).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
            // A read ended by the session's own disposal is not a failure to report.
            catch (Exception) when (token.IsCancellationRequested) { }
            catch (Exception ex)
            {
                // A read failure removes the session and reports it as disconnected.
                await _onClosed(ex.Message).ConfigureAwait(false);
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Cancelling only stops the loop between reads; a LoadAsync already pending ends when
            // the socket is disposed below, typically via an exception that the loop drops.
            _readCts?.Cancel();
            // The stream is detached before Dispose so the writer does not close the socket's
            // stream itself; the socket is disposed last. Each step swallows its own exceptions so
            // that one failure does not skip the rest.
            try { _writer.DetachStream(); _writer.Dispose(); } catch { }
            try { _reader.DetachStream(); _reader.Dispose(); } catch { }
            try { _socket.Dispose(); } catch { }
            // There is no real asynchronous work; this line only satisfies the async signature.
            await Task.CompletedTask;
        }
    }
}
