/*
 * Checks a server for a newer game version and updates the install folder in place. With --probar
 * it runs the check and install without a window and writes the result to actualizacion.log;
 * otherwise a window reads version.txt on a background thread and compares its first line with the
 * game executable's file version. When the user confirms, Motor.Revisar keeps only the listed
 * files whose local size or SHA-256 differs. Motor.Instalar downloads those into a staging folder,
 * verifies each hash, waits for the game to exit, and then copies them over with backups so that a
 * failure rolls everything back. Worker threads touch controls only through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

/*
  ACTUALIZADOR del PRILEVIK.
  Se fija qué versión hay, baja SOLO los archivos que cambiaron, los
  verifica uno por uno con un código, y reemplaza lo viejo por lo nuevo.
  No se puede tocar lo que ya estás usando, así que cuando hay algo que
  cambiar, el actualizador espera que se cierre el juego, hace el cambio
  y lo vuelve a abrir solo.
*/

static class Programa
{
    /// <summary>
    /// Server root; every download appends a relative path to it, so the value needs a trailing
    /// slash.
    /// </summary>
    public static string Base = Environment.GetEnvironmentVariable("PRILEVIK_BASE") ?? "https://updates.example/descargas/actual/";
    /// <summary>
    /// Folder of the running updater, which is also the install folder every local path is resolved
    /// under.
    /// </summary>
    public static string Carpeta = AppDomain.CurrentDomain.BaseDirectory;

    [STAThread]
    static void Main(string[] args)
    {
        // Sets TLS 1.2 for the whole process before any WebClient or HttpWebRequest connection is
        // opened.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // modo prueba sin ventana: baja/actualiza y anota el resultado
        if (Array.IndexOf(args, "--probar") >= 0)
        {
            var log = new StringBuilder();
            // The log is written after the try/catch, so the file ends with either OK or the
            // caught exception.
            try
            {
                log.AppendLine("local " + VersionLocal());
                var f = Motor.Revisar(delegate(string t, int p){});
                log.AppendLine("archivos para bajar: " + f.Count);
                foreach (var a in f) log.AppendLine("  " + a.Ruta + " " + a.Tam);
                // Only messages at 100 percent reach the log: the last download line, the wait
                // message and the install message.
                Motor.Instalar(f, delegate(string t, int p) { if (p == 100 || t.StartsWith("Insta")) log.AppendLine(t); });
                log.AppendLine("version ahora " + VersionLocal());
                log.AppendLine("OK");
            }
            catch (Exception e) { log.AppendLine("ERROR " + e); }
            File.WriteAllText(Path.Combine(Carpeta, "actualizacion.log"), log.ToString());
            return;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Ventana(Array.IndexOf(args, "--desde-juego") >= 0));
    }

    public static string Bajar(string ruta)
    {
        using (var c = new WebClient())
        {
            c.Headers.Add("User-Agent", "PRILEVIK-Actualizador/1.0");
            c.Headers.Add("Cache-Control", "no-cache");
            // The ticks query makes every request URL distinct, so a cache cannot return an old
            // version.txt or file list.
            return Encoding.UTF8.GetString(c.DownloadData(Base + ruta + "?t=" + DateTime.UtcNow.Ticks));
        }
    }

    public static Version VersionLocal()
    {
        try
        {
            FileVersionInfo v = FileVersionInfo.GetVersionInfo(Path.Combine(Carpeta, "PRILEVIK.exe"));
            return new Version(v.FileMajorPart, v.FileMinorPart, v.FileBuildPart > 0 ? v.FileBuildPart : v.FilePrivatePart);
        }
        catch { return new Version(0, 0, 0); }
    }

    /// <summary>
    /// Lowercase hex without dashes, compared with plain string equality against the hash in
    /// archivos.txt, so the list must use the same form.
    /// </summary>
    public static string Huella(string archivo)
    {
        using (var f = File.OpenRead(archivo))
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
    }
}

/// <summary>
/// One line of archivos.txt: expected hash, size in bytes, and a path relative to the install
/// folder.
/// </summary>
class Archivo
{
    public string Huella, Ruta;
    public long Tam;
}

class Ventana : Form
{
    readonly Label titulo = new Label(), estado = new Label();
    readonly TextBox novedades = new TextBox();
    readonly ProgressBar barra = new ProgressBar();
    readonly Button descargar = new Button(), despues = new Button();
    readonly bool desdeJuego;
    /// <summary>
    /// Written on the worker thread in Revisar and then read inside the delegate it queues to the
    /// UI thread.
    /// </summary>
    Version remota = new Version(0, 0, 0);

