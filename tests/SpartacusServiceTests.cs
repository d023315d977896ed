/*
 * xUnit tests that drive SpartacusService against a shell script installed as Spartacus.exe in a
 * fresh temporary working folder. The constructor and Dispose both uninstall, so each test starts
 * and ends with no service. The script reports its process id and port argument through a file
 * named run, which ReadRun polls. Process liveness is read from /proc, so the tests need a
 * Unix-like system.
 */
using System.Net;
using System.Net.Sockets;
using Spartacus.Utility;
using Xunit;

// The tests share the working folder and the stand-in's services, so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Spartacus.Utility.Tests;

/// <summary>
/// Each test runs in a new working folder, with the "Spartacus" service of the stand-in uninstalled.
/// </summary>
public sealed class SpartacusServiceTests : IDisposable
{
    /// <summary>
    /// Captured before the constructor changes the working directory, so Dispose can restore it.
    /// </summary>
    private readonly string previousFolder = Directory.GetCurrentDirectory();
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;

    public SpartacusServiceTests()
    {
        Directory.SetCurrentDirectory(folder);
        // Constructors cannot await, so the task is waited on; uninstalling first stops a leftover
        // service from making InstallService return false.
        SpartacusService.UninstallServiceAsync().Wait();
    }

    public void Dispose()
    {
        SpartacusService.UninstallServiceAsync().Wait();
        Directory.SetCurrentDirectory(previousFolder);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void GetAppVersion_DropsBuildMetadata_AndFallsBackWithoutApp()
    {
        // With no Spartacus.exe in the folder, the fallback value is expected.
        Assert.Equal("1.0.0", SpartacusService.GetAppVersion());

        // Once the test assembly itself is copied in as the app, its version is expected as 2.3.1.
        File.Copy(typeof(SpartacusServiceTests).Assembly.Location, "Spartacus.exe");
        Assert.Equal("2.3.1", SpartacusService.GetAppVersion());
    }

    [Fact]
    public void InstallService_WithoutApp_Throws()
    {
        Assert.Throws<FileNotFoundException>(() => SpartacusService.InstallService());
    }

    [Fact]
    public async Task Install_Running_Port_Uninstall()
    {
        WriteApp("");
        // Holding 8080 forces the service to be given another port; a null listener is allowed by
        // using.
        using var listener = ListenOn8080();

        Assert.True(SpartacusService.InstallService());
        Assert.True(SpartacusService.IsRunning());
        // A second install while the service exists returns false.
        Assert.False(SpartacusService.InstallService());
        var (pid, port) = await ReadRun();
        Assert.NotEqual(8080, port);
        Assert.Equal(port, SpartacusService.GetAppPort());

        await SpartacusService.UninstallServiceAsync();
        Assert.False(SpartacusService.IsRunning());
        Assert.False(Alive(pid));
        Assert.Equal(8080, SpartacusService.GetAppPort());
        // A second uninstall with nothing installed must complete without throwing.
        await SpartacusService.UninstallServiceAsync();
    }

    [Fact]
    public async Task UninstallService_KillsAppThatOutlivesTheStop()
    {
        // An ignored signal stays ignored across exec, so the sleep survives a stop request and
        // uninstall has to end it another way.
        WriteApp("trap '' TERM");
        Assert.True(SpartacusService.InstallService());
        var (pid, _) = await ReadRun();

        await SpartacusService.UninstallServiceAsync(300);
        Assert.False(Alive(pid));
        Assert.False(SpartacusService.IsRunning());
    }

    /// <summary>
    /// Writes an executable Spartacus.exe that records its process id and its port argument in "run".
    /// </summary>
    private void WriteApp(string firstLine)
    {
        // $$ is the shell's pid, which exec hands on to sleep, so the recorded pid stays the live
        // process for up to 600 seconds.
        File.WriteAllText("Spartacus.exe", $"#!/bin/sh\n{firstLine}\necho $$ \"$1\" > \"$(dirname \"$0\")/run\"\nexec sleep 600\n");
        File.SetUnixFileMode("Spartacus.exe", UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    private async Task<(int Pid, int Port)> ReadRun()
    {
        string run = Path.Combine(folder, "run");
        // Polls up to 100 times at 50 ms, about 5 seconds, and waits for the trailing newline so a
        // half-written line is never parsed.
        for (int i = 0; i < 100 && !(File.Exists(run) && File.ReadAllText(run).EndsWith('\n')); i++)
        {
            await Task.Delay(50);
        }

        string[] words = File.ReadAllText(run).Split(' ', '\n');
        // For example, "4242 Port=8123\n" splits into "4242", "Port=8123" and "", which gives
        // (4242, 8123).
        return (int.Parse(words[0]), int.Parse(words[1]["Port=".Length..]));
    }

    private static TcpListener? ListenOn8080()
    {
        try
        {
            var listener = new TcpListener(IPAddress.Loopback, 8080);
            listener.Start();
            return listener;
        }
        catch (SocketException)
        {
            return null; // already taken, which skips it as well
        }
    }

    private static bool Alive(int pid)
    {
        string stat = $"/proc/{pid}/stat";
        // A process counts as alive only if its stat entry exists and its state field is not Z, so
        // a zombie counts as gone.
        return File.Exists(stat) && !File.ReadAllText(stat).Contains(") Z ");
    }
}
