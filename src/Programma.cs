/*
 * Main chooses by its first argument between Lavoro.Installa, starting an uninstall, and finishing
 * an uninstall from a temporary copy. WebView2 checks the registry for the runtime. It can also
 * download the runtime's setup program, accept it only if Fiducia's WinVerifyTrust call succeeds
 * and the certificate subject names Microsoft, run it silently, and then poll the registry.
 * Uninstalling takes two processes. The installed program copies itself to a temporary folder and
 * starts the copy with the install folder path. The copy deletes that folder, two shortcuts and
 * the uninstall registry key.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Microsoft.Win32;

internal static class WebView2
{
    private const string CLIENTE = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
    private const string INDIRIZZO = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    // Presente quando e' installato un ambiente WebView2 reale (il valore "pv" non vuoto).
    public static bool Presente()
    {
        // Checks both the machine and user hives in both the 32-bit and 64-bit registry views; the
        // first match wins.
        RegistryHive[] radici = { RegistryHive.LocalMachine, RegistryHive.CurrentUser };
        foreach (RegistryHive radice in radici)
        {
            RegistryView[] viste = { RegistryView.Registry32, RegistryView.Registry64 };
            foreach (RegistryView vista in viste)
            {
                // A view that fails to open is skipped and the next combination is tried.
                try
                {
                    using (RegistryKey apertura = RegistryKey.OpenBaseKey(radice, vista))
                    using (RegistryKey k = apertura.OpenSubKey(CLIENTE))
                    {
                        string pv = k == null ? null : k.GetValue("pv") as string;
                        if (!string.IsNullOrEmpty(pv) && pv != "0.0.0.0")
                        {
                            return true;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Holds the exit code of the last setup run, or -1 before any run; it is reported when the
    /// registry never shows the runtime.
    /// </summary>
    public static int UltimoCodice = -1;

    // Scarica il programma d'installazione ufficiale di Microsoft e verifica l'esito nel registro.
    public static bool Installa(out string perche)
    {
        perche = "";
        // Eight hex characters of a new Guid give each call its own folder.
        string cartella = Path.Combine(Path.GetTempPath(), "evremex-webview2-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        try
        {
            Directory.CreateDirectory(cartella);
            string file = Path.Combine(cartella, "MicrosoftEdgeWebview2Setup.exe");
            try
            {
                // The |= adds TLS 1.2 without disabling the protocols already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (WebClient scarica = new WebClient())
                {
                    scarica.DownloadFile(INDIRIZZO, file);
                }
            }
            catch (Exception exScarica)
            {
                perche = exScarica.Message;
                return false;
            }
            // si installa solo se e' firmato davvero da Microsoft
            if (!FirmatoDaMicrosoft(file))
            {
                perche = "firma non valida";
                return false;
            }
            using (Process p = Process.Start(new ProcessStartInfo(file, "/silent /install") { UseShellExecute = false, CreateNoWindow = true }))
            {
                // Waits at most 900000 ms, which is fifteen minutes.
                if (!p.WaitForExit(900000))
                {
                    perche = "tempo scaduto";
                    return false;
                }
                UltimoCodice = p.ExitCode;
            }
            // il programma di Microsoft scrive la chiave del registro con un attimo di ritardo
            for (int i = 0; i < 20; i++)
            {
                // Polls up to 20 times at 500 ms, which is about ten seconds.
                if (Presente())
                {
                    return true;
                }
                Thread.Sleep(500);
            }
            perche = "codice " + UltimoCodice;
            return false;
        }
        catch (Exception ex)
        {
            perche = ex.Message;
            return false;
        }
        finally
        {
            // Runs on every path, including the early returns, so the downloaded file's folder is
            // passed for removal each time.
            Lavoro.CancellaSePuoi(cartella);
        }
    }

    // VERO se il file ha la firma Authenticode di Microsoft (verifica del sistema, non solo quella
    // dichiarata dal file).
    public static bool FirmatoDaMicrosoft(string file)
    {
        try
        {
            // Any non-zero result from WinVerifyTrust rejects the file before the certificate is
            // read; any exception also yields false.
            if (Fiducia.Verifica(file) != 0)
            {
                return false;
            }
            X509Certificate certificato = X509Certificate.CreateFromSignedFile(file);
            // The subject must contain the Microsoft Corporation organisation field; case is
            // ignored.
            return certificato.Subject.IndexOf("O=Microsoft Corporation", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch (Exception)
        {
            return false;
        }
    }
}

// Verifica della firma digitale del sistema (WinVerifyTrust).
internal static class Fiducia
{
    // Azione predefinita dell'autenticazione di codice.
    private static readonly Guid VERIFICA = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr finestra, ref Guid azione, ref Dati dati);

    /// <summary>
    /// Mirrors the native file-info structure. The path is marshalled as a Unicode string, and
    /// cbStruct must be the marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct InfoFile
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// Field order and types must match the native trust-data layout exactly, because
    /// WinVerifyTrust reads it by offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Dati
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    public static int Verifica(string file)
    {
        InfoFile info = new InfoFile { cbStruct = (uint)Marshal.SizeOf(typeof(InfoFile)), pcwszFilePath = file };
        // The file info goes into unmanaged memory because Dati holds only a pointer to it.
        IntPtr puntatore = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(InfoFile)));
        try
        {
            Marshal.StructureToPtr(info, puntatore, false);
            Dati dati = new Dati
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(Dati)),
                dwUIChoice = 2, // WTD_UI_NONE
                fdwRevocationChecks = 0, // nessun controllo di revoca (niente rete)
                dwUnionChoice = 1, // WTD_CHOICE_FILE
                pFile = puntatore,
                dwStateAction = 1, // WTD_STATEACTION_VERIFY
            };
            Guid azione = VERIFICA;
            int esito = WinVerifyTrust(IntPtr.Zero, ref azione, ref dati);
            // A second call with the close action releases the state that the verify call
            // allocated. Its result is ignored, and the first result is returned.
            dati.dwStateAction = 2; // chiusura dello stato
            WinVerifyTrust(IntPtr.Zero, ref azione, ref dati);
            return esito;
        }
        finally
        {
            // DestroyStructure frees the string that StructureToPtr allocated, and then the block
            // itself is freed.
            Marshal.DestroyStructure(puntatore, typeof(InfoFile));
            Marshal.FreeHGlobal(puntatore);
        }
    }
}

// Disinstallazione: il programma copia se stesso fuori dalla cartella e si fa rimuovere da li'.
internal static class Disinstallazione
{
    public static int Avvia()
    {
        try
        {
            // The folder of the running assembly is the one to remove.
            string cartella = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string temp = Path.Combine(Path.GetTempPath(), "evremex-disinstalla-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(temp);
            string copia = Path.Combine(temp, "Disinstalla.exe");
            // The copy runs from outside that folder, so the folder can be deleted while the copy
            // is running. The path is quoted in case it contains spaces.
            File.Copy(Assembly.GetExecutingAssembly().Location, copia, true);
            Process.Start(new ProcessStartInfo(copia, "-disinstalla-ora \"" + cartella + "\"") { UseShellExecute = true });
            // Returns 0 right after starting the copy without waiting, and 1 if any step fails.
            return 0;
        }
        catch (Exception)
        {
            return 1;
        }
    }

    // Richiamato dalla copia.
    public static int Adesso(string dove)
    {
        Lavoro.ChiudiApp();
        Thread.Sleep(600);
        // Tries up to ten deletions and stops as soon as the folder is gone. Each failure calls
        // Lavoro.ChiudiApp and waits 500 ms.
        for (int tentativo = 0; tentativo < 10 && Directory.Exists(dove); tentativo++)
        {
            try
            {
                Directory.Delete(dove, true);
            }
            catch (Exception)
            {
                Lavoro.ChiudiApp();
                Thread.Sleep(500);
            }
        }
        string[] scorciatoie = { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Windows\Start Menu\Programs\Evremex WinCleaner.lnk"),
                                 Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Evremex WinCleaner.lnk") };
        // Missing shortcuts and deletion errors are ignored.
        foreach (string s in scorciatoie)
        {
            try { File.Delete(s); } catch (Exception) { }
        }
        try
        {
            // Passing false means a missing key raises no error.
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\EvremexWinCleaner", false);
        }
        catch (Exception) { }
        return 0;
    }
}

// Avvio: senza argomenti installa; "-disinstalla" dalla copia installata, "-disinstalla-ora" dalla copia temporanea.
internal static class Programma
{
    private static int Main(string[] args)
    {
        // The check with the path argument comes first. Any other argument, or none, falls through
        // to installing.
        if (args.Length >= 2 && args[0] == "-disinstalla-ora")
        {
            return Disinstallazione.Adesso(args[1]);
        }
        if (args.Length >= 1 && args[0] == "-disinstalla")
        {
            return Disinstallazione.Avvia();
        }
        return Lavoro.Installa();
    }
}
