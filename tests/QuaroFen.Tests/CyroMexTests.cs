/*
 * Tests UpdateApply from CyroMex, which copies a new launcher folder over an installed one and
 * puts back the replaced files when something fails. Each case builds a source folder and a target
 * folder in a TempDir and calls UpdateApply.Run or TryRestore directly. It then reads the target
 * back to see what was replaced, kept, backed up or rolled back. The last case runs the built
 * CyroMex.dll through dotnet as a child process and checks only its exit codes.
 */
using System.Diagnostics;
using CyroMex;

namespace QuaroFen.Tests;

public class CyroMexTests
{
    [Fact]
    public void ReplacesFilesAndKeepsTheConfigAndPreservedFolders()
    {
        using var dir = new TempDir();
        dir.Write("to/QuaroFen.exe", "old launcher");
        dir.Write("to/launcher-config.json", "{\"ClientRoot\":\"mine\"}");
        dir.Write("to/LauncherLogs/launcher.log", "old log");
        dir.Write("new/QuaroFen.exe", "new launcher");
        dir.Write("new/Ui/index.html", "<html>");
        dir.Write("new/launcher-config.json", "{}");
        dir.Write("new/Game/system/l2.exe", "packaged game");

        // Run returns 0 here even though the restart path names nothing that exists.
        Assert.Equal(0, UpdateApply.Run(0, dir.Combine("new"), dir.Combine("to"), dir.Combine("to", "missing-restart")));

        Assert.Equal("new launcher", File.ReadAllText(dir.Combine("to", "QuaroFen.exe")));
        Assert.Equal("<html>", File.ReadAllText(dir.Combine("to", "Ui", "index.html")));
        // The package's own launcher-config.json must not overwrite the installed one,
        // LauncherLogs must survive, and the Game folder the package carries must not be copied in
        // at all.
        Assert.Equal("{\"ClientRoot\":\"mine\"}", File.ReadAllText(dir.Combine("to", "launcher-config.json")));
        Assert.Equal("old log", File.ReadAllText(dir.Combine("to", "LauncherLogs", "launcher.log")));
        Assert.False(Directory.Exists(dir.Combine("to", "Game")));
        // The replaced launcher's old text ends up under .update-backup, and no .selrerex-staging
        // folder is left after a successful run.
        Assert.Equal("old launcher", File.ReadAllText(dir.Combine("to", ".update-backup", "QuaroFen.exe")));
        Assert.False(Directory.Exists(dir.Combine("to", ".selrerex-staging")));
    }

    [Fact]
    public void RollsBackReplacedFilesWhenACopyFails()
    {
        using var dir = new TempDir();
        dir.Write("to/QuaroFen.exe", "old launcher");
        // A file where the update needs a folder makes the second copy fail.
        dir.Write("to/Ui", "not a folder");
        dir.Write("new/QuaroFen.exe", "new launcher");
        dir.Write("new/Ui/index.html", "<html>");

        // QuaroFen.exe is replaced first, and then the copy into Ui fails, so the 1 result must
        // come with the old launcher text back in place.
        Assert.Equal(1, UpdateApply.Run(0, dir.Combine("new"), dir.Combine("to"), ""));

        Assert.Equal("old launcher", File.ReadAllText(dir.Combine("to", "QuaroFen.exe")));
    }

    [Fact]
    public void AFailureBeforeTheBackupKeepsTheInstalledVersion()
    {
        using var dir = new TempDir();
        dir.Write("to/QuaroFen.exe", "launcher 2");
        dir.Write("to/.update-backup/QuaroFen.exe", "launcher 1");
        // A file where the staging folder goes makes staging fail.
        dir.Write("to/.selrerex-staging", "");
        dir.Write("new/QuaroFen.exe", "launcher 3");

        // An older backup already exists. Staging fails before any new backup is taken, so
        // launcher 2 must stay installed and the older launcher 1 must not be brought back.
        Assert.Equal(1, UpdateApply.Run(0, dir.Combine("new"), dir.Combine("to"), ""));

        Assert.Equal("launcher 2", File.ReadAllText(dir.Combine("to", "QuaroFen.exe")));
    }

    [Fact]
    public void RestoreGoesOnPastAFileThatCannotBeRestored()
    {
        using var dir = new TempDir();
        dir.Write("backup/Ui", "old page");
        dir.Write("backup/QuaroFen.exe", "old launcher");
        // A folder where the backed-up file goes makes its restore fail.
        dir.Write("to/Ui/index.html", "<html>");
        dir.Write("to/QuaroFen.exe", "new launcher");

        // A failure on Ui must not stop QuaroFen.exe from being restored; the test checks only the
        // file that can be restored.
        UpdateApply.TryRestore(dir.Combine("backup"), dir.Combine("to"), dir.Combine("to"));

        Assert.Equal("old launcher", File.ReadAllText(dir.Combine("to", "QuaroFen.exe")));
    }

    [Theory]
    [InlineData(2, "--from", "a")]
    [InlineData(1, "--wait", "0", "--from", "/no/such/folder", "--to", "/tmp", "--restart", "x")]
    public void ProgramExitsWithTwoOnBadArgumentsAndOneOnABadFolder(int expected, params string[] args)
    {
        // Standard error is redirected and read to the end before WaitForExit, so a full pipe
        // cannot stall the child. The test expects exit code 2 when only --from is given, and 1
        // when --from names a folder that does not exist.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CyroMex.dll"));
        foreach (var a in args)
            start.ArgumentList.Add(a);
        using var process = Process.Start(start)!;
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(expected, process.ExitCode);
    }
}
