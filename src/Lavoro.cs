/*
 * Installs the app for the current user. Installa closes any running WinCleaner and unpacks
 * pacchetto.lzma, found next to this program, into a per-user folder. It then copies this program
 * beside the app, registers an uninstall entry under HKCU, and checks for WebView2. ChiudiApp and
 * CancellaSePuoi are the shared steps that let installed files be replaced or removed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

// Installazione per l'utente corrente, e i lavori che servono anche alla disinstallazione.
internal static class Lavoro
{
    private const string NOME = "Evremex WinCleaner";

    /// <summary>
    /// Deletes the folder and everything under it. Any failure, such as a missing folder or a file
    /// still open, is swallowed, so the caller never learns whether it worked.
    /// </summary>
    public static void CancellaSePuoi(string cartella)
    {
        try
        {
            Directory.Delete(cartella, true);
        }
        catch (Exception)
        {
        }
    }

    // Chiude l'app installata, cosi' i suoi file si possono sostituire o cancellare.
    public static void ChiudiApp()
    {
        // Every process with that name is killed and given up to 5 seconds to exit. Errors, such
        // as a process that already exited, are ignored so the remaining ones are still tried.
        foreach (Process p in Process.GetProcessesByName("WinCleaner"))
        {
            try
            {
                p.Kill();
                p.WaitForExit(5000);
            }
            catch (Exception)
            {
            }
        }
    }

    public static int Installa()
    {
        string cartella = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), NOME);
        try
        {
            ChiudiApp();
            Directory.CreateDirectory(cartella);
            string questo = Assembly.GetExecutingAssembly().Location;
            using (FileStream pacchetto = File.OpenRead(Path.Combine(Path.GetDirectoryName(questo), "pacchetto.lzma")))
            using (FileStream app = File.Create(Path.Combine(cartella, "WinCleaner.exe")))
            {
                // The decoder writes straight into the new file through app.Write and prints a dot
                // on each progress callback.
                new DecoLzma(pacchetto, app.Write).Decomprimi(() => Console.Write("."));
            }
            Console.WriteLine();
            // la disinstallazione rimuove la cartella da cui parte: serve la copia di questo programma
            File.Copy(questo, Path.Combine(cartella, "Installa.exe"), true);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\EvremexWinCleaner"))
            {
                k.SetValue("DisplayName", NOME);
                k.SetValue("UninstallString", "\"" + Path.Combine(cartella, "Installa.exe") + "\" -disinstalla");
            }
        }
        catch (Exception ex)
        {
            // Any exception from the steps above, such as a missing or damaged package, ends here
            // with exit code 1. Files already written are left in place.
            Console.WriteLine();
            Console.WriteLine("Installazione non riuscita: " + ex.Message);
            return 1;
        }
        string perche;
        // This runs outside the try, so a WebView2 failure reports its own reason. The app files
        // and the registry key stay installed either way.
        if (!WebView2.Presente() && !WebView2.Installa(out perche))
        {
            Console.WriteLine("WebView2 non installato: " + perche);
            return 1;
        }
        Console.WriteLine("Installato in " + cartella);
        return 0;
    }
}
