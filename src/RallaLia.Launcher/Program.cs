/*
 * Finds RallaLia.exe in a runtime folder next to the launcher, starts it with that folder as
 * working directory, waits for it to exit and returns its exit code. Any failure shows an error
 * box and returns 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace RallaLia.Launcher;

internal static class Program
{
    /// <summary>Czeka na proces i zwraca kod wyjścia.</summary>
    [STAThread]
    private static int Main()
    {
        // AppContext.BaseDirectory is the launcher's own folder, so a shortcut with another
        // working directory still resolves runtime.
        string root = Path.Combine(AppContext.BaseDirectory, "runtime");
        string exe = Path.Combine(root, "RallaLia.exe");
        if (!File.Exists(exe))
        {
            MessageBox.Show(
                $"Nie znaleziono aplikacji:\n{exe}\n\nSkopiuj cały folder publish (RallaLia.exe + runtime\\).",
                "CP Drama Manager",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 1;
        }

        // The child resolves relative paths from runtime.
        ProcessStartInfo psi = new()
        {
            FileName = exe,
            WorkingDirectory = root,
            UseShellExecute = false,
        };

        using Process proc = new() { StartInfo = psi };
        // Both a false return and a thrown exception end with exit code 1.
        try
        {
            if (!proc.Start())
            {
                MessageBox.Show(
                    "Nie udało się uruchomić RallaLia.exe z folderu runtime.",
                    "CP Drama Manager",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return 1;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Błąd uruchamiania:\n" + ex.Message,
                "CP Drama Manager",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 1;
        }

        // Blocking here lets the launcher's exit code mirror the child's.
        proc.WaitForExit();
        return proc.ExitCode;
    }
}
