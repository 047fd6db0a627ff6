/*
 * Keeps the game folder in step with a signed file list on an update server, and reads a separate
 * JSON feed for the launcher window. Correr tries the base URLs in order, fetching the list and
 * its signature with retries, and passes a verified, parsed list to Aplicar. A bad signature ends
 * the search at once rather than moving on to the next server. Aplicar first decides which entries
 * to fetch, then downloads each one to a .tmp file, checks its size and SHA, and moves it into
 * place. It keeps a hash cache that is saved even when the run fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SelnoVio
{
    // ---------------------------------------------------------------------
    // Actualizador: baja la lista firmada, compara la carpeta del juego y
    // trae lo que cambio o falta. Tambien lee el feed de launcher-info.
    // ---------------------------------------------------------------------
    internal class Actualizador
    {
        /// <summary>
        /// Receives a percentage and a status line; Correr and Aplicar call it during the work
        /// itself, from entry counts while checking and from downloaded bytes while fetching.
        /// </summary>
        public delegate void Progreso(int pct, string texto);

        /// <summary>
        /// Tries per download, the first included; Red.Espera decides the wait between them.
        /// </summary>
        private const int Intentos = 3;

        private readonly Progreso progreso;
        /// <summary>
        /// When true, the cache is asked to recompute hashes; the Verificar test shows that a
        /// change keeping the same size and write time is only caught this way.
        /// </summary>
        private readonly bool forzar;
        private readonly Log log;

        public Actualizador(Progreso progreso, bool forzar, Log log)
        {
            this.progreso = progreso;
            this.forzar = forzar;
            this.log = log;
        }

        /// <summary>
        /// Never throws: every failure comes back as a Resultado with Ok false and a short Mensaje;
        /// the cause goes to the log. Nothing is touched unless the list's signature holds.
        /// </summary>
        public Resultado Correr()
        {
            try
            {
                Red.Preparar();
                progreso(0, "Buscando actualizaciones...");
                // Servers are tried in the order of Ajustes.UrlsBase, and one is skipped only when
                // its list or signature cannot be fetched after retries.
                foreach (string url in Ajustes.UrlsBase)
                {
                    byte[] lista = null, firma = null;
                    // The || short-circuits, so the signature is never requested when the list
                    // itself failed.
                    if (!Intentar(url + "lista.txt", delegate { lista = Red.Bytes(url + "lista.txt"); })
                        || !Intentar(url + "lista.sig", delegate { firma = Red.Bytes(url + "lista.sig"); }))
                    {
                        continue;
                    }
                    // A list that was fetched but is wrongly signed ends the run here instead of
                    // falling through to the next URL; nothing on disk has been touched yet.
                    if (!Firma.Valida(lista, firma))
                    {
                        log.Escribir("firma invalida en " + url + "lista.txt");
                        return Fallo("La lista de archivos no tiene una firma valida.");
                    }
                    // Manifiesto.Leer throws on a malformed list, as the rules tests expect, which
                    // lands in the catch below with the generic message.
                    return Aplicar(Manifiesto.Leer(Encoding.UTF8.GetString(lista)), url);
                }
                return Fallo("No pude conectar con el servidor de actualizaciones.");
            }
            catch (Exception ex)
            {
                log.Escribir("error en la lista: " + ex.Message);
                return Fallo("La lista de archivos no es valida.");
            }
        }

        /// <summary>
        /// The work after the signature check: compares every entry with the game folder, downloads
        /// what changed or is missing from baseUrl and puts it in place. Never throws.
        /// </summary>
        public Resultado Aplicar(Manifiesto m, string baseUrl)
        {
            Resultado r = new Resultado();
            CacheHash cache = new CacheHash(Path.Combine(Rutas.Base, "Launcher.cache"));
            string fallo = "No pude revisar los archivos del juego.";
            try
            {
                List<Entrada> bajar = new List<Entrada>();
                long total = 0, hecho = 0;
                for (int i = 0; i < m.Archivos.Count; i++)
                {
                    // While checking, progress counts entries, not bytes: with 4 entries it
                    // reports 0, 25, 50 and 75. An empty list skips the loop, so the division
                    // never sees zero.
                    progreso(i * 100 / m.Archivos.Count, "Verificando archivos...");
                    Entrada e = m.Archivos[i];
                    string completa = Rutas.Completa(e.Ruta);
                    // An 'n' entry is only fetched when missing; an 'f' entry also when its hash differs.
                    if (e.SoloSiFalta ? !File.Exists(completa) : cache.Hash(e.Ruta, completa, forzar) != e.Sha)
                    {
                        bajar.Add(e);
                        // total adds up the sizes the list promises, so download progress is
                        // measured against what the server should send.
                        total += e.Tam;
                    }
                }
                log.Escribir("lista " + baseUrl + ": " + m.Archivos.Count + " archivos, " + bajar.Count + " para bajar, version=" + m.Version);

                // Only the bare file name of the running executable is compared,
                // case-insensitively, so the self-update branch is taken only for a root-level
                // entry with that name.
                string propio = Path.GetFileName(Application.ExecutablePath);
                foreach (Entrada e in bajar)
                {
                    string completa = Rutas.Completa(e.Ruta);
                    // Each download goes to a sibling .tmp file, so the live file is replaced only
                    // after a complete, verified copy exists.
                    string temporal = completa + ".tmp";
                    Directory.CreateDirectory(Path.GetDirectoryName(completa));
                    // fallo names the step in progress; if anything in this iteration throws, the
                    // catch returns it as the user message.
                    fallo = "No pude descargar " + e.Ruta + ".";
                    // antes keeps the byte count from before this file, so each retry restarts
                    // this file's share: with 1000 bytes done and a retry after 500 more, hecho
                    // drops back to 1000 instead of counting those 500 twice.
                    long antes = hecho;
                    Red.Avance avance = delegate(long n)
                    {
                        hecho += n;
                        // With no bytes expected at all, 100 is shown instead of dividing by zero.
                        // In the tests, files of 21 and 12 bytes give 63 and then 100, with both
                        // sizes shown as 0.0 MB.
                        progreso(total > 0 ? (int)(hecho * 100 / total) : 100,
                            "Bajando " + e.Ruta + " (" + Mb(hecho) + " de " + Mb(total) + ")");
                    };
                    if (!Intentar(baseUrl + e.Ruta, delegate { hecho = antes; Red.Archivo(baseUrl + e.Ruta, temporal, avance); }))
                    {
                        // A download abandoned after all tries can leave a partial .tmp, so it is
                        // removed before returning.
                        File.Delete(temporal);
                        return Fallo(fallo);
                    }
                    // Size is compared first, so a file of the wrong length fails without being
                    // hashed; either mismatch deletes the .tmp and leaves the existing file as it
                    // was.
                    if (new FileInfo(temporal).Length != e.Tam || Sha.DeArchivo(temporal) != e.Sha)
                    {
                        File.Delete(temporal);
                        log.Escribir("archivo danado: " + e.Ruta);
                        return Fallo("El archivo " + e.Ruta + " llego danado.");
                    }
                    fallo = "No pude reemplazar " + e.Ruta + ".";
                    if (string.Equals(e.Ruta, propio, StringComparison.OrdinalIgnoreCase))
                    {
                        // The running launcher can be renamed but not overwritten; the next start
                        // deletes Launcher.old.exe.
                        string viejo = Path.Combine(Rutas.Base, "Launcher.old.exe");
                        // Any earlier Launcher.old.exe is removed first so the rename has a free
                        // target; when no launcher file exists yet, the rename is skipped.
                        File.Delete(viejo);
                        if (File.Exists(completa)) File.Move(completa, viejo);
                        r.Reiniciar = true;
                    }
                    else
                    {
                        // The old file is deleted before the move because File.Move will not
                        // overwrite an existing destination.
                        File.Delete(completa);
                    }
                    File.Move(temporal, completa);
                    // The new hash is recorded for this path right away, so the cache matches the
                    // replaced file.
                    cache.Poner(e.Ruta, completa, e.Sha);
                    r.Bajados++;
                    log.Escribir("actualizado " + e.Ruta);
                }
                // Ok is set only after every selected file has been placed; an early return or an
                // exception leaves it false.
                r.Ok = true;
                r.Version = m.Version;
                r.Juego = m.Juego;
                log.Escribir("actualizacion terminada: bajados=" + r.Bajados + " reiniciar=" + r.Reiniciar);
            }
            catch (Exception ex)
            {
                log.Escribir("error: " + ex.Message);
                // r keeps the Bajados count and the Reiniciar flag gathered so far, so a failure
                // after a self-update still asks for a restart.
                r.Mensaje = fallo;
            }
            finally
            {
                // Runs on every exit, including the early failure returns, so hashes of files
                // already replaced are kept.
                cache.Guardar();
            }
            return r;
        }

        /// <summary>
        /// Builds a failure with only Mensaje set; the counts and flags stay at their defaults.
        /// </summary>
        private static Resultado Fallo(string mensaje)
        {
            Resultado r = new Resultado();
            r.Mensaje = mensaje;
            return r;
        }

        private static string Mb(long bytes)
        {
            // 1048576 bytes is one MiB, and the invariant culture keeps a dot as the decimal mark,
            // so 1572864 bytes prints as 1.5 MB under any system locale.
            return (bytes / 1048576.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB";
        }

        /// <summary>
        /// Runs a download up to Intentos times, waiting as Red.Espera says; false when it gives up.
        /// </summary>
        private bool Intentar(string url, ThreadStart bajar)
        {
            // The loop has no bound of its own; it ends on success or at the give-up check below.
            // With Intentos at 3, a download runs at most three times, with at most two waits
            // between them.
            for (int intento = 1; ; intento++)
            {
                try
                {
                    bajar();
                    return true;
                }
                catch (Exception ex)
                {
                    // Espera gets the exception and the attempt number; a negative answer means
                    // retrying is pointless, as the rules tests expect for a 404.
                    int espera = Red.Espera(ex, intento);
                    log.Escribir("fallo " + url + " (intento " + intento + "): " + ex.Message);
                    if (espera < 0 || intento >= Intentos)
                    {
                        return false;
                    }
                    // The wait blocks the calling thread.
                    Thread.Sleep(espera);
                }
            }
        }

        /// <summary>
        /// The first URL of Ajustes.UrlsInfo that answers is read; a body that is no JSON object
        /// gives an InfoServidor with Cargado false. Throws when no URL answers.
        /// </summary>
        public static InfoServidor DescargarInfo(Log log)
        {
            Red.Preparar();
            // Only network failures move on to the next URL; once a body arrives, that URL's
            // answer is final, whether it is JSON or not.
            foreach (string url in Ajustes.UrlsInfo)
            {
                byte[] datos;
                try
                {
                    datos = Red.Bytes(url);
                }
                catch (Exception ex)
                {
                    log.Escribir("info " + url + ": " + ex.Message);
                    continue;
                }
                InfoServidor info = new InfoServidor();
                Dictionary<string, object> o = JsonMini.Parse(Encoding.UTF8.GetString(datos)) as Dictionary<string, object>;
                if (o == null)
                {
                    log.Escribir("info " + url + ": respuesta sin JSON");
                    return info;
                }
                info.Estado = JsonMini.Str(o, "estado");
                info.Version = JsonMini.Str(o, "version");
                info.Online = JsonMini.Int(o, "online");
                // Lista returns an empty list when the key is missing or holds no array, so absent
                // sections give no items rather than an error.
                foreach (Dictionary<string, object> d in Lista(o, "noticias"))
                {
                    info.Noticias.Add(new FeedNoticia { Fecha = JsonMini.Str(d, "fecha"), Titulo = JsonMini.Str(d, "titulo"), Resumen = JsonMini.Str(d, "resumen") });
                }
                foreach (Dictionary<string, object> d in Lista(o, "eventos"))
                {
                    info.Eventos.Add(new FeedEvento { Nombre = JsonMini.Str(d, "nombre"), Tipo = JsonMini.Str(d, "tipo"), Hora = JsonMini.Str(d, "hora") });
                }
                info.Cargado = true;
                return info;
            }
            // Reached only when every URL failed with an exception.
            throw new Exception("launcher-info no respondio");
        }

        /// <summary>
        /// Keeps only the object items of the array under k; numbers, strings and nested arrays are
        /// dropped without notice.
        /// </summary>
        private static List<Dictionary<string, object>> Lista(Dictionary<string, object> o, string k)
        {
            List<Dictionary<string, object>> r = new List<Dictionary<string, object>>();
            object v;
            if (o.TryGetValue(k, out v) && v is List<object>)
            {
                foreach (object x in (List<object>)v)
                {
                    if (x is Dictionary<string, object>) r.Add((Dictionary<string, object>)x);
                }
            }
            return r;
        }
    }
}
