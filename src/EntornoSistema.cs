/*
 * Reports whether Windows test-signing mode is on by checking two sources independently: the
 * kernel code-integrity flags through NtQuerySystemInformation, and the SystemStartOptions
 * registry value. Either source alone makes the result true, and that result is logged with both
 * flags. MensajeTestSigning supplies the Spanish text telling the user how to turn the mode off.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SelnoVio
{
    internal static class EntornoSistema
    {
        private const int SystemCodeIntegrityInformation = 103;
        private const uint CODEINTEGRITY_OPTION_TESTSIGNING = 0x00000002;

        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEM_CODEINTEGRITY_INFORMATION
        {
            public uint Length;
            public uint CodeIntegrityOptions;
        }

        [DllImport("ntdll.dll")]
        private static extern int NtQuerySystemInformation(
            int SystemInformationClass,
            ref SYSTEM_CODEINTEGRITY_INFORMATION SystemInformation,
            uint SystemInformationLength,
            out uint ReturnLength);

        // TESTSIGNING permite cargar drivers sin firma oficial. Se detecta por
        // el kernel y por el registro; no lo cambiamos nosotros (requiere
        // bcdedit y reinicio).
        public static bool TestSigningActivo(Log log)
        {
            bool kernel = false;
            bool registro = false;

            try
            {
                SYSTEM_CODEINTEGRITY_INFORMATION info = new SYSTEM_CODEINTEGRITY_INFORMATION();
                // Length has to be set to the struct size before the call, because the kernel
                // reads it to see how much it may fill.
                info.Length = (uint)Marshal.SizeOf(typeof(SYSTEM_CODEINTEGRITY_INFORMATION));
                uint needed;
                // Only a status of 0 with the flag bit set counts. Any other status, or any
                // exception from the native call, leaves kernel false.
                int status = NtQuerySystemInformation(SystemCodeIntegrityInformation, ref info, info.Length, out needed);
                if (status == 0 && (info.CodeIntegrityOptions & CODEINTEGRITY_OPTION_TESTSIGNING) != 0)
                {
                    kernel = true;
                }
            }
            catch { }

            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control", false))
                {
                    if (k != null)
                    {
                        object v = k.GetValue("SystemStartOptions");
                        // The value is upper-cased and searched as a substring. For example, a
                        // value containing "testsigning" next to other options still sets
                        // registro.
                        if (v != null && v.ToString().ToUpperInvariant().IndexOf("TESTSIGNING", StringComparison.Ordinal) >= 0)
                        {
                            registro = true;
                        }
                    }
                }
            }
            catch { }

            // Example: kernel false and registro true still returns true and logs "kernel=False
            // reg=True", since the bools are concatenated as True or False.
            if (kernel || registro)
            {
                log.Escribir("entorno bloqueado: TESTSIGNING kernel=" + kernel + " reg=" + registro);
                return true;
            }
            return false;
        }

        public static string MensajeTestSigning()
        {
            return "El sistema tiene activado el modo de prueba de controladores (TESTSIGNING).\r\n\r\n" +
                   "Por validacion de entorno de SelnoVio, desactivalo antes de abrir el juego:\r\n" +
                   "1. Abri Simbolo del sistema (CMD) como Administrador.\r\n" +
                   "2. Ejecuta:  bcdedit /set testsigning off\r\n" +
                   "3. Reinicia tu PC e intenta nuevamente.";
        }
    }
}
