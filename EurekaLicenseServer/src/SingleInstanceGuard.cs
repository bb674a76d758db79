/*
 * Starts the main window only when no other process with the same process name is running. If one
 * is found, its main window is shown and brought to the front, and this process exits without
 * creating any UI.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

internal static class SingleInstanceGuard
{
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr windowHandle);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr windowHandle, int showCommand);

    [STAThread]
    private static void Main()
    {
        if (IsFirstInstance() == false)
        {
            return;
        }

        // Visual style and text rendering defaults must be set before any window is created, so
        // they precede Application.Run.
        Application.EnableVisualStyles();

        Application.SetCompatibleTextRenderingDefault(false);

        Application.Run(new MainForm());
    }

    private static bool IsFirstInstance()
    {
        var currentProcess = Process.GetCurrentProcess();

        // Matching is by process name alone, excluding this process by id; the first match found
        // is the one activated.
        var runningInstance = Process.GetProcesses().Where(process => process.ProcessName == currentProcess.ProcessName && process.Id != currentProcess.Id).FirstOrDefault();

        if (runningInstance != null)
        {
            ShowWindow(runningInstance.MainWindowHandle, 9);

            SetForegroundWindow(runningInstance.MainWindowHandle);

            return false;
        }

        return true;
    }
}