    public Ventana(bool desdeJuego)
    {
        this.desdeJuego = desdeJuego;
        Text = "PRILEVIK - Nueva actualización";
        ClientSize = new Size(520, 360);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(28, 22, 16);
        ForeColor = Color.FromArgb(240, 225, 190);
        Font = new Font("Segoe UI", 10f);
        try { Icon = Icon.ExtractAssociatedIcon(Path.Combine(Programa.Carpeta, "PRILEVIK.exe")); } catch { }

        var logo = new Label()
        {
            Text = "PRILEVIK",
            Font = new Font("Georgia", 26f, FontStyle.Bold),
            ForeColor = Color.FromArgb(232, 190, 110),
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Bounds = new Rectangle(0, 10, 520, 50)
        };
        titulo.Bounds = new Rectangle(20, 64, 480, 26);
        titulo.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
        titulo.Text = "Buscando actualizaciones...";

        novedades.Bounds = new Rectangle(20, 96, 480, 150);
        novedades.Multiline = true;
        novedades.ReadOnly = true;
        novedades.ScrollBars = ScrollBars.Vertical;
        novedades.BackColor = Color.FromArgb(44, 35, 26);
        novedades.ForeColor = ForeColor;
        novedades.BorderStyle = BorderStyle.FixedSingle;

        barra.Bounds = new Rectangle(20, 256, 480, 18);
        estado.Bounds = new Rectangle(20, 278, 480, 22);
        estado.ForeColor = Color.FromArgb(200, 185, 150);

        descargar.Bounds = new Rectangle(270, 310, 230, 38);
        descargar.Text = "Descargar";
        descargar.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
        descargar.BackColor = Color.FromArgb(200, 140, 50);
        descargar.ForeColor = Color.Black;
        descargar.FlatStyle = FlatStyle.Flat;
        descargar.Enabled = false;
        // One button serves as Descargar, Jugar or Jugar igual; Empezar chooses the action from
        // its current text.
        descargar.Click += delegate { Empezar(); };

        despues.Bounds = new Rectangle(20, 310, 150, 38);
        despues.Text = "Más tarde";
        despues.FlatStyle = FlatStyle.Flat;
        despues.Click += delegate { Close(); };

        Controls.AddRange(new Control[] { logo, titulo, novedades, barra, estado, descargar, despues });
        // The check starts only once the form is shown, so BeginInvoke has a window handle, and it
        // runs as a background thread so it does not keep the process alive.
        Shown += delegate { new Thread(Revisar) { IsBackground = true }.Start(); };
    }

    void EnVentana(Action a)
    {
        // BeginInvoke queues the action without blocking the worker; it is skipped when the window
        // is already closed, for example after Más tarde.
        if (!IsDisposed) BeginInvoke(a);
    }

    void Revisar()
    {
        try
        {
            // The first line holds the version and the remaining lines are release notes; carriage
            // returns are removed so CRLF text splits cleanly on newlines.
            string texto = Programa.Bajar("version.txt").Replace("\r", "");
            string[] lineas = texto.Split('\n');
            // A malformed first line throws here and ends in the catch, which offers to play
            // anyway.
            remota = new Version(lineas[0].Trim());
            Version local = Programa.VersionLocal();
            var nov = new StringBuilder();
            for (int i = 1; i < lineas.Length; i++) nov.AppendLine(lineas[i]);
            EnVentana(delegate
            {
                // Only a strictly newer remote version offers the download; an equal or older one
                // turns the button into Jugar.
                if (remota > local)
                {
                    titulo.Text = "¡Nueva actualización! Versión " + remota + "  (tenés la " + local + ")";
                    novedades.Text = nov.ToString().Trim().Length > 0 ? nov.ToString() : "Mejoras y arreglos.";
                    descargar.Enabled = true;
                    estado.Text = "Tocá «Descargar» para actualizar el juego.";
                }
                else
                {
                    titulo.Text = "Tu juego ya está actualizado (versión " + local + ").";
                    novedades.Text = nov.ToString();
                    descargar.Text = "Jugar";
                    descargar.Enabled = true;
                    estado.Text = "";
                }
            });
        }
        catch (Exception e)
        {
            EnVentana(delegate
            {
                titulo.Text = "No se pudo revisar si hay actualizaciones.";
                estado.Text = "Revisá tu conexión a internet. (" + e.Message + ")";
                descargar.Text = "Jugar igual";
                descargar.Enabled = true;
            });
        }
    }

