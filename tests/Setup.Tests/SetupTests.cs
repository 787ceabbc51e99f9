/*
 * Runs Setup.exe under mono with HOME, XDG_DATA_HOME and TMPDIR pointed into a per-instance temp
 * folder, then checks its exit code, its stdout, the installed Update.exe, leftover
 * MagoLocalSetup-* temp folders and installer.log. The constructor creates the data and temp
 * folders, and Dispose removes the whole tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// Each test runs Setup.exe under mono in a fresh home: LocalApplicationData and the
// temp path both point inside it. The interactive test needs a display (xvfb-run).
public sealed class SetupTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own directory.
    /// </summary>
    private readonly string home = Directory.CreateTempSubdirectory("mago-setup-test-").FullName;

    private string Data => Path.Combine(home, "data");
    private string Temp => Path.Combine(home, "tmp");
    private string InstallerLog => Path.Combine(Data, "MagoLocalInstaller", "installer.log");

    public SetupTests()
    {
        Directory.CreateDirectory(Data);
        Directory.CreateDirectory(Temp);
    }

    public void Dispose()
    {
        Directory.Delete(home, true);
    }

    [Theory]
    [InlineData("--SILENT")]
    [InlineData("/silent")]
    [InlineData("-s")]
    public void SilentInstallPassesArgumentsAndStartsNoApp(string silentSwitch)
    {
        // The space and embedded quotes check that each argument reaches the payload intact and
        // separate.
        var (exitCode, output) = RunSetup(silentSwitch, "C:\\Program Files\\Mago", "say \"hi\"");

        Assert.Equal(0, exitCode);
        // The trailing newline pins the whole line, so a truncated or merged argument fails.
        Assert.Contains("Setup.exe argument: C:\\Program Files\\Mago\n", output);
        Assert.Contains("Setup.exe argument: say \"hi\"\n", output);
        Assert.DoesNotContain("Update.exe starting", output);
        Assert.True(File.Exists(Path.Combine(Data, "MagoLocal", "Update.exe")));
        Assert.Empty(Directory.GetDirectories(Temp, "MagoLocalSetup-*"));
        Assert.Contains("Installer exited with code 0", File.ReadAllText(InstallerLog));
    }

    [Fact]
    public void InteractiveInstallLaunchesTheApp()
    {
        // With no switch the installer passes --silent to the payload, then runs Update.exe
        // --processStart, whose printed line is checked below.
        var (exitCode, output) = RunSetup();

        Assert.Equal(0, exitCode);
        Assert.Contains("Setup.exe argument: --silent\n", output);
        Assert.Contains("Update.exe starting mago-local.exe --squirrel-firstrun\n", output);
        Assert.EndsWith("Installation finished; application launched",
            File.ReadAllLines(InstallerLog).Last());
    }

    [Fact]
    public void FailedInstallReturnsThePayloadExitCode()
    {
        // A file named MagoLocal blocks Directory.CreateDirectory, so the payload catches the
        // exception and returns 2.
        File.WriteAllText(Path.Combine(Data, "MagoLocal"), "");

        var (exitCode, output) = RunSetup("--silent");

        Assert.Equal(2, exitCode);
        Assert.Contains("Setup.exe could not install", output);
        Assert.Contains("Installer exited with code 2", File.ReadAllText(InstallerLog));
        Assert.Empty(Directory.GetDirectories(Temp, "MagoLocalSetup-*"));
    }

    [Fact]
    public void ThrowingInstallLogsTheExceptionAndReturnsOne()
    {
        // A file where the temp folder should be makes setup throw an IOException, which it logs
        // and turns into exit code 1.
        Directory.Delete(Temp);
        File.WriteAllText(Temp, "");

        var (exitCode, _) = RunSetup("--silent");

        Assert.Equal(1, exitCode);
        Assert.Contains("System.IO.IOException", File.ReadAllText(InstallerLog));
    }

    private (int ExitCode, string Output) RunSetup(params string[] args)
    {
        var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Setup.exe"));
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        start.Environment["HOME"] = home;
        start.Environment["XDG_DATA_HOME"] = Data;
        start.Environment["TMPDIR"] = Temp;
        using (var setup = Process.Start(start))
        {
            // Stdout is read before waiting, so a full pipe cannot block the child while
            // WaitForExit runs.
            var output = setup.StandardOutput.ReadToEndAsync();
            if (!setup.WaitForExit(60000))
            {
                // Kill(true) also stops child processes such as the payload.
                setup.Kill(true);
                throw new TimeoutException("Setup.exe did not exit within a minute");
            }
            return (setup.ExitCode, output.Result);
        }
    }
}
