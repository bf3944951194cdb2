/*
 * Allows only one running instance. The first process creates a named mutex and starts normally. A
 * later process finds that the mutex already exists, restores and focuses the earlier instance's
 * main window, and shuts itself down.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace OceanMonitor2;

public partial class App : Application
{
    /// <summary>
    /// Held in a static field for the life of the process, so the mutex handle stays open and later
    /// launches keep seeing it.
    /// </summary>
    private static Mutex? _mutex;

    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

    protected override void OnStartup(StartupEventArgs e)
    {
        _mutex = new Mutex(true, "OceanRemoteMonitor_SingleInstance", out bool createdNew);
        if (!createdNew)
        {
            // Already running — bring existing window to front
            var current = Process.GetCurrentProcess();
            // Matches processes by executable name and picks the first other process that has a
            // main window. If none has one yet, the new process still exits without focusing
            // anything.
            foreach (var proc in Process.GetProcessesByName(current.ProcessName))
            {
                if (proc.Id != current.Id && proc.MainWindowHandle != IntPtr.Zero)
                {
                    ShowWindowAsync(proc.MainWindowHandle, 9); // SW_RESTORE
                    SetForegroundWindow(proc.MainWindowHandle);
                    break;
                }
            }
            // Because base.OnStartup is skipped, the Startup event does not fire for this
            // duplicate process.
            Shutdown();
            return;
        }
        base.OnStartup(e);
    }
}