    void Empezar()
    {
        // Jugar and Jugar igual both start the game and close the window without updating.
        if (descargar.Text != "Descargar")
        {
            AbrirJuego();
            Close();
            return;
        }
        // Both buttons stay disabled while the worker runs, so the update cannot be started twice
        // from them.
        descargar.Enabled = false;
        despues.Enabled = false;
        new Thread(Actualizar) { IsBackground = true }.Start();
    }

    void Estado(string t, int porcentaje)
    {
        // Clamped because ProgressBar.Value throws outside its default 0 to 100 range.
        EnVentana(delegate { estado.Text = t; barra.Value = Math.Max(0, Math.Min(100, porcentaje)); });
    }

    void Actualizar()
    {
        try
        {
            // The file check runs again here, so the download depends on sizes and hashes, not on
            // version numbers.
            List<Archivo> faltan = Motor.Revisar(Estado);
            Motor.Instalar(faltan, Estado);
            Estado("¡Listo! Abriendo el juego...", 100);
            Thread.Sleep(800);
            EnVentana(delegate { AbrirJuego(); Close(); });
        }
        catch (Exception e)
        {
            EnVentana(delegate
            {
                estado.Text = "No se pudo actualizar: " + e.Message;
                // The label goes back to Descargar, so the next click retries the update instead
                // of launching the game.
                descargar.Text = "Descargar";
                descargar.Enabled = true;
                despues.Enabled = true;
            });
        }
    }

