/*
 * Runs each test in its own folder: the built launcher goes into launcher/, the channel's
 * installed app goes into launcher/app, and all tests share one Channel fixture. Two manifest
 * variants are made by text replacement from the served one. Launch starts the launcher under
 * mono, pointed at the channel and with XDG_DATA_HOME and TMPDIR set to the test folder. Tests
 * then poll started.txt and the launcher log, and compare the installed exe's bytes with the
 * original build.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace HistoryChecker.Updater.Tests;

// Runs the built launcher under mono, in a fresh folder with the stand-in app 1.0.0-alpha.1 installed in app/.
public sealed class LauncherJobTests : IClassFixture<Channel>, IDisposable
{
    private readonly Channel _channel;
    private readonly string _dir = Channel.NewFolder();
    private readonly string _launcher;
    private readonly string _app;
    private readonly string _noLauncher;
    private readonly string _upToDate;
    private Process? _process;

    public LauncherJobTests(Channel channel)
    {
        _channel = channel;
        _launcher = Path.Combine(_dir, "launcher", "HistoryChecker.Updater.exe");
        _app = Path.Combine(_dir, "launcher", "app");
        // Swaps the test project's path for the launcher project's path, keeping the same
        // configuration and framework subfolders.
        string build = AppContext.BaseDirectory.Replace(
            Path.Combine("tests", "HistoryChecker.Updater.Tests"), Path.Combine("src", "HistoryChecker.Updater"));
        Copy(build, Path.GetDirectoryName(_launcher)!);
        Copy(channel.InstalledApp, _app);
        // The match must be character for character, spacing included. Every test but the
        // self-replacement one publishes this variant without a launcher version.
        _noLauncher = channel.Manifest.Replace("\"launcherVersion\": \"9.0.0\"", "\"launcherVersion\": \"\"");
        // Sets the app version equal to the installed alpha.1.
        _upToDate = _noLauncher.Replace("\"version\": \"1.0.0-alpha.2\"", "\"version\": \"1.0.0-alpha.1\"");
    }

    private string Started => ReadOrEmpty(Path.Combine(_app, "started.txt"));
    /// <summary>
    /// The path follows from XDG_DATA_HOME being set to _dir in Launch.
    /// </summary>
    private string Log => ReadOrEmpty(Path.Combine(_dir, "HistoryChecker", "launcher.log"));
    private byte[] InstalledExe => File.ReadAllBytes(Path.Combine(_app, "HistoryChecker.Alpha.exe"));
    /// <summary>
    /// Equal bytes here and in InstalledExe mean the app was left untouched.
    /// </summary>
    private byte[] OldExe => File.ReadAllBytes(Path.Combine(_channel.InstalledApp, "HistoryChecker.Alpha.exe"));

    [Fact]
    public void Up_to_date_starts_the_installed_app()
    {
        _channel.Publish(_upToDate);
        Launch();
        // Also waits for the launcher to exit, so it can't still be changing files when the bytes
        // are compared.
        WaitFor(() => Started.Contains("History Checker 1.0.0-alpha.1 started") && _process!.HasExited);
        Assert.Equal(OldExe, InstalledExe);
    }

    [Fact]
    public void Later_starts_the_installed_app_and_installs_nothing()
    {
        _channel.Publish(_noLauncher);
        Launch();
        // The click is sent again on each poll until the app has started.
        WaitFor(() =>
        {
            // LATER is at (468, 282) in the window, 100 x 40; a click before it shows lands on nothing.
            Channel.Start("xdotool", "search --onlyvisible --name \"History Checker Launcher\" mousemove --window %1 518 302 click 1").WaitForExit();
            return Started.Contains("History Checker 1.0.0-alpha.1 started");
        });
        Assert.Equal(OldExe, InstalledExe);
        // Neither staging folder beside app may be left behind.
        Assert.False(Directory.Exists(_app + ".previous") || Directory.Exists(_app + ".next"));
    }

    [Fact]
    public void Update_flag_installs_the_newer_app_and_starts_it()
    {
        // A user's file named in Latin-1, which mono can't delete: removing the old version fails after the swap.
        Channel.Start("bash", $"-c \"touch '{_app}'/caf$'\\xe9'.txt\"").WaitForExit();
        _channel.Publish(_noLauncher);
        Launch("--update");
        // Stops waiting on failure as well, so the assertion below reports it at once instead of a
        // 90-second timeout.
        WaitFor(() => Started.Contains("History Checker 1.0.0-alpha.2 started") || Log.Contains("Update failed"));
        Assert.Contains("History Checker 1.0.0-alpha.2 started", Started);
        Assert.NotEqual(OldExe, InstalledExe);
    }

    [Fact]
    public void Newer_launcher_replaces_itself_and_goes_on_with_the_update()
    {
        _channel.Publish(_channel.Manifest);
        Launch("--update");
        WaitFor(() => Started.Contains("History Checker 1.0.0-alpha.2 started"));
        // The launcher now matches the 9.0.0 build served from the channel folder.
        Assert.Equal(File.ReadAllBytes(Path.Combine(_channel.Folder, "HistoryChecker.Updater.exe")), File.ReadAllBytes(_launcher));
    }

    [Fact]
    public void Checksum_mismatch_fails_and_leaves_the_app_as_it_was()
    {
        // Turns every quoted 64-hex-digit value into zeros, so no checksum matches.
        _channel.Publish(Regex.Replace(_noLauncher, "\"[0-9a-f]{64}\"", $"\"{new string('0', 64)}\""));
        Launch("--update");
        WaitFor(() => Log.Contains("Update failed"));
        Assert.Contains("The downloaded update failed SHA-256 verification.", Log);
        Assert.Equal(OldExe, InstalledExe);
        // The app was never started.
        Assert.Equal("", Started);
    }

    [Fact]
    public void Leftover_staged_launcher_is_deleted_at_start()
    {
        File.WriteAllText(_launcher + ".new", "stale");
        _channel.Publish(_upToDate);
        Launch();
        WaitFor(() => _process!.HasExited);
        Assert.False(File.Exists(_launcher + ".new"));
    }

    [Fact]
    public void Missing_package_or_checksum_fails_with_its_own_message()
    {
        // Renames the package key so the launcher can't find it.
        _channel.Publish(_noLauncher.Replace("win-x64-update", "win-x64-other"));
        Launch("--update");
        WaitFor(() => Log.Contains("The Windows update package is missing from the release manifest."));
        // The first launch may still be running; killing it keeps the second launch from sharing
        // its files and log.
        _process!.Kill();

        // Greedy .* without newlines empties the sha256 object only when it sits on one line.
        _channel.Publish(Regex.Replace(_noLauncher, "\"sha256\": {.*}", "\"sha256\": {}"));
        Launch("--update");
        WaitFor(() => Log.Contains("The checksum for HistoryChecker.Alpha-1.0.0-alpha.2-win-x64.zip is missing."));
        Assert.Equal(OldExe, InstalledExe);
    }

    private void Launch(params string[] args)
    {
        // The arguments are joined with spaces, unquoted.
        ProcessStartInfo start = new("mono", $"\"{_launcher}\" {string.Join(" ", args)}") { UseShellExecute = false };
        start.EnvironmentVariables["HISTORY_CHECKER_MANIFEST_URL"] = _channel.Url;
        start.EnvironmentVariables["XDG_DATA_HOME"] = _dir;
        start.EnvironmentVariables["TMPDIR"] = _dir;
        _process = Process.Start(start);
    }

    /// <summary>
    /// Polls every 500 ms and fails the test with "timed out" once 90 seconds have passed.
    /// </summary>
    private static void WaitFor(Func<bool> condition)
    {
        var timeout = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(timeout.Elapsed < TimeSpan.FromSeconds(90), "timed out");
            Thread.Sleep(500);
        }
    }

    private static string ReadOrEmpty(string path) => File.Exists(path) ? File.ReadAllText(path) : "";

    /// <summary>
    /// Copies only top-level files, into a fresh folder, so File.Copy never meets an existing file.
    /// </summary>
    private static void Copy(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (string file in Directory.GetFiles(source))
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)));
    }

    public void Dispose()
    {
        if (_process is { HasExited: false }) _process.Kill();
        // Gives the killed process time to let go of its files before the delete.
        Thread.Sleep(500);
        // Uses rm -rf because mono can't delete the Latin-1 file name one test creates.
        Channel.Start("rm", $"-rf \"{_dir}\"").WaitForExit();
    }
}
