/*
 * Carries the helper's protocol over stdin and stdout. A background loop reads lines, turns each
 * one into a command and queues it on a channel that the dispatcher drains. Write methods wrap
 * events, base64 data and errors in envelopes, and each envelope is written as one flushed line
 * under a lock. A single cancellation source ties the parts together: stdin ending, a shutdown
 * request or disposal cancels it, and the reader's completion of the channel lets the consumer's
 * loop finish.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Briberix.BtLinkHelper.Protocol;

namespace Briberix.BtLinkHelper.Runtime;

/// <summary>
/// Newline-delimited JSON over UTF-8 stdin/stdout. Commands are forwarded to
/// an unbounded inbound channel; events and binary data are serialized on a
/// single write lock so stdout writes don't interleave.
/// </summary>
public sealed class StdioTransport : IAsyncDisposable
{
    private readonly Stream _stdoutStream;
    private readonly StreamWriter _stdoutWriter;
    private readonly StreamReader _stdinReader;
    /// <summary>
    /// SingleReader and SingleWriter fit how it is used: only ReadLoopAsync writes to the channel
    /// and only Program reads from it.
    /// </summary>
    private readonly Channel<ControlCommand> _inbound = Channel.CreateUnbounded<ControlCommand>(
        new UnboundedChannelOptions { SingleReader = true, SingleWriter = true });
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Null-valued properties are dropped, so each envelope carries only the fields its kind uses.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };

    public StdioTransport()
    {
        _stdoutStream = Console.OpenStandardOutput();
        // UTF8Encoding(false) writes no byte order mark, and "\n" gives the same line ending on
        // every platform. AutoFlush is off because WriteEnvelopeAsync flushes after each line.
        _stdoutWriter = new StreamWriter(_stdoutStream, new System.Text.UTF8Encoding(false))
        {
            AutoFlush = false,
            NewLine = "\n",
        };
        _stdinReader = new StreamReader(
            Console.OpenStandardInput(),
            System.Text.Encoding.UTF8);
    }

    public CancellationToken Cancellation => _cts.Token;
    public ChannelReader<ControlCommand> InboundReader => _inbound.Reader;

    public Task StartAsync()
    {
        // The returned task is never awaited by Program; errors inside the loop are reported as
        // frames instead.
        return Task.Run(ReadLoopAsync);
    }

    public async Task WriteEventAsync(string? requestId, ControlEvent ev)
    {
        var envelope = new OutboundEnvelope { Kind = "event", Id = requestId, Event = ev };
        await WriteEnvelopeAsync(envelope).ConfigureAwait(false);
    }

    /// <summary>
    /// Base64 grows the payload by about a third; for example, 3 bytes become 4 characters.
    /// </summary>
    public async Task WriteBinaryAsync(string sessionId, ReadOnlyMemory<byte> bytes)
    {
        var envelope = new OutboundEnvelope
        {
            Kind = "data",
            Binary = new BinaryFrame
            {
                SessionId = sessionId,
                DataB64 = Convert.ToBase64String(bytes.Span),
            },
        };
        await WriteEnvelopeAsync(envelope).ConfigureAwait(false);
    }

    public async Task WriteErrorAsync(string? id, string code, string message)
    {
        var envelope = new OutboundEnvelope
        {
            Kind = "error",
            Id = id,
            Error = new ErrorInfo { Code = code, Message = message },
        };
        await WriteEnvelopeAsync(envelope).ConfigureAwait(false);
    }

    public void RequestShutdown()
    {
        _cts.Cancel();
    }

    private async Task WriteEnvelopeAsync(OutboundEnvelope envelope)
    {
        var json = JsonSerializer.Serialize(envelope, JsonOptions);
        // Serialization happens outside the lock to keep it short; waiting ignores the shutdown
        // token, so what is disposed after shutdown, such as open rfcomm sessions, still reports.
        await _writeLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Writing the line and flushing under the lock keeps each envelope whole on stdout and
            // sends it without waiting for later output.
            await _stdoutWriter.WriteLineAsync(json).ConfigureAwait(false);
            await _stdoutWriter.FlushAsync().ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private async Task ReadLoopAsync()
    {
        try
        {
            string? line;
            // Cancellation is checked only between lines, and ReadLineAsync takes no token, so a
            // pending read continues until a line or end of stream arrives. A null line means
            // stdin closed, which ends the loop.
            while (!_cts.IsCancellationRequested && (line = await _stdinReader.ReadLineAsync().ConfigureAwait(false)) != null)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                ControlCommand? cmd;
                try
                {
                    cmd = JsonSerializer.Deserialize<ControlCommand>(line, JsonOptions);
                }
                catch (JsonException ex)
                {
                    // Malformed JSON gets an error with no id, because none could be read, and
                    // reading continues with the next line.
                    await WriteErrorAsync(null, "bad-json", ex.Message).ConfigureAwait(false);
                    continue;
                }

                // A literal null or a command without an op is dropped silently, with no reply.
                if (cmd is null || string.IsNullOrEmpty(cmd.Op))
                {
                    continue;
                }

                // The channel is unbounded, so this write waits only when the token is already
                // cancelled.
                await _inbound.Writer.WriteAsync(cmd, _cts.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Normal shutdown path.
        }
        catch (Exception ex)
        {
            await WriteErrorAsync(null, "stdin-loop", ex.Message).ConfigureAwait(false);
        }
        finally
        {
            // Completing the channel ends the consumer's ReadAllAsync loop, and cancelling stops
            // the watchdog and other token users. This runs on every exit path, including end of
            // stdin.
            _inbound.Writer.TryComplete();
            _cts.Cancel();
        }
    }

    /// <summary>
    /// Cancels first so that loops watching the token stop, then flushes any buffered output before
    /// the streams are disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        await _stdoutWriter.FlushAsync().ConfigureAwait(false);
        _stdoutWriter.Dispose();
        _stdinReader.Dispose();
        _cts.Dispose();
    }
}
