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
                // Lowercase hex, two characters per byte: a SHA-256 hash gives 64 characters,
                // matching the lowercased list hashes.
                s.Append(x.ToString("x2"));
            }
            return s.ToString();
        }

        public static string DeArchivo(string ruta)
        {
            // Sharing read, write and delete lets the file be hashed while another process holds
            // it open.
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
            // Provider type 24 supports SHA-256 in VerifyHash; PersistKeyInCsp false keeps the
            // imported key out of any key container.
            CspParameters p = new CspParameters(24);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(p))
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(
                    "<RSAKeyValue><Modulus>rW+zr03BYyGxEPUorgvhoQARrq7V/e/fxr4jIjBpk6BNigB2yu0+5sdRg3MfY1CBPl6hFnZHJEo/4fBFKezNvIC/f1ihKNuOyXZ5LZVbRThTdRQV/EU0gb1eVKlD0LmcocnT+g+dLS3a8kcXBRtVpusKcP4Qn6+B+2Av5I1bCiwyJ5xyAFRs40+Unm/m/n+w5rnmkEG8FBFmUrq5x5OcI5/SvUXOBFlvcqdqdgq2/eMfZ/3gyhf0IXBzpKUAPs+bpL59g04asEh2Tuk9NnkKpEaCZwh7wiGXVEkzyuvgL0Fpg629xqORn6b6KH/jcMv40zkw6sn/6qsSnqalEGmtKEk2tR0/UqtlYGpMVhdOapzjIz4U+4A+QNuLmwj9GrpIeID1uLHgDg5tAeckrxpAYAtEJaxciLpvSJYBIw6qK/3dpPm+duQomZ/V5g/nLlVQIIN4g2NuFDiOi9DjsTExatLsDRA7Es3PWF1Og8AnbscZqnlSh0V4TaKcy8Pwb05h</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
                // Verifies the exact bytes passed, so they must be the raw downloaded list, before
                // any text decoding.
                return rsa.VerifyHash(Sha.DeBytes(datos), OidSha256, firma);
            }
        }
    }
}
