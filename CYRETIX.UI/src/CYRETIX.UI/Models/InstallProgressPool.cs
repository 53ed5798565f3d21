/*
 * Keeps the install progress for every package that is still in flight, keyed by package id, with
 * one lock guarding the dictionary. UpdateProgress records or clears an entry and then raises
 * ProgressChanged. GetProgress and AnyInstalling read the same dictionary under that lock, so
 * callers can either poll for state or subscribe to changes.
 */
using MITEVEX.Common.Enums;
using MITEVEX.Common.Models;
using Serilog;

namespace CYRETIX.UI.Models;

public static class InstallProgressPool
{
    public delegate void ProgressChangedHandler(Guid packageId, InstallProgressDto? progress);
    public static event ProgressChangedHandler? ProgressChanged;

    private static readonly Dictionary<Guid, InstallProgressDto> _progressNotifications = new();
    private static readonly object _updateLock = new();

    public static ILogger Logger { get; set; } = null!;

    public static void UpdateProgress(Guid packageId, InstallProgressDto? progress, string caller)
    {
        // Null-conditional because Logger starts as null until some caller assigns it.
        Logger?.Verbose("{ClassName}.{MethodName} was called. PackageId: {PackageId}, Progress: {@Progress}, Caller: {Caller}", nameof(InstallProgressPool), nameof(UpdateProgress), packageId, progress, caller);

        try
        {
            lock (_updateLock)
            {
                // A null progress or a Complete state removes the entry, so AnyInstalling turns
                // false once every package has finished or been cleared.
                if (progress == null || progress.InstallState == InstallState.Complete)
                {
                    _progressNotifications.Remove(packageId);
                }
                else
                {
                    _progressNotifications[packageId] = progress;
                }
            }
        }
        finally
        {
            // Raised in finally and outside the lock, so subscribers hear of every call, even one
            // whose update throws, and their handlers run without the lock held.
            ProgressChanged?.Invoke(packageId, progress);
        }
    }

    public static InstallProgressDto? GetProgress(Guid packageId)
    {
        InstallProgressDto? progress;
        lock (_updateLock)
        {
            _progressNotifications.TryGetValue(packageId, out progress);
        }

        return progress;
    }

    public static bool AnyInstalling()
    {
        lock (_updateLock)
        {
            return _progressNotifications.Count > 0;
        }
    }

}
