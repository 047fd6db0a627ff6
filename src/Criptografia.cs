/*
 * Computes SHA-256 digests for files and raw bytes, returning file digests as lowercase hex, and
 * checks an RSA signature by hashing the data with Sha.DeBytes and verifying that hash against the
 * XML public key in Clave.Publica.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SelnoVio
{
    internal static class Sha
    {
        public static string Hex(byte[] b)
        {
            StringBuilder s = new StringBuilder(b.Length * 2);
            foreach (byte x in b)
            {
                // "x2" writes two lowercase hex digits per byte, so a 32-byte digest becomes the
                // 64-character form that Manifiesto.Leer requires.
                s.Append(x.ToString("x2"));
            }
            return s.ToString();
        }

        public static string DeArchivo(string ruta)
        {
            // Allowing read, write and delete sharing lets the file be hashed while another
            // process still has it open.
            using (FileStream fs = new FileStream(ruta, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete, 65536))
            using (SHA256Managed sha = new SHA256Managed())
            {
                return Hex(sha.ComputeHash(fs));
            }
        }

        public static byte[] DeBytes(byte[] b)
        {
            using (SHA256Managed sha = new SHA256Managed())
            {
                return sha.ComputeHash(b);
            }
        }
    }

    // Comprueba la firma RSA/SHA-256 del manifiesto con la clave pública
    // empotrada.
    internal static class Firma
    {
        private const string OidSha256 = "2.16.840.1.101.3.4.2.1";

        public static bool Valida(byte[] datos, byte[] firma)
        {
            CspParameters p = new CspParameters(24);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(p))
            {
                // The imported public key is used only for this check and is not kept in the key
                // container.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(Clave.Publica);
                return rsa.VerifyHash(Sha.DeBytes(datos), OidSha256, firma);
            }
        }
    }
}
