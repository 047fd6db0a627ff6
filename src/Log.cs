/*
 * Appends timestamped lines to a single file and serializes writers with a lock, ignoring write
 * errors. A file larger than 300000 bytes is deleted only when a Log is constructed.
 */
using System;
using System.IO;

namespace SelnoVio
{
    internal class Log
    {
        private readonly string archivo;
        private readonly object lk = new object();

        public Log(string ruta)
        {
            archivo = ruta;
            try
            {
                FileInfo f = new FileInfo(ruta);
                if (f.Exists && f.Length > 300000)
                {
                    f.Delete();
                }
            }
            catch { }
        }

        public void Escribir(string m)
        {
            lock (lk)
            {
                try
                {
                    File.AppendAllText(archivo, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + m + "\r\n");
                }
                catch { }
            }
        }
    }
}
