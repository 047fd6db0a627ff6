/*
 * Holds the data types and helpers used to patch the game and show server info. JsonMini turns the
 * launcher-info text into dictionaries, lists, strings, doubles and bools, which Str and Int read
 * with defaults. Manifiesto parses the line-based file list after checking its header and runs
 * every path through Rutas.Completa. CacheHash skips rehashing files whose size and write time are
 * unchanged. Red sets up TLS, downloads either into memory or to disk with progress callbacks, and
 * turns failures into retry delays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace SelnoVio
{
    internal class FeedNoticia
    {
        public string Fecha, Titulo, Resumen;
    }
    internal class FeedEvento
    {
        public string Nombre, Tipo, Hora;
    }
    internal class InfoServidor
    {
        public string Estado = "CONECTANDO";
        public string Version = "Season 2 Classic x20";
        public int Online = 0;
        public bool Cargado = false;
        public List<FeedNoticia> Noticias = new List<FeedNoticia>();
        public List<FeedEvento> Eventos = new List<FeedEvento>();
    }

    // ---------------------------------------------------------------------
    // JSON mínimo y tolerante (launcher-info)
    // ---------------------------------------------------------------------
    internal static class JsonMini
    {
        /// <summary>
        /// Null input is treated as empty and yields null. Only the first value is read, so any
        /// trailing text is ignored.
        /// </summary>
        public static object Parse(string s)
        {
            int i = 0;
            return LeerValor(s ?? "", ref i);
        }

        private static void Saltar(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i]))
            {
                i++;
            }
        }

        private static object LeerValor(string s, ref int i)
        {
            Saltar(s, ref i);
            if (i >= s.Length)
            {
                return null;
            }
            char c = s[i];
            if (c == '{') return LeerObjeto(s, ref i);
            if (c == '[') return LeerArreglo(s, ref i);
            if (c == '"') return LeerCadena(s, ref i);
            // Literals are recognized by their first letter alone and skipped by length: a 't'
            // moves i by 4 to pass "true".
            if (c == 't') { i += 4; return true; }
            if (c == 'f') { i += 5; return false; }
            if (c == 'n') { i += 4; return null; }
            // número
            int ini = i;
            // Any run of number-like characters is taken. A run that double.TryParse rejects, such
            // as "1-2", comes back as the raw string. Invariant culture keeps "." as the decimal
            // point.
            while (i < s.Length && "-0123456789.eE+".IndexOf(s[i]) >= 0)
            {
                i++;
            }
            string num = s.Substring(ini, i - ini);
            double d;
            if (double.TryParse(num, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out d))
            {
                return d;
            }
            // When s[i] starts no value, the run is empty: "" is returned and i does not move.
            // LeerArreglo relies on this to detect the character and skip it.
            return num;
        }

        private static Dictionary<string, object> LeerObjeto(string s, ref int i)
        {
            // Keys are case-sensitive, and a repeated key keeps its last value because assignment
            // overwrites it.
            Dictionary<string, object> o = new Dictionary<string, object>(StringComparer.Ordinal);
            i++; // '{'
            while (i < s.Length)
            {
                Saltar(s, ref i);
                if (i < s.Length && s[i] == '}') { i++; break; }
                string clave = LeerCadena(s, ref i);
                Saltar(s, ref i);
                if (i < s.Length && s[i] == ':')
                {
                    i++;
                }
                object v = LeerValor(s, ref i);
                o[clave] = v;
                Saltar(s, ref i);
                // After each member, a comma continues and a brace ends the object. Any other
                // character just loops back, so {"a":1 "b":2} still yields both members.
                if (i < s.Length && s[i] == ',') { i++; continue; }
                if (i < s.Length && s[i] == '}') { i++; break; }
            }
            return o;
        }

        private static List<object> LeerArreglo(string s, ref int i)
        {
            List<object> a = new List<object>();
            i++; // '['
            while (i < s.Length)
            {
                Saltar(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; break; }
                int antes = i;
                a.Add(LeerValor(s, ref i));
                // A character that starts no value (a stray '}' or ':') is skipped, so the loop moves on.
                if (i == antes) i++;
                Saltar(s, ref i);
                if (i < s.Length && s[i] == ',') { i++; continue; }
                if (i < s.Length && s[i] == ']') { i++; break; }
            }
            return a;
        }

        private static string LeerCadena(string s, ref int i)
        {
            StringBuilder sb = new StringBuilder();
            if (i < s.Length && s[i] == '"')
            {
                i++;
            }
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"')
                {
                    break;
                }
                if (c == '\\' && i < s.Length)
                {
                    char e = s[i++];
                    // Escapes other than those handled here, such as \b, add nothing to the
                    // result.
                    if (e == '"' || e == '\\' || e == '/') sb.Append(e);
                    else if (e == 'n') sb.Append('\n');
                    else if (e == 'r') sb.Append('\r');
                    else if (e == 't') sb.Append('\t');
                    else if (e == 'u' && i + 4 <= s.Length)
                    {
                        int cp;
                        if (int.TryParse(s.Substring(i, 4), System.Globalization.NumberStyles.HexNumber,
                            System.Globalization.CultureInfo.InvariantCulture, out cp))
                        {
                            sb.Append((char)cp);
                        }
                        i += 4;
                    }
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        public static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            // A null dictionary, a missing key or a null value all give "". A number comes back
            // through double.ToString, so 3 becomes "3".
            if (d == null || !d.TryGetValue(k, out v) || v == null) return "";
            return v.ToString();
        }
        public static int Int(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return 0;
            // Numbers arrive as double and are truncated toward zero, so 12.9 gives 12. A numeric
            // string is parsed, and anything else gives 0.
            if (v is double) return (int)(double)v;
            int n; return int.TryParse(v.ToString(), out n) ? n : 0;
        }
    }

    /// <summary>
    /// One file line from the manifest: whether it was an "n" line, its lowercase SHA-256 hex, its
    /// size in bytes and its path relative to the game folder.
    /// </summary>
    internal class Entrada
    {
        public bool SoloSiFalta;
        public string Sha, Ruta;
        public long Tam;
    }

    internal class Manifiesto
    {
        public string Version = "";
        public string Juego = Ajustes.Juego;
        public List<Entrada> Archivos = new List<Entrada>();

        public static Manifiesto Leer(string texto)
        {
            Manifiesto m = new Manifiesto();
            // Carriage returns are removed first, so CRLF and LF files split the same way.
            string[] lineas = texto.Replace("\r", "").Split('\n');
            // The trimmed first line must equal the header exactly. An empty text splits into one
            // empty line and fails this test.
            if (lineas.Length == 0 || lineas[0].Trim() != Ajustes.Cabecera)
            {
                throw new Exception("lista de archivos con formato desconocido");
            }
            for (int i = 1; i < lineas.Length; i++)
            {
                string l = lineas[i];
                if (l.Length == 0 || l[0] == '#')
                {
                    continue;
                }
                if (l.StartsWith("f ") || l.StartsWith("n "))
                {
                    // Splitting into at most four parts keeps spaces inside the path, so "f <hash>
                    // 1024 Datos/Mi Mapa.bmd" yields the path "Datos/Mi Mapa.bmd".
                    string[] p = l.Split(new char[] { ' ' }, 4);
                    if (p.Length != 4 || p[1].Length != 64)
                    {
                        throw new Exception("linea invalida en la lista: " + (i + 1));
                    }
                    Entrada e = new Entrada();
                    e.SoloSiFalta = (p[0] == "n");
                    e.Sha = p[1].ToLowerInvariant();
                    // A size that is not numeric makes long.Parse throw, which aborts the whole
                    // read just like the explicit format errors.
                    e.Tam = long.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture);
                    e.Ruta = p[3];
                    // Rutas.Completa throws for a path that is absolute, contains "..", or
                    // resolves outside the game folder. A single bad path therefore rejects the
                    // whole manifest.
                    Rutas.Completa(e.Ruta); // valida la ruta
                    m.Archivos.Add(e);
                }
                else
                {
                    // Any other line is read as key=value. eq > 0 skips lines with no key, unknown
                    // keys are ignored, and values are not trimmed, so "version= 1" keeps the
                    // space.
                    int eq = l.IndexOf('=');
                    if (eq > 0)
                    {
                        string k = l.Substring(0, eq), v = l.Substring(eq + 1);
                        if (k == "version") m.Version = v;
                        else if (k == "juego") m.Juego = v;
                    }
                }
            }
            return m;
        }
    }

    // ---------------------------------------------------------------------
    // Cache de hashes: por cada ruta guarda tamaño, fecha de escritura y
    // SHA-256. Si tamaño y fecha no cambiaron, no se vuelve a leer el archivo.
    // ---------------------------------------------------------------------
    internal class CacheHash
    {
        private readonly string archivo;
        /// <summary>
        /// Maps each relative path, compared case-insensitively, to "size\tticks\tsha". These are
        /// the same three fields stored after the path on each line of the file.
        /// </summary>
        private readonly Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public CacheHash(string archivo)
        {
            this.archivo = archivo;
            try
            {
                if (File.Exists(archivo))
                {
                    foreach (string linea in File.ReadAllLines(archivo))
                    {
                        // Lines without exactly four tab-separated fields are skipped, and a later
                        // duplicate path overwrites the earlier one.
                        string[] p = linea.Split('\t');
                        if (p.Length == 4)
                        {
                            d[p[0]] = p[1] + "\t" + p[2] + "\t" + p[3];
                        }
                    }
                }
            }
            catch
            {
            }
        }

        private static string Clave(FileInfo fi)
        {
            // Example: a 1024-byte file gives "1024\t" followed by its UTC write time in ticks.
            // Invariant culture keeps group separators out of the digits.
            return fi.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)
                 + "\t" + fi.LastWriteTimeUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public string Hash(string ruta, string completa, bool forzar)
        {
            FileInfo fi = new FileInfo(completa);
            if (!fi.Exists)
            {
                return null;
            }
            string clave = Clave(fi);
            string dato;
            // The prefix test includes the tab after the ticks, so stored ticks of 5001 do not
            // match current ticks of 500. forzar skips the cache completely.
            if (!forzar && d.TryGetValue(ruta, out dato) && dato.StartsWith(clave + "\t"))
            {
                return dato.Substring(clave.Length + 1);
            }
            // A cache miss or a forced check rereads the whole file. The refreshed entry exists
            // only in memory until Guardar runs.
            string h = Sha.DeArchivo(completa);
            d[ruta] = clave + "\t" + h;
            return h;
        }

        public void Poner(string ruta, string completa, string sha)
        {
            // Si el archivo no se puede consultar, la entrada se descarta.
            try
            {
                // Stores a hash the caller already has, stamped with the file's current size and
                // time, so a later Hash call can reuse it without reading the file.
                d[ruta] = Clave(new FileInfo(completa)) + "\t" + sha;
            }
            catch
            {
                d.Remove(ruta);
            }
        }

        public void Guardar()
        {
            try
            {
                List<string> lineas = new List<string>();
                foreach (KeyValuePair<string, string> par in d)
                {
                    lineas.Add(par.Key + "\t" + par.Value);
                }
                // Writes every entry as path, size, ticks and sha separated by tabs, the format
                // the constructor reads back. Write errors are ignored.
                File.WriteAllLines(archivo, lineas.ToArray());
            }
            catch
            {
            }
        }
    }

    // ---------------------------------------------------------------------
    // Descargas por HTTP y tiempos de espera para los reintentos.
    // ---------------------------------------------------------------------
    internal static class Red
    {
        /// <summary>
        /// Receives the byte count of each chunk as it is copied, not a running total.
        /// </summary>
        public delegate void Avance(long n);

        public static void Preparar()
        {
            // Se habilitan TLS 1.0 a 1.2; si el sistema no reconoce las
            // versiones nuevas, queda TLS 1.0.
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                    | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch
            {
                try
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
                }
                catch
                {
                }
            }
            // Allows four concurrent connections per host. Turning off Expect100Continue stops
            // requests from waiting for a 100 response before sending a body.
            ServicePointManager.DefaultConnectionLimit = 4;
            ServicePointManager.Expect100Continue = false;
        }

        private static HttpWebRequest Pedido(string url, int timeoutMs)
        {
            HttpWebRequest q = (HttpWebRequest)WebRequest.Create(url);
            q.UserAgent = "SelnoVio-Launcher/" + Ajustes.VersionLauncher;
            // Timeout limits the wait for the response, and ReadWriteTimeout limits each read of
            // the body. NoCacheNoStore stops any local cache from answering or storing the
            // download.
            q.Timeout = timeoutMs;
            q.ReadWriteTimeout = 30000;
            q.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            q.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            return q;
        }

        public static void Copiar(Stream de, Stream a, Avance av)
        {
            byte[] b = new byte[65536];
            int c;
            // Copies in 64 KB chunks until Read returns 0, calling av for each chunk after it has
            // been written.
            while ((c = de.Read(b, 0, b.Length)) > 0)
            {
                a.Write(b, 0, c);
                if (av != null)
                {
                    av(c);
                }
            }
        }

        public static byte[] Bytes(string url)
        {
            return Bytes(url, 20000);
        }

        public static byte[] Bytes(string url, int timeoutMs)
        {
            // The whole body is buffered in memory. An HTTP error status surfaces as a
            // WebException from GetResponse, which Espera can then inspect.
            using (HttpWebResponse r = (HttpWebResponse)Pedido(url, timeoutMs).GetResponse())
            using (Stream de = r.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                Copiar(de, ms, null);
                return ms.ToArray();
            }
        }

        public static void Archivo(string url, string destino, Avance av)
        {
            using (HttpWebResponse r = (HttpWebResponse)Pedido(url, 20000).GetResponse())
            using (Stream de = r.GetResponseStream())
            using (FileStream fs = new FileStream(destino, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                Copiar(de, fs, av);
            }
        }

        // Milisegundos de espera antes de reintentar (Retry-After en 429/503),
        // -1 si no vale reintentar.
        public static int Espera(Exception ex, int intento)
        {
            WebException we = ex as WebException;
            if (we != null && we.Response is HttpWebResponse)
            {
                HttpWebResponse hr = (HttpWebResponse)we.Response;
                // Example: 404 or 403 gives -1. A 503 with Retry-After 30 gives 30000. A 429 with
                // no header, a date, or a value over 120 gives 15000. A timeout or a 500 on
                // attempt 3 gives 6000.
                int code = (int)hr.StatusCode;
                if (code == 404 || code == 403)
                {
                    return -1; // no existe o no se puede: no insistir
                }
                if (code == 429 || code == 503)
                {
                    int seg;
                    if (int.TryParse(hr.Headers["Retry-After"], out seg) && seg > 0 && seg <= 120)
                    {
                        return seg * 1000;
                    }
                    return 15000;
                }
            }
            return 2000 * intento;
        }
    }

    internal class Resultado
    {
        public string Version = "";
        public string Juego = Ajustes.Juego;
        public string Mensaje = "";
        public int Bajados;
        public bool Reiniciar;
        public bool Ok;
    }
}
