/*
 * Integration tests that run DotnetUpgrader.exe as a Mono child process and check its exit code,
 * console output and the log file it writes. The constructor copies the program into a temp
 * folder, picks a free port and starts Serve in the background to answer downloads. Run launches
 * the program with environment variables for the registry location and the download link. Dispose
 * stops the server and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

// Each test runs DotnetUpgrader.exe under Mono from another working folder, in a fresh folder
// with a space in its name (as under Program Files) and its own registry.
public class UpgradeTests : IDisposable
{
    const string Installer = "NDP462-KB3151800-x86-x64-AllOS-ENU.exe";
    readonly string dir = Directory.CreateTempSubdirectory("upgrader ").FullName;
    readonly HttpListener server = new HttpListener();
    readonly string prefix;

    public UpgradeTests()
    {
        File.Copy(Path.Combine(AppContext.BaseDirectory, "DotnetUpgrader.exe"), Path.Combine(dir, "DotnetUpgrader.exe"));
        // Port 0 lets the OS choose a free port; the probe is stopped so the HttpListener can bind
        // that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        server.Prefixes.Add(prefix);
        server.Start();
        Task.Run(Serve);
    }

    async Task Serve()
    {
        while (server.IsListening)
        {
            var context = await server.GetContextAsync();
            // Only the exact installer path gets the file's bytes; any other path, such as
            // missing.exe, gets a 404.
            if (context.Request.Url.AbsolutePath == "/" + Installer)
                using (var file = File.OpenRead(Path.Combine(AppContext.BaseDirectory, Installer)))
                    file.CopyTo(context.Response.OutputStream);
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    (int code, string console, string log) Run(string name)
    {
        // The working folder is dir/work, so "../DotnetUpgrader.exe" points at the copy in dir;
        // the asserts look for the log and upgrade folder in dir, not in work.
        var start = new ProcessStartInfo("mono", "../DotnetUpgrader.exe") { WorkingDirectory = Directory.CreateDirectory(Path.Combine(dir, "work")).FullName, RedirectStandardOutput = true };
        start.Environment["MONO_IOMAP"] = "all";
        start.Environment["MONO_REGISTRY_PATH"] = Path.Combine(dir, "registry");
        start.Environment["DOTNETUPGRADER_LINK"] = prefix + name;
        using var process = Process.Start(start);
        // Standard output is read to the end before WaitForExit, so a full pipe cannot block the
        // child.
        var console = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, console, File.ReadAllText(Path.Combine(dir, "dotnetnupgraderlog.txt")));
    }

    public void Dispose()
    {
        server.Close();
        Directory.Delete(dir, true);
    }

    [Fact]
    public void FirstRunDownloadsAndInstallsSecondRunStopsAt462()
    {
        var first = Run(Installer);
        Assert.Equal(0, first.code);
        Assert.True(File.Exists(Path.Combine(dir, "upgrade", Installer)));
        Assert.Contains("Installer stand-in: /q /norestart /log", first.log);
        Assert.Contains("Exit code: 0", first.log);

        var second = Run(Installer);
        Assert.Contains("Current .NET version (release#): 394802", second.log);
        Assert.DoesNotContain("Checking for installer", second.console);
    }

    [Fact]
    public void InstallerAlreadyThereIsUsedAndItsExitCodeHandedOn()
    {
        var script = Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "upgrade")).FullName, Installer);
        // $# expands to the argument count, so the log must show four arguments plus the stderr
        // text.
        File.WriteAllText(script, "#!/bin/sh\necho \"installer failed, {$#} switches\" >&2\nexit 42\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var run = Run(Installer);
        Assert.Equal(42, run.code);
        Assert.DoesNotContain("Downloading", run.log);
        Assert.Contains("installer failed, {4} switches", run.log);
        Assert.Contains("Exit code: 42", run.log);
    }

    [Fact]
    public void FailedDownloadIsLoggedAndRunsNothing()
    {
        var run = Run("missing.exe");
        Assert.Equal(1, run.code);
        Assert.Contains("EXCEPTION:", run.log);
        Assert.DoesNotContain("Installing", run.log);
        Assert.False(File.Exists(Path.Combine(dir, "upgrade", Installer)));
    }

    [Fact]
    public void InstallerThatCannotStartOrUpgradeFolderThatCannotBeMadeFailsTheRun()
    {
        var upgrade = Directory.CreateDirectory(Path.Combine(dir, "upgrade")).FullName;
        // A plain text file cannot be started as a program, so the run must fail.
        File.WriteAllText(Path.Combine(upgrade, Installer), "not a program");
        var run = Run(Installer);
        Assert.Equal(1, run.code);
        Assert.Contains("EXCEPTION:", run.log);

        Directory.Delete(upgrade, true);
        // A file at the upgrade path stops the folder from being created.
        File.WriteAllText(upgrade, "");
        run = Run(Installer);
        Assert.Equal(1, run.code);
        Assert.Contains("at DotnetUpgrader.Program.DownloadUpgrade", run.console);
    }
}
