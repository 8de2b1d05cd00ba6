/*
 * Entry point for the helper process. It reads an optional parent process id, then builds the
 * stdio transport and the scan, RFCOMM and pairing services, all sharing that one transport. It
 * starts the parent watchdog and the stdin reader, then handles inbound commands one at a time
 * until the transport's cancellation token fires or the inbound channel completes. The services
 * are declared after the transport with await using, so they are disposed first and can still
 * write final frames through it.
 */
using Briberix.BtLinkHelper.Bluetooth;
using Briberix.BtLinkHelper.Protocol;
using Briberix.BtLinkHelper.Runtime;

internal class Program
{
    static int Main(string[] args) => MainAsync(args).GetAwaiter().GetResult();

    private static async Task<int> MainAsync(string[] args)
    {
        int? parentPid = null;
        // The loop stops one short of the end so args[i + 1] always exists, and a trailing
        // "--parent-pid" with no value is ignored. A value that does not parse keeps the scan
        // going; for example, with --parent-pid abc --parent-pid 42 the first pair fails to parse
        // and the second sets 42.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "--parent-pid" && int.TryParse(args[i + 1], out var pid))
            {
                parentPid = pid;
                break;
            }
        }

        await using var transport = new StdioTransport();
        await using var watcher = new DeviceWatcherService(transport);
        await using var rfcomm = new RfcommConnectionService(transport);
        var pairing = new PairingService(transport);

        var watchdog = new ParentProcessWatchdog(parentPid, transport.RequestShutdown);
        // The watchdog task is not awaited. On parent exit it calls RequestShutdown, which cancels
        // the token used by the read loop below.
        _ = watchdog.StartAsync(transport.Cancellation);

        // Runs the stdin loop in the background. When stdin ends, that loop completes the inbound
        // channel and cancels the token, which ends the foreach.
        transport.StartAsync();

        try
        {
            // Each command is awaited before the next is read, so a slow pairing or connect delays
            // every later command.
            await foreach (var cmd in transport.InboundReader.ReadAllAsync(transport.Cancellation))
            {
                try
                {
                    await DispatchAsync(cmd).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Any handler exception, including a FormatException from bad base64 in
                    // rfcomm.write, becomes a "dispatch-failed" error tagged with the command id,
                    // and the loop keeps running.
                    await transport.WriteErrorAsync(cmd.Id, "dispatch-failed", ex.Message).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Normal shutdown.
        }

        // The exit code is 0 whether shutdown came from a command, stdin closing or the watchdog.
        return 0;

        async Task DispatchAsync(ControlCommand cmd)
        {
            // A command with no args gets an empty set, so ops that need nothing still reach their
            // case and scan options use their defaults.
            var args = cmd.Args ?? new CommandArgs();
            switch (cmd.Op)
            {
                case "scan.start":
                    // Missing scan values default to a 10000 ms total timeout, 1000 ms slices and
                    // a 6000 ms expiry.
                    await watcher
                        .StartAsync(
                            args.TotalTimeoutMs ?? 10_000,
                            args.SliceMs ?? 1_000,
                            args.ScanExpiryMs ?? 6_000)
                        .ConfigureAwait(false);
                    break;
                case "scan.stop":
                    await watcher.StopAsync().ConfigureAwait(false);
                    break;
                case "paired.snapshot":
                    await watcher.SnapshotPairedAsync(cmd.Id).ConfigureAwait(false);
                    break;
                // The when guards mean that an op missing its required argument does not match its
                // case. It falls to default and is reported as "unknown-op".
                case "pair.start" when args.Address is not null:
                    await pairing.PairAsync(cmd.Id, args.Address, args.Pin).ConfigureAwait(false);
                    break;
                case "unpair" when args.Address is not null:
                    await pairing.UnpairAsync(cmd.Id, args.Address).ConfigureAwait(false);
                    break;
                case "rfcomm.connect" when args.Address is not null:
                    await rfcomm
                        .ConnectAsync(cmd.Id, args.Address, args.ServiceUuid)
                        .ConfigureAwait(false);
                    break;
                case "rfcomm.disconnect" when args.SessionId is not null:
                    await rfcomm
                        .DisconnectAsync(cmd.Id, args.SessionId)
                        .ConfigureAwait(false);
                    break;
                case "rfcomm.write" when args.SessionId is not null && args.DataB64 is not null:
                    var bytes = Convert.FromBase64String(args.DataB64);
                    await rfcomm.WriteAsync(cmd.Id, args.SessionId, bytes).ConfigureAwait(false);
                    break;
                // Only cancels the token; the loop then ends through OperationCanceledException
                // and disposal follows.
                case "shutdown":
                    transport.RequestShutdown();
                    break;
                default:
                    await transport
                        .WriteErrorAsync(cmd.Id, "unknown-op", cmd.Op)
                        .ConfigureAwait(false);
                    break;
            }
        }
    }
}
