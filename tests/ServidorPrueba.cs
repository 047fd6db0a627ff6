/*
 * In-process HTTP/1.1 responder for the tests. A background thread accepts one connection at a
 * time, reads the request line, skips the headers, and logs the method and path in Pedidos. It
 * then writes a complete response with Content-Length and Connection: close. Dispose stops the
 * listener, which ends the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SelnoVio.Tests
{
    /// <summary>
    /// HTTP server on 127.0.0.1 for the tests, also reached as a proxy: serves Archivos by path,
    /// answers Errores' status lines, 404 for anything else and 403 for CONNECT.
    /// </summary>
    internal sealed class ServidorPrueba : IDisposable
    {
        public readonly Dictionary<string, byte[]> Archivos = new Dictionary<string, byte[]>();
        public readonly Dictionary<string, string> Errores = new Dictionary<string, string>();
        public readonly List<string> Pedidos = new List<string>();
        /// <summary>
        /// Port 0 lets the system pick a free port; Url reads it back after Start.
        /// </summary>
        private readonly TcpListener escucha = new TcpListener(IPAddress.Loopback, 0);

        public ServidorPrueba()
        {
            escucha.Start();
            new Thread(Atender) { IsBackground = true }.Start();
        }

        public string Url { get { return "http://127.0.0.1:" + ((IPEndPoint)escucha.LocalEndpoint).Port + "/"; } }

        private void Atender()
        {
            // Stop makes AcceptTcpClient throw, and the empty catch ends the thread quietly; an
            // error on any single connection also ends serving.
            try
            {
                while (true)
                {
                    using (TcpClient c = escucha.AcceptTcpClient())
                    using (NetworkStream s = c.GetStream())
                    {
                        var lector = new StreamReader(s, Encoding.ASCII);
                        string[] linea = (lector.ReadLine() ?? "").Split(' ');
                        // Headers are read up to the blank line and thrown away; request bodies
                        // are never read.
                        while (!string.IsNullOrEmpty(lector.ReadLine())) { }
                        // Through a proxy the request target is an absolute URL, so only its path
                        // is kept; direct requests already send just the path.
                        string ruta = linea.Length > 1 && linea[1].StartsWith("http") ? new Uri(linea[1]).AbsolutePath : linea.Length > 1 ? linea[1] : "";
                        // Locked because the tests read Pedidos from another thread.
                        lock (Pedidos) Pedidos.Add(linea[0] + " " + ruta);
                        byte[] cuerpo;
                        string estado;
                        // Archivos wins over Errores for the same path. Errores values are a
                        // status line, optionally followed by header lines, copied into the
                        // response as written.
                        if (linea[0] == "CONNECT") { estado = "403 Forbidden"; cuerpo = new byte[0]; }
                        else if (Archivos.TryGetValue(ruta, out cuerpo)) estado = "200 OK";
                        else { estado = Errores.ContainsKey(ruta) ? Errores[ruta] : "404 Not Found"; cuerpo = new byte[0]; }
                        byte[] cabecera = Encoding.ASCII.GetBytes("HTTP/1.1 " + estado + "\r\nContent-Length: " + cuerpo.Length + "\r\nConnection: close\r\n\r\n");
                        s.Write(cabecera, 0, cabecera.Length);
                        s.Write(cuerpo, 0, cuerpo.Length);
                    }
                }
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            escucha.Stop();
        }
    }
}
