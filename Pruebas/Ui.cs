/* Test helpers: one UI thread for every window, waiting while messages are pumped, clicking by text,
   and a clean per-user state (registry keys, default folder, updater cache). */
extern alias inst;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Welvetia.Pruebas
{
    static class Ui
    {
        static readonly BlockingCollection<Action> cola = new BlockingCollection<Action>();

        static Ui()
        {
            var hilo = new Thread(() => { foreach (Action a in cola.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            hilo.SetApartmentState(ApartmentState.STA);
            hilo.Start();
            // Queued before any test body, so Tema.Cargar always runs first on the UI thread.
            cola.Add(inst::Welvetia.Tema.Cargar);
        }

        /// <summary>
        /// Runs the body on the shared UI thread and blocks the caller until it ends, so bodies run
        /// one at a time in submission order. An exception from the body is rethrown here, on the
        /// caller's thread, with its original stack.
        /// </summary>
        public static void Correr(Action cuerpo)
        {
            ExceptionDispatchInfo error = null;
            using (var hecho = new ManualResetEventSlim())
            {
                cola.Add(() =>
                {
                    try { cuerpo(); }
                    catch (Exception x) { error = ExceptionDispatchInfo.Capture(x); }
                    // Disposed whether the body passed or threw, so the next body starts with no
                    // open forms.
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
                    hecho.Set();
                });
                hecho.Wait();
            }
            if (error != null) error.Throw();
        }

        /// <summary>
        /// Polls the condition every 20 ms for up to 40 seconds, then fails with "tiempo agotado".
        /// DoEvents pumps only the calling thread's messages, so windows made on the UI thread keep
        /// responding only when this is called inside a Correr body.
        /// </summary>
        public static void Esperar(Func<bool> hasta)
        {
            DateTime fin = DateTime.Now.AddSeconds(40);
            while (!hasta())
            {
                Assert.True(DateTime.Now < fin, "tiempo agotado");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        static IEnumerable<Control> Todos(Control c)
        {
            // Depth-first walk: each child is yielded, then all of its descendants, before the
            // next sibling.
            return c.Controls.Cast<Control>().SelectMany(h => new[] { h }.Concat(Todos(h)));
        }

        public static T Control<T>(Form f, string texto) where T : Control
        {
            // Exact, case-sensitive text match; returns null when no control of type T matches.
            return Todos(f).OfType<T>().FirstOrDefault(c => c.Text == texto);
        }

        public static bool Muestra(Form f, string texto)
        {
            return Todos(f).Any(c => c.Text == texto);
        }

        public static void Pulsar(Form f, string texto)
        {
            // Waits until the button exists, because windows may build their controls after they
            // are shown.
            Esperar(() => Control<Button>(f, texto) != null);
            Control<Button>(f, texto).PerformClick();
            // Lets messages posted by the click handler run before the caller checks the result.
            Application.DoEvents();
        }

        public const string Clave = @"Software\d61d035a-67ef-5de8-a5c8-587b5c8f2deb";
        public const string Desinstalacion = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\d61d035a-67ef-5de8-a5c8-587b5c8f2deb";
        public static readonly string Datos = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        public static readonly string PorDefecto = Path.Combine(Datos, "Programs", "welvetia-studio-desktop");

        public static bool HayClave(string clave)
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(clave)) return k != null;
        }

        /// <summary>
        /// Passes the app's exe path to Seguro.CerrarApp before deleting anything, then removes
        /// both registry keys and both folders. Missing keys or folders are not an error.
        /// </summary>
        public static void Limpiar()
        {
            inst::Welvetia.Seguro.CerrarApp(Path.Combine(PorDefecto, "WELVETIA Studio.exe"));
            Registry.CurrentUser.DeleteSubKeyTree(Clave, false);
            Registry.CurrentUser.DeleteSubKeyTree(Desinstalacion, false);
            foreach (string d in new[] { PorDefecto, Path.Combine(Datos, "welvetia-studio-desktop-updater") })
                if (Directory.Exists(d)) Directory.Delete(d, true);
        }

        /// <summary>Installs with the package that Instalador embeds, as Instalador runs it.</summary>
        public static string InstalarPaquete(string carpeta)
        {
            // A fresh 32-hex-digit name per call, so calls never collide on the temp file.
            string exe = Path.Combine(Path.GetTempPath(), "paquete-" + Guid.NewGuid().ToString("N") + ".exe");
            using (Stream r = typeof(inst::Welvetia.Instalador).Assembly.GetManifestResourceStream("nsis.exe"))
            using (var f = File.Create(exe)) r.CopyTo(f);
            // "/D=" is passed last and the folder is not quoted, so the package must read the rest
            // of the command line as the path.
            Assert.Equal(0, Ejecutar(exe, "/S /currentuser /D=" + carpeta));
            File.Delete(exe);
            return carpeta;
        }

        public static int Ejecutar(string exe, string argumentos)
        {
            using (Process p = Process.Start(new ProcessStartInfo(exe, argumentos) { UseShellExecute = false }))
            {
                // Fails the test if the process takes longer than 40 seconds.
                Assert.True(p.WaitForExit(40000));
                return p.ExitCode;
            }
        }

        public static Process AbrirApp(string carpeta)
        {
            string exe = Path.Combine(carpeta, "WELVETIA Studio.exe");
            Process p = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false });
            // Returns only once Seguro.ProcesosDe lists a process for that exe path, or fails
            // after 40 seconds.
            Esperar(() => inst::Welvetia.Seguro.ProcesosDe(exe).Count > 0);
            return p;
        }
    }
}
