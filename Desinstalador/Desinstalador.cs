/*
 * Acts as an uninstaller in three stages and leaves the actual removal to an NSIS uninstaller
 * found in the install folder. When started from the install folder, Main checks the per-user
 * registry record, copies its own exe to a temporary folder and relaunches that copy with --desde
 * and --tmp, so the window runs from outside the folder being removed. The relaunched copy shows a
 * confirmation screen, an optional step to close the app, a progress screen and a result screen,
 * each built by replacing the panel through Pantalla. A /S argument skips all of this:
 * ModoSilencioso passes the command line, with _?= of this exe's folder added when missing, to a
 * temporary copy of the NSIS uninstaller and returns its exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Welvetia
{
    /// <summary>
    /// Desinstalador en marca propia de "WELVETIA Studio".
    ///
    /// El trabajo de verdad lo hace el desinstalador de NSIS de la instalación: se copia a una
    /// carpeta temporal y se lanza con "/S /currentuser _?=<carpeta>". Mientras tanto esta ventana
    /// pregunta, avisa si la app está abierta y muestra el progreso.
    /// </summary>
    class Desinstalador : VentanaMarca
    {
        /// <summary>
        /// carpeta is the install folder with no trailing backslash, version may stay null when the
        /// Uninstall registry key is absent, and temporalPropio is the folder passed with --tmp,
        /// which the launcher also uses as the working directory.
        /// </summary>
        string  carpeta, version, temporalPropio;
        /// <summary>
        /// Set only while the background removal runs; the FormClosing handler reads it to refuse
        /// closing the window halfway through.
        /// </summary>
        bool    trabajando;
        Casilla borrarDatos;

        // ---- Arranque -------------------------------------------------------------------------
        [STAThread]
        static int Main(string[] args)
        {
            Seguro.Endurecer();

            // The raw text is kept because args has already been split and unquoted, and
            // ModoSilencioso must pass on exactly what it received, including an _?= path that
            // contains spaces.
            string crudos = ArgumentosCrudos(Environment.CommandLine);     // los args intactos
            // Any /S argument wins over --desde and --tmp and never opens a window.
            foreach (string a in args)
                if (a == "/S") return ModoSilencioso(crudos, args);

            string desde = null, tmp = null;
            // Each flag takes the following argument as its value, so a flag in last position with
            // no value is ignored.
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--desde") desde = args[i + 1];
                if (args[i] == "--tmp")   tmp   = args[i + 1];
            }

            string exe = Assembly.GetExecutingAssembly().Location;

            // Without --desde this process is the one launched from the install folder and only
            // acts as a launcher.
            if (desde == null)
            {
                string carpeta = Path.GetDirectoryName(exe);

                string instalada = null;
                using (var k = Registry.CurrentUser.OpenSubKey(
                    "Software\\d61d035a-67ef-5de8-a5c8-587b5c8f2deb"))
                    instalada = k == null ? null : k.GetValue("InstallLocation") as string;

                // Both paths are made absolute and stripped of trailing backslashes before an
                // ordinal case-insensitive compare, so "C:\App\" and "c:\app" match; a missing key
                // or value refuses to run.
                if (instalada == null || !string.Equals(
                        Path.GetFullPath(instalada).TrimEnd('\\'),
                        Path.GetFullPath(carpeta).TrimEnd('\\'),
                        StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show("WELVETIA Studio no está instalado en esta carpeta, así que " +
                        "este desinstalador no hace nada.", "Desinstalar WELVETIA Studio",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 1;
                }

                string temporal = Seguro.TemporalPrivado("welvetia-desinstalar");
                string copia    = Path.Combine(temporal, Path.GetFileName(exe));
                // Se copia el .exe al vuelo (no se lanza desde su sitio): así la carpeta se puede
                // borrar entera y este proceso se borra a sí mismo al acabar, sin que Windows se
                // queje de que hay un archivo en uso.
                File.Copy(exe, copia);

                // The child is told both where the app lives and which temporary folder it is
                // running in, so it can work on the first and clean up the second.
                ProcessStartInfo si = new ProcessStartInfo(copia,
                    "--desde \"" + carpeta + "\" --tmp \"" + temporal + "\"");
                si.UseShellExecute = false;
                si.WorkingDirectory = temporal;
                Process.Start(si);
                // The launcher exits right away and leaves the install folder free for the child.
                return 0;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Tema.Cargar();
            // The trailing backslash is removed because the path is later appended after _?= and
            // compared as text.
            Application.Run(new Desinstalador(desde.TrimEnd('\\'), tmp));
            return 0;
        }

        /// <summary>Los argumentos tal cual: lo que sigue al nombre del programa en la línea de órdenes.</summary>
        static string ArgumentosCrudos(string linea)
        {
            linea = linea.TrimStart();
            // For a quoted program name the end is the character after the closing quote,
            // otherwise the first space. Example: "\"C:\a b\x.exe\" /S _?=C:\app" gives "/S
            // _?=C:\app".
            int fin = linea.StartsWith("\"") ? linea.IndexOf('"', 1) + 1 : linea.IndexOf(' ');
            // No space, a missing closing quote (IndexOf gives -1, so fin is 0) or nothing after
            // the program name all give an empty string.
            if (fin <= 0 || fin >= linea.Length) return "";
            return linea.Substring(fin).TrimStart();
        }

        /// <summary>Modo silencioso: busca el desinstalador de NSIS en la carpeta indicada con _?=
        /// (o, si no lo hay, junto a este exe), lo copia a una carpeta temporal, lo lanza con los
        /// mismos argumentos (con _?= de esa carpeta si faltaba) y devuelve su código de salida.</summary>
        static int ModoSilencioso(string crudos, string[] args)
        {
            string forzado = null;
            const string prefijo = "_?=";
            int i = crudos.IndexOf(prefijo, StringComparison.Ordinal);
            // Everything after _?= up to the end of the line is taken as the folder, following the
            // NSIS rule that _?= comes last. Example: "/S _?=\"C:\App\"" gives C:\App.
            if (i >= 0) forzado = crudos.Substring(i + prefijo.Length).Trim().Trim('"');

            if (forzado == null)
            {
                forzado = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                crudos += " " + prefijo + forzado;
            }

            string desinstalador = Path.Combine(forzado, "Uninstall WELVETIA Studio.exe");
            if (!File.Exists(desinstalador))
            {
                // Si no está con el nombre esperado, vale un único "Uninstall *.exe" de la carpeta.
                string[] busq = Directory.Exists(forzado)
                    ? Directory.GetFiles(forzado, "Uninstall *.exe") : new string[0];
                // No match or several matches both give exit code 1, because there is no way to
                // choose between them.
                if (busq.Length != 1) return 1;
                desinstalador = busq[0];
            }

            string temporal = Seguro.TemporalPrivado("welvetia-desinstalar");
            try
            {
                string copia = Path.Combine(temporal, "desinstalar-nsis.exe");
                File.Copy(desinstalador, copia);

                // The NSIS copy receives the same raw arguments, /S and _?= included (added above
                // when missing), so it uninstalls the folder that was asked for.
                ProcessStartInfo si = new ProcessStartInfo(copia, crudos);
                si.UseShellExecute = false;
                si.CreateNoWindow = true;
                si.WorkingDirectory = temporal;

                using (Process hijo = Process.Start(si))
                {
                    hijo.WaitForExit();
                    return hijo.ExitCode;
                }
            }
            finally
            {
                // Runs even when copying or starting the uninstaller throws; the exception still
                // reaches the caller after cleanup.
                Seguro.BorrarCarpeta(temporal);
            }
        }

        // ---- Ventana --------------------------------------------------------------------------
        public Desinstalador(string carpetaApp, string tmp) : base("Desinstalar WELVETIA Studio")
        {
            carpeta       = carpetaApp;
            temporalPropio = tmp;

            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
                "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\d61d035a-67ef-5de8-a5c8-587b5c8f2deb"))
                version = k == null ? null : k.GetValue("DisplayVersion") as string;

            // Cancelling the close event covers the title-bar button, Alt+F4 and the Cancel
            // button's Close alike.
            FormClosing += delegate(object s, FormClosingEventArgs e) { if (trabajando) e.Cancel = true; };
            // The temporary folder holds the running exe, so deletion is scheduled instead of done
            // on the spot.
            FormClosed  += delegate { Seguro.BorrarDespues(temporalPropio); };

            Confirmar();
        }

        void Confirmar()
        {
            Pantalla(delegate(Panel p)
            {
                Linea(p, "¿Desinstalar WELVETIA Studio?", Tema.Titulo(24), Tema.Texto, 32);
                Linea(p, (version != null ? "Versión " + version + " · " : "") + carpeta,
                    Tema.Cuerpo(13), Tema.Suave, 10);
                Linea(p, "Se quitarán la app, sus accesos directos y sus actualizaciones descargadas.",
                    Tema.Cuerpo(16), Tema.Suave, 20);

                // Checked by default: unless the user unticks it, local data is deleted.
                borrarDatos = new Casilla("Borrar también mis datos de este equipo (sesión y ajustes)", true);
                // cursor is the vertical position left by the previous Linea, and it is moved
                // below the checkbox so the following note lines up under it.
                borrarDatos.Left = 0; borrarDatos.Top = cursor + 26; borrarDatos.Width = p.Width;
                p.Controls.Add(borrarDatos);
                cursor = borrarDatos.Bottom;

                Linea(p, "Si la desmarcas, tu sesión y tus ajustes se quedan para cuando la vuelvas a instalar.",
                    Tema.Cuerpo(13), Tema.Suave, 6);

                Boton cancelar = new Boton("Cancelar", false);
                cancelar.Click += delegate { Close(); };
                Boton ok = new Boton("Desinstalar", true);
                ok.Click += delegate { Preparar(); };
                Botones(p, ok, cancelar);
                CancelButton = cancelar;
            });
        }

        void Preparar()
        {
            // The value is read now, because the next screens replace the panel that holds the
            // checkbox.
            bool datos = borrarDatos.Checked;
            string exe = Path.Combine(carpeta, "WELVETIA Studio.exe");

            // With no running process from the install folder's exe, the warning screen is
            // skipped.
            if (Seguro.ProcesosDe(exe).Count == 0) { Desinstalar(datos); return; }

            Pantalla(delegate(Panel p)
            {
                Linea(p, "WELVETIA Studio está abierta", Tema.Titulo(24), Tema.Texto, 32);
                Linea(p, "Para desinstalarla hay que cerrarla. Si tienes un LIVE en marcha, termínalo antes.",
                    Tema.Cuerpo(16), Tema.Suave, 18);

                Boton volver = new Boton("Volver", false);
                volver.Click += delegate { Confirmar(); };
                Boton cerrarApp = new Boton("Cerrar la app y continuar", true);
                cerrarApp.Click += delegate
                {
                    // Both buttons are disabled first, so a second click cannot start closing and
                    // uninstalling twice.
                    cerrarApp.Enabled = volver.Enabled = false;
                    Seguro.CerrarApp(exe);
                    Desinstalar(datos);
                };
                Botones(p, cerrarApp, volver);
            });
        }

        void Desinstalar(bool datos)
        {
            trabajando = true;
            // cerrar comes from VentanaMarca; it is disabled so the window's own close control
            // cannot be used during the removal.
            cerrar.Enabled = false;

            Barra barra = null; Texto estado = null;
            Pantalla(delegate(Panel p)
            {
                Linea(p, "Desinstalando…", Tema.Titulo(26), Tema.Texto, 32);
                estado = Poner(p, "Quitando archivos…", Tema.Cuerpo(15), Tema.Suave, cursor + 18, 26);

                barra = new Barra();
                barra.Left = 0; barra.Top = cursor + 64; barra.Width = p.Width;
                p.Controls.Add(barra);
            });

            // The folder size at the start is the baseline for progress; Math.Max(1, …) avoids a
            // division by zero when the folder measures empty.
            long inicial = Math.Max(1, Seguro.Tamano(carpeta));
            int codigo = -1;
            string error = null;

            // The removal runs on a background thread so the UI thread stays free for the timer;
            // codigo and error are only read after the thread has ended.
            Thread hilo = new Thread(delegate()
            {
                try
                {
                    string origen = Path.Combine(carpeta, "Uninstall WELVETIA Studio.exe");
                    if (!File.Exists(origen))
                        throw new Exception("No se encontró el desinstalador en " + carpeta + ".");

                    // Se ejecuta desde fuera de la carpeta que va a borrar: el desinstalador se
                    // borra a sí mismo al acabar igual que haría desde su sitio.
                    string copia = Path.Combine(temporalPropio, "desinstalar-nsis.exe");
                    // Overwrite is allowed, so a copy left over from an earlier attempt in the
                    // same folder does not make this fail.
                    File.Copy(origen, copia, true);

                    // --delete-app-data is added only when the checkbox was ticked, and _?= goes
                    // last because NSIS reads the rest of the line after it as the folder.
                    string args = "/S /currentuser" + (datos ? " --delete-app-data" : "") +
                                  " _?=" + carpeta;

                    using (Process p = Process.Start(new ProcessStartInfo(
                        copia, args) { UseShellExecute = false, CreateNoWindow = true,
                                       WorkingDirectory = temporalPropio }))
                    { p.WaitForExit(); codigo = p.ExitCode; }

                    // A failed delete is ignored; the temporary folder is removed later anyway.
                    try { File.Delete(copia); } catch { }

                    // The user's Roaming AppData folder for the app is removed only on request,
                    // after the uninstaller has finished.
                    if (datos)
                        Seguro.BorrarCarpeta(Path.Combine(Environment.GetFolderPath(
                            Environment.SpecialFolder.ApplicationData), "WELVETIA Studio"));

                    // Si después de todo no queda nada dentro, fuera
                    if (Directory.Exists(carpeta) && Seguro.Tamano(carpeta) == 0)
                        Seguro.BorrarCarpeta(carpeta);
                }
                catch (Exception x) { error = x.Message; }
            });
            // As a background thread it does not keep the process alive if the window is closed.
            hilo.IsBackground = true;
            hilo.Start();

            double mostrado = 0;
            System.Windows.Forms.Timer reloj = new System.Windows.Forms.Timer();
            reloj.Interval = 150;
            // The handler runs every 150 ms on the UI thread, so it can update the controls
            // directly.
            reloj.Tick += delegate
            {
                if (hilo.IsAlive)
                {
                    long resta = Directory.Exists(carpeta) ? Seguro.Tamano(carpeta) : 0;
                    // Progress is the share of the starting size already gone, held at or below
                    // 0.99 until the thread ends and never allowed to go down. Example: 200 MB at
                    // start and 50 MB left gives 0.75, shown as 75 %.
                    mostrado = Math.Max(mostrado, Math.Min(0.99, 1.0 - (double)resta / inicial));
                    barra.Valor  = mostrado;
                    estado.Text = "Quitando archivos… " + Math.Floor(mostrado * 100) + " %";
                    estado.Invalidate();
                    return;
                }

                reloj.Stop(); reloj.Dispose();
                trabajando = false;
                cerrar.Enabled = true;

                // The exit code is not trusted alone: the main exe and the Uninstall registry key
                // must also both be gone.
                bool queda = File.Exists(Path.Combine(carpeta, "WELVETIA Studio.exe"));
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
                    "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\d61d035a-67ef-5de8-a5c8-587b5c8f2deb"))
                    queda |= k != null;

                // An exception message takes priority in Fallo; otherwise the exit code is
                // reported, and it can be 0 when only the leftover check failed.
                if (error == null && codigo == 0 && !queda) { barra.Valor = 1; Listo(datos); }
                else Fallo(error ?? "El desinstalador terminó con el código " + codigo + ".");
            };
            reloj.Start();
        }

        void Listo(bool datos)
        {
            Pantalla(delegate(Panel p)
            {
                Linea(p, "Listo", Tema.Titulo(34), Tema.Texto, 40);
                Linea(p, "WELVETIA Studio se desinstaló de este equipo.", Tema.Cuerpo(16), Tema.Suave, 18);
                Linea(p, datos ? "También se borraron tu sesión y tus ajustes locales."
                               : "Tu sesión y tus ajustes se conservaron.",
                    Tema.Cuerpo(15), Tema.Suave, 12);

                Boton cerrarBoton = new Boton("Cerrar", true);
                cerrarBoton.Click += delegate { Close(); };
                Botones(p, cerrarBoton);
                // Enter closes the window on the final screen.
                AcceptButton = cerrarBoton;
            });
        }

        void Fallo(string motivo)
        {
            Pantalla(delegate(Panel p)
            {
                Linea(p, "No se pudo desinstalar", Tema.Titulo(26), Tema.Texto, 32);
                // The reason is shown in the theme's error colour, either the exception message or
                // the exit code text built by the timer.
                Linea(p, motivo, Tema.Cuerpo(16), Tema.Error, 18);

                Boton cerrarBoton = new Boton("Cerrar", true);
                cerrarBoton.Click += delegate { Close(); };
                Botones(p, cerrarBoton);
            });
        }
    }
}
