/*
 * Runs the launcher: Main opens LauncherForm, whose Shown event calls RunAsync while the window
 * reports progress. When started with --replace-launcher, the process is a staged copy: it waits
 * for the old launcher to exit, copies itself over it and restarts it. Otherwise RunAsync fetches
 * the release manifest and first hands off to a newer launcher if one is listed. It then offers
 * any newer app version, installs a SHA-256-checked package into the app folder and starts the
 * app. Exceptions on that normal path are logged and shown on the failure screen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace HistoryChecker.Updater;

internal static class Program
{
    internal const string ManifestUrl = "https://updates.example/downloads/alpha/alpha.json";

    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new LauncherForm(args));
    }

    internal static async Task RunAsync(LauncherForm window, string[] args)
    {
        // The argument layout is built by StartLauncherUpdateIfNeededAsync: args[1] is the
        // launcher path, args[2] the old launcher's process id, and an optional args[3] of "1"
        // resumes a forced update.
        if (args.Length >= 3 && args[0].Equals("--replace-launcher", StringComparison.OrdinalIgnoreCase))
        {
            window.SetState("UPDATING LAUNCHER", "Installing the new launcher...", 35, false);
            await ReplaceLauncherAsync(args);
            window.CloseSafely();
            return;
        }

        // Removes a launcher .new file left behind when an earlier replacement copied but failed
        // to move.
        CleanupLauncherStages();
        // A replaced launcher is restarted with --update when the update was forced, so the prompt
        // is skipped again.
        bool forceUpdate = args.Contains("--update", StringComparer.OrdinalIgnoreCase);
        string root = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        string appDirectory = Path.Combine(root, "app");
        string executable = Path.Combine(appDirectory, "HistoryChecker.Alpha.exe");
        try
        {
            window.SetState("CHECKING", "Checking the alpha channel for updates...", 8, true);
            await Task.Delay(75);
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            ReleaseManifest? manifest = await LoadManifestAsync(http);
            // True means a staged launcher is waiting for this process to exit, so the window
            // closes instead of starting the app. A manifest that deserializes to null takes the
            // up-to-date path.
            if (manifest is not null && await StartLauncherUpdateIfNeededAsync(http, manifest, forceUpdate, window))
            {
                window.CloseSafely();
                return;
            }
            // A missing executable reads as 0.0.0, so any listed version triggers an install.
            string installed = ReadInstalledVersion(executable);
            if (manifest is not null && Compare(manifest.Version, installed) > 0)
            {
                window.ShowUpdate(manifest.Version);
                // Choosing LATER launches the installed version. If none is installed, LaunchApp
                // throws and the failure screen hides OPEN APP.
                if (forceUpdate || await window.WaitForUpdateChoiceAsync())
                {
                    window.SetState("DOWNLOADING", $"Downloading History Checker {manifest.Version}...", 0, false);
                    await InstallAppAsync(http, manifest, root, appDirectory, window);
                    window.SetState("READY", "Update installed. Starting History Checker...", 100, false);
                    await Task.Delay(450);
                }
            }
            else
            {
                window.SetState("READY", "History Checker is up to date. Starting...", 100, false);
                await Task.Delay(250);
            }
            LaunchApp(executable);
            window.CloseSafely();
        }
        catch (Exception ex)
        {
            Log($"Update failed: {ex}");
            window.ShowFailure(ex.Message, File.Exists(executable));
        }
    }

    internal static void LaunchApp(string executable)
    {
        if (!File.Exists(executable))
            throw new FileNotFoundException("History Checker is not installed. Run the installer again.", executable);

        Process.Start(new ProcessStartInfo(executable)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(executable)!
        });
    }

    /// <summary>
    /// Returns true only after a newer launcher has been downloaded, verified and started. The
    /// current version drops build metadata after '+', so "1.4.0-beta.2+abc" becomes
    /// "1.4.0-beta.2". If that attribute is absent, it falls back to the assembly version and then
    /// to "0.0.0".
    /// </summary>
    private static async Task<bool> StartLauncherUpdateIfNeededAsync(
        HttpClient http, ReleaseManifest manifest, bool resumeUpdate, LauncherForm window)
    {
        string current = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion.Split('+')[0] ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
        if (string.IsNullOrWhiteSpace(manifest.LauncherVersion) || Compare(manifest.LauncherVersion, current) <= 0)
            return false;
        if (!manifest.Downloads.TryGetValue("win-x64-launcher", out string? url))
            return false;

        window.SetState("LAUNCHER UPDATE", "Downloading a small launcher update...", 0, false);
        string target = Environment.ProcessPath
            ?? throw new InvalidOperationException("Launcher path is unavailable.");
        string stage = Path.Combine(Path.GetTempPath(), $"HistoryChecker.Updater.{Guid.NewGuid():N}.exe");
        await DownloadVerifiedAsync(http, manifest, url, stage, window.ReportDownload);
        // The target path is quoted in case it contains spaces. The process id lets the staged
        // copy wait for this process to exit.
        string arguments = $"--replace-launcher \"{target}\" {Environment.ProcessId} {(resumeUpdate ? 1 : 0)}";
        Process.Start(new ProcessStartInfo(stage, arguments) {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(target)!
        });
        return true;
    }

    /// <summary>
    /// Runs inside the staged copy. GetProcessById throws ArgumentException when the parent has
    /// already exited, and that case is ignored. An unparsable id becomes 0, which skips the wait.
    /// </summary>
    private static async Task ReplaceLauncherAsync(string[] args)
    {
        string target = Path.GetFullPath(args[1]);
        _ = int.TryParse(args[2], out int parentId);
        bool resumeUpdate = args.Length >= 4 && args[3] == "1";
        if (parentId > 0)
        {
            try { await Process.GetProcessById(parentId).WaitForExitAsync(); }
            catch (ArgumentException) { }
        }

        string staged = target + ".new";
        Exception? lastError = null;
        // Locked files are retried up to 40 times, 500 ms apart (about 20 seconds), before the
        // last error is rethrown. Clearing lastError on success is what stops the check below from
        // throwing after an earlier failed attempt.
        for (int attempt = 0; attempt < 40; attempt++)
        {
            try
            {
                File.Copy(Environment.ProcessPath!, staged, true);
                File.Move(staged, target, true);
                lastError = null;
                break;
            }
            catch (IOException ex) { lastError = ex; }
            catch (UnauthorizedAccessException ex) { lastError = ex; }
            await Task.Delay(500);
        }
        if (lastError is not null)
            throw new IOException("Could not replace the launcher after waiting for the previous process to release it.", lastError);

        Process.Start(new ProcessStartInfo(target, resumeUpdate ? "--update" : string.Empty) {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(target)!
        });
    }

    private static void CleanupLauncherStages()
    {
        try
        {
            string? current = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(current) && File.Exists(current + ".new"))
                File.Delete(current + ".new");
        }
        catch { }
    }

    /// <summary>
    /// HISTORY_CHECKER_MANIFEST_URL overrides the built-in address, and t adds the current Unix
    /// seconds to the URL. A non-success status throws into RunAsync's failure path.
    /// </summary>
    private static async Task<ReleaseManifest?> LoadManifestAsync(HttpClient http)
    {
        using HttpResponseMessage response = await http.GetAsync(
            $"{Environment.GetEnvironmentVariable("HISTORY_CHECKER_MANIFEST_URL") ?? ManifestUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}");
        response.EnsureSuccessStatusCode();
        using Stream stream = await response.Content.ReadAsStreamAsync();
        return await JsonSerializer.DeserializeAsync<ReleaseManifest>(stream);
    }

    /// <summary>
    /// Files are staged in app.next, then the folders are swapped: app becomes app.previous and
    /// app.next becomes app. If that last move fails, any partial app folder is removed and the
    /// backup is moved back before rethrowing. The finally block always removes the archive, the
    /// extraction folder and any leftover app.next.
    /// </summary>
    private static async Task InstallAppAsync(
        HttpClient http, ReleaseManifest manifest, string root, string appDirectory, LauncherForm window)
    {
        if (!manifest.Downloads.TryGetValue("win-x64-update", out string? url))
            throw new InvalidOperationException("The Windows update package is missing from the release manifest.");

        string archive = Path.Combine(Path.GetTempPath(), $"history-checker-{Guid.NewGuid():N}.zip");
        string extracted = Path.Combine(Path.GetTempPath(), $"history-checker-{Guid.NewGuid():N}");
        string next = Path.Combine(root, "app.next");
        string backup = Path.Combine(root, "app.previous");
        try
        {
            await DownloadVerifiedAsync(http, manifest, url, archive, window.ReportDownload);
            window.SetState("VERIFYING", "Package verified. Preparing files...", 82, true);
            ZipFile.ExtractToDirectory(archive, extracted);
            // The folder holding the first HistoryChecker.Alpha.exe found becomes the source, so a
            // wrapper folder in the package is allowed.
            string? source = Directory.EnumerateFiles(extracted, "HistoryChecker.Alpha.exe", SearchOption.AllDirectories)
                .Select(Path.GetDirectoryName).FirstOrDefault();
            if (source is null)
                throw new InvalidDataException("The update package does not contain HistoryChecker.Alpha.exe.");
            if (Directory.Exists(next)) Directory.Delete(next, true);
            CopyDirectory(source, next);

            window.SetState("INSTALLING", "Installing update and preserving your local profile...", 92, true);
            if (Directory.Exists(backup)) Directory.Delete(backup, true);
            if (Directory.Exists(appDirectory)) Directory.Move(appDirectory, backup);
            try
            {
                Directory.Move(next, appDirectory);
                TryDeleteDirectory(backup);
            }
            catch
            {
                if (Directory.Exists(appDirectory)) Directory.Delete(appDirectory, true);
                if (Directory.Exists(backup)) Directory.Move(backup, appDirectory);
                throw;
            }
        }
        finally
        {
            TryDeleteFile(archive);
            TryDeleteDirectory(extracted);
            TryDeleteDirectory(next);
        }
    }

    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (string file in Directory.EnumerateFiles(source))
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), true);
        foreach (string directory in Directory.EnumerateDirectories(source))
            CopyDirectory(directory, Path.Combine(destination, Path.GetFileName(directory)));
    }

    /// <summary>
    /// Streams the response body to disk in 128 KiB chunks, reporting the running byte count after
    /// each one; total is null without Content-Length. The file is closed before hashing. The
    /// expected digest is looked up by the file name at the end of the URL path, ignoring any query
    /// string. A missing digest or a mismatch throws.
    /// </summary>
    private static async Task DownloadVerifiedAsync(
        HttpClient http, ReleaseManifest manifest, string url, string destination, Action<long, long?> progress)
    {
        using HttpResponseMessage response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        long? total = response.Content.Headers.ContentLength;
        using (Stream input = await response.Content.ReadAsStreamAsync())
        using (FileStream output = new(destination, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, true))
        {
            byte[] buffer = new byte[128 * 1024];
            long received = 0;
            int read;
            while ((read = await input.ReadAsync(buffer)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read));
                received += read;
                progress(received, total);
            }
        }

        string fileName = Path.GetFileName(new Uri(url).AbsolutePath);
        if (!manifest.Sha256.TryGetValue(fileName, out var expected) || string.IsNullOrWhiteSpace(expected))
            throw new InvalidOperationException($"The checksum for {fileName} is missing.");
        using FileStream file = File.OpenRead(destination);
        string actual = Convert.ToHexString(await SHA256.HashDataAsync(file)).ToLowerInvariant();
        if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The downloaded update failed SHA-256 verification.");
    }

    /// <summary>
    /// Build metadata after '+' is dropped, as it is for the launcher version.
    /// </summary>
    private static string ReadInstalledVersion(string executable)
    {
        if (!File.Exists(executable)) return "0.0.0";
        return FileVersionInfo.GetVersionInfo(executable).ProductVersion?.Split('+')[0] ?? "0.0.0";
    }

    /// <summary>
    /// Compares the numeric core, then the prerelease rank, then the build. For example, 1.2.0
    /// beats 1.2.0-rc.5 because rank 3 beats 2, and alpha.10 beats alpha.2. Version treats a
    /// missing part as lower, so 1.2 is older than 1.2.0.
    /// </summary>
    private static int Compare(string left, string right)
    {
        (Version leftVersion, int leftRank, int leftBuild) = Parse(left);
        (Version rightVersion, int rightRank, int rightBuild) = Parse(right);
        int cmp = leftVersion.CompareTo(rightVersion);
        if (cmp != 0) return cmp;
        cmp = leftRank.CompareTo(rightRank);
        return cmp != 0 ? cmp : leftBuild.CompareTo(rightBuild);
    }

    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    private static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, true); }
        catch { }
    }

    /// <summary>
    /// Appends a timestamped line to launcher.log in the local HistoryChecker folder. Failures are
    /// swallowed so logging cannot replace the error being reported.
    /// </summary>
    private static void Log(string message)
    {
        try
        {
            string directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "HistoryChecker");
            Directory.CreateDirectory(directory);
            File.AppendAllText(Path.Combine(directory, "launcher.log"), $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>
    /// Leading 'v' characters are trimmed, and the text splits at the first '-'. No suffix ranks 3,
    /// above rc 2, beta 1 and alpha 0, and unknown labels rank like alpha. The build is the last
    /// dot-separated part, so "beta" alone gives 0. An unparsable core becomes 0.0.
    /// </summary>
    internal static (Version Version, int Rank, int Build) Parse(string value)
    {
        string[] coreAndPrerelease = value.TrimStart('v').Split('-', 2);
        _ = Version.TryParse(coreAndPrerelease[0], out Version? version);
        int rank = 3, build = 0;
        if (coreAndPrerelease.Length == 2)
        {
            string[] parts = coreAndPrerelease[1].Split('.', StringSplitOptions.RemoveEmptyEntries);
            rank = parts[0].ToLowerInvariant() switch { "alpha" => 0, "beta" => 1, "rc" => 2, _ => 0 };
            if (parts.Length > 1) _ = int.TryParse(parts[^1], out build);
        }
        return (version ?? new Version(), rank, build);
    }

    /// <summary>
    /// Properties missing from the JSON keep these defaults. Sha256 maps download file names to hex
    /// digests.
    /// </summary>
    internal sealed class ReleaseManifest
    {
        [JsonPropertyName("version")] public string Version { get; set; } = string.Empty;
        [JsonPropertyName("launcherVersion")] public string LauncherVersion { get; set; } = string.Empty;
        [JsonPropertyName("downloads")] public Dictionary<string, string> Downloads { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        [JsonPropertyName("sha256")] public Dictionary<string, string> Sha256 { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
