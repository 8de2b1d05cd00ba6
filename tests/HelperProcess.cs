/*
 * Starts the built BtLinkHelper.dll under dotnet as a child process whose BTLINK_DEVICES names a
 * temporary device file, and gives tests a JSON-line exchange with it. Send writes one request
 * line to stdin, while Until, Reply and IsEvent read stdout lines, parse each as JSON and match
 * them. WaitForExit checks the exit code, and Device builds one entry of the device file. Dispose
 * kills a helper that is still running and deletes the file.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace Briberix.BtLinkHelper.Tests;

/// <summary>
/// The built helper started as the parent application starts it: a child process with stdin and
/// stdout redirected, BTLINK_DEVICES naming a device file written from the given devices.
/// </summary>
public sealed class HelperProcess : IDisposable
{
    private readonly string _devicesFile = Path.GetTempFileName();
    public Process Process { get; }

    public HelperProcess(string[] devices, params string[] args)
    {
        // The entries from Device are joined into one JSON array, so no devices gives an empty
        // array and a radio with nothing on it.
        File.WriteAllText(_devicesFile, "[" + string.Join(",", devices) + "]");
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BtLinkHelper.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["BTLINK_DEVICES"] = _devicesFile;
        Process = Process.Start(start)!;
    }

    /// <summary>
    /// A service entry is written only when sppPort is given, and only for the Serial Port UUID
    /// that RfcommServiceId.SerialPort uses; the name is always "Device " plus the address.
    /// </summary>
    public static string Device(string address, bool paired, int? rssi, string? pin = null, int? sppPort = null) =>
        JsonSerializer.Serialize(new
        {
            address, name = "Device " + address, paired, rssi, pin,
            services = sppPort is int port ? new Dictionary<string, int> { ["00001101-0000-1000-8000-00805F9B34FB"] = port } : new(),
        });

    public void Send(string line)
    {
        Process.StandardInput.WriteLine(line);
        Process.StandardInput.Flush();
    }

    /// <summary>Reads stdout lines until one matches, and returns it; fails after the timeout.</summary>
    public JsonElement Until(Func<JsonElement, bool> match, int timeoutMs = 5000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (true)
        {
            var read = Process.StandardOutput.ReadLineAsync();
            var left = deadline - DateTime.UtcNow;
            // Each pass waits only for what is left of one deadline shared by all lines read, and
            // a null result means stdout has closed.
            Assert.True(read.Wait(left > TimeSpan.Zero ? left : TimeSpan.Zero), "no matching line in time");
            Assert.NotNull(read.Result);
            var line = JsonDocument.Parse(read.Result!).RootElement;
            if (match(line)) return line;
        }
    }

    public JsonElement Reply(string id, int timeoutMs = 5000) =>
        Until(e => e.TryGetProperty("id", out var i) && i.GetString() == id, timeoutMs);

    public static bool IsEvent(JsonElement e, string type) =>
        e.TryGetProperty("event", out var ev) && ev.GetProperty("type").GetString() == type;

    public int WaitForExit(int timeoutMs = 5000)
    {
        Assert.True(Process.WaitForExit(timeoutMs), "the helper did not exit");
        return Process.ExitCode;
    }

    public void Dispose()
    {
        if (!Process.HasExited) Process.Kill();
        File.Delete(_devicesFile);
    }
}
