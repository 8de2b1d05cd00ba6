/*
 * Watches a parent process by polling and calls a supplied action once that process is gone. No
 * pid means no watching at all. Otherwise it checks at a fixed interval until the parent exits,
 * cannot be queried, or the token is cancelled, invoking the callback at most once.
 */
using System.Diagnostics;

namespace Briberix.BtLinkHelper.Runtime;

/// <summary>
/// Requests shutdown of the helper when the parent process disappears.
/// </summary>
public sealed class ParentProcessWatchdog
{
    private readonly int? _parentPid;
    private readonly Action _onParentExit;
    private readonly TimeSpan _pollInterval;

    public ParentProcessWatchdog(
        int? parentPid,
        Action onParentExit,
        TimeSpan? pollInterval = null)
    {
        _parentPid = parentPid;
        _onParentExit = onParentExit;
        // Without an explicit interval the parent is checked every 2 seconds.
        _pollInterval = pollInterval ?? TimeSpan.FromSeconds(2);
    }

    public Task StartAsync(CancellationToken token)
    {
        // Without a parent pid the watchdog never runs and never calls the callback.
        if (_parentPid is null)
        {
            return Task.CompletedTask;
        }

        return Task.Run(() => RunAsync(token), token);
    }

    private async Task RunAsync(CancellationToken token)
    {
        Process parent;
        try
        {
            // GetProcessById throws ArgumentException when no process has that id, so a parent
            // that exited before startup triggers shutdown at once.
            parent = Process.GetProcessById(_parentPid!.Value);
        }
        catch (ArgumentException)
        {
            _onParentExit();
            return;
        }

        try
        {
            while (!token.IsCancellationRequested)
            {
                // The delay comes first, so the first check happens one interval after start, and
                // cancellation during the delay ends the loop through OperationCanceledException.
                await Task.Delay(_pollInterval, token).ConfigureAwait(false);
                try
                {
                    // Refresh discards cached process information so that HasExited reflects the
                    // current state.
                    parent.Refresh();
                    if (parent.HasExited)
                    {
                        _onParentExit();
                        return;
                    }
                }
                catch (InvalidOperationException)
                {
                    _onParentExit();
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Normal shutdown path.
        }
        finally
        {
            parent.Dispose();
        }
    }
}
