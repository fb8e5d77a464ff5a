/*
 * Copies the built net48 launcher into a temporary folder beside runtime/RallaLia.exe, which is a
 * shell script that exits with 7. It then runs the launcher under Mono and expects that exit code
 * back. The test needs Mono and Unix file modes.
 */
using System.Diagnostics;
using Xunit;

namespace RallaLia.Tests;

public class LauncherTests
{
    [Fact]
    public void Launcher_StartsTheRuntimeAppAndReturnsItsExitCode()
    {
        var launcher = Path.Combine(BuildOutput.Of("src/RallaLia.Launcher", "net48"), "RallaLia.exe");
        var folder = Directory.CreateTempSubdirectory("launcher_").FullName;
        File.Copy(launcher, Path.Combine(folder, "RallaLia.exe"));
        var app = Path.Combine(folder, "runtime", "RallaLia.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(app)!);
        File.WriteAllText(app, "#!/bin/sh\nexit 7\n");
        File.SetUnixFileMode(app, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        using var process = Process.Start("mono", [Path.Combine(folder, "RallaLia.exe")]);
        process.WaitForExit();
        Assert.Equal(7, process.ExitCode);
        Directory.Delete(folder, true);
    }
}
