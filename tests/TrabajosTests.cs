/*
 * Integration tests that run Actualizador, the feed, the window and the built launcher against a
 * loopback server inside a temporary game folder. ConCarpeta sets the static Rutas.Base for each
 * test, which is why parallel test runs are turned off for the assembly. Process tests start the
 * compiled assembly under mono with http_proxy aimed at the server, then check exit codes, the log
 * and the files. In-process tests swap WebRequest.DefaultWebProxy and restore it in finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelnoVio.Tests
{
    /// <summary>
    /// A fresh game folder as Rutas.Base, a Log in it and a loopback server for every test.
    /// </summary>
    public abstract class ConCarpeta : IDisposable
    {
        /// <summary>
        /// A GUID-named folder under the temp path keeps tests from seeing each other's files.
        /// </summary>
        internal readonly string Carpeta = Path.Combine(Path.GetTempPath(), "selnovio-" + Guid.NewGuid().ToString("N"));
        internal readonly ServidorPrueba Servidor = new ServidorPrueba();
        internal readonly Log Log;

        protected ConCarpeta()
        {
            Directory.CreateDirectory(Carpeta);
            // Rutas.Base is static, so each new test overwrites it; the trailing separator is
            // added here.
            Rutas.Base = Carpeta + Path.DirectorySeparatorChar;
            Log = new Log(Path.Combine(Carpeta, "Launcher.log"));
        }

        /// <summary>
        /// Builds a list line from the type letter, the hex SHA of the bytes, the byte count and
        /// the path, so a test can describe exactly the content it also serves.
        /// </summary>
        internal static string Linea(string tipo, byte[] datos, string ruta)
        {
            return tipo + " " + Sha.Hex(Sha.DeBytes(datos)) + " " + datos.Length + " " + ruta;
        }

        internal string Leer(string ruta)
        {
            return File.ReadAllText(Path.Combine(Carpeta, ruta));
        }

        internal string LogEscrito()
        {
            return File.Exists(Path.Combine(Carpeta, "Launcher.log")) ? File.ReadAllText(Path.Combine(Carpeta, "Launcher.log")) : "";
        }

        /// <summary>
        /// Starts the built Launcher.exe from the game folder under Mono, with the server as proxy.
        /// </summary>
        internal Process Lanzar(params string[] args)
        {
            string exe = Path.Combine(Carpeta, "Launcher.exe");
            // The launcher assembly is copied into the game folder as Launcher.exe, so both the
            // executable path and the working folder of the child point at the test folder.
            File.Copy(typeof(Actualizador).Assembly.Location, exe, true);
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args));
            psi.UseShellExecute = false;
            psi.WorkingDirectory = Carpeta;
            // MONO_IOMAP lets Mono resolve Windows-style paths and letter case, and http_proxy
            // sends every request of the child through the test server, which answers by path.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["http_proxy"] = Servidor.Url;
            return Process.Start(psi);
        }

        internal static void Esperar(Func<bool> condicion, int ms)
        {
            for (var reloj = Stopwatch.StartNew(); !condicion() && reloj.ElapsedMilliseconds < ms; )
            {
                // DoEvents pumps window messages so in-process forms keep working while the test
                // polls; reaching the timeout does not fail anything, so the asserts that follow
                // report the problem.
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            Servidor.Dispose();
            // Deletion errors are ignored, for example while a launched process still holds a
            // file.
            try { Directory.Delete(Carpeta, true); } catch { }
        }
    }

    public class TrabajosTests : ConCarpeta
    {
        private static readonly byte[] Nuevo = Encoding.UTF8.GetBytes("item nuevo, version 2");

        private Resultado Aplicar(bool forzar, List<string> avisos, params string[] lineas)
        {
            // Builds a list with fixed version and game keys, applies it from /parche/ on the test
            // server, and collects each progress call as "pct text".
            Manifiesto m = Manifiesto.Leer(Ajustes.Cabecera + "\nversion=2026-12-01\njuego=main.exe\n" + string.Join("\n", lineas) + "\n");
            return new Actualizador(delegate(int p, string t) { avisos.Add(p + " " + t); }, forzar, Log).Aplicar(m, Servidor.Url + "parche/");
        }

        [Fact]
        public void Actualizar_BajaLoQueCambioOFaltaYDejaLoDemas()
        {
            byte[] ini = Encoding.UTF8.GetBytes("resolucion=1");
            byte[] igual = Encoding.UTF8.GetBytes("sin cambios");
            Servidor.Archivos["/parche/Data/Local/spn/Item_spn.bmd"] = Nuevo;
            Servidor.Archivos["/parche/config.ini"] = ini;
            File.WriteAllText(Path.Combine(Carpeta, "opciones.ini"), "del usuario");
            File.WriteAllBytes(Path.Combine(Carpeta, "igual.txt"), igual);
            var avisos = new List<string>();

            // Of the four entries, two are fetched: the changed Item_spn.bmd and the missing
            // config.ini. opciones.ini exists, so its 'n' entry is left alone even though its
            // content differs, and igual.txt already matches.
            Resultado r = Aplicar(false, avisos, Linea("f", Nuevo, "Data/Local/spn/Item_spn.bmd"), Linea("n", ini, "config.ini"),
                Linea("n", ini, "opciones.ini"), Linea("f", igual, "igual.txt"));

            Assert.True(r.Ok, r.Mensaje);
            Assert.Equal(2, r.Bajados);
            Assert.Equal("2026-12-01", r.Version);
            Assert.Equal("item nuevo, version 2", Leer("Data/Local/spn/Item_spn.bmd"));
            Assert.Equal("resolucion=1", Leer("config.ini"));
            Assert.Equal("del usuario", Leer("opciones.ini"));
            // 21 and then 12 bytes are expected, so after config.ini progress stands at 33 of 33,
            // shown as 100 and 0.0 MB.
            Assert.Contains("100 Bajando config.ini (0.0 MB de 0.0 MB)", avisos);
            Assert.DoesNotContain(Servidor.Pedidos, p => p.Contains("igual.txt") || p.Contains("opciones.ini"));
            Assert.Empty(Directory.GetFiles(Carpeta, "*.tmp", SearchOption.AllDirectories));
            Assert.True(File.Exists(Path.Combine(Carpeta, "Launcher.cache")));
        }

        [Fact]
        public void Verificar_IgnoraLaCacheYRehaceCadaHash()
        {
            Servidor.Archivos["/parche/a.bmd"] = Nuevo;
            string linea = Linea("f", Nuevo, "a.bmd"), ruta = Path.Combine(Carpeta, "a.bmd");
            DateTime hora = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.WriteAllBytes(ruta, Nuevo);
            File.SetLastWriteTimeUtc(ruta, hora);
            // The first run stores the file's hash in Launcher.cache.
            Assert.Equal(0, Aplicar(false, new List<string>(), linea).Bajados);
            // Same size and write time: only a forced run sees the change.
            File.WriteAllText(ruta, new string('x', Nuevo.Length));
            File.SetLastWriteTimeUtc(ruta, hora);

            // The run without forzar trusts the cached hash and fetches nothing; only the forced
            // run rehashes and sees the change.
            Assert.Equal(0, Aplicar(false, new List<string>(), linea).Bajados);
            Resultado r = Aplicar(true, new List<string>(), linea);

            Assert.Equal(1, r.Bajados);
            Assert.Equal("item nuevo, version 2", Leer("a.bmd"));
        }

        [Fact]
        public void Actualizar_ArchivoDanadoOAusenteFallaSinTocarNada()
        {
            Servidor.Archivos["/parche/a.bmd"] = Encoding.UTF8.GetBytes("otro contenido, otro hash");
            File.WriteAllText(Path.Combine(Carpeta, "a.bmd"), "viejo");

            // The served bytes don't match the entry's hash, so the download is rejected after the
            // transfer.
            Resultado danado = Aplicar(false, new List<string>(), Linea("f", Nuevo, "a.bmd"));
            // falta.bmd is not on the server: the 404 stops the retries, and the message names the
            // download step.
            Resultado ausente = Aplicar(false, new List<string>(), Linea("f", Nuevo, "falta.bmd"));

            Assert.False(danado.Ok);
            Assert.Equal("El archivo a.bmd llego danado.", danado.Mensaje);
            Assert.Equal("viejo", Leer("a.bmd"));
            Assert.False(ausente.Ok);
            Assert.Equal("No pude descargar falta.bmd.", ausente.Mensaje);
            // Only the top folder is searched for leftover .tmp files, since both attempts would
            // have left theirs there.
            Assert.Empty(Directory.GetFiles(Carpeta, "*.tmp"));
        }

        [Fact]
        public void Autoactualizacion_GuardaElViejoYPideReinicio()
        {
            // The entry uses whatever name Application.ExecutablePath gives in this process, so
            // Aplicar takes its self-update branch.
            string propio = Path.GetFileName(Application.ExecutablePath);
            File.WriteAllText(Path.Combine(Carpeta, propio), "launcher viejo");
            Servidor.Archivos["/parche/" + propio] = Nuevo;

            Resultado r = Aplicar(false, new List<string>(), Linea("f", Nuevo, propio));

            Assert.True(r.Ok, r.Mensaje);
            Assert.True(r.Reiniciar);
            Assert.Equal("item nuevo, version 2", Leer(propio));
            Assert.Equal("launcher viejo", Leer("Launcher.old.exe"));
        }

        [Fact]
        public void Feed_SinRespuestaLanzaYSinJsonNoCarga()
        {
            IWebProxy antes = WebRequest.DefaultWebProxy;
            // DescargarInfo reaches Ajustes.UrlsInfo through the default proxy, pointed at the
            // server here; with nothing served, every request gets a 404 and it throws.
            WebRequest.DefaultWebProxy = new WebProxy(Servidor.Url);
            try
            {
                Assert.ThrowsAny<Exception>(() => Actualizador.DescargarInfo(Log));
                Servidor.Archivos["/api/launcher-info"] = Encoding.UTF8.GetBytes("<html>mantenimiento</html>");
                // HTML is not a JSON object, so the result comes back with Cargado false.
                Assert.False(Actualizador.DescargarInfo(Log).Cargado);
                Servidor.Archivos["/api/launcher-info"] = Encoding.UTF8.GetBytes("{\"noticias\": [}], \"eventos\": [{\"nombre\": \"Blood Castle\"}]}");
                // A malformed noticias array must still finish within ten seconds and leave the
                // eventos entry readable.
                var leido = System.Threading.Tasks.Task.Run(() => Actualizador.DescargarInfo(Log));
                Assert.True(leido.Wait(10000));
                Assert.Equal("Blood Castle", leido.Result.Eventos.Single().Nombre);
            }
            finally { WebRequest.DefaultWebProxy = antes; }
        }

        [Fact]
        public void Ventana_MuestraElFeedYElRechazoDeLaLista()
        {
            Servidor.Archivos["/api/launcher-info"] = Encoding.UTF8.GetBytes("{\"estado\": \"ONLINE\", \"online\": 42, \"noticias\": [{\"fecha\": \"13/11\", \"titulo\": \"Resets\", \"resumen\": \"700 pts\"}], \"eventos\": [{\"nombre\": \"Devil Square\", \"hora\": \"15:00\"}]}");
            Servidor.Archivos["/parche/lista.txt"] = Encoding.UTF8.GetBytes(Ajustes.Cabecera + "\n" + Linea("f", Nuevo, "a.bmd") + "\n");
            // A signature that Firma.Valida rejects: the window must report the rejected list and
            // still let the user play.
            Servidor.Archivos["/parche/lista.sig"] = new byte[384];
            Servidor.Archivos["/parche/a.bmd"] = Nuevo;
            IWebProxy antes = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy(Servidor.Url);
            try
            {
                using (var v = new Ventana(Log, false))
                {
                    v.ComenzarAlMostrar(false);
                    v.Show();
                    var textos = new Func<string>(() => string.Join("|", Todos(v).Select(c => c.Text)));
                    Esperar(() => textos().Contains("Podes jugar igual."), 20000);

                    Assert.Equal("SelnoVio Launcher", v.Text);
                    Assert.Contains("● ONLINE · 42 en linea", textos());
                    Assert.Contains("15:00  ·  Devil Square", textos());
                    Assert.Contains("• [13/11] Resets\r\n  700 pts", textos());
                    Assert.Contains("La lista de archivos no tiene una firma valida. Podes jugar igual.", textos());
                    Assert.True(Todos(v).Single(c => c.Text == "JUGAR").Enabled);
                    Assert.False(Todos(v).Single(c => c.Text == "Discord").Visible);
                    // a.bmd is served but must not be fetched, because the list was rejected.
                    Assert.False(File.Exists(Path.Combine(Carpeta, "a.bmd")));
                }
            }
            finally { WebRequest.DefaultWebProxy = antes; }
        }

        internal static IEnumerable<Control> Todos(Control c)
        {
            // Lists every control depth-first, each one before its children.
            return c.Controls.Cast<Control>().SelectMany(h => new[] { h }.Concat(Todos(h)));
        }

        [Fact]
        public void Prueba_SaleConUnoAnteUnaListaSinFirmaYBorraElLauncherViejo()
        {
            Servidor.Archivos["/parche/lista.txt"] = Encoding.UTF8.GetBytes(Ajustes.Cabecera + "\n" + Linea("f", Nuevo, "a.bmd") + "\n");
            Servidor.Archivos["/parche/lista.sig"] = new byte[384];
            Servidor.Archivos["/parche/a.bmd"] = Nuevo;
            // An old launcher copy in the folder must be removed at start-up, even though the
            // update then fails.
            File.WriteAllText(Path.Combine(Carpeta, "Launcher.old.exe"), "viejo");

            using (Process p = Lanzar("/prueba"))
            {
                Assert.True(p.WaitForExit(60000));
                // /prueba must exit with code 1 for a failed update and write a one-line PRUEBA
                // summary to the log.
                Assert.Equal(1, p.ExitCode);
            }

            Assert.Contains("PRUEBA ok=False bajados=0 reiniciar=False version= testsigning=False msg=La lista de archivos no tiene una firma valida.", LogEscrito());
            Assert.False(File.Exists(Path.Combine(Carpeta, "a.bmd")));
            Assert.False(File.Exists(Path.Combine(Carpeta, "Launcher.old.exe")));
            Assert.DoesNotContain("GET /parche/a.bmd", Servidor.Pedidos);
        }

        [Fact]
        public void Captura_GuardaUnPngDeLaVentana()
        {
            string png = Path.Combine(Carpeta, "captura.png");
            // The path is quoted because the temp folder may contain spaces.
            using (Process p = Lanzar("/captura", "\"" + png + "\""))
            {
                Assert.True(p.WaitForExit(60000));
                Assert.Equal(0, p.ExitCode);
            }
            using (var imagen = new Bitmap(png))
            {
                // The capture must be at least 760 by 460 pixels.
                Assert.True(imagen.Width >= 760 && imagen.Height >= 460);
            }
        }

        [Fact]
        public void JugarDirecto_AbreElJuegoEnSuCarpeta()
        {
            // main.exe is a shell script made executable with chmod, so it can run here; it
            // appends its working folder to jugado.txt.
            File.WriteAllText(Path.Combine(Carpeta, "main.exe"), "#!/bin/sh\npwd >> jugado.txt\n");
            Process.Start("chmod", "+x \"" + Path.Combine(Carpeta, "main.exe") + "\"").WaitForExit();
            File.WriteAllText(Path.Combine(Carpeta, "Main.dll"), "");
            File.WriteAllText(Path.Combine(Carpeta, "main.premium"), "");
            string jugado = Path.Combine(Carpeta, "jugado.txt");

            using (Process p = Lanzar("/jugar"))
            {
                // The launcher is killed once jugado.txt appears rather than waited on.
                Esperar(() => File.Exists(jugado), 20000);
                p.Kill();
            }

            // The game must run with the game folder as its working directory.
            Assert.Equal(Path.GetFullPath(Carpeta), File.ReadAllText(jugado).Trim());
            // /jugar starts the game without requesting the list.
            Assert.DoesNotContain("GET /parche/lista.txt", Servidor.Pedidos);
        }

        [Fact]
        public void TestSigning_BloqueaLaVentana()
        {
            // Writes start options under HKLM, so the test needs write access there; the old value
            // is restored, or the value removed, in finally.
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control"))
            {
                object antes = k.GetValue("SystemStartOptions");
                // The surrounding spaces and other options check that testsigning is found as one
                // token among several.
                k.SetValue("SystemStartOptions", " NOEXECUTE=OPTIN  testsigning");
                try
                {
                    Assert.True(EntornoSistema.TestSigningActivo(Log));
                    using (var v = new Ventana(Log, true))
                    {
                        Button jugar = Todos(v).OfType<Button>().Single(b => b.Text == "BLOQUEADO");
                        Assert.False(jugar.Enabled);
                        Assert.Contains(Todos(v), c => c.Text.StartsWith("Bloqueado: Windows tiene TESTSIGNING activado."));
                    }
                    k.SetValue("SystemStartOptions", " NOEXECUTE=OPTIN");
                    Assert.False(EntornoSistema.TestSigningActivo(Log));
                }
                finally
                {
                    if (antes != null) k.SetValue("SystemStartOptions", antes);
                    else k.DeleteValue("SystemStartOptions", false);
                }
            }
            // The log must name the registry, not the kernel check, as the source of the block.
            Assert.Contains("entorno bloqueado: TESTSIGNING kernel=False reg=True", LogEscrito());
        }
    }
}
