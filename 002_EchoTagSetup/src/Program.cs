/*
 * Installs a desktop app for the current user. After a confirmation dialog, Main runs Install,
 * which checks that the target sits under local app data, empties it, unpacks an embedded zip into
 * it, confirms fpcalc.exe arrived, merges settings into a JSON file kept outside the install
 * folder, and writes Start Menu shortcuts. Each step throws on failure, and Main turns any
 * exception into an error dialog and exit code 1. Shortcuts are made through the Windows Script
 * Host COM object by late binding. The uninstall shortcut runs a PowerShell command that deletes
 * the install and Start Menu folders.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EchoTag.Setup;

internal static class Program
{
    private const string ProductName = "EchoTag by Jane Doe";
    private const string ProductFolderName = "EchoTag";
    private const string AppExecutableName = "EchoTag.exe";

    /// <summary>
    /// The single-threaded apartment suits both the WinForms message boxes and the late-bound COM
    /// shell object used for shortcuts.
    /// </summary>
    [STAThread]
    private static int Main()
    {
        Application.EnableVisualStyles();

        var installRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs",
            ProductFolderName);

        var confirmation = MessageBox.Show(
            $"{ProductName} will be installed for the current user.\n\nInstall location:\n{installRoot}",
            $"{ProductName} Setup",
            MessageBoxButtons.OKCancel,
            MessageBoxIcon.Information);

        if (confirmation != DialogResult.OK)
        {
            // Cancelling is not treated as an error, so it exits with the same code as a
            // successful install.
            return 0;
        }

        try
        {
            Install(installRoot);

            var launch = MessageBox.Show(
                $"{ProductName} was installed successfully.\n\nLaunch it now?",
                $"{ProductName} Setup",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information);

            if (launch == DialogResult.Yes)
            {
                // Shell execution launches the installed executable as its own process, so setup
                // can return without waiting for it.
                Process.Start(new ProcessStartInfo
                {
                    FileName = Path.Combine(installRoot, AppExecutableName),
                    UseShellExecute = true
                });
            }

            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Installation failed.\n\n{ex.Message}",
                $"{ProductName} Setup",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 1;
        }
    }

    private static void Install(string installRoot)
    {
        // The order matters: the path check runs before anything is created or deleted, the folder
        // is emptied before extraction so stale files go away, and the executable check runs only
        // after extraction.
        EnsureCurrentUserInstallPath(installRoot);
        Directory.CreateDirectory(installRoot);
        CleanInstallRoot(installRoot);
        ExtractPayload(installRoot);
        EnsureFpcalcInstalled(installRoot);
        UpdateSettings(installRoot);
        CreateStartMenuShortcuts(installRoot);
    }

    private static void EnsureCurrentUserInstallPath(string installRoot)
    {
        var localAppData = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        var fullInstallRoot = Path.GetFullPath(installRoot);
        // The comparison ignores case because Windows paths are case-insensitive.
        if (!fullInstallRoot.StartsWith(localAppData, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The installer refused to write outside the current user's local app data folder.");
        }
    }

    private static void CleanInstallRoot(string installRoot)
    {
        // The trailing separator is trimmed so that appending exactly one separator below gives a
        // prefix only true children can match.
        var fullInstallRoot = Path.GetFullPath(installRoot).TrimEnd(Path.DirectorySeparatorChar);
        foreach (var path in Directory.EnumerateFileSystemEntries(installRoot))
        {
            var fullPath = Path.GetFullPath(path);
            // An entry must resolve strictly inside the root, so the root itself or anything that
            // resolves elsewhere aborts the whole clean.
            if (!fullPath.StartsWith(fullInstallRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"The installer refused to remove an unsafe path: {path}");
            }

            if (Directory.Exists(fullPath))
            {
                // A recursive delete removes subfolders together with their contents.
                Directory.Delete(fullPath, true);
            }
            else
            {
                File.Delete(fullPath);
            }
        }
    }

    private static void ExtractPayload(string installRoot)
    {
        using var payloadStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")
            ?? throw new InvalidOperationException("The installer payload is missing.");
        using var archive = new ZipArchive(payloadStream, ZipArchiveMode.Read);

        var fullInstallRoot = Path.GetFullPath(installRoot).TrimEnd(Path.DirectorySeparatorChar);
        foreach (var entry in archive.Entries)
        {
            // GetFullPath collapses segments such as "..", so an entry named "../x.dll" resolves
            // to the Programs folder and fails the prefix check below.
            var destinationPath = Path.GetFullPath(Path.Combine(installRoot, entry.FullName));
            if (!destinationPath.StartsWith(fullInstallRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"The installer payload contains an unsafe path: {entry.FullName}");
            }

            // Zip entries for folders, such as "bin/", have an empty Name, so they only create a
            // directory.
            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(destinationPath);
                continue;
            }

            // Parent folders are created because file entries can appear without a matching folder
            // entry.
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            entry.ExtractToFile(destinationPath, overwrite: true);
        }
    }

    private static void UpdateSettings(string installRoot)
    {
        // Settings live beside, not inside, the install folder, so CleanInstallRoot does not wipe
        // them and the uninstall command leaves them in place.
        var appDataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ProductFolderName);
        var settingsPath = Path.Combine(appDataRoot, "settings.json");
        var fpcalcPath = Path.Combine(installRoot, "fpcalc.exe");

        Directory.CreateDirectory(appDataRoot);

        JsonObject settings;
        if (File.Exists(settingsPath))
        {
            // Malformed JSON throws and fails the install, while valid JSON whose root is not an
            // object is replaced by an empty object.
            settings = JsonNode.Parse(File.ReadAllText(settingsPath)) as JsonObject ?? new JsonObject();
        }
        else
        {
            settings = new JsonObject();
        }

        settings.Remove("AcoustIdClientKey");
        // The ??= assignments keep any value the user already has and fill in only keys that are
        // missing or null, whereas FpcalcPath is always reset to the new install location.
        settings["AcoustIdProxyUrl"] ??= "https://echotag.example/api/echotag/acoustid/lookup";
        settings["FpcalcPath"] = fpcalcPath;
        settings["MinimumConfidence"] ??= 0.85;
        settings["OnlineLookupsEnabled"] ??= true;
        settings["ReportsUseFullPaths"] ??= false;

        File.WriteAllText(settingsPath, settings.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    private static void EnsureFpcalcInstalled(string installRoot)
    {
        var fpcalcPath = Path.Combine(installRoot, "fpcalc.exe");
        if (!File.Exists(fpcalcPath))
        {
            // At this point the install folder has already been emptied and refilled from the
            // payload, so this check only reports the missing file.
            throw new InvalidOperationException("fpcalc.exe was not found in the installer payload.");
        }
    }

    private static void CreateStartMenuShortcuts(string installRoot)
    {
        var startMenuFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
            "Programs",
            ProductFolderName);
        Directory.CreateDirectory(startMenuFolder);

        // Any shortcut that uses the folder name is removed, because the app shortcut is now named
        // after ProductName.
        DeleteFileIfExists(Path.Combine(startMenuFolder, $"{ProductFolderName}.lnk"));

        var appShortcutPath = Path.Combine(startMenuFolder, $"{ProductName}.lnk");
        var appPath = Path.Combine(installRoot, AppExecutableName);
        CreateShortcut(appShortcutPath, appPath, installRoot, null);

        var uninstallShortcutPath = Path.Combine(startMenuFolder, $"Uninstall {ProductName}.lnk");
        // Paths are placed inside single-quoted PowerShell literals, so quotes inside them are
        // doubled first.
        var script =
            $"Remove-Item -LiteralPath '{EscapePowerShellLiteral(installRoot)}' -Recurse -Force; " +
            $"Remove-Item -LiteralPath '{EscapePowerShellLiteral(startMenuFolder)}' -Recurse -Force";
        var uninstallArguments = $"-NoProfile -ExecutionPolicy Bypass -Command \"{script}\"";
        // The uninstall shortcut targets powershell.exe, so its icon comes from PowerShell rather
        // than from the app.
        CreateShortcut(uninstallShortcutPath, "powershell.exe", installRoot, uninstallArguments);
    }

    private static void CreateShortcut(string shortcutPath, string targetPath, string workingDirectory, string? arguments)
    {
        // The ProgID lookup fails early with a readable message when Windows Script Host is not
        // registered.
        var shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("Windows Script Host is unavailable, so shortcuts could not be created.");
        object? shell = null;
        object? shortcut = null;

        try
        {
            shell = Activator.CreateInstance(shellType);
            shortcut = shellType.InvokeMember(
                "CreateShortcut",
                BindingFlags.InvokeMethod,
                null,
                shell,
                new object[] { shortcutPath })!;

            SetComProperty(shortcut, "TargetPath", targetPath);
            SetComProperty(shortcut, "WorkingDirectory", workingDirectory);
            SetComProperty(shortcut, "IconLocation", targetPath);
            SetComProperty(shortcut, "Description", ProductName);
            if (!string.IsNullOrWhiteSpace(arguments))
            {
                SetComProperty(shortcut, "Arguments", arguments);
            }

            // Setting the properties alone does not write the .lnk file; Save does, and it
            // overwrites an existing shortcut at that path.
            shortcut.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
        }
        finally
        {
            // Release happens in reverse order of creation and also runs after a failure part way
            // through; either object may still be null here.
            ReleaseComObject(shortcut);
            ReleaseComObject(shell);
        }
    }

    private static void SetComProperty(object target, string propertyName, object value)
    {
        target.GetType().InvokeMember(propertyName, BindingFlags.SetProperty, null, target, new[] { value });
    }

    private static void DeleteFileIfExists(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    private static void ReleaseComObject(object? value)
    {
        if (value is not null && Marshal.IsComObject(value))
        {
            Marshal.FinalReleaseComObject(value);
        }
    }

    private static string EscapePowerShellLiteral(string value)
    {
        // For example, a'b becomes a''b, which PowerShell reads back as a'b inside single quotes.
        return value.Replace("'", "''");
    }
}
