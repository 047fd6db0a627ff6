/*
 * Builds the launcher window in code and drives it from the Shown event. A background download of
 * server news and events fills the cards while either an update run or an immediate game launch
 * starts. Update runs wrap Actualizador in a BackgroundWorker, whose progress callback feeds the
 * gold bar and status line. The finished Resultado is kept in ultimo and later decides which
 * executable Jugar starts, or it triggers a restart with /reinicio. Jugar starts the game,
 * releases Programa's single-instance mutex, hides the window and closes it after a timer.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace SelnoVio
{
    internal class Ventana : Form
    {
        /// <summary>
        /// Palette shared by the form, its buttons and the nested BarraDorada and PanelNordico,
        /// which paint with Boton, Oro and Borde.
        /// </summary>
        private static readonly Color Fondo = Color.FromArgb(16, 15, 13);
        private static readonly Color Oro = Color.FromArgb(217, 181, 92);
        private static readonly Color OroClaro = Color.FromArgb(243, 220, 149);
        private static readonly Color Texto = Color.FromArgb(235, 226, 206);
        private static readonly Color TextoSuave = Color.FromArgb(170, 162, 146);
        private static readonly Color Boton = Color.FromArgb(38, 33, 25);
        private static readonly Color Error = Color.FromArgb(240, 118, 98);
        private static readonly Color Verde = Color.FromArgb(110, 231, 160);
        private static readonly Color Borde = Color.FromArgb(140, 112, 52);

        private readonly Label lblEstado, lblVersion, lblEstadoOnline, lblNoticias, lblEventos;
        private readonly BarraDorada barra;
        private readonly Button btnJugar, btnVerificar, btnWeb, btnCuenta, btnDiscord;
        private readonly Log log;
        /// <summary>
        /// Set from the test-signing flag. While it is true, update progress and results never
        /// overwrite the blocked texts, the feed leaves the online label red, and JUGAR is never
        /// enabled.
        /// </summary>
        private readonly bool entornoInvalido;
        /// <summary>
        /// Last finished update result; it is null until the first run completes, and until then
        /// Jugar falls back to Ajustes.Juego.
        /// </summary>
        private Resultado ultimo;
        /// <summary>
        /// Named mutex taken by Jugar just before starting the game and released by the close
        /// timer, or at once if the start fails.
        /// </summary>
        private static System.Threading.Mutex origenMutex;

        /// <summary>
        /// Buttons are added straight to the form; callers restyle or hide them afterwards, as is
        /// done for JUGAR and Discord.
        /// </summary>
        private Button NuevoBoton(string texto, int x, int y, int w, int h)
        {
            var b = new Button();
            b.Text = texto;
            b.Location = new Point(x, y);
            b.Size = new Size(w, h);
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = Boton;
            b.ForeColor = Texto;
            b.FlatAppearance.BorderColor = Borde;
            b.Cursor = Cursors.Hand;
            b.Font = new Font("Tahoma", 8.5f, FontStyle.Bold);
            Controls.Add(b);
            return b;
        }

        public Ventana(Log log, bool testSigning)
        {
            this.log = log;
            entornoInvalido = testSigning;
            Text = Ajustes.Titulo;
            ClientSize = new Size(760, 460);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Fondo;
            ForeColor = Texto;
            Font = new Font("Tahoma", 9f);

            // Any failure to read the executable's icon leaves the default icon in place.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            /* Fondo ilustrado opcional: launcher_fondo.jpg en la carpeta base. */
            string fondo = Path.Combine(Rutas.Base, "launcher_fondo.jpg");
            if (File.Exists(fondo))
            {
                try
                {
                    // Reading the bytes first means the file is closed right away. The
                    // MemoryStream stays open because GDI+ reads from it for the image's lifetime.
                    // A broken image is ignored, and the plain background colour stays.
                    BackgroundImage = Image.FromStream(new MemoryStream(File.ReadAllBytes(fondo)));
                    BackgroundImageLayout = ImageLayout.Stretch;
                }
                catch { }
            }

            /* --- CABECERA: titulo dorado + subtitulo nordico --- */
            var titulo = new Label();
            titulo.Text = "SELNOVIO";
            titulo.Font = new Font("Georgia", 28f, FontStyle.Bold);
            titulo.ForeColor = Oro;
            titulo.BackColor = Color.Transparent;
            titulo.AutoSize = true;
            titulo.Location = new Point(22, 16);
            Controls.Add(titulo);

            var sub = new Label();
            sub.Text = "Season 2 Classic · x20 Slow · 700 pts/reset";
            sub.Font = new Font("Georgia", 10.5f, FontStyle.Italic);
            sub.ForeColor = Texto;
            sub.BackColor = Color.Transparent;
            sub.AutoSize = true;
            sub.Location = new Point(26, 66);
            Controls.Add(sub);

            var cardEstado = new PanelNordico();
            cardEstado.Location = new Point(512, 24);
            cardEstado.Size = new Size(224, 38);
            Controls.Add(cardEstado);
            lblEstadoOnline = new Label();
            lblEstadoOnline.Dock = DockStyle.Fill;
            lblEstadoOnline.TextAlign = ContentAlignment.MiddleCenter;
            lblEstadoOnline.Font = new Font("Tahoma", 8.8f, FontStyle.Bold);
            lblEstadoOnline.ForeColor = OroClaro;
            // Placeholder until AplicarFeed runs; it keeps this text if the feed download throws.
            lblEstadoOnline.Text = "Conectando con el reino...";
            cardEstado.Controls.Add(lblEstadoOnline);

            /* --- NOTICIAS --- */
            var cardNoticias = new PanelNordico();
            cardNoticias.Location = new Point(24, 98);
            cardNoticias.Size = new Size(444, 232);
            Controls.Add(cardNoticias);

            var tNoticias = new Label();
            tNoticias.Text = "ÚLTIMAS NOTICIAS";
            tNoticias.Font = new Font("Georgia", 9.5f, FontStyle.Bold);
            tNoticias.ForeColor = Oro;
            tNoticias.Location = new Point(14, 10);
            tNoticias.Size = new Size(416, 20);
            cardNoticias.Controls.Add(tNoticias);

            lblNoticias = new Label();
            lblNoticias.Location = new Point(14, 34);
            lblNoticias.Size = new Size(416, 186);
            lblNoticias.ForeColor = Texto;
            lblNoticias.Font = new Font("Tahoma", 8.7f);
            lblNoticias.Text = "Cargando novedades desde selnovio.example...";
            cardNoticias.Controls.Add(lblNoticias);

            /* --- PROXIMOS EVENTOS (AR) --- */
            var cardEventos = new PanelNordico();
            cardEventos.Location = new Point(480, 98);
            cardEventos.Size = new Size(256, 232);
            Controls.Add(cardEventos);

            var tEventos = new Label();
            tEventos.Text = "PRÓXIMOS EVENTOS (AR)";
            tEventos.Font = new Font("Georgia", 9.5f, FontStyle.Bold);
            tEventos.ForeColor = Oro;
            tEventos.Location = new Point(14, 10);
            tEventos.Size = new Size(228, 20);
            cardEventos.Controls.Add(tEventos);

            lblEventos = new Label();
            lblEventos.Location = new Point(14, 34);
            lblEventos.Size = new Size(228, 160);
            lblEventos.ForeColor = Texto;
            lblEventos.Font = new Font("Tahoma", 8.6f);
            lblEventos.Text = "Consultando horarios...";
            cardEventos.Controls.Add(lblEventos);

            var cronEnlace = new LinkLabel();
            cronEnlace.Text = "Ver cronograma completo →";
            cronEnlace.LinkColor = OroClaro;
            cronEnlace.ActiveLinkColor = Oro;
            cronEnlace.Font = new Font("Tahoma", 8.2f, FontStyle.Bold);
            cronEnlace.Location = new Point(14, 202);
            cronEnlace.AutoSize = true;
            // The link opens the schedule URL through the shell, as the buttons below do.
            cronEnlace.LinkClicked += (a, b) => Abrir(Ajustes.UrlCronograma);
            cardEventos.Controls.Add(cronEnlace);

            /* --- PARCHEO --- */
            lblEstado = new Label();
            lblEstado.Location = new Point(24, 342);
            lblEstado.Size = new Size(712, 20);
            lblEstado.BackColor = Color.Transparent;
            lblEstado.Text = "Preparando...";
            Controls.Add(lblEstado);

            barra = new BarraDorada();
            barra.Location = new Point(24, 366);
            barra.Size = new Size(712, 16);
            Controls.Add(barra);

            btnVerificar = NuevoBoton("Verificar archivos", 24, 394, 138, 32);
            btnWeb = NuevoBoton("Web", 170, 394, 72, 32);
            btnCuenta = NuevoBoton("Crear cuenta", 250, 394, 108, 32);
            btnDiscord = NuevoBoton("Discord", 366, 394, 82, 32);
            // Discord is hidden when no URL is configured.
            btnDiscord.Visible = Ajustes.UrlDiscord.Length > 0;

            btnJugar = NuevoBoton("JUGAR", 584, 390, 152, 42);
            btnJugar.BackColor = Oro;
            btnJugar.ForeColor = Fondo;
            btnJugar.FlatAppearance.BorderColor = OroClaro;
            btnJugar.Font = new Font("Georgia", 13f, FontStyle.Bold);
            // Starts disabled; it is enabled only when an update run finishes or the demo is
            // shown, and never while the environment is blocked.
            btnJugar.Enabled = false;

            lblVersion = new Label();
            lblVersion.Location = new Point(24, 434);
            lblVersion.Size = new Size(550, 16);
            lblVersion.BackColor = Color.Transparent;
            lblVersion.ForeColor = TextoSuave;
            lblVersion.Font = new Font("Tahoma", 7.6f);
            lblVersion.Text = "Launcher " + Ajustes.VersionLauncher;
            Controls.Add(lblVersion);

            // The blocked texts are set last so they replace the defaults above; later updates
            // skip these controls while entornoInvalido holds.
            if (entornoInvalido)
            {
                lblEstado.ForeColor = Error;
                lblEstado.Text = "Bloqueado: Windows tiene TESTSIGNING activado. Desactivalo y reinicia para jugar.";
                lblEstadoOnline.ForeColor = Error;
                lblEstadoOnline.Text = "ENTORNO BLOQUEADO";
                btnJugar.Text = "BLOQUEADO";
            }

            btnJugar.Click += (a, b) => Jugar();
            // Verificar runs the updater with forzar set to true, while the automatic run on Shown
            // passes false.
            btnVerificar.Click += (a, b) => Arrancar(true);
            btnWeb.Click += (a, b) => Abrir(Ajustes.UrlWeb);
            btnCuenta.Click += (a, b) => Abrir(Ajustes.UrlRegistro);
            btnDiscord.Click += (a, b) => Abrir(Ajustes.UrlDiscord);
        }

        public void ComenzarAlMostrar(bool jugarYa)
        {
            // Deferring to Shown lets the window appear before the workers start. The feed
            // download always runs, and jugarYa skips the update run and launches directly.
            Shown += (a, b) =>
            {
                CargarFeedAsync();
                if (jugarYa) Jugar();
                else Arrancar(false);
            };
        }

        /// <summary>
        /// Fills the window with fixed demo values for Program's screenshot mode; nothing is
        /// downloaded and no worker starts.
        /// </summary>
        public void MostrarEjemplo(int pct, string texto)
        {
            barra.Valor = pct;
            lblEstado.Text = texto;
            // Mirrors the finished-update state: JUGAR is enabled unless the environment is
            // blocked.
            btnJugar.Enabled = !entornoInvalido;
            lblVersion.Text = "Launcher " + Ajustes.VersionLauncher + "  ·  Version 2026-11-13";
            var demo = new InfoServidor();
            demo.Cargado = true;
            demo.Estado = "ONLINE";
            demo.Online = 42;
            demo.Noticias.Add(new FeedNoticia { Fecha = "13/11", Titulo = "700 pts/reset, Referidos y Misiones VIP", Resumen = "Resets a 700 pts, tope Free 8M Zen, Referidos (+200 WC y +5% WC) y Tablero VIP." });
            demo.Noticias.Add(new FeedNoticia { Fecha = "04/11", Titulo = "Una sola moneda: WC", Resumen = "Todo en WC (/wc), compra VIP (/buyvip), Rueda de las Nornas y Tablon." });
            demo.Eventos.Add(new FeedEvento { Hora = "14:30", Nombre = "Blood Castle", Tipo = "Evento" });
            demo.Eventos.Add(new FeedEvento { Hora = "15:00", Nombre = "Devil Square", Tipo = "Evento" });
            demo.Eventos.Add(new FeedEvento { Hora = "15:30", Nombre = "Chaos Castle", Tipo = "Evento" });
            demo.Eventos.Add(new FeedEvento { Hora = "16:00", Nombre = "White Wizard", Tipo = "Invasion" });
            AplicarFeed(demo);
        }

        /// <summary>
        /// Renders a downloaded InfoServidor into the status card, news and events; null or
        /// not-loaded info yields fixed fallback texts instead.
        /// </summary>
        private void AplicarFeed(InfoServidor info)
        {
            if (info == null || !info.Cargado)
            {
                if (!entornoInvalido)
                {
                    lblEstadoOnline.ForeColor = TextoSuave;
                    lblEstadoOnline.Text = "REINO DISPONIBLE";
                }
                lblNoticias.Text = "Visita selnovio.example/noticias para ver los ultimos cambios del servidor.";
                lblEventos.Text = "Abri el cronograma web para ver Blood Castle, Devil Square y Chaos Castle en vivo.";
                return;
            }

            if (!entornoInvalido)
            {
                lblEstadoOnline.ForeColor = Verde;
                lblEstadoOnline.Text = "● " + info.Estado + " · " + info.Online + " en linea";
            }

            var n = new StringBuilder();
            // Shows at most 3 news items, each as a title line and an indented summary followed by
            // a blank line.
            int noticiasMax = Math.Min(3, info.Noticias.Count);
            for (int i = 0; i < noticiasMax; i++)
            {
                var fnoticia = info.Noticias[i];
                n.Append("• [").Append(fnoticia.Fecha).Append("] ").Append(fnoticia.Titulo).Append("\r\n");
                string res = fnoticia.Resumen;
                // Summaries over 108 characters are cut to 105 plus "...", so a 150-character
                // summary becomes exactly 108.
                if (res.Length > 108) res = res.Substring(0, 105) + "...";
                n.Append("  ").Append(res).Append("\r\n\r\n");
            }
            // TrimEnd drops the trailing blank line after the last item; with no items a
            // placeholder is shown.
            lblNoticias.Text = n.Length > 0 ? n.ToString().TrimEnd() : "Sin noticias publicadas.";

            var ev = new StringBuilder();
            // At most 5 events are shown, one hour and name line each; Tipo is not displayed.
            int eventosMax = Math.Min(5, info.Eventos.Count);
            for (int k = 0; k < eventosMax; k++)
            {
                var item = info.Eventos[k];
                ev.Append(item.Hora).Append("  ·  ").Append(item.Nombre).Append("\r\n");
            }
            lblEventos.Text = ev.Length > 0 ? ev.ToString().TrimEnd() : "Sin eventos programados.";
        }

        /// <summary>
        /// Downloads server info on a worker thread. Because RunWorkerAsync is called from the UI
        /// thread, the completion handler runs there, and AplicarFeed can update the labels.
        /// </summary>
        private void CargarFeedAsync()
        {
            var w = new BackgroundWorker();
            w.DoWork += (s, a) => { a.Result = Actualizador.DescargarInfo(log); };
            w.RunWorkerCompleted += (s, a) =>
            {
                // On an exception the cards keep their loading texts; a null result still reaches
                // AplicarFeed and shows the fallbacks.
                if (a.Error == null)
                    AplicarFeed(a.Result as InfoServidor);
            };
            w.RunWorkerAsync();
        }

        /// <summary>
        /// Opens a URL with the shell's default handler; any failure is swallowed, so a click that
        /// cannot open anything does nothing.
        /// </summary>
        private static void Abrir(string url)
        {
            try { System.Diagnostics.Process.Start(url); } catch { }
        }

        /// <summary>
        /// Runs one update pass in the background. Both buttons stay disabled until it ends, so a
        /// second pass cannot be started from them in the meantime.
        /// </summary>
        private void Arrancar(bool forzar)
        {
            btnJugar.Enabled = false;
            btnVerificar.Enabled = false;
            barra.Valor = 0;
            if (!entornoInvalido)
                lblEstado.ForeColor = Texto;
            var w = new BackgroundWorker();
            w.WorkerReportsProgress = true;
            w.DoWork += delegate(object s, DoWorkEventArgs a)
            {
                // The progress callback runs on the worker thread and only forwards to
                // ReportProgress, which raises ProgressChanged on the UI thread.
                a.Result = new Actualizador(delegate(int p, string t) { w.ReportProgress(p, t); }, forzar, log).Correr();
            };
            w.ProgressChanged += (s, a) =>
            {
                // Clamps reported percentages because BarraDorada does not, e.g. 130 shows as 100
                // and -5 as 0; while blocked only the bar moves.
                barra.Valor = Math.Max(0, Math.Min(100, a.ProgressPercentage));
                if (!entornoInvalido)
                    lblEstado.Text = (string)a.UserState;
            };
            w.RunWorkerCompleted += (s, a) =>
            {
                Resultado res;
                // A worker exception is logged and turned into a Resultado carrying its message,
                // so the code below handles both paths the same way.
                if (a.Error != null) { res = new Resultado(); res.Mensaje = a.Error.Message; log.Escribir("error: " + a.Error); }
                else res = (Resultado)a.Result;

                // Stored for Jugar, which takes the executable name from it when one is set.
                ultimo = res;
                btnVerificar.Enabled = true;
                btnJugar.Enabled = !entornoInvalido;

                // The new launcher is started with /reinicio before this form closes; that process
                // waits in Main for this one's mutex, which is released when Application.Run
                // returns.
                if (res.Reiniciar)
                {
                    log.Escribir("launcher nuevo: reinicio");
                    try { System.Diagnostics.Process.Start(Application.ExecutablePath, "/reinicio"); } catch { }
                    Close();
                }
                else if (!entornoInvalido)
                {
                    if (res.Ok)
                    {
                        barra.Valor = 100;
                        lblEstado.Text = res.Bajados > 0 ? ("Listo: se actualizaron " + res.Bajados + " archivos.") : "Tu juego esta al dia.";
                        if (res.Version.Length > 0)
                            lblVersion.Text = "Launcher " + Ajustes.VersionLauncher + "  ·  Version " + res.Version;
                    }
                    else
                    {
                        lblEstado.ForeColor = Error;
                        // A failed update is not fatal: JUGAR was already re-enabled above.
                        lblEstado.Text = res.Mensaje + " Podes jugar igual.";
                    }
                }
            };
            w.RunWorkerAsync();
        }

        /// <summary>
        /// Launches the game after rechecking test signing at click time. It resolves the
        /// executable and confirms that Main.dll and main.premium exist in the base folder.
        /// </summary>
        private void Jugar()
        {
            if (EntornoSistema.TestSigningActivo(log))
            {
                MessageBox.Show(EntornoSistema.MensajeTestSigning(), Ajustes.Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The executable named by the last update takes priority; otherwise Ajustes.Juego is
            // used.
            string juego = (ultimo != null && ultimo.Juego.Length > 0) ? ultimo.Juego : Ajustes.Juego;
            string ruta;
            // If Rutas.Completa throws, the path falls back to Ajustes.Juego in the base folder,
            // even when juego came from the update.
            try { ruta = Rutas.Completa(juego); }
            catch { ruta = Path.Combine(Rutas.Base, Ajustes.Juego); }

            if (!File.Exists(ruta))
            {
                MessageBox.Show("No encuentro " + juego + " en la carpeta del juego.", Ajustes.Titulo);
                return;
            }
            string core = Path.Combine(Rutas.Base, "Main.dll");
            string premium = Path.Combine(Rutas.Base, "main.premium");
            if (!File.Exists(core) || !File.Exists(premium))
            {
                MessageBox.Show("Faltan archivos esenciales del cliente (Main.dll o main.premium). Presiona \"Verificar archivos\".", Ajustes.Titulo);
                return;
            }
            try
            {
                bool creado;
                // Requests initial ownership on the UI thread, which is also where the timer later
                // releases it; a mutex must be released by the thread that owns it.
                origenMutex = new System.Threading.Mutex(true, "SelnoVio_Origen_Activa", out creado);

                var psi = new System.Diagnostics.ProcessStartInfo(ruta);
                psi.WorkingDirectory = Rutas.Base;
                psi.UseShellExecute = true;
                System.Diagnostics.Process.Start(psi);

                // Releasing the single-instance mutex now lets a new launcher open while this
                // hidden one waits to close.
                Programa.LiberarMutex();
                Hide();

                System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
                // A Forms timer ticks on the UI thread, after Ajustes.EsperaTrasJugarMs; it stops
                // itself first so the handler runs only once.
                t.Interval = Ajustes.EsperaTrasJugarMs;
                t.Tick += delegate(object s, EventArgs a) {
                    t.Stop();
                    try
                    {
                        if (origenMutex != null)
                        {
                            origenMutex.ReleaseMutex();
                            origenMutex.Close();
                            origenMutex = null;
                        }
                    }
                    catch { }
                    // Closing the form ends Application.Run in Main, which then disposes the
                    // launcher mutex and exits.
                    Close();
                };
                t.Start();
            }
            catch (Exception ex)
            {
                // The game did not start: the start mutex taken above is given back and closed.
                if (origenMutex != null)
                {
                    try { origenMutex.ReleaseMutex(); } catch { }
                    origenMutex.Close();
                    origenMutex = null;
                }
                MessageBox.Show("No pude abrir el juego: " + ex.Message, Ajustes.Titulo);
            }
        }

        /// <summary>
        /// Golden progress bar: dark track, gold fill for Valor percent (0-100) and a thin border.
        /// </summary>
        internal class BarraDorada : Control
        {
            private int valor;

            public BarraDorada()
            {
                // Double-buffered user painting avoids flicker, and ResizeRedraw repaints the
                // whole bar when its size changes.
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                    | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            }

            public int Valor
            {
                get { return valor; }
                // No clamping happens here; Invalidate schedules a repaint with the new value.
                set { valor = value; Invalidate(); }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.Clear(Boton);
                // Fill width is Width * valor / 100 in integer arithmetic, e.g. a 712 px bar at 64
                // fills 455 px.
                using (var relleno = new SolidBrush(Oro))
                    e.Graphics.FillRectangle(relleno, 0, 0, Width * valor / 100, Height);
                // Drawing to Width - 1 and Height - 1 keeps the right and bottom edges of the
                // border inside the control.
                using (var borde = new Pen(Borde))
                    e.Graphics.DrawRectangle(borde, 0, 0, Width - 1, Height - 1);
            }
        }

        /// <summary>
        /// Dark card with a thin gold border for the status, news and events blocks.
        /// </summary>
        internal class PanelNordico : Panel
        {
            public PanelNordico()
            {
                BackColor = Boton;
                DoubleBuffered = true;
                // ResizeRedraw repaints the border on resize instead of leaving stale edges.
                ResizeRedraw = true;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                // Base painting comes first so the border is drawn over the background.
                base.OnPaint(e);
                using (var borde = new Pen(Borde))
                    e.Graphics.DrawRectangle(borde, 0, 0, Width - 1, Height - 1);
            }
        }
    }
}
