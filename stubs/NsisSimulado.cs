/*
 * STAND-IN, not the real thing: the app's NSIS package and the app itself can't be had here, so
 * this small program plays both parts for Instalador.exe and Desinstalador.exe.
 * - "/S /currentuser /D=<folder>" installs: the folder (the rest of the line, spaces allowed) gets
 *   "WELVETIA Studio.exe" and "Uninstall WELVETIA Studio.exe" (copies of this program) and
 *   Desinstalador.exe, and the two per-user registry keys are written.
 * - "/S /currentuser [--delete-app-data] _?=<folder>" removes all that again, and the folder when
 *   it is left empty; exit code 2 when the folder holds no install.
 * - With no arguments it stands in for the running app: a small window that stays until closed.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Welvetia
{
    internal static class NsisSimulado
    {
        const string Clave = @"Software\d61d035a-67ef-5de8-a5c8-587b5c8f2deb";
        const string Desinstalacion = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\d61d035a-67ef-5de8-a5c8-587b5c8f2deb";
        static readonly string[] Archivos = { "WELVETIA Studio.exe", "Uninstall WELVETIA Studio.exe", "Desinstalador.exe" };

        [STAThread]
        static int Main(string[] args)
        {
            string linea = Environment.CommandLine;
            int instalar = linea.IndexOf("/D=", StringComparison.Ordinal);
            int quitar = linea.IndexOf("_?=", StringComparison.Ordinal);
            try
            {
                if (instalar >= 0)
                    return Instalar(linea.Substring(instalar + 3).Trim().Trim('"'));
                if (quitar >= 0)
                    return Quitar(linea.Substring(quitar + 3).Trim().Trim('"'));
            }
            catch (Exception)
            {
                return 1;
            }
            if (args.Length > 0)
                return 1;
            Application.Run(new Form { Text = "WELVETIA Studio (simulada)", Width = 360, Height = 200 });
            return 0;
        }

        static int Instalar(string carpeta)
        {
            Directory.CreateDirectory(carpeta);
            string yo = Assembly.GetExecutingAssembly().Location;
            File.Copy(yo, Path.Combine(carpeta, Archivos[0]), true);
            File.Copy(yo, Path.Combine(carpeta, Archivos[1]), true);
            using (Stream r = Assembly.GetExecutingAssembly().GetManifestResourceStream("Desinstalador.exe"))
            using (var salida = File.Create(Path.Combine(carpeta, Archivos[2])))
                r.CopyTo(salida);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Clave))
                k.SetValue("InstallLocation", carpeta);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Desinstalacion))
                k.SetValue("DisplayVersion", "1.2.35");
            return 0;
        }

        static int Quitar(string carpeta)
        {
            if (!File.Exists(Path.Combine(carpeta, Archivos[0])))
                return 2;
            foreach (string a in Archivos)
                File.Delete(Path.Combine(carpeta, a));
            Registry.CurrentUser.DeleteSubKeyTree(Clave, false);
            Registry.CurrentUser.DeleteSubKeyTree(Desinstalacion, false);
            if (!Directory.EnumerateFileSystemEntries(carpeta).Any())
                Directory.Delete(carpeta);
            return 0;
        }
    }
}
