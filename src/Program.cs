/*
 * Starts the launcher according to its switches: a headless update run reported through the exit
 * code, an off-screen PNG render of the window, or the normal window. Base paths, the log and
 * removal of Launcher.old.exe come first. The window only opens while this process holds a named
 * mutex, which Ventana.Jugar can release early through LiberarMutex.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace SelnoVio
{
    internal static class Programa
    {
        private static Mutex mutex;

        /// <summary>
        /// Clearing the field makes later calls do nothing, such as Main's finally after
        /// Ventana.Jugar has already released it.
        /// </summary>
        public static void LiberarMutex()
        {
            if (mutex != null)
            {
                try { mutex.ReleaseMutex(); } catch { }
                mutex = null;
            }
        }

        private static void BorrarViejo(Log log)
        {
            string viejo = Path.Combine(Rutas.Base, "Launcher.old.exe");
            // At most 10 tries, 300 ms apart, stopping once the file is gone; only the last
            // failure is logged.
            for (int i = 0; i < 10 && File.Exists(viejo); i++)
            {
                // Resetting the attributes lets a read-only copy be deleted.
                try { File.SetAttributes(viejo, FileAttributes.Normal); File.Delete(viejo); }
                catch (Exception e)
                {
                    if (i == 9) log.Escribir("no pude borrar Launcher.old.exe: " + e.Message);
                    else Thread.Sleep(300);
                }
            }
        }

        [STAThread]
        private static int Main(string[] args)
        {
            // Must come before every use of Rutas.Base, including the log path below.
            Rutas.Iniciar();
            var log = new Log(Path.Combine(Rutas.Base, "Launcher.log"));
            BorrarViejo(log);
            bool prueba = false, forzar = false, reinicio = false, jugar = false;
            string captura = null;
            // /captura consumes the next argument as the PNG path; as the last argument it is
            // ignored.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "/prueba") prueba = true;
                else if (args[i] == "/jugar") jugar = true;
                else if (args[i] == "/verificar") forzar = true;
                else if (args[i] == "/reinicio") reinicio = true;
                else if (args[i] == "/captura" && i + 1 < args.Length) captura = args[++i];
            }
            bool testSigning = EntornoSistema.TestSigningActivo(log);

            // Exit codes are 1 on failure, 2 when the launcher must restart and 0 otherwise.
            if (prueba)
            {
                Resultado r = new Actualizador(delegate { }, forzar, log).Correr();
                log.Escribir("PRUEBA ok=" + r.Ok + " bajados=" + r.Bajados + " reiniciar=" + r.Reiniciar + " version=" + r.Version + " testsigning=" + testSigning + " msg=" + r.Mensaje);
                if (!r.Ok) return 1;
                return r.Reiniciar ? 2 : 0;
            }

            Application.EnableVisualStyles();

            if (captura != null)
            {
                /* Genera una imagen de ejemplo: se muestra fuera de pantalla sin robar
                 * el foco del juego y se guarda como PNG. */
                using (var v = new Ventana(log, false))
                {
                    v.MostrarEjemplo(64, "Bajando Data/Local/spn/Item_spn.bmd (1.8 MB de 2.8 MB)");
                    v.StartPosition = FormStartPosition.Manual;
                    v.Location = new System.Drawing.Point(-3000, -3000);
                    v.ShowInTaskbar = false;
                    v.Show();
                    // Pumping messages around a short pause lets the form lay out and paint before
                    // DrawToBitmap captures it.
                    Application.DoEvents();
                    Thread.Sleep(200);
                    Application.DoEvents();
                    using (var bmp = new System.Drawing.Bitmap(v.Width, v.Height))
                    {
                        v.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, v.Width, v.Height));
                        bmp.Save(captura, ImageFormat.Png);
                    }
                }
                return 0;
            }

            // Exits with code 3 before the single-instance mutex is taken.
            if (jugar && testSigning)
            {
                MessageBox.Show(EntornoSistema.MensajeTestSigning(), Ajustes.Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 3;
            }

            var mut = new Mutex(false, "SelnoVio_Launcher");
            try
            {
                bool libre;
                // After /reinicio it waits up to 8 s for the previous instance to exit; otherwise
                // it gives up at once and the process exits quietly. An abandoned mutex still
                // grants ownership, so it counts as free.
                try { libre = reinicio ? mut.WaitOne(8000, false) : mut.WaitOne(0, false); }
                catch (AbandonedMutexException) { libre = true; }
                if (!libre) return 0; /* ya hay un launcher abierto */
                // Stored so Ventana.Jugar can release it once the game has started.
                mutex = mut;

                try
                {
                    using (var v = new Ventana(log, testSigning))
                    {
                        v.ComenzarAlMostrar(jugar);
                        Application.Run(v);
                    }
                }
                finally { LiberarMutex(); }
            }
            finally { mut.Dispose(); }
            return 0;
        }
    }
}
