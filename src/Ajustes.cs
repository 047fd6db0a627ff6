using System;
using System.IO;

namespace SelnoVio
{
    // Datos de la marca del launcher y sus destinos online.
    internal static class Ajustes
    {
        public const string Titulo = "SelnoVio Launcher";
        public const string VersionLauncher = "1.2";

        /// <summary>
        /// How long the launcher stays hidden after starting the game, holding the start mutex.
        /// </summary>
        public const int EsperaTrasJugarMs = 45000;

        public const string UrlWeb = "https://selnovio.example/";
        public const string UrlRegistro = "https://selnovio.example/registro";
        public const string UrlCronograma = "https://selnovio.example/cronograma";
        public const string UrlDiscord = "";

        public const string Juego = "main.exe";

        public static readonly string[] UrlsBase = {
            "https://selnovio.example/parche/",
            "http://selnovio.example/parche/",
        };
        public static readonly string[] UrlsInfo = {
            "https://selnovio.example/api/launcher-info",
            "http://selnovio.example/api/launcher-info",
        };

        /// <summary>
        /// Manifiesto.Leer rejects any list whose trimmed first line differs from this text, so
        /// changing it invalidates lists built with the old header.
        /// </summary>
        public const string Cabecera = "SELNOVIO-PARCHE 1";
    }

    internal static class Rutas
    {
        public static string Base;

        /// <summary>
        /// Must run before Completa; while Base is null, Path.Combine throws.
        /// </summary>
        public static void Iniciar()
        {
            Base = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
            // The trailing separator (the platform's own) keeps the prefix test from accepting a
            // sibling folder, e.g. C:\Game2 when Base is C:\Game.
            if (!Base.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                Base += Path.DirectorySeparatorChar;
            }
        }

        // Solo se aceptan rutas relativas que queden dentro de la carpeta del
        // juego. Lo que baja del servidor jamas escapa de ahi.
        public static string Completa(string ruta)
        {
            if (string.IsNullOrEmpty(ruta) || ruta.IndexOf("..") >= 0 || ruta.IndexOf(':') >= 0
                || ruta.StartsWith("/") || ruta.StartsWith("\\")
                || ruta.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                throw new Exception("ruta no permitida: " + ruta);
            }
            string completa = Path.GetFullPath(Path.Combine(Base, ruta.Replace('/', '\\')));
            if (!completa.StartsWith(Base, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("ruta no permitida: " + ruta);
            }
            return completa;
        }
    }
}
