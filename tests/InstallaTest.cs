/*
 * Runs the real Installa.exe under mono as a child process and checks what it leaves on disk: the
 * files under a private HOME, and the registry keys that Mono keeps as folders holding values.xml.
 * Each test builds input with Dati and compresses it with xz through Pacchetto into pacchetto.lzma
 * next to the copied installer. It then runs the installer through Esegui and compares the
 * results. The constructor and Dispose give every test its own fresh root, removed afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

// Ogni prova esegue Installa.exe come l'utente, con una casa (HOME, TMPDIR, registro di Mono) tutta sua.
public sealed class InstallaTest : IDisposable
{
    private readonly string radice = Path.Combine(Path.GetTempPath(), "installa-prova-" + Guid.NewGuid().ToString("N"));
    private readonly string casa;
    private readonly string installata;
    private readonly string chiave;

    public InstallaTest()
    {
        casa = Path.Combine(radice, "casa");
        installata = Path.Combine(casa, ".local", "share", "Evremex WinCleaner");
        // This is the subkey Installa creates, laid out the way Mono's file-backed registry stores
        // it under HOME.
        chiave = Path.Combine(casa, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall", "evremexwincleaner");
        Directory.CreateDirectory(Path.Combine(casa, "tmp"));
        // Installa reads pacchetto.lzma from its own directory, so it is copied into radice, where
        // Pacchetto writes the package.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Installa.exe"), Path.Combine(radice, "Installa.exe"));
        // WebView2 risulta gia' presente: nessuna prova lo scarica da Microsoft
        string webView2 = Path.Combine(casa, ".mono", "registry", "CurrentUser", "software", "microsoft", "edgeupdate", "clients", "{f3017226-fe2a-4295-8bdf-00c3a9a7e4c5}");
        Directory.CreateDirectory(webView2);
        File.WriteAllText(Path.Combine(webView2, "values.xml"), "<values><value name=\"pv\" type=\"string\">120.0.0.0</value></values>");
    }

    public void Dispose()
    {
        try
        {
            Directory.Delete(radice, true);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Standard output is read to the end before waiting, so a child that fills the pipe cannot
    /// block forever. Standard error is not captured.
    /// </summary>
    private int Esegui(string programma, string argomenti, out string uscita)
    {
        ProcessStartInfo info = new ProcessStartInfo(programma, argomenti) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = radice };
        info.EnvironmentVariables["HOME"] = casa;
        info.EnvironmentVariables["TMPDIR"] = Path.Combine(casa, "tmp");
        // Without it, the app data folder falls back to HOME/.local/share, which matches
        // installata.
        info.EnvironmentVariables.Remove("XDG_DATA_HOME");
        using (Process p = Process.Start(info))
        {
            uscita = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    private int Installa(out string uscita)
    {
        return Esegui("mono", "Installa.exe", out uscita);
    }

    // Scrive pacchetto.lzma accanto a Installa.exe, fatto da xz con un dizionario di 1 MiB.
    private byte[] Pacchetto(byte[] dati)
    {
        string file = Path.Combine(radice, "pacchetto");
        File.WriteAllBytes(file, dati);
        string uscita;
        // -k keeps the input and -f overwrites an earlier pacchetto.lzma, so one test can call
        // this more than once.
        Assert.Equal(0, Esegui("xz", "--format=lzma -1 -k -f \"" + file + "\"", out uscita));
        return File.ReadAllBytes(file + ".lzma");
    }

    // Byte casuali mescolati a ripetizioni di quelli gia' scritti: letterali e corrispondenze.
    private static byte[] Dati(int lunghezza)
    {
        byte[] dati = new byte[lunghezza];
        // Seeding with the length makes a given size always produce the same bytes. Blocks are
        // 4096 bytes, and the last one may be shorter: for 300000 it starts at 299008 and holds
        // 992.
        Random caso = new Random(lunghezza);
        for (int i = 0; i < lunghezza; i += 4096)
        {
            int n = Math.Min(4096, lunghezza - i);
            // The first 64 KiB are always random, so a copy from 1 to 15 blocks back always has a
            // source. At i = 65536 the farthest source is 65536 − 61440 = 4096.
            if (i < 65536 || caso.Next(2) == 0)
            {
                byte[] nuovi = new byte[n];
                caso.NextBytes(nuovi);
                Array.Copy(nuovi, 0, dati, i, n);
            }
            else
            {
                Array.Copy(dati, i - 4096 * caso.Next(1, 16), dati, i, n);
            }
        }
        return dati;
    }

    [Fact]
    public void InstallaAppCopiaEChiave()
    {
        // oltre 3 MiB: la finestra di 1 MiB fa piu' giri
        byte[] dati = Dati(3 * 1024 * 1024 + 12345);
        Pacchetto(dati);
        string uscita;
        Assert.Equal(0, Installa(out uscita));
        Assert.Equal(dati, File.ReadAllBytes(Path.Combine(installata, "WinCleaner.exe")));
        Assert.True(File.Exists(Path.Combine(installata, "Installa.exe")));
        XElement valori = XElement.Load(Path.Combine(chiave, "values.xml"));
        Assert.Equal("\"" + Path.Combine(installata, "Installa.exe") + "\" -disinstalla",
                     valori.Elements("value").Single(v => (string)v.Attribute("name") == "UninstallString").Value);
    }

    [Fact]
    public void DisinstallaChiudeLAppERimuoveTutto()
    {
        // /bin/sleep stands in for the app, so the installed WinCleaner.exe really runs and stays
        // running. chmod is needed because the extracted file has no execute bit.
        Pacchetto(File.ReadAllBytes("/bin/sleep"));
        string uscita;
        Assert.Equal(0, Installa(out uscita));
        string app = Path.Combine(installata, "WinCleaner.exe");
        Assert.Equal(0, Esegui("chmod", "+x \"" + app + "\"", out uscita));
        using (Process aperta = Process.Start(new ProcessStartInfo(app, "600") { UseShellExecute = false }))
        {
            Assert.Equal(0, Esegui("mono", "\"" + Path.Combine(installata, "Installa.exe") + "\" -disinstalla", out uscita));
            // la copia temporanea lavora da sola
            for (int i = 0; i < 60 && (!aperta.HasExited || Directory.Exists(installata) || Directory.Exists(chiave)); i++)
            {
                Thread.Sleep(500);
            }
            Assert.True(aperta.HasExited);
            Assert.False(Directory.Exists(installata));
            Assert.False(Directory.Exists(chiave));
        }
    }

    [Fact]
    public void PacchettiDanneggiatiRifiutatiConIlMotivo()
    {
        byte[] buono = Pacchetto(Dati(300000));
        string pacchetto = Path.Combine(radice, "pacchetto.lzma");
        string uscita;

        // With half the package, the installer must exit with 1 and name the truncation in its
        // output.
        File.WriteAllBytes(pacchetto, buono.Take(buono.Length / 2).ToArray());
        Assert.Equal(1, Installa(out uscita));
        Assert.Contains("pacchetto troncato", uscita);

        byte[] proprieta = (byte[])buono.Clone();
        // The first header byte holds the LZMA properties. This value must be rejected.
        proprieta[0] = 225;
        File.WriteAllBytes(pacchetto, proprieta);
        Assert.Equal(1, Installa(out uscita));
        Assert.Contains("proprieta' LZMA non valide", uscita);

        // With no package, opening the file fails, and the printed exception message contains its
        // path.
        File.Delete(pacchetto);
        Assert.Equal(1, Installa(out uscita));
        Assert.Contains("pacchetto.lzma", uscita);
    }

    [Fact]
    public void PacchettoConLaDimensioneNellIntestazione()
    {
        byte[] dati = Dati(300000);
        byte[] pacchetto = Pacchetto(dati);
        // The 8-byte uncompressed size starts at offset 5, after the properties byte and the
        // 4-byte dictionary size. xz leaves it marking an unknown size.
        BitConverter.GetBytes((long)dati.Length).CopyTo(pacchetto, 5);
        // come da un compressore che conosce la dimensione: il segnale di fine non c'e', si taglia
        File.WriteAllBytes(Path.Combine(radice, "pacchetto.lzma"), pacchetto.Take(pacchetto.Length - 4).ToArray());
        string uscita;
        Assert.Equal(0, Installa(out uscita));
        Assert.Equal(dati, File.ReadAllBytes(Path.Combine(installata, "WinCleaner.exe")));
    }
}
