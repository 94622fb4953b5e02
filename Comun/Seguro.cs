/*
 * File, process and hashing helpers shared by Instalador.exe and Desinstalador.exe: a restricted
 * DLL search path, private temporary folders, deletes that never throw, finding and closing the
 * running app, folder sizes and SHA-256. Compiled into both executables.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Welvetia
{
    internal static class Seguro
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetDefaultDllDirectories(uint directorios);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool MoveFileEx(string origen, string destino, int opciones);

        /// <summary>Las DLL se buscan solo en System32, nunca junto al exe (donde está la carpeta de
        /// descargas). Donde esa llamada no existe (Mono), no se hace nada.</summary>
        public static void Endurecer()
        {
            try { SetDefaultDllDirectories(0x800); }   // LOAD_LIBRARY_SEARCH_SYSTEM32
            catch { }
        }

        /// <summary>Una carpeta nueva, con nombre único, dentro de la temporal del usuario.</summary>
        public static string TemporalPrivado(string prefijo)
        {
            string ruta = Path.Combine(Path.GetTempPath(), prefijo + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ruta);
            return ruta;
        }

        /// <summary>Borra la carpeta entera; null o inexistente no es error, y nunca lanza.</summary>
        public static void BorrarCarpeta(string ruta)
        {
            try
            {
                if (ruta != null && Directory.Exists(ruta))
                    Directory.Delete(ruta, true);
            }
            catch { }
        }

        /// <summary>Borra ya lo que se deja, y lo que está en uso queda para el próximo arranque
        /// de Windows. Nunca lanza.</summary>
        public static void BorrarDespues(string ruta)
        {
            try
            {
                if (ruta == null || !Directory.Exists(ruta))
                    return;
                foreach (string f in Directory.GetFiles(ruta, "*", SearchOption.AllDirectories))
                    try { File.Delete(f); }
                    catch { try { MoveFileEx(f, null, 4); } catch { } }   // MOVEFILE_DELAY_UNTIL_REBOOT
                BorrarCarpeta(ruta);
                if (Directory.Exists(ruta))
                    MoveFileEx(ruta, null, 4);
            }
            catch { }
        }

        /// <summary>Los procesos lanzados desde ese mismo archivo. Con Mono un exe administrado corre
        /// como el proceso mono, así que también vale un proceso cuya línea de órdenes lo nombra.</summary>
        public static List<Process> ProcesosDe(string exe)
        {
            string ruta = Path.GetFullPath(exe);
            var procesos = new List<Process>();
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    string linea = "/proc/" + p.Id + "/cmdline";
                    if (string.Equals(p.MainModule.FileName, ruta, StringComparison.OrdinalIgnoreCase) ||
                        File.Exists(linea) && File.ReadAllText(linea).Split('\0').Contains(ruta))
                        procesos.Add(p);
                }
                catch { }
            }
            return procesos;
        }

        /// <summary>Pide a cada proceso de la app que se cierre, espera, y si no, lo termina.</summary>
        public static void CerrarApp(string exe)
        {
            foreach (Process p in ProcesosDe(exe))
            {
                try
                {
                    bool pedido = false;
                    try { pedido = p.CloseMainWindow(); } catch { }
                    if (!pedido || !p.WaitForExit(5000))
                        p.Kill();
                    p.WaitForExit(5000);
                }
                catch { }
            }
        }

        /// <summary>Los bytes de todos los archivos de la carpeta; 0 si no existe.</summary>
        public static long Tamano(string carpeta)
        {
            long total = 0;
            try
            {
                foreach (FileInfo f in new DirectoryInfo(carpeta).EnumerateFiles("*", SearchOption.AllDirectories))
                    total += f.Length;
            }
            catch { }
            return total;
        }

        /// <summary>SHA-256 del flujo, en hexadecimal minúsculo.</summary>
        public static string Sha256(Stream flujo)
        {
            using (SHA256 h = SHA256.Create())
                return BitConverter.ToString(h.ComputeHash(flujo)).Replace("-", "").ToLowerInvariant();
        }
    }
}
