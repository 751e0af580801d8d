/*
 * Tracks the single Word or PowerPoint process that automation registered, so cleanup and timeouts
 * kill that process and not other instances of the same application. Each tracker guards its state
 * with one lock. Register records the process, and kills it at once if CancelAndStop already ran.
 * EnsureExited runs after a normal quit and kills the process only if it does not exit.
 * CancelAndStop marks cancellation and kills whatever is registered. These methods return null on
 * success and a message string otherwise.
 */
using System.Diagnostics;
#pragma warning disable CA1416 // These process helpers are used only by Windows-only Office automation paths.

namespace OfficePdfTool.Office;

/// <summary>Exact-process identity for the Word instance used for automation.</summary>
internal sealed class OwnedWordProcess : IDisposable
{
    private readonly object gate = new();
    private Process? process;
    private bool cancelled;

    public int? ProcessId { get; private set; }

    public void Register(Process owned)
    {
        lock (gate)
        {
            // Reading SafeHandle opens the process handle now, so later HasExited, WaitForExit and
            // Kill calls act through that handle rather than looking the id up again.
            _ = owned.SafeHandle; process = owned; ProcessId = owned.Id;
            // The deadline already passed before activation finished. The late process stays
            // registered, is killed, and the caller gets OperationCanceledException.
            if (cancelled)
            {
                if (!owned.HasExited) owned.Kill();
                throw new OperationCanceledException("Word activation completed after the automation deadline.");
            }
        }
    }

    public string? EnsureExited()
    {
        lock (gate)
        {
            if (process is null) return null;
            try
            {
                // This waits up to 5000 ms for a normal exit. If the process has to be killed, a
                // message is returned even when the kill works, so the operation counts as failed.
                // The worst case is about 10 s while holding the lock.
                if (process.WaitForExit(5000)) return null;
                process.Kill();
                return process.WaitForExit(5000) ? "Word did not exit after Quit; the tool terminated only its own Word process. The operation is reported as failed." : "The owned Word process did not exit after termination.";
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { return $"Could not verify/stop the owned Word process: {ex.Message}"; }
        }
    }

    public string? CancelAndStop()
    {
        lock (gate)
        {
            cancelled = true;
            // The cancelled flag stays set, so a Register that arrives later still kills its
            // process.
            if (process is null) return "Word did not supply a process identity before the deadline; unrelated Word processes were left untouched.";
            try
            {
                if (!process.HasExited) process.Kill();
                // A null result means the kill was confirmed within 5000 ms.
                return process.WaitForExit(5000) ? null : "The owned Word process did not exit after termination.";
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { return $"Could not stop the owned Word process: {ex.Message}"; }
        }
    }

    public void Dispose()
    {
        // This releases the handle only and never kills the process.
        lock (gate) { process?.Dispose(); }
    }
}

/// <summary>Exact-process identity for the short-lived PowerPoint instance used for export.</summary>
internal sealed class OwnedPowerPointProcess : IDisposable
{
    private readonly object gate = new();
    private Process? process;
    private bool cancelled;

    public int? ProcessId { get; private set; }

    /// <summary>
    /// Relinquish drops the handle and id without killing the process. Afterwards EnsureExited
    /// returns null, and CancelAndStop reports that no identity was supplied.
    /// </summary>
    public void Relinquish()
    {
        lock (gate) { process?.Dispose(); process = null; ProcessId = null; }
    }

    public void Register(Process owned)
    {
        lock (gate)
        {
            _ = owned.SafeHandle;
            process = owned;
            ProcessId = owned.Id;
            if (cancelled)
            {
                if (!owned.HasExited) owned.Kill();
                throw new OperationCanceledException("PowerPoint activation completed after the automation deadline.");
            }
        }
    }

    public string? EnsureExited()
    {
        lock (gate)
        {
            if (process is null) return null;
            try
            {
                // This uses the same wait-then-kill sequence as the Word tracker. Any forced kill
                // is reported as a failure message.
                if (process.WaitForExit(5000)) return null;
                process.Kill();
                return process.WaitForExit(5000) ? "PowerPoint did not exit after Quit; the tool terminated only its own PowerPoint process. The operation is reported as failed." : "The owned PowerPoint process did not exit after termination.";
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { return $"Could not verify/stop the owned PowerPoint process: {ex.Message}"; }
        }
    }

    public string? CancelAndStop()
    {
        lock (gate)
        {
            cancelled = true;
            if (process is null) return "PowerPoint did not supply a process identity before the deadline; unrelated PowerPoint processes were left untouched.";
            try
            {
                if (!process.HasExited) process.Kill();
                return process.WaitForExit(5000) ? null : "The owned PowerPoint process did not exit after termination.";
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { return $"Could not stop the owned PowerPoint process: {ex.Message}"; }
        }
    }

    public void Dispose()
    {
        // As with Word, disposing closes the handle but leaves the process running.
        lock (gate) { process?.Dispose(); }
    }
}
#pragma warning restore CA1416
