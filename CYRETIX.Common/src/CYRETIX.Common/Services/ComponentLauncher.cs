using System.Diagnostics;
using MITEVEX.Common.Enums;
using Serilog;

namespace CYRETIX.Common.Services;

/// <summary>
///     Starts a CYRETIX component (an executable of <see cref="CyretixEnvironment.Component" />).
/// </summary>
public static class ComponentLauncher
{
    /// <returns>
    ///     OK when started, OK_NoAction when a process of the component already runs (and no arguments are given), FileNotFound when the component is
    ///     not installed, Failure when it could not be started.
    /// </returns>
    public static MitevexStatusCode Start(string componentPath, string? arguments = null)
    {
        // A process is named by its file without ".exe" (CYRETIX.Service keeps its ".Service" where there is no ".exe")
        Process[] running = Process.GetProcessesByName(OperatingSystem.IsWindows() ? Path.GetFileNameWithoutExtension(componentPath) : Path.GetFileName(componentPath));
        foreach (Process process in running)
            process.Dispose();
        if (running.Length > 0 && arguments is null) // a start with arguments (the UI's show argument) is for the caller's window
            return MitevexStatusCode.OK_NoAction;

        if (!File.Exists(componentPath))
        {
            Log.Error("The CYRETIX component {Component} is not installed.", componentPath);
            return MitevexStatusCode.FileNotFound;
        }

        try
        {
            using Process? process = Process.Start(new ProcessStartInfo(componentPath, arguments ?? "")
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(componentPath)
            });
            return process is null ? MitevexStatusCode.Failure : MitevexStatusCode.OK;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "The CYRETIX component {Component} could not be started.", componentPath);
            return MitevexStatusCode.Failure;
        }
    }
}
