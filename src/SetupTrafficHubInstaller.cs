/*
 * Installs the application by unpacking a zip embedded as a manifest resource into a fresh temp
 * folder and copying it into the install folder. It then prepares runtime folders and a default
 * config, adds shortcuts, and can run the installed launcher's first setup. Main fixes the order:
 * resolve folder, extract and copy, delete the temp folder, create secrets and data, create
 * shortcuts, then the dependency step. Any exception reaching Main is printed and returns exit
 * code 1; success returns 0. --quiet suppresses the dependency prompt and the closing pause, and
 * --skip-deps skips the dependency step.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;

internal static class SetupTrafficHubInstaller
{
    private const string AppName = "TrafficHub";
    private const string PayloadName = "TrafficHubPayload.zip";

    private static int Main(string[] args)
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        Console.Title = "TrafficHub Setup";
        bool quiet = HasArg(args, "--quiet");
        bool skipDeps = HasArg(args, "--skip-deps");

        Header();

        try
        {
            string installDir = GetInstallDir(args);
            Info("Install folder: " + installDir);
            Directory.CreateDirectory(installDir);
            // The GUID in "N" format is 32 hex digits with no hyphens, so each run gets its own
            // folder.
            string tempDir = Path.Combine(Path.GetTempPath(), "TrafficHubSetup_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            // The finally removes the temp folder even when extraction or copying throws; the
            // exception still reaches the outer catch.
            try
            {
                ExtractPayload(tempDir);
                CopyDirectory(tempDir, installDir);
            }
            finally
            {
                TryDelete(tempDir);
            }

            // Runs after the copy because the copy never writes secrets or data, so they are
            // created here empty while an existing config is left alone.
            EnsureRuntimeFolders(installDir);
            CreateShortcuts(installDir);
            Ok("TrafficHub installed.");
            // Equivalent to !skipDeps && ShouldRunSetup(quiet); because of short-circuiting, the
            // prompt appears only when --skip-deps is absent.
            if (!(skipDeps || !ShouldRunSetup(quiet)))
            {
                RunLauncherSetup(installDir);
            }
            Console.WriteLine();
            Console.WriteLine("Open TrafficHub from the desktop shortcut or run:");
            Console.WriteLine(Path.Combine(installDir, "TrafficHub.exe"));
            PauseIfNeeded(quiet);
            return 0;
        }
        catch (Exception ex)
        {
            Fail(ex.Message);
            PauseIfNeeded(quiet);
            return 1;
        }
    }

    /// <summary>
    /// The first argument with either prefix wins. For example, /D="%LOCALAPPDATA%\X" has its
    /// quotes trimmed from both ends, the variable expanded, and is made absolute. With no such
    /// argument, it falls back to LocalApplicationData\TrafficHub.
    /// </summary>
    private static string GetInstallDir(string[] args)
    {
        foreach (string arg in args)
        {
            if (arg.StartsWith("/D=", StringComparison.OrdinalIgnoreCase))
            {
                return Path.GetFullPath(Environment.ExpandEnvironmentVariables(arg.Substring(3).Trim('"')));
            }
            if (arg.StartsWith("--dir=", StringComparison.OrdinalIgnoreCase))
            {
                return Path.GetFullPath(Environment.ExpandEnvironmentVariables(arg.Substring(6).Trim('"')));
            }
        }

        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(local, AppName);
    }

    /// <summary>
    /// Needs an exact, case-insensitive match of the whole argument, so "--quiet=1" does not count.
    /// </summary>
    private static bool HasArg(string[] args, string name)
    {
        foreach (string arg in args)
        {
            if (String.Equals(arg, name, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// The resource name must match the manifest name exactly or setup fails. The zip is extracted
    /// into the same temp folder it sits in and then deleted, so it is not copied into the install
    /// folder.
    /// </summary>
    private static void ExtractPayload(string tempDir)
    {
        Assembly asm = Assembly.GetExecutingAssembly();
        using (Stream src = asm.GetManifestResourceStream(PayloadName))
        {
            if (src == null)
            {
                throw new InvalidOperationException("Installer payload is missing.");
            }
            string zipPath = Path.Combine(tempDir, "payload.zip");
            using (FileStream dst = File.Create(zipPath))
            {
                src.CopyTo(dst);
            }
            ZipFile.ExtractToDirectory(zipPath, tempDir);
            File.Delete(zipPath);
        }
    }

    /// <summary>
    /// Directories are created first so empty ones are kept. Files overwrite existing copies, while
    /// anything under secrets or data is never copied, so those folders survive a reinstall.
    /// </summary>
    private static void CopyDirectory(string source, string target)
    {
        foreach (string dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
        {
            string relative = RelativePath(source, dir);
            if (ShouldSkipRelative(relative)) continue;
            Directory.CreateDirectory(Path.Combine(target, relative));
        }
        foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            string relative = RelativePath(source, file);
            if (ShouldSkipRelative(relative)) continue;
            string dest = Path.Combine(target, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            File.Copy(file, dest, true);
        }
    }

    /// <summary>
    /// Example: "data\cache\x.db" becomes "data/cache/x.db" and is skipped. "database" is not
    /// skipped, because a match needs the exact name or the name followed by a slash.
    /// </summary>
    private static bool ShouldSkipRelative(string relative)
    {
        string normalized = relative.Replace('\\', '/').Trim('/');
        return normalized.Equals("secrets", StringComparison.OrdinalIgnoreCase) ||
               normalized.StartsWith("secrets/", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("data", StringComparison.OrdinalIgnoreCase) ||
               normalized.StartsWith("data/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The trailing separator makes MakeRelativeUri treat root as a directory, so the relative path
    /// does not include root's last segment. Unescaping turns %20 back into spaces. Example: root
    /// C:\T\A and path C:\T\A\bin\x.dll give "bin\x.dll".
    /// </summary>
    private static string RelativePath(string root, string path)
    {
        Uri rootUri = new Uri(AppendSlash(Path.GetFullPath(root)));
        Uri pathUri = new Uri(Path.GetFullPath(path));
        return Uri.UnescapeDataString(rootUri.MakeRelativeUri(pathUri).ToString()).Replace('/', Path.DirectorySeparatorChar);
    }

    private static string AppendSlash(string path)
    {
        return path.EndsWith(Path.DirectorySeparatorChar.ToString()) ? path : path + Path.DirectorySeparatorChar;
    }

    private static void EnsureRuntimeFolders(string installDir)
    {
        string secrets = Path.Combine(installDir, "secrets");
        string dataDir = Path.Combine(installDir, "data");
        Directory.CreateDirectory(secrets);
        Directory.CreateDirectory(dataDir);
        string config = Path.Combine(secrets, "config.json");
        string example = Path.Combine(installDir, "config.example.json");
        // The config is written only when absent, so a reinstall keeps the user's settings. The
        // example file is used if present, otherwise an empty JSON object.
        if (!File.Exists(config))
        {
            if (File.Exists(example)) File.Copy(example, config);
            else File.WriteAllText(config, "{}");
        }
    }

    /// <summary>
    /// If the executable is absent from the payload, no shortcuts are made. The Programs subfolder
    /// is created before the shortcut is saved there.
    /// </summary>
    private static void CreateShortcuts(string installDir)
    {
        string target = Path.Combine(installDir, "TrafficHub.exe");
        if (!File.Exists(target)) return;
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        string programsDir = Path.Combine(programs, AppName);
        Directory.CreateDirectory(programsDir);
        CreateShortcut(Path.Combine(desktop, "TrafficHub.lnk"), target, installDir);
        CreateShortcut(Path.Combine(programsDir, "TrafficHub.lnk"), target, installDir);
    }

    /// <summary>
    /// Uses late-bound COM through the WScript.Shell ProgID. An unregistered ProgID returns
    /// silently, and other errors become a warning so installation still succeeds.
    /// </summary>
    private static void CreateShortcut(string shortcutPath, string targetPath, string workingDir)
    {
        try
        {
            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) return;
            dynamic shell = Activator.CreateInstance(shellType);
            dynamic shortcut = shell.CreateShortcut(shortcutPath);
            shortcut.TargetPath = targetPath;
            shortcut.WorkingDirectory = workingDir;
            shortcut.Description = AppName;
            shortcut.Save();
        }
        catch (Exception ex)
        {
            Warn("Shortcut was not created: " + ex.Message);
        }
    }

    private static bool ShouldRunSetup(bool quiet)
    {
        if (quiet) return false;
        Console.WriteLine();
        Console.Write("Install/check Python dependencies now? [Y/n]: ");
        string answer = Console.ReadLine();
        // An empty answer, or null at end of input, counts as yes. Otherwise only "y" or "yes" in
        // any case count.
        return String.IsNullOrWhiteSpace(answer) || answer.Trim().Equals("y", StringComparison.OrdinalIgnoreCase) || answer.Trim().Equals("yes", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Shell execution opens the launcher in its own window. The installer waits for it to exit
    /// before printing the final instructions.
    /// </summary>
    private static void RunLauncherSetup(string installDir)
    {
        string launcher = Path.Combine(installDir, "TrafficHub.exe");
        if (!File.Exists(launcher)) return;
        Info("Running first setup. This can take a few minutes...");
        ProcessStartInfo psi = new ProcessStartInfo();
        psi.FileName = launcher;
        psi.Arguments = "--setup-only --no-update --no-pause";
        psi.WorkingDirectory = installDir;
        psi.UseShellExecute = true;
        using (Process p = Process.Start(psi))
        {
            p.WaitForExit();
        }
    }

    /// <summary>
    /// Errors are swallowed so cleanup cannot replace an exception already propagating.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
        }
        catch
        {
        }
    }

    private static void Header()
    {
        Console.WriteLine();
        Console.WriteLine("=== TrafficHub Setup ===");
        Console.WriteLine();
    }

    private static void Info(string message)
    {
        Console.WriteLine("[..] " + message);
    }

    private static void Ok(string message)
    {
        Console.WriteLine("[OK] " + message);
    }

    private static void Warn(string message)
    {
        Console.WriteLine("[!] " + message);
    }

    private static void Fail(string message)
    {
        Console.WriteLine("[X] " + message);
    }

    /// <summary>
    /// ReadKey throws when input is redirected; that is ignored so the exit code is still returned.
    /// </summary>
    private static void PauseIfNeeded(bool quiet)
    {
        if (quiet) return;
        Console.WriteLine();
        Console.WriteLine("Press any key to close...");
        try { Console.ReadKey(true); } catch { }
    }
}
