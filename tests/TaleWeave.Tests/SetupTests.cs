using System.Security.Cryptography;
using Xunit;

namespace TaleWeave.Tests;

/// <summary>TaleWeaveSetup.exe run as a process; the app it installs and starts is its child.</summary>
public class SetupTests : ProgramTest {
    static readonly string Folder = "1.0.0-" + Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(BundleZip)))[..8].ToLowerInvariant();
    string Programs => Path.Combine(Data, "Programs", "TaleWeave");

    /// <summary>The TaleWeave.exe that the setup started, once it answers on the standard input and output it inherited.</summary>
    static string StartedApp(Page setup) {
        setup.Send(new { type = "get-config", requestId = "installed" });
        Assert.Equal("config-result", Type(setup.Next("installed")));
        Assert.False(setup.Process.HasExited, "the setup ended before its message box");
        int pid = setup.Process.Id;
        string child = File.ReadAllText($"/proc/{pid}/task/{pid}/children").Trim();
        return File.ReadAllText($"/proc/{child}/cmdline").Split('\0')[1];
    }

    [Fact]
    public void Install_StartsTheApp_AndRunningAgainReusesItsFolder() {
        var first = StartMono(SetupExe);
        Assert.Equal(Path.Combine(Programs, Folder, "TaleWeave.exe"), StartedApp(first));
        End(first.Process);
        var again = StartMono(SetupExe);
        Assert.Equal(Path.Combine(Programs, Folder, "TaleWeave.exe"), StartedApp(again));
        Assert.Equal(new[] { Folder }, Directory.GetDirectories(Programs).Select(Path.GetFileName));
    }

    [Fact]
    public void ChangedFile_IsRepairedIntoANewFolder() {
        var first = StartMono(SetupExe);
        StartedApp(first);
        End(first.Process);
        File.AppendAllText(Path.Combine(Programs, Folder, "www", "index.html"), "<!-- changed -->");
        string repaired = StartedApp(StartMono(SetupExe));
        Assert.StartsWith(Path.Combine(Programs, Folder + "-repair-"), repaired);
        Assert.True(File.Exists(repaired));
    }

    [Fact]
    public void VerifyOnly_ExitsZero_LeavingNothingBehind() {
        var setup = StartMono(SetupExe, "--verify-only");
        Assert.True(setup.Process.WaitForExit(60000), "a message box was shown");
        Assert.Equal(0, setup.Process.ExitCode);
        Assert.Empty(Directory.GetFileSystemEntries(Temp));
        Assert.False(Directory.Exists(Programs));
    }
}
