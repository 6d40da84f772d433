/*
 * Tests the installer end to end by running its built DLL through dotnet with a throwaway HOME,
 * answering its one prompt on stdin, then checking the exit code, the printed lines and the files
 * left on disk. Every test goes through Run, which gives each call its own home folder but shares
 * the class's temp root, so an install folder under root persists across calls within one test.
 * Dispose deletes the root afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class InstallerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty root.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("TrafficHubTests_").FullName;

    public void Dispose()
    {
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Runs the built installer as its user does, with a fresh working folder that is also HOME,
    /// writes the answer to its prompt and returns its exit code, its output and that folder.
    /// </summary>
    private (int Code, string Output, string Home) Run(string answer, params string[] args)
    {
        // A GUID-named home per call keeps runs from sharing HOME, so the default-folder check
        // sees only its own install.
        string home = Path.Combine(root, "home_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
        ProcessStartInfo psi = new ProcessStartInfo("dotnet");
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SetupTrafficHubInstaller.dll"));
        foreach (string arg in args) psi.ArgumentList.Add(arg);
        psi.WorkingDirectory = home;
        psi.Environment["HOME"] = home;
        // Removing this variable stops the host's setting from moving the default folder away from
        // HOME/.local/share, which the default-folder test expects.
        psi.Environment.Remove("XDG_DATA_HOME");
        // The /D test writes %TRAFFICHUB_TEST_ROOT% literally, so the installer must expand it
        // from this variable.
        psi.Environment["TRAFFICHUB_TEST_ROOT"] = root;
        psi.RedirectStandardInput = true;
        psi.RedirectStandardOutput = true;
        using (Process p = Process.Start(psi))
        {
            // Stdin is written and closed before output is read, so a prompt cannot block; an
            // empty answer sends a bare newline, which the tests treat as taking the [Y/n]
            // default.
            p.StandardInput.WriteLine(answer);
            p.StandardInput.Close();
            // Draining stdout before WaitForExit avoids a deadlock once the pipe buffer fills.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output, home);
        }
    }

    [Fact]
    public void QuietInstallCopiesProgramFilesAndWritesConfig()
    {
        string dir = Path.Combine(root, "install");
        var run = Run("", "--dir=" + dir, "--quiet");

        Assert.Equal(0, run.Code);
        Assert.Contains("[OK] TrafficHub installed.", run.Output);
        Assert.True(File.Exists(Path.Combine(dir, "TrafficHub.exe")));
        Assert.Equal(File.ReadAllText(Path.Combine(dir, "config.example.json")), File.ReadAllText(Path.Combine(dir, "secrets", "config.json")));
        // The secrets folder must hold config.json and nothing else.
        Assert.Equal(new[] { Path.Combine(dir, "secrets", "config.json") }, Directory.GetFileSystemEntries(Path.Combine(dir, "secrets")));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(dir, "data")));
        Assert.False(File.Exists(Path.Combine(dir, "payload.zip")));
        Assert.DoesNotContain("[Y/n]", run.Output);
        Assert.DoesNotContain("Press any key to close...", run.Output);
    }

    [Fact]
    public void ReinstallKeepsUserSecretsAndDataAndRestoresProgramFiles()
    {
        string dir = Path.Combine(root, "install");
        Run("", "--dir=" + dir, "--quiet");
        string launcher = Path.Combine(dir, "TrafficHub.exe");
        byte[] shipped = File.ReadAllBytes(launcher);
        File.WriteAllText(Path.Combine(dir, "secrets", "config.json"), "{\"edited\":true}");
        File.WriteAllText(Path.Combine(dir, "data", "user.db"), "mine");
        File.WriteAllText(launcher, "changed");

        // The second install goes into the same folder over the edited files.
        Assert.Equal(0, Run("", "--dir=" + dir, "--quiet").Code);

        Assert.Equal("{\"edited\":true}", File.ReadAllText(Path.Combine(dir, "secrets", "config.json")));
        Assert.Equal(new[] { Path.Combine(dir, "data", "user.db") }, Directory.GetFileSystemEntries(Path.Combine(dir, "data")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(dir, "data", "user.db")));
        // The launcher overwritten above must come back byte for byte.
        Assert.Equal(shipped, File.ReadAllBytes(launcher));
    }

    [Fact]
    public void InstallFolderComesFromQuotedDArgumentOrDefaultsToLocalData()
    {
        // The quoted value contains a space, so the quotes must be stripped and the variable
        // expanded before use.
        Assert.Equal(0, Run("", "/D=\"%TRAFFICHUB_TEST_ROOT%/my app\"", "--quiet").Code);
        Assert.True(File.Exists(Path.Combine(root, "my app", "TrafficHub.exe")));

        var run = Run("", "--quiet");
        Assert.Equal(0, run.Code);
        Assert.True(File.Exists(Path.Combine(run.Home, ".local", "share", "TrafficHub", "TrafficHub.exe")));
    }

    [Fact]
    public void FirstSetupRunsOnlyWhenAgreedAndNotSkipped()
    {
        string dir = Path.Combine(root, "yes");
        string agreed = Run("", "--dir=" + dir).Output;
        // Agreeing runs the installed program with these flags in the install folder, then ends on
        // the close prompt.
        Assert.Contains("TrafficHub stand-in: args: --setup-only --no-update --no-pause ; folder: " + dir, agreed);
        Assert.EndsWith("Press any key to close...", agreed.TrimEnd());

        string declined = Run("n", "--dir=" + Path.Combine(root, "no")).Output;
        Assert.Contains("[Y/n]", declined);
        Assert.DoesNotContain("TrafficHub stand-in", declined);

        string skipped = Run("", "--dir=" + Path.Combine(root, "skip"), "--skip-deps").Output;
        Assert.DoesNotContain("[Y/n]", skipped);
        Assert.DoesNotContain("TrafficHub stand-in", skipped);
    }

    [Fact]
    public void FailingStepPrintsErrorAndExitsOne()
    {
        string file = Path.Combine(root, "file");
        File.WriteAllText(file, "");

        // No directory can be created beneath a regular file, so this install must fail.
        var run = Run("", "--dir=" + Path.Combine(file, "install"), "--quiet");

        Assert.Equal(1, run.Code);
        Assert.Contains(run.Output.Split('\n'), line => line.StartsWith("[X] "));

        // An empty --dir value must also fail rather than fall back to the default folder.
        var empty = Run("", "--dir=", "--quiet");
        Assert.Equal(1, empty.Code);
        Assert.Contains(empty.Output.Split('\n'), line => line.StartsWith("[X] "));
    }
}
