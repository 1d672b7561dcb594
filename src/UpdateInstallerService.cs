using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;

namespace MelneVia;

/// <summary>
/// Applies an update package that UpdatePopup downloaded and extracted. The popup starts the
/// program as "--apply-update &lt;extracted folder&gt; &lt;process id&gt;" and quits; this
/// second process swaps the files in, starts the updated program and quits.
/// </summary>
public static class UpdateInstallerService
{
    public const string ApplyUpdateArgument = "--apply-update";

    /// <summary>
    /// How long to wait for the old process to exit before replacing its files anyway.
    /// </summary>
    private static readonly TimeSpan ProcessExitTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Returns false, doing nothing, unless args are exactly the apply-update command. Otherwise
    /// waits for the given process to exit, replaces each top-level entry of the program folder
    /// that the extracted folder holds (the old one is renamed to "old.&lt;name&gt;", which
    /// LoginWindow's cleanup deletes at the next start), starts the program's executable, shuts
    /// this application down and returns true. Failures are logged and do not stop the later
    /// steps.
    /// </summary>
    public static bool TryHandleApplyUpdateCommand(string[] args)
    {
        if (args == null || args.Length != 3 || args[0] != ApplyUpdateArgument ||
            !int.TryParse(args[2], out var processId))
        {
            return false;
        }

        var extractedPath = args[1];
        var programPath = AppDomain.CurrentDomain.BaseDirectory;
        App.LogInfo($"Applying update from {extractedPath}");

        try
        {
            using var oldProcess = Process.GetProcessById(processId);
            if (!oldProcess.WaitForExit(ProcessExitTimeout))
            {
                App.LogWarning($"Process {processId} did not exit within {ProcessExitTimeout.TotalSeconds:0} seconds; applying update anyway");
            }
        }
        catch (ArgumentException)
        {
            // The process has already exited.
        }
        catch (Exception ex)
        {
            App.LogIgnoredException("Failed to wait for the updated process to exit", ex);
        }

        try
        {
            foreach (var newPath in Directory.GetFileSystemEntries(extractedPath))
            {
                var name = Path.GetFileName(newPath);
                try
                {
                    var targetPath = Path.Combine(programPath, name);
                    var oldPath = Path.Combine(programPath, "old." + name);
                    DeleteEntry(oldPath);
                    MoveEntry(targetPath, oldPath);
                    MoveEntry(newPath, targetPath);
                }
                catch (Exception ex)
                {
                    App.LogError($"Failed to replace {name} during update", ex);
                }
            }
        }
        catch (Exception ex)
        {
            App.LogError("Failed to read the extracted update", ex);
        }

        try
        {
            // This process was started from the program's executable, so its path now holds the
            // updated one.
            Process.Start(new ProcessStartInfo
            {
                FileName = Environment.ProcessPath,
                WorkingDirectory = programPath,
                UseShellExecute = false
            })?.Dispose();
        }
        catch (Exception ex)
        {
            App.LogError("Failed to start the updated program", ex);
        }

        // Same exit as App.HandleDuplicateLaunchAndExit: close any windows, then exit with code 0.
        foreach (var window in Application.Current.Windows.OfType<Window>().ToList())
        {
            window.Close();
        }

        Application.Current.Shutdown(0);
        return true;
    }

    /// <summary>
    /// Deletes the file or folder at path, if there is one.
    /// </summary>
    private static void DeleteEntry(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
        else if (Directory.Exists(path))
        {
            Directory.Delete(path, true);
        }
    }

    /// <summary>
    /// Moves the file or folder at sourcePath to targetPath; nothing happens if sourcePath does
    /// not exist. A folder is moved file by file, because Directory.Move fails when the temp
    /// path and the program folder are on different drives.
    /// </summary>
    private static void MoveEntry(string sourcePath, string targetPath)
    {
        if (File.Exists(sourcePath))
        {
            File.Move(sourcePath, targetPath);
            return;
        }

        if (!Directory.Exists(sourcePath))
        {
            return;
        }

        Directory.CreateDirectory(targetPath);
        foreach (var entry in Directory.GetFileSystemEntries(sourcePath))
        {
            MoveEntry(entry, Path.Combine(targetPath, Path.GetFileName(entry)));
        }

        Directory.Delete(sourcePath);
    }
}
