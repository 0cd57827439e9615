using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace HistoryChecker.Updater.Tests;

// The stub channel (stubs/channel.sh) publishing the stand-in app 1.0.0-alpha.2 and a launcher 9.0.0 on a free
// port, and the stand-in app 1.0.0-alpha.1 built to be the installed one. Each test writes the alpha.json it needs.
public sealed class Channel : IDisposable
{
    /// <summary>
    /// Five directory levels above the test binaries' folder.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    public readonly string Folder = NewFolder();
    /// <summary>
    /// The "app" folder sits inside its own temp folder, and Dispose deletes that parent.
    /// </summary>
    public readonly string InstalledApp = Path.Combine(NewFolder(), "app");
    public readonly string Url;
    public readonly string Manifest;
    private readonly Process _server;

    public Channel()
    {
        // The build finishes before the server starts, so the installed app exists before any test
        // runs.
        Start("dotnet", $"build \"{Root}/stubs/HistoryChecker.Alpha\" -nologo -v q -p:Version=1.0.0-alpha.1 -o \"{InstalledApp}\"").WaitForExit();
        // Port 0 makes the OS pick a free port; the listener is closed at once so the script can
        // bind that port.
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/alpha.json";
        ProcessStartInfo start = new("bash", $"\"{Root}/stubs/channel.sh\" \"{Folder}\" 1.0.0-alpha.2 9.0.0") { UseShellExecute = false };
        start.EnvironmentVariables["PORT"] = port.ToString();
        _server = Process.Start(start)!;
        // Retries every 500 ms; the filter lets a WebException escape, and fail the fixture, only
        // once the server has exited or five minutes have passed.
        for (var timeout = Stopwatch.StartNew(); ; Thread.Sleep(500))
        {
            try { Manifest = new WebClient().DownloadString(Url); break; }
            catch (WebException) when (!_server.HasExited && timeout.Elapsed < TimeSpan.FromMinutes(5)) { }
        }
    }

    /// <summary>
    /// Overwrites the served alpha.json, so the launcher's next request gets this text.
    /// </summary>
    public void Publish(string manifest) => File.WriteAllText(Path.Combine(Folder, "alpha.json"), manifest);

    public static string NewFolder() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"hc-test-{Guid.NewGuid():N}")).FullName;

    public static Process Start(string file, string arguments) =>
        Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false })!;

    public void Dispose()
    {
        if (!_server.HasExited) _server.Kill();
        Directory.Delete(Folder, true);
        Directory.Delete(Path.GetDirectoryName(InstalledApp)!, true);
    }
}