    void AbrirJuego()
    {
        // The working directory is the install folder, so the game's relative paths resolve there.
        try { Process.Start(new ProcessStartInfo(Path.Combine(Programa.Carpeta, "PRILEVIK.exe")) { WorkingDirectory = Programa.Carpeta }); }
        catch (Exception e) { MessageBox.Show(this, "No se pudo abrir el juego: " + e.Message, "PRILEVIK", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
}

static class Motor
{
    public static List<Archivo> Revisar(Action<string, int> estado)
    {
        estado("Revisando qué archivos cambiaron...", 0);
        var faltan = new List<Archivo>();
        string lista = Programa.Bajar("archivos.txt").Replace("\r", "");
        // Lines with fewer than three tab-separated fields, such as a trailing blank line, are
        // skipped; a size that is not a number throws and aborts the whole check.
        foreach (string linea in lista.Split('\n'))
        {
            string[] p = linea.Split('\t');
            if (p.Length < 3) continue;
            var a = new Archivo { Huella = p[0], Tam = long.Parse(p[1]), Ruta = p[2] };
            string donde = Dentro(Programa.Carpeta, a.Ruta);
            // Size is compared before hashing, so a local 1000-byte file listed at 1200 bytes is
            // queued without being read.
            if (File.Exists(donde) && new FileInfo(donde).Length == a.Tam && Programa.Huella(donde) == a.Huella) continue;
            faltan.Add(a);
        }
        return faltan;
    }

    /// <summary>
    /// Resolves a list path under root and throws when the result falls outside it, as with "../x"
    /// or an absolute path. The trailing separator keeps a sibling folder such as "carpeta2" from
    /// passing the prefix test for "carpeta".
    /// </summary>
    static string Dentro(string raiz, string ruta)
    {
        string baseCompleta = Path.GetFullPath(raiz).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string completa = Path.GetFullPath(Path.Combine(baseCompleta, ruta.Replace('/', Path.DirectorySeparatorChar)));
        if (!completa.StartsWith(baseCompleta, StringComparison.OrdinalIgnoreCase))
            throw new Exception("la ruta " + ruta + " de la lista no es válida");
        return completa;
    }

    public static void Instalar(List<Archivo> faltan, Action<string, int> estado)
    {
        long total = 0, bajado = 0;
        foreach (var a in faltan) total += a.Tam;
        string carpeta = Programa.Carpeta;
        // Downloads go to a staging folder that mirrors the relative paths, so the install folder
        // stays untouched until every file has been verified.
        string prep = Path.Combine(carpeta, "actualizacion-tmp");
        Directory.CreateDirectory(prep);
        foreach (var a in faltan)
        {
            string aqui = Dentro(prep, a.Ruta);
            Directory.CreateDirectory(Path.GetDirectoryName(aqui));
            // The path is escaped for the URL, and the hash is added as a query so the URL changes
            // whenever the content does.
            var pedido = (HttpWebRequest)WebRequest.Create(Programa.Base + "archivos/" + Uri.EscapeUriString(a.Ruta) + "?h=" + a.Huella);
            pedido.UserAgent = "PRILEVIK-Actualizador/1.0";
            using (WebResponse resp = pedido.GetResponse())
            using (Stream en = resp.GetResponseStream())
            using (FileStream f = File.Create(aqui))
            {
                var buf = new byte[81920];
                int leido;
                while ((leido = en.Read(buf, 0, buf.Length)) > 0)
                {
                    f.Write(buf, 0, leido);
                    bajado += leido;
                    // The percentage covers all files together: 3 MB received of 12 MB in total
                    // gives 25, and an empty total reports 100.
                    estado("Descargando " + Path.GetFileName(a.Ruta) + "  (" + (bajado / 1048576.0).ToString("0.0")
                        + " de " + (total / 1048576.0).ToString("0.0") + " MB)", total > 0 ? (int)(bajado * 100 / total) : 100);
                }
            }
            // The hash is checked after the file is closed; a mismatch throws before anything in
            // the install folder is replaced.
            if (Programa.Huella(aqui) != a.Huella) throw new Exception("el archivo " + a.Ruta + " llegó dañado, probá de nuevo");
        }
        estado("Esperando que se cierre el juego...", 100);
        string juego = Path.Combine(carpeta, "PRILEVIK.exe");
        // Polls at most 60 times with 500 ms between tries, so about 30 seconds; after that the
        // copy goes ahead even if the game is still running, and File.Copy can then fail on a
        // locked file, which undoes the install below.
        for (int i = 0; i < 60; i++)
        {
            bool abierto = false;
            foreach (Process pr in Process.GetProcessesByName("PRILEVIK"))
            {
                // MainModule can throw for processes of another user or bitness; those are
                // ignored, so only a PRILEVIK.exe whose path matches this folder holds up the
                // install.
                try { if (string.Equals(pr.MainModule.FileName, juego, StringComparison.OrdinalIgnoreCase)) abierto = true; } catch { }
            }
            if (!abierto) break;
            Thread.Sleep(500);
        }
        estado("Instalando...", 100);
        string backup = Path.Combine(carpeta, "respaldo");
        // Path of the updater's own executable, used to spot when the list includes the updater
        // itself.
        string yo = Process.GetCurrentProcess().MainModule.FileName;
        // Paths already replaced, with their backup (null for a new file), to undo on a failure.
        var hechos = new Dictionary<string, string>();
        foreach (var a in faltan)
        {
            string de = Dentro(prep, a.Ruta);
            string destino = Dentro(carpeta, a.Ruta);
            if (string.Equals(destino, yo, StringComparison.OrdinalIgnoreCase))
            {
                // el actualizador no se puede pisar mientras corre: se deja al lado como .nuevo
                File.Copy(de, destino + ".nuevo", true);
                // The .nuevo copy is not recorded in hechos, so a rollback leaves it in place.
                continue;
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destino));
                if (File.Exists(destino))
                {
                    // Backups mirror the relative path under respaldo and overwrite any earlier
                    // backup of the same file.
                    string r = Dentro(backup, a.Ruta);
                    Directory.CreateDirectory(Path.GetDirectoryName(r));
                    File.Copy(destino, r, true);
                    // Recorded before the overwrite, so if copying this file fails, the rollback
                    // still restores its backup or deletes the partly written new file.
                    hechos[destino] = r;
                }
                else hechos[destino] = null;
                File.Copy(de, destino, true);
            }
            catch
            {
                // A file that fails (locked, or the game still open) undoes the whole install:
                // replaced files come back from "respaldo" and new ones are deleted.
                foreach (var h in hechos)
                    try { if (h.Value != null) File.Copy(h.Value, h.Key, true); else File.Delete(h.Key); } catch { }
                // Rethrown after the rollback so the caller shows the error; the staging folder is
                // kept.
                throw;
            }
        }
        // Staging is removed only after every copy succeeds, and a failure to delete it is
        // ignored; respaldo is left in place.
        try { Directory.Delete(prep, true); } catch { }
    }
}
