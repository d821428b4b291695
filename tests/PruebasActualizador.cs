/*
 * Tests drive the updater against a local HTTP server that hands out one release folder at a time.
 * Each test builds a game folder with Juego, which sets Programa.Carpeta, and then builds a
 * release with Publicar, which repoints the server. It then opens a Ventana, calls Motor directly,
 * or runs the updater as a separate process. That order matters, because the window and Motor read
 * the shared static settings when they run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Programa.Base and Programa.Carpeta are shared, so every test stays in this one class.
public class PruebasActualizador
{
    /// <summary>
    /// Read by the server thread on every request, so requests are always served from the release
    /// of the latest Publicar call.
    /// </summary>
    static string publicado;
    /// <summary>
    /// The static initializer runs once, so a single server serves every test.
    /// </summary>
    static readonly string servidor = Servir();

    /// <summary>
    /// xUnit builds a new instance for each test, so Programa.Base is set again before every test.
    /// </summary>
    public PruebasActualizador() { Programa.Base = servidor; }

    /// <summary>
    /// The cases are a newer version, the same version, no version.txt at all (the server answers
    /// 404) and an unreadable version; the last two show the same error title, empty notes and the
    /// button "Jugar igual".
    /// </summary>
    [Theory]
    [InlineData("1.1.0\nNuevo mapa.", "¡Nueva actualización! Versión 1.1.0  (tenés la 1.0.0)", "Nuevo mapa.", "Descargar")]
    [InlineData("1.0.0\nNuevo mapa.", "Tu juego ya está actualizado (versión 1.0.0).", "Nuevo mapa.", "Jugar")]
    [InlineData(null, "No se pudo revisar si hay actualizaciones.", "", "Jugar igual")]
    [InlineData("uno\nNuevo mapa.", "No se pudo revisar si hay actualizaciones.", "", "Jugar igual")]
    public void LaVentanaRevisaSiHayActualizacion(string version, string titulo, string notas, string boton)
    {
        Juego();
        Publicar(version);
        Ventana v = Mostrar();
        // Controls 1, 2, 5 and 6 are the title, the notes, the main button and the second button,
        // so adding controls ahead of them breaks these indexes.
        Assert.Equal(titulo, v.Controls[1].Text);
        Assert.Equal(notas, v.Controls[2].Text.Trim());
        Assert.Equal(boton, v.Controls[5].Text);
        Assert.True(v.Controls[5].Enabled);
        v.Close();
    }

    [Fact]
    public void DescargarActualizaGuardaRespaldoYCierra()
    {
        string juego = Juego("datos/mapa.txt", "viejo");
        Publicar("1.1.0", "datos/mapa.txt", "nuevo", "datos/extra/cueva.txt", "cueva");
        Ventana v = Mostrar();
        ((Button)v.Controls[5]).PerformClick();
        // The click closes the window later, so the test waits for disposal before it reads any
        // file.
        Esperar(() => v.IsDisposed);
        Assert.Equal("nuevo", File.ReadAllText(Path.Combine(juego, "datos/mapa.txt")));
        Assert.Equal("cueva", File.ReadAllText(Path.Combine(juego, "datos/extra/cueva.txt")));
        Assert.Equal("viejo", File.ReadAllText(Path.Combine(juego, "respaldo/datos/mapa.txt")));
        // The backup holds only the replaced files; cueva.txt is new, so it has no copy there.
        Assert.False(File.Exists(Path.Combine(juego, "respaldo/datos/extra/cueva.txt")));
    }

    [Fact]
    public void JugarYMasTardeCierranSinTocarArchivos()
    {
        string juego = Juego("datos/mapa.txt", "viejo");
        Publicar("1.0.0", "datos/mapa.txt", "nuevo");
        // The release has the same version, so button 5 is "Jugar"; it and button 6 must both
        // close the window and download nothing.
        foreach (int boton in new[] { 5, 6 })
        {
            Ventana v = Mostrar();
            ((Button)v.Controls[boton]).PerformClick();
            Esperar(() => v.IsDisposed);
        }
        Assert.Equal("viejo", File.ReadAllText(Path.Combine(juego, "datos/mapa.txt")));
        Assert.False(Directory.Exists(Path.Combine(juego, "respaldo")));
    }

    [Fact]
    public void ProbarBajaSoloLoQueCambioYAnotaOk()
    {
        // leeme.txt has the same content on both sides, so its hash matches and it must not be
        // downloaded.
        string juego = Juego("leeme.txt", "igual", "datos/mapa.txt", "viejo");
        Publicar("1.1.0", "leeme.txt", "igual", "datos/mapa.txt", "nuevo", "datos/extra/cueva.txt", "cueva");
        // The run must still end with OK, so a manifest line without tab-separated fields must not
        // abort it.
        File.AppendAllText(Path.Combine(publicado, "archivos.txt"), "sin\tcampos\n");
        // The child process does not share Programa.Base, so PRILEVIK_BASE gives it the server
        // address.
        File.Copy(typeof(Motor).Assembly.Location, Path.Combine(juego, "ACTUALIZAR.exe"));
        var inicio = new ProcessStartInfo("mono", "ACTUALIZAR.exe --probar") { WorkingDirectory = juego, UseShellExecute = false };
        inicio.EnvironmentVariables["PRILEVIK_BASE"] = servidor;
        using (Process p = Process.Start(inicio)) Assert.True(p.WaitForExit(60000));
        string log = File.ReadAllText(Path.Combine(juego, "actualizacion.log"));
        // Each downloaded file is logged with its size in bytes: "nuevo" and "cueva" are 5 each.
        // Replacing \r tolerates CRLF line ends.
        Assert.Contains("archivos para bajar: 2\n  datos/mapa.txt 5\n  datos/extra/cueva.txt 5\n", log.Replace("\r", ""));
        Assert.EndsWith("OK", log.Trim());
        Assert.Equal("nuevo", File.ReadAllText(Path.Combine(juego, "datos/mapa.txt")));
        Assert.Equal("viejo", File.ReadAllText(Path.Combine(juego, "respaldo/datos/mapa.txt")));
    }

    [Fact]
    public void UnArchivoDanadoNoTocaElJuego()
    {
        string juego = Juego("datos/mapa.txt", "viejo");
        Publicar("1.1.0", "datos/mapa.txt", "nuevo");
        // The list is built from the manifest before the file is corrupted. "roto!" is also 5
        // bytes, so only the hash check can catch it.
        List<Archivo> faltan = Motor.Revisar(delegate { });
        File.WriteAllText(Path.Combine(publicado, "archivos/datos/mapa.txt"), "roto!");
        var e = Assert.Throws<Exception>(() => Motor.Instalar(faltan, delegate { }));
        Assert.Contains("llegó dañado", e.Message);
        Assert.Equal("viejo", File.ReadAllText(Path.Combine(juego, "datos/mapa.txt")));
        // The untouched file and the missing backup folder show that verification runs before
        // anything is replaced.
        Assert.False(Directory.Exists(Path.Combine(juego, "respaldo")));
    }

    [Fact]
    public void UnaRutaQueSaleDeLaCarpetaNoEsValida()
    {
        string juego = Juego();
        Publicar("1.1.0", "../fuera.txt", "fuera");
        var e = Assert.Throws<Exception>(() => Motor.Revisar(delegate { }));
        Assert.Contains("no es válida", e.Message);
        // Carpeta nests the game folder one level deep, so an escaping file would land inside that
        // test's own temporary folder, where this check can see it.
        Assert.False(File.Exists(Path.Combine(juego, "../fuera.txt")));
    }

    // A game folder with the stand-in game at 1.0.0 and the given files (path, content, ...).
    static string Juego(params string[] archivos)
    {
        Programa.Carpeta = Carpeta(archivos);
        // The copied game's file version, 1.0.0, is what the window compares against the published
        // version.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PRILEVIK.exe"), Path.Combine(Programa.Carpeta, "PRILEVIK.exe"));
        return Programa.Carpeta;
    }

    // The release that the server hands out: version.txt (none when null), the files under
    // archivos/ and archivos.txt computed from them.
    static void Publicar(string version, params string[] archivos)
    {
        // Even indexes are paths and odd indexes are contents; only the paths get the archivos/
        // prefix, so files are served under that URL.
        publicado = Carpeta(archivos.Select((x, i) => i % 2 == 0 ? "archivos/" + x : x).ToArray());
        if (version != null) File.WriteAllText(Path.Combine(publicado, "version.txt"), version);
        var lista = new StringBuilder();
        using (var sha = SHA256.Create())
            for (int i = 0; i < archivos.Length; i += 2)
            {
                byte[] b = Encoding.UTF8.GetBytes(archivos[i + 1]);
                // Each manifest line is the lowercase hex SHA-256 of the UTF-8 bytes, a tab, the
                // byte count (not the character count), a tab and the path.
                lista.Append(string.Concat(sha.ComputeHash(b).Select(x => x.ToString("x2"))) + "\t" + b.Length + "\t" + archivos[i] + "\n");
            }
        File.WriteAllText(Path.Combine(publicado, "archivos.txt"), lista.ToString());
    }

    static string Carpeta(string[] archivos)
    {
        string c = Path.Combine(Path.GetTempPath(), "prilevik-" + Guid.NewGuid().ToString("N"), "carpeta");
        Directory.CreateDirectory(c);
        for (int i = 0; i < archivos.Length; i += 2)
        {
            string f = Path.Combine(c, archivos[i]);
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllText(f, archivos[i + 1]);
        }
        return c;
    }

    static Ventana Mostrar()
    {
        var v = new Ventana(false);
        v.Show();
        // The check is over once the title no longer reads "Buscando actualizaciones...", whatever
        // the result.
        Esperar(() => v.Controls[1].Text != "Buscando actualizaciones...");
        return v;
    }

    static void Esperar(Func<bool> listo)
    {
        // Polls for up to 30 seconds, and DoEvents lets the window's events run on this thread
        // meanwhile.
        DateTime fin = DateTime.Now.AddSeconds(30);
        while (!listo())
        {
            Assert.True(DateTime.Now < fin, "se agotó el tiempo");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    // The update server: files of the current release on 127.0.0.1, queries ignored, 404 when missing.
    static string Servir()
    {
        // Port 0 makes the system pick a free port, and the listener is stopped so HttpListener
        // can take that port.
        var libre = new TcpListener(IPAddress.Loopback, 0);
        libre.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)libre.LocalEndpoint).Port + "/";
        libre.Stop();
        var http = new HttpListener();
        http.Prefixes.Add(url);
        http.Start();
        new Thread(delegate ()
        {
            while (true)
            {
                HttpListenerContext c = http.GetContext();
                // AbsolutePath leaves out the query string; the unescaped path is resolved inside
                // the current release folder.
                string f = Path.Combine(publicado, Uri.UnescapeDataString(c.Request.Url.AbsolutePath.TrimStart('/')));
                if (File.Exists(f)) { byte[] b = File.ReadAllBytes(f); c.Response.OutputStream.Write(b, 0, b.Length); }
                else c.Response.StatusCode = 404;
                c.Response.Close();
            }
        }) { IsBackground = true }.Start();
        return url;
    }
}
