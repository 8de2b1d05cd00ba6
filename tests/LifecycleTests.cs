/*
 * Checks how the helper ends and how it treats malformed input. A shutdown op, stdin closing, and
 * the process named by --parent-pid exiting each give exit code 0. A line that is not JSON gets a
 * bad-json error with no id, and a line with no op gets no reply.
 */
using System.Diagnostics;
using Xunit;
using static Briberix.BtLinkHelper.Tests.HelperProcess;

namespace Briberix.BtLinkHelper.Tests;

public class LifecycleTests
{
    [Fact]
    public void Shutdown_op_and_end_of_stdin_exit_with_0()
    {
        using var byOp = new HelperProcess([]);
        byOp.Send("""{"op":"shutdown"}""");
        Assert.Equal(0, byOp.WaitForExit());

        using var byEof = new HelperProcess([]);
        byEof.Process.StandardInput.Close();
        Assert.Equal(0, byEof.WaitForExit());
    }

    [Fact]
    public void The_parent_exiting_ends_the_helper_with_0()
    {
        using var parent = Process.Start("sleep", "60");
        using var helper = new HelperProcess([], "--parent-pid", parent.Id.ToString());

        parent.Kill();
        parent.WaitForExit();

        Assert.Equal(0, helper.WaitForExit(timeoutMs: 8000));
    }

    [Fact]
    public void Bad_json_is_reported_without_an_id_and_a_line_with_no_op_is_dropped()
    {
        using var helper = new HelperProcess([]);

        helper.Send("not json");
        var badJson = helper.Until(_ => true);
        Assert.Equal("bad-json", badJson.GetProperty("error").GetProperty("code").GetString());
        Assert.False(badJson.TryGetProperty("id", out _));

        helper.Send("""{"id":"x"}""");
        helper.Send("""{"id":"y","op":"paired.snapshot"}""");
        // The next line out is y's reply, so the line with no op produced nothing.
        Assert.Equal("y", helper.Until(_ => true).GetProperty("id").GetString());
    }
}
