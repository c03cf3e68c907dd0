/*
 * Installs the program for the current user on Windows. It places the launcher executable in a
 * per-user Programs folder, applies feature choices, creates shortcuts and writes an uninstall
 * entry under the current user's registry hive. When Platform.TestRoot is set, the install folder
 * and shortcut folders move under it, and the registry key name gains a suffix. Uninstall deletes
 * shortcuts and registration directly. It then hands folder removal to a detached PowerShell,
 * batch or sh script that waits for this process to exit. Every folder list passes through Safe
 * before it is written into a removal script.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

using RentaVo.Core;
using RentaVo.Core.Features;
using RentaVo.Core.Updates;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace RentaVo.App.Install;
/// Installs and uninstalls the program and keeps its Windows uninstall
/// registration current.
public static class Installer {
    public const string MinimumFeatureLauncher = "3.1.1.0";
    private const string ShortcutName = "RentaVo.lnk";
    /// <summary>
    /// With a test root the key name gains a -Test suffix, so a test install and a real one keep
    /// separate registrations.
    /// </summary>
    private static readonly string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RentaVo" + (Platform.TestRoot is null ? string.Empty : "-Test");
    /// <summary>
    /// Resolves under the test root when it is set, else under the user's local application data,
    /// giving a ...\Programs\RentaVo folder.
    /// </summary>
    public static string InstallFolder => Path.Combine(Platform.TestRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "RentaVo");
    public static string InstalledProgram => Path.Combine(InstallFolder, "RentaVo.exe");
    public static string StartMenuShortcutPath => Path.Combine(Platform.TestRoot is null ? Environment.GetFolderPath(Environment.SpecialFolder.Programs) : Path.Combine(Platform.TestRoot, "StartMenu"), ShortcutName);
    public static string DesktopShortcutPath => Path.Combine(Platform.TestRoot is null ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) : Path.Combine(Platform.TestRoot, "Desktop"), ShortcutName);
    /// The launcher program named by the environment, if it exists.
    public static string? LauncherPath {
        get {
            string? launcher = Environment.GetEnvironmentVariable("RENTAVO_LAUNCHER_PATH");
            // Blank or whitespace values and paths to missing files both give null, so callers
            // only need a null check.
            return string.IsNullOrWhiteSpace(launcher) || !File.Exists(launcher) ? null : launcher;
        }
    }
    public static bool IsInstalled {
        get {
            if (!Platform.IsWindows) return false;
            // Both the registry key and the executable must exist. Any registry or IO exception
            // counts as not installed.
            try { using RegistryKey? key = Registry.CurrentUser.OpenSubKey(UninstallKeyPath); return key is not null && File.Exists(InstalledProgram); } catch { return false; }
        }
    }
    /// <summary>
    /// SamePath compares full paths ignoring case and trailing separators, so a launcher started
    /// from the install folder counts as the installed copy.
    /// </summary>
    public static bool IsRunningInstalledCopy => LauncherPath is not null && SamePath(LauncherPath, InstalledProgram);
    public static bool CanChangeFeatures {
        get {
            // Non-Windows platforms always allow feature changes. On Windows the launcher must be
            // present and report at least MinimumFeatureLauncher; an unreadable version becomes
            // 0.0 and fails.
            if (!Platform.IsWindows) return true;
            string? launcher = LauncherPath;
            return launcher is not null && LauncherVersion(launcher) >= new Version(MinimumFeatureLauncher);
        }
    }
    public static bool SetupDeclined {
        get => File.Exists(Path.Combine(Platform.DataRoot, "setup-declined.txt"));
        // Only the marker file's presence matters, and its text is never read back. Setting false
        // deletes the file only if it exists.
        set { string path = Path.Combine(Platform.DataRoot, "setup-declined.txt"); if (value) File.WriteAllText(path, "RentaVo was opened without installing it."); else if (File.Exists(path)) File.Delete(path); }
    }

    public static long InstalledSize(Feature feature) {
        // Feature folders use forward slashes and are converted to the platform separator, so a/b
        // becomes a\b on Windows.
        string folder = Path.Combine(AppServices.ApplicationRoot, feature.Folder.Replace('/', Path.DirectorySeparatorChar));
        // A missing folder counts as zero bytes, and so does an existing but empty one, so
        // IsFeaturePresent treats both as absent.
        return Directory.Exists(folder) ? new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length) : 0;
    }
    /// The size of an installed feature, or else the size its files have in a
    /// release manifest.
    public static long FeatureSize(Feature feature) {
        long installed = InstalledSize(feature);
        // The on-disk size wins whenever it is positive.
        if (installed > 0) return installed;
        // Manifests are tried in this order, and the first with a positive total for the feature
        // is used. An unreadable or malformed manifest is skipped by the empty catch.
        foreach (string manifestName in new[] { "release-manifest.json", "payload-integrity.json" }) {
            try {
                string manifest = Path.Combine(AppServices.ApplicationRoot, manifestName);
                if (!File.Exists(manifest)) continue;
                JObject root = JObject.Parse(File.ReadAllText(manifest));
                // A missing files array or missing size counts as zero. feature.Contains decides
                // by path which entries belong to the feature.
                long size = (root["files"] as JArray ?? new JArray()).Where(file => feature.Contains((string?)file["path"])).Sum(file => (long?)file["size"] ?? 0);
                if (size > 0) return size;
            } catch { }
        }
        return 0;
    }
    public static bool IsFeaturePresent(Feature feature) => InstalledSize(feature) > 0;

    /// Copies the running launcher into place, or downloads the current
    /// package when the launcher is missing or of another version.
    public static async Task<string> InstallAsync(InstallChoices choices, IProgress<string>? status, CancellationToken cancellationToken) {
        if (!Platform.IsWindows) throw new PlatformNotSupportedException("Installing is for Windows.");
        Directory.CreateDirectory(InstallFolder);
        status?.Report("Copying RentaVo...");
        // The new executable is first written beside the target with a .new suffix. The old one is
        // replaced only after that copy or download has completed.
        string? launcher = LauncherPath; string temporary = InstalledProgram + ".new";
        // A launcher of exactly the current version is reused. Any other version, or no launcher,
        // falls through to downloading.
        if (launcher is not null && LauncherVersion(launcher) == UpdateService.CurrentVersion) {
            // When the launcher already is the installed program, nothing is copied and no .new
            // file appears, so the replace step below is skipped.
            if (!SamePath(launcher, InstalledProgram)) File.Copy(launcher, temporary, true);
        } else { status?.Report("Downloading the RentaVo package..."); await UpdateService.DownloadCurrentPackageAsync(AppServices.ApplicationRoot, temporary, cancellationToken).ConfigureAwait(false); }
        // File.Move without an overwrite flag throws if the target exists, so the old executable
        // is deleted first.
        if (File.Exists(temporary)) { if (File.Exists(InstalledProgram)) File.Delete(InstalledProgram); File.Move(temporary, InstalledProgram); }
        status?.Report("Setting up features...");
        // Runs after the executable is in place and removes the payloads of features now disabled.
        ApplyFeatureChoices(choices.Features);
        status?.Report("Adding shortcuts...");
        SetShortcut(StartMenuShortcutPath, choices.StartMenuShortcut);
        SetShortcut(DesktopShortcutPath, choices.DesktopShortcut);
        // EstimatedSize in the entry is measured from the files present at this point, after the
        // copy and the feature removals.
        WriteUninstallEntry();
        SetupDeclined = false;
        return InstalledProgram;
    }

    /// Saves the feature choices and removes the payloads of disabled features.
    public static void ApplyFeatureChoices(IDictionary<string, bool> wanted) {
        IDictionary<string, bool> choices = FeatureChoices.Load();
        // Wanted choices are merged over the saved ones, so keys absent from wanted keep their
        // saved values.
        foreach (KeyValuePair<string, bool> choice in wanted) choices[choice.Key] = choice.Value;
        FeatureChoices.Save(choices);
        // Every catalogued feature is checked against the merged choices, not just those in
        // wanted, so a feature disabled earlier is also removed.
        foreach (Feature feature in FeatureCatalog.Load(AppServices.ApplicationRoot).Features)
            if (!FeatureChoices.IsEnabled(feature, choices)) UpdateService.RemoveFeature(feature, AppServices.ApplicationRoot);
    }

    /// Creates a shortcut through the WScript.Shell COM object, or removes it
    /// when it is not wanted.
    public static void SetShortcut(string path, bool wanted) {
        // When the shortcut is not wanted and is already missing, there is nothing to do and no
        // error.
        if (!wanted) { if (File.Exists(path)) File.Delete(path); return; }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The shell object is reached by late binding through reflection, so each member is
        // invoked by name.
        Type shellType = Type.GetTypeFromProgID("WScript.Shell")!;
        object shell = Activator.CreateInstance(shellType)!;
        object shortcut = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, [path])!;
        Type shortcutType = shortcut.GetType();
        shortcutType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, [InstalledProgram]);
        shortcutType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, [InstallFolder]);
        // The ,0 suffix selects the first icon resource in the executable.
        shortcutType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, shortcut, [InstalledProgram + ",0"]);
        shortcutType.InvokeMember("Description", BindingFlags.SetProperty, null, shortcut, ["Convert and upload videos for Seldedex"]);
        // Nothing is written to disk until Save is invoked.
        shortcutType.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
    }

    /// Registers the program in Windows "Apps & features"/add/remove
    /// programs.
    private static void WriteUninstallEntry() {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKeyPath)!;
        // Quoting keeps the command valid when the install path contains spaces.
        string quoted = "\"" + InstalledProgram + "\"";
        key.SetValue("DisplayName", Platform.TestRoot is null ? "RentaVo" : "RentaVo (test)");
        key.SetValue("DisplayVersion", UpdateService.CurrentVersion.ToString(3));
        key.SetValue("Publisher", "RentaVo");
        key.SetValue("DisplayIcon", InstalledProgram + ",0");
        key.SetValue("InstallLocation", InstallFolder);
        key.SetValue("UninstallString", quoted + " --uninstall");
        key.SetValue("ModifyPath", quoted + " --options");
        key.SetValue("URLInfoAbout", "https://www.videotools.example/direct/swf-video-seldedex/");
        key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        // A DWORD value of 1 for NoRepair hides the Repair option.
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // The size is in kilobytes and clamped to int.MaxValue, so the cast to a DWORD cannot
        // overflow.
        key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, EstimatedKilobytes()), RegistryValueKind.DWord);
    }
    public static void RefreshUninstallEntry() {
        try {
            // Nothing is created when the program is not installed. Only two values change, and
            // any failure is ignored.
            if (!IsInstalled) return;
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(UninstallKeyPath, true);
            key?.SetValue("DisplayVersion", UpdateService.CurrentVersion.ToString(3));
            key?.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, EstimatedKilobytes()), RegistryValueKind.DWord);
        } catch { }
    }
    private static long EstimatedKilobytes() {
        long size = 0;
        // Adds the installed executable to every file under the application root. A failure in
        // either part adds nothing.
        try { if (File.Exists(InstalledProgram)) size += new FileInfo(InstalledProgram).Length; } catch { }
        try { size += new DirectoryInfo(AppServices.ApplicationRoot).EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length); } catch { }
        // Integer division truncates, so 1,500 bytes gives 1.
        return size / 1024;
    }

    /// Removes the program's shortcuts and registration, then schedules
    /// removal of its data, temporary and program folders once this process
    /// exits. Outside Windows the original program folder is removed, and on
    /// Linux also its desktop entry.
    public static void Uninstall() {
        // The data and temp folders are always candidates, and each platform adds its program
        // folder.
        List<string> folders = [Platform.DataRoot, Path.Combine(Path.GetTempPath(), "RentaVo")];
        if (Platform.IsWindows) {
            foreach (string shortcut in new[] { StartMenuShortcutPath, DesktopShortcutPath })
                try { if (File.Exists(shortcut)) File.Delete(shortcut); } catch { }
            // Passing false means no exception is thrown when the key is already gone.
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKeyPath, false); } catch { }
            folders.Add(InstallFolder);
            // The folders are removed by a detached script after this process exits, not here.
            ScheduleWindowsRemoval(folders);
        } else {
            string? installed = OriginalProgramFolder(); if (installed is not null) folders.Add(installed);
            if (Platform.IsLinux) {
                string desktopFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "applications", "rentavo.desktop");
                try { if (File.Exists(desktopFile)) File.Delete(desktopFile); } catch { }
            }
            ScheduleUnixRemoval(folders);
        }
    }

    private static string? OriginalProgramFolder() {
        // Starts from RENTAVO_ORIGIN, or from the application root when that variable is blank.
        string? folder = Environment.GetEnvironmentVariable("RENTAVO_ORIGIN");
        if (string.IsNullOrWhiteSpace(folder)) folder = AppServices.ApplicationRoot;
        folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
        if (Platform.IsMac) {
            DirectoryInfo? parent = Directory.GetParent(folder)?.Parent;
            // When the grandparent ends in .app the bundle is used instead, so
            // /Applications/RentaVo.app/Contents/MacOS becomes /Applications/RentaVo.app.
            if (parent is not null && parent.Name.EndsWith(".app", StringComparison.OrdinalIgnoreCase)) folder = parent.FullName;
        }
        // The folder must hold the executable directly or inside a Contents/MacOS bundle layout.
        bool found = File.Exists(Path.Combine(folder, "RentaVo")) || File.Exists(Path.Combine(folder, "Contents", "MacOS", "RentaVo"));
        string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments).TrimEnd(Path.DirectorySeparatorChar);
        // Paths shorter than four characters, such as a bare root, and the Documents folder itself
        // are refused.
        return found && folder.Length >= 4 && !string.Equals(folder, documents, StringComparison.Ordinal) ? folder : null;
    }

    /// A hidden PowerShell command, base64 so paths cannot be mangled: wait for
    /// the process to exit, then remove each folder, retrying while another
    /// process still uses it. Progress is logged in the temp folder.
    private static void ScheduleWindowsRemoval(IEnumerable<string> folders) {
        StringBuilder script = new();
        script.Append("$ErrorActionPreference = 'SilentlyContinue'\n");
        // Wait-Process on this process id lets the script start now but act only after this
        // process exits. It stops waiting after 900 seconds.
        script.Append("Wait-Process -Id ").Append(Process.GetCurrentProcess().Id).Append(" -Timeout 900\n");
        List<string> targets = [.. folders.Where(Safe).Select(folder => Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar))];
        // Single quotes are doubled inside PowerShell literal strings, so a folder a'b becomes
        // 'a''b'.
        script.Append("$folders = @(").Append(string.Join(", ", targets.Select(folder => "'" + folder.Replace("'", "''") + "'"))).Append(")\n");
        // Wait up to two minutes for other processes running from the folders.
        script.Append("$deadline = (Get-Date).AddSeconds(120)\n");
        // Polls once a second until no process has an executable under any target folder, or the
        // deadline passes. The appended backslash keeps RentaVo2 from matching RentaVo.
        script.Append("do { $running = @(Get-Process | Where-Object { $p = $_.Path; $p -and @($folders | Where-Object { $p.StartsWith($_ + '\\', [StringComparison]::OrdinalIgnoreCase) }).Count -gt 0 }); if ($running.Count -gt 0) { Start-Sleep -Seconds 1 } } while ($running.Count -gt 0 -and (Get-Date) -lt $deadline)\n");
        script.Append("$log = Join-Path ([IO.Path]::GetTempPath()) 'RentaVo-uninstall.log'\n");
        script.Append("Add-Content -LiteralPath $log -Value ((Get-Date).ToString('s') + ' removing ' + ($folders -join '; '))\n");
        // Each folder is retried every two seconds while it still exists. The deadline set before
        // the wait loop covers both the waiting and the removal.
        script.Append("foreach ($folder in $folders) { while ((Test-Path -LiteralPath $folder) -and (Get-Date) -lt $deadline) { $Error.Clear(); Remove-Item -LiteralPath $folder -Recurse -Force; if (Test-Path -LiteralPath $folder) { Add-Content -LiteralPath $log -Value ('  retry ' + $folder + ': ' + ($Error | Select-Object -First 1)); Start-Sleep -Seconds 2 } } }\n");
        script.Append("Add-Content -LiteralPath $log -Value ((Get-Date).ToString('s') + ' done; left: ' + (@($folders | Where-Object { Test-Path -LiteralPath $_ }) -join '; '))\n");
        // -EncodedCommand expects base64 of UTF-16LE text, which Encoding.Unicode produces.
        string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script.ToString()));
        string shell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
        // Without Windows PowerShell at its system path, the targets already filtered by Safe go
        // to the batch fallback.
        if (!File.Exists(shell)) { ScheduleBatchRemoval(targets); return; }
        ProcessStartInfo start = new(shell, "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand " + encoded) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetTempPath() };
        using Process? _ = Process.Start(start);
    }

    /// Fallback when PowerShell is missing: a self-deleting batch file retries
    /// removing each folder for up to about two minutes.
    private static void ScheduleBatchRemoval(List<string> folders) {
        // A random eight-hex-character suffix keeps concurrent uninstalls from sharing one script
        // file.
        string script = Path.Combine(Path.GetTempPath(), "RentaVo-uninstall-" + Guid.NewGuid().ToString("N")[..8] + ".cmd");
        string log = Path.Combine(Path.GetTempPath(), "RentaVo-uninstall.log");
        StringBuilder text = new("@echo off\r\nsetlocal\r\nset tries=0\r\n");
        text.Append("echo %date% %time% removing >> \"").Append(log).Append("\"\r\n");
        text.Append(":again\r\nset left=0\r\n");
        foreach (string folder in folders) {
            if (folder.IndexOf('"') >= 0 || folder.IndexOf('%') >= 0) continue; // would break the batch syntax
            text.Append("if exist \"").Append(folder).Append("\" rmdir /s /q \"").Append(folder).Append("\" 2>nul\r\n");
            text.Append("if exist \"").Append(folder).Append("\" set left=1\r\n");
        }
        // The script makes at most 120 passes. Each pass pings localhost twice, which waits about
        // one second, so the whole run takes about two minutes.
        text.Append("if \"%left%\"==\"0\" goto done\r\nset /a tries+=1\r\nif %tries% geq 120 goto done\r\n");
        text.Append("ping -n 2 127.0.0.1 >nul\r\ngoto again\r\n");
        text.Append(":done\r\necho %date% %time% done, left=%left% >> \"").Append(log).Append("\"\r\n");
        // (goto) 2>nul leaves the batch context before del runs, so the script can delete its own
        // file.
        text.Append("(goto) 2>nul & del \"%~f0\"\r\n");
        File.WriteAllText(script, text.ToString(), Encoding.Default); // the folder names follow the ANSI code page
        ProcessStartInfo start = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe"), "/c \"" + script + "\"") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = Path.GetTempPath() };
        using Process? _ = Process.Start(start);
    }

    private static void ScheduleUnixRemoval(IEnumerable<string> folders) {
        StringBuilder script = new();
        // kill -0 only tests whether the process id still exists, so the loop polls once a second
        // until this process exits.
        script.Append("while kill -0 ").Append(Process.GetCurrentProcess().Id).Append(" 2>/dev/null; do sleep 1; done\n");
        // Each single quote becomes '\'' to close, escape and reopen the quoted string, so a'b
        // becomes 'a'\''b'.
        foreach (string folder in folders.Where(Safe)) script.Append("rm -rf '").Append(folder.Replace("'", "'\\''")).Append("'\n");
        // The script is fed on standard input. Closing the input lets sh run it to the end.
        Process? process = Process.Start(new ProcessStartInfo("/bin/sh") { UseShellExecute = false, RedirectStandardInput = true }); process!.StandardInput.Write(script.ToString()); process.StandardInput.Close();
    }

    /// Guards recursive removal: a folder must be at least two levels deep and
    /// lie under the test root or carry the program's name.
    private static bool Safe(string folder) {
        if (string.IsNullOrWhiteSpace(folder)) return false;
        string path = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
        // Counts path segments: C:\Users gives 2 and is refused, while C:\Users\x gives 3. On
        // Unix, /home/x gives 3 because of the leading empty segment.
        if (path.Split(Path.DirectorySeparatorChar).Length < 3) return false;
        string? root = Platform.TestRoot;
        // A separator is appended to the root, so a sibling folder such as root2 does not match.
        if (root is not null && path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return true;
        // Outside the test root a folder qualifies only if its path contains "RentaVo", in any
        // case.
        return path.IndexOf("RentaVo", StringComparison.OrdinalIgnoreCase) >= 0;
    }
    /// <summary>
    /// Any unreadable or unparsable file version yields 0.0, which compares below every real
    /// version.
    /// </summary>
    private static Version LauncherVersion(string path) { try { return Version.TryParse(FileVersionInfo.GetVersionInfo(path).FileVersion, out Version? version) ? version : new Version(0, 0); } catch { return new Version(0, 0); } }
    /// <summary>
    /// The comparison ignores case and trailing separators, following Windows path rules.
    /// </summary>
    private static bool SamePath(string left, string right) => string.Equals(Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
}
