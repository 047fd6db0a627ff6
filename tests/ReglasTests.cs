/*
 * Unit tests for the launcher's rules: how a list is read, which paths stay inside the game
 * folder, which retry waits Red.Espera picks from server replies, and how the log is trimmed at
 * start. ConCarpeta gives each test a fresh folder and a loopback server.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Xunit;

namespace SelnoVio.Tests
{
    public class ReglasTests : ConCarpeta
    {
        /// <summary>
        /// 64 hex digits, the length of a SHA-256 hash in hex.
        /// </summary>
        private static readonly string Hash = new string('a', 64);

        [Fact]
        public void Manifiesto_LeeEntradasYClaves()
        {
            // Covers CRLF lines, a comment line, an uppercase hash that is read back in lowercase,
            // a path with a space, a value containing '=' that is split at the first one, and an
            // unknown key that is ignored.
            Manifiesto m = Manifiesto.Leer(Ajustes.Cabecera + "\r\n# comentario\r\nf " + Hash.ToUpperInvariant() + " 10 Data/a b.txt\r\nn " + Hash + " 0 config.ini\r\nversion=v=3\r\njuego=juego.exe\r\notra=1\r\n");

            Assert.Equal(2, m.Archivos.Count);
            Assert.Equal("Data/a b.txt", m.Archivos[0].Ruta);
            Assert.Equal(Hash, m.Archivos[0].Sha);
            Assert.False(m.Archivos[0].SoloSiFalta);
            Assert.True(m.Archivos[1].SoloSiFalta);
            Assert.Equal("v=3", m.Version);
            Assert.Equal("juego.exe", m.Juego);
        }

        /// <summary>
        /// One bad line rejects the whole list: a header other than the one the valid cases use, a
        /// short hash, a size that is not a number, a missing path and a path that leaves the
        /// folder.
        /// </summary>
        [Theory]
        [InlineData("SELNOVIO-PARCHE 2\n")]
        [InlineData("SELNOVIO-PARCHE 1\nf abc 10 a.txt\n")]
        [InlineData("SELNOVIO-PARCHE 1\nf HASH diez a.txt\n")]
        [InlineData("SELNOVIO-PARCHE 1\nf HASH 10\n")]
        [InlineData("SELNOVIO-PARCHE 1\nf HASH 10 ../fuera.txt\n")]
        public void Manifiesto_RechazaLaListaEntera(string texto)
        {
            Assert.ThrowsAny<Exception>(() => Manifiesto.Leer(texto.Replace("HASH", Hash)));
        }

        /// <summary>
        /// Empty, parent-escaping, drive-relative, Unix-absolute and rooted Windows paths must all
        /// throw.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("Data/../../fuera.txt")]
        [InlineData("C:evil.exe")]
        [InlineData("/etc/passwd")]
        [InlineData("\\Windows\\a.dll")]
        public void Rutas_RechazaLoQueSaleDeLaCarpeta(string ruta)
        {
            Assert.Throws<Exception>(() => Rutas.Completa(ruta));
        }

        [Fact]
        public void Rutas_CompletaDentroDeLaCarpeta()
        {
            Assert.Equal(Path.Combine(Carpeta, "Data", "Local", "a.bmd"), Rutas.Completa("Data/Local/a.bmd"));
        }

        /// <summary>
        /// Returns the exception Red.Bytes raises for a path on the test server; a request that
        /// succeeds fails the test instead.
        /// </summary>
        private Exception Fallo(string ruta)
        {
            try { Red.Bytes(Servidor.Url + ruta.TrimStart('/')); }
            catch (Exception ex) { return ex; }
            throw new InvalidOperationException("sin error");
        }

        [Fact]
        public void Red_EsperaSegunLaRespuesta()
        {
            Servidor.Errores["/ocupado"] = "429 Too Many Requests\r\nRetry-After: 30";
            Servidor.Errores["/caido"] = "503 Service Unavailable\r\nRetry-After: 500";
            Servidor.Errores["/roto"] = "500 Internal Server Error";

            // Expected waits: a 404 means no retry, Retry-After 30 gives 30000 ms, Retry-After 500
            // is held to 15000 ms, and a plain 500 on the third try waits 6000 ms.
            Assert.Equal(-1, Red.Espera(Fallo("/falta"), 1));
            Assert.Equal(30000, Red.Espera(Fallo("/ocupado"), 1));
            Assert.Equal(15000, Red.Espera(Fallo("/caido"), 1));
            Assert.Equal(6000, Red.Espera(Fallo("/roto"), 3));
        }

        [Fact]
        public void Log_BorraElArchivoGrandeAlIniciar()
        {
            string archivo = Path.Combine(Carpeta, "grande.log");
            // A 300001-byte log must be emptied when Log opens it, leaving just the new line.
            File.WriteAllText(archivo, new string('x', 300001));

            new Log(archivo).Escribir("nuevo");

            Assert.EndsWith(" nuevo\r\n", File.ReadAllText(archivo));
            Assert.True(new FileInfo(archivo).Length < 100);
        }
    }
}
