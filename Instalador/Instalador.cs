/*
 * Runs a per-user setup wizard as one Windows Forms window whose screens replace one another:
 * welcome, features and news, folder choice, an optional prompt to close the running app,
 * progress, and a finish or failure screen. Main lets only one wizard run per session, using a
 * named mutex. Installation runs the embedded package on a worker thread while a UI timer polls
 * the shared volatile flag ejecutando and the growing size of the target folder to drive the
 * progress bar. The worker checks the package hash before writing it out and checks the written
 * copy again before launching it silently. On success it seeds the updater cache, and the
 * temporary folder is removed on finish, failure or closing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Welvetia
{
    /// <summary>Asistente de instalación sin administrador: bienvenida y características, carpeta,
    /// progreso con el paquete del instalador ya verificado y lanzado oculto.</summary>
    internal class Instalador : VentanaMarca
    {
        private string carpeta;            // dónde se instala la app (la del registro si ya hay una)
        private string versionInstalada;   // versión detectada, para distinguir instalar de actualizar
        /// <summary>
        /// True from the start of Instalar until a result screen is due; while it is set, the form
        /// refuses to close.
        /// </summary>
        private bool instalando;
        /// <summary>
        /// Private temporary folder that holds the extracted package; the worker thread sets it,
        /// and Listo, Fallo and closing clean it up.
        /// </summary>
        private string temporal;

        /// <summary>
        /// Checkbox on the final screen; Terminar reads it to decide whether to launch the app.
        /// </summary>
        private Casilla abrir;
        /// <summary>
        /// PantallaInstalando rebuilds these three progress controls each time it runs, and
        /// Progreso updates them from the timer on the UI thread.
        /// </summary>
        private Barra barraInst;
        private Texto pctInst;
        private Etapas etapasInst;
        /// <summary>
        /// Written by the worker thread and read by the UI timer, hence volatile; while it is false
        /// and the worker is alive, the timer shows the hash-check stage.
        /// </summary>
        private volatile bool ejecutando;

        [STAThread]
        private static int Main(string[] args)
        {
            Seguro.Endurecer();
            // Una sola instalación a la vez en la sesión.
            bool nuevo;
            using (var mutex = new Mutex(true, @"Local\WelvetiaInstalador-d61d035a-67ef-5de8-a5c8-587b5c8f2deb", out nuevo))
            {
                // nuevo is false when another wizard in this session already owns the mutex; that
                // copy exits with code 2 and shows no window, while a normal run returns 0 after
                // the form closes.
                if (!nuevo)
                    return 2;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Loaded before the form is built, because every screen takes its fonts and
                // colours from Tema.
                Tema.Cargar();
                Application.Run(new Instalador());
                return 0;
            }
        }

        public Instalador() : base("Instalador de WELVETIA Studio 1.2.35")
        {
            // Step titles in order; the Paso calls below use indexes 0 (welcome) through 4 (done).
            pasos = new[] { "Bienvenida", "Novedades", "Carpeta", "Instalación", "Listo" };
            // Detection runs before the first screen because the welcome text, the folder button
            // and the labels all depend on versionInstalada.
            DetectarInstalada();

            // Salir por la X mientras se copia archivos dejaría el equipo a medias.
            FormClosing += (s, e) =>
            {
                if (instalando)
                {
                    e.Cancel = true;
                    return;
                }
                // Otherwise the temporary folder is handed to both cleanup helpers before the
                // window goes away.
                Seguro.BorrarCarpeta(temporal);
                Seguro.BorrarDespues(temporal);
            };
            Bienvenida();
        }

        /// <summary>¿Ya está instalada? La ubicación y la versión salen solas del registro de
        /// Windows; la carpeta por defecto es la de siempre, dentro del perfil del usuario.</summary>
        private void DetectarInstalada()
        {
            // The default target is LocalApplicationData\Programs plus the app folder name, a
            // per-user location.
            carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                   "Programs", "welvetia-studio-desktop");
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
                @"Software\d61d035a-67ef-5de8-a5c8-587b5c8f2deb"))
            {
                string donde = k == null ? null : k.GetValue("InstallLocation") as string;
                // The registry location is accepted only if the executable still exists there, so
                // a stale entry leaves the default. Trailing backslashes are trimmed so later
                // Path.Combine and GetDirectoryName calls see a plain path.
                if (!string.IsNullOrEmpty(donde) && File.Exists(Path.Combine(donde, "WELVETIA Studio.exe")))
                    carpeta = donde.TrimEnd('\\');
            }
            // A version is recorded only when the uninstall key exists and the executable is in
            // carpeta; otherwise versionInstalada stays null and the wizard acts as a fresh
            // install.
            using (RegistryKey u = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\d61d035a-67ef-5de8-a5c8-587b5c8f2deb"))
                if (u != null && File.Exists(Path.Combine(carpeta, "WELVETIA Studio.exe")))
                    versionInstalada = u.GetValue("DisplayVersion") as string;
        }

        // ---------------------------------------------------------------- pantallas

        private void Bienvenida()
        {
            Paso(0);
            Pantalla(p =>
            {
                Linea(p, "Bienvenido a", Tema.Subtitulo(16), Tema.Suave, 40);
                Linea(p, "WELVETIA Studio", Tema.Titulo(32), Tema.Texto, 6);
                Linea(p, "Tu estudio para TikTok LIVE, ahora en Windows. Te guiamos en unos pocos pasos: no necesitas permisos de administrador.",
                      Tema.Cuerpo(16), Tema.Suave, 22);
                if (versionInstalada != null)
                    Linea(p, "Ya tienes la versión " + versionInstalada + ". Se actualizará a la 1.2.35 y se conservarán tu sesión y tus ajustes.",
                          Tema.Cuerpo(15), Tema.Acento, 22);
                var empezar = new Boton("Empezar", true);
                empezar.Click += (a, b) => Caracteristicas();
                Botones(p, empezar);
                // AcceptButton lets Enter press the primary button, and each screen sets it to its
                // own.
                AcceptButton = empezar;
            });
        }

        private void Caracteristicas()
        {
            Paso(1);
            Pantalla(p =>
            {
                Linea(p, "Versión 1.2.35", Tema.Marca(13), Tema.Acento, 8).Grueso = 0.4f;
                Linea(p, "Lo que trae", Tema.Titulo(26), Tema.Texto, 6);
                // y tracks the next free vertical position; each wrapped feature text moves it to
                // that text's bottom plus 6 pixels, so a long line pushes later bullets down.
                int y = cursor + 14;
                foreach (string c in Datos.Caracteristicas)
                {
                    var v = new Vineta(20) { Left = 0, Top = y + 1 };
                    p.Controls.Add(v);
                    var t = new Texto(c, Tema.Cuerpo(15), Tema.Texto) { Left = 30, Top = y };
                    p.Controls.Add(t);
                    t.Ajustar(p.Width - 30);
                    y = t.Bottom + 6;
                }
                if (Datos.Novedades.Length > 0)
                {
                    y += 10;
                    Poner(p, "Novedades de la versión 1.2.35", Tema.Fuerte(15), Tema.Acento, y);
                    y += 28;
                    // The news list scrolls inside a panel that fills the remaining height minus
                    // 66 pixels, but is never shorter than 60; for example, p.Height 500 and y 300
                    // give a panel 134 high.
                    var lista = new Panel { Left = 0, Top = y, Width = p.Width,
                                            Height = Math.Max(60, p.Height - y - 66), BackColor = Tema.Tarjeta,
                                            AutoScroll = true };
                    p.Controls.Add(lista);
                    int yy = 8;
                    foreach (string n in Datos.Novedades)
                    {
                        // Lines starting with # are shown as headings.
                        var t = new Texto(n.StartsWith("#") ? n.TrimStart('#', ' ') : "•  " + n,
                                          n.StartsWith("#") ? Tema.Fuerte(14) : Tema.Cuerpo(14),
                                          n.StartsWith("#") ? Tema.Lila : Tema.Suave)
                        { Left = 12, Top = yy };
                        lista.Controls.Add(t);
                        t.Ajustar(lista.Width - 40);
                        yy = t.Bottom + 2;
                    }
                }
                var atras = new Boton("Atrás", false);
                atras.Click += (a, b) => Bienvenida();
                var siguiente = new Boton("Siguiente", true);
                siguiente.Click += (a, b) => Carpeta();
                Botones(p, siguiente, atras);
                AcceptButton = siguiente;
            });
        }

        private void Carpeta(string error = null)
        {
            Paso(2);
            Pantalla(p =>
            {
                Linea(p, "¿Dónde la instalamos?", Tema.Titulo(26), Tema.Texto, 32);
                Linea(p, versionInstalada != null ? "Ya está instalada en esta carpeta; la actualización va en el mismo sitio." :
                                                    "Se instala solo para tu usuario. Puedes elegir otra carpeta tuya.",
                      Tema.Cuerpo(15), Tema.Suave, 14);
                // cursor is moved below the box by hand, so the lines added next stack under it.
                var caja = new Panel { Left = 0, Top = cursor + 22, Width = p.Width, Height = 52, BackColor = Tema.Tarjeta };
                p.Controls.Add(caja);
                cursor = caja.Bottom;
                var ruta = new Texto(carpeta, Tema.Cuerpo(14), Tema.Texto)
                { Left = 14, Top = 16, Width = caja.Width - 150, Height = 24, AccessibleName = carpeta, UnaLinea = true };
                caja.Controls.Add(ruta);
                var cambiar = new Boton("Cambiar…", false)
                { Size = new Size(118, 40), Left = caja.Width - 126, Top = 6, Enabled = versionInstalada == null };
                cambiar.Click += (a, b) =>
                {
                    // The dialog opens at the parent of the current folder, because the app folder
                    // name is appended automatically.
                    using (var f = new FolderBrowserDialog
                    {
                        Description = "Elige la carpeta para WELVETIA Studio",
                        SelectedPath = Path.GetDirectoryName(carpeta),
                    })
                        if (f.ShowDialog(this) == DialogResult.OK)
                        {
                            string nueva = f.SelectedPath.TrimEnd('\\');
                            // If the chosen folder isn't already named after the app folder, that
                            // name is appended; picking D:\Apps gives D:\Apps plus the app folder
                            // name.
                            if (!string.Equals(Path.GetFileName(nueva), "welvetia-studio-desktop",
                                               StringComparison.OrdinalIgnoreCase))
                                nueva = Path.Combine(nueva, "welvetia-studio-desktop");
                            // On a bad choice carpeta stays as it was; either way the screen is
                            // rebuilt, showing the message when there is one.
                            string mal = ValidarCarpeta(nueva);
                            if (mal == null)
                                carpeta = nueva;
                            Carpeta(mal);
                        }
                };
                caja.Controls.Add(cambiar);
                // -1 marks that free space couldn't be read, and the available-space part of the
                // line is then left out.
                long libre = -1;
                try { libre = new DriveInfo(Path.GetPathRoot(carpeta)).AvailableFreeSpace; } catch { }
                // The required size 350853722 bytes shows as "335 MB" through Mb.
                Linea(p, "Espacio necesario: " + Mb(350853722L) + (libre >= 0 ? "   ·   Disponible: " + Mb(libre) : ""),
                      Tema.Cuerpo(14), Tema.Suave, 14);
                if (error != null)
                    Linea(p, error, Tema.Fuerte(14), Tema.Error, 12);
                Linea(p, "Windows puede avisar de «editor desconocido» porque esta versión aún no está firmada.",
                      Tema.Cuerpo(13), Tema.Suave, 24);
                var atras = new Boton("Atrás", false);
                atras.Click += (a, b) => Caracteristicas();
                var go = new Boton(versionInstalada != null ? "Actualizar" : "Instalar", true);
                go.Click += (a, b) => Preparar();
                Botones(p, go, atras);
                AcceptButton = go;
            });
        }

        /// <summary>
        /// Converts bytes to a whole-number label, using GB from 10 GiB up and MB below: 350853722
        /// / 1048576 ≈ 334.6 gives "335 MB", and 53687091200 gives "50 GB".
        /// </summary>
        private static string Mb(long b)
        {
            return b >= 10.0 * 1073741824 ? (b / 1073741824.0).ToString("0") + " GB"
                                             : (b / 1048576.0).ToString("0") + " MB";
        }

        /// <summary>null si la carpeta sirve: ruta normal del usuario, escribible, y vacía o ya de la app.</summary>
        private static string ValidarCarpeta(string c)
        {
            try
            {
                // GetFullPath normalizes relative segments before the prefix checks; a malformed
                // path throws and ends in the catch.
                c = Path.GetFullPath(c);
                Environment.SpecialFolder[] sistema = {
                    Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
                    Environment.SpecialFolder.Windows, Environment.SpecialFolder.System };
                foreach (var e in sistema)
                {
                    // A zero-length folder path is skipped; any path that starts with one of these
                    // system folders is refused.
                    string s = Environment.GetFolderPath(e);
                    if (s.Length > 0 && c.StartsWith(s, StringComparison.OrdinalIgnoreCase))
                        return "Esa carpeta necesita permisos de administrador. Elige una carpeta de tu usuario.";
                }
                if (c.StartsWith(@"\\"))
                    return "Elige una carpeta de este equipo (no de red).";
                // The folder is created here, so a valid choice already exists on disk; a probe
                // file with a random name is written and deleted to prove write access.
                Directory.CreateDirectory(c);
                string prueba = Path.Combine(c, ".welvetia-prueba-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(prueba, "ok");
                File.Delete(prueba);
                // A non-empty folder is accepted only if it already holds the app's executable,
                // which lets an existing install be reused.
                if (Directory.EnumerateFileSystemEntries(c).Any() && !File.Exists(Path.Combine(c, "WELVETIA Studio.exe")))
                    return "La carpeta no está vacía. Elige una carpeta vacía.";
            }
            catch
            {
                // Any exception from the path check, creation, the probe or the listing becomes
                // this one message.
                return "No se puede escribir en esa carpeta. Elige otra.";
            }
            return null;
        }

        /// <summary>Antes de instalar hay que poder retirar la versión anterior: si está abierta, se pregunta antes de tocar nada.</summary>
        private void Preparar()
        {
            string exe = Path.Combine(carpeta, "WELVETIA Studio.exe");
            // When no process runs from this executable path, installation starts at once and this
            // screen is skipped.
            if (Seguro.ProcesosDe(exe).Count == 0)
            {
                Instalar();
                return;
            }
            Pantalla(p =>
            {
                Linea(p, "WELVETIA Studio está abierta", Tema.Titulo(24), Tema.Texto, 32);
                Linea(p, "Para " + (versionInstalada != null ? "actualizarla" : "instalarla") + " hay que cerrarla. Si tienes un LIVE en marcha, termínalo antes.",
                      Tema.Cuerpo(16), Tema.Suave, 18);
                var atras = new Boton("Volver", false);
                atras.Click += (a, b) => Carpeta();
                var cerrarApp = new Boton("Cerrar la app y continuar", true);
                cerrarApp.Click += (a, b) =>
                {
                    // Both buttons are disabled first, so a second click can't start another close
                    // or install.
                    cerrarApp.Enabled = false;
                    atras.Enabled = false;
                    Seguro.CerrarApp(exe);
                    Instalar();
                };
                Botones(p, cerrarApp, atras);
            });
        }

        /// <summary>Pantalla de progreso: barra, porcentaje y tres etapas.</summary>
        private void PantallaInstalando(string titulo)
        {
            Pantalla(p =>
            {
                Linea(p, titulo, Tema.Titulo(26), Tema.Texto, 28);
                Linea(p, "No cierres esta ventana. No tienes que hacer nada más.", Tema.Cuerpo(15), Tema.Suave, 8);
                int y = cursor + 26;
                // The bar leaves 86 pixels on the right for the percentage label placed at p.Width
                // - 80.
                barraInst = new Barra { Left = 0, Top = y + 9, Width = p.Width - 86 };
                p.Controls.Add(barraInst);
                pctInst = new Texto("0 %", Tema.Marca(20), Tema.Texto)
                { Left = p.Width - 80, Top = y, Width = 80, Height = 30, Derecha = true, Grueso = 0.7f };
                p.Controls.Add(pctInst);
                etapasInst = new Etapas
                {
                    Left = 0, Top = y + 48, Width = p.Width,
                    Titulos = new[] { "Verificando el paquete", "Copiando archivos", "Accesos directos y registro" },
                    Detalles = new[] { "Comprobando la huella SHA-256", "Preparando…", "Creando el acceso en el escritorio y en Inicio" },
                };
                // The height of the stage list follows its content.
                etapasInst.Height = etapasInst.AltoTotal + 2;
                p.Controls.Add(etapasInst);
            });
        }

        /// <summary>Total 0–1, etapa y texto de la etapa actual.</summary>
        private void Progreso(double total, int etapa, string detalle)
        {
            barraInst.Valor = total;
            // The percentage is floored, so 0.999 shows "99 %" and "100 %" appears only when total
            // reaches 1.
            pctInst.Text = Math.Floor(total * 100) + " %";
            pctInst.Invalidate();
            etapasInst.Poner(etapa, detalle);
        }

        private void Instalar()
        {
            // Setting instalando blocks closing until a result screen is reached.
            instalando = true;
            cerrar.Enabled = false;
            Paso(3);
            PantallaInstalando((versionInstalada != null ? "Actualizando a la versión " : "Instalando la versión ") + "1.2.35");

            string error = null;
            // The worker writes codigo and error, and the timer reads them only after the thread
            // is no longer alive.
            int codigo = -1;
            // El ritmo es el del disco; el NSIS trabaja en un hilo y la barra sigue lo que va quedando.
            var hilo = new Thread(() =>
            {
                try { codigo = EjecutarNsis(); }
                catch (Exception x) { error = x.Message; }
            });
            // As a background thread, it does not keep the process running on its own after the
            // message loop ends.
            hilo.IsBackground = true;
            ejecutando = false;
            hilo.Start();
            double copiado = 0;
            // vacio means the target is treated as empty. It is true for a fresh install or a
            // missing folder, and on an update it becomes true once the old files are mostly gone.
            bool vacio = versionInstalada == null || !Directory.Exists(carpeta);
            var reloj = new System.Windows.Forms.Timer { Interval = 150 };
            reloj.Tick += (a, b) =>
            {
                if (hilo.IsAlive)
                {
                    if (!ejecutando)                   // aún se verifica el paquete
                    {
                        Progreso(0.03, 0, "Comprobando la huella SHA-256");
                        return;
                    }
                    long lleva = Directory.Exists(carpeta) ? Seguro.Tamano(carpeta) : 0;
                    // During an update the folder first shrinks as the old version is removed;
                    // once it falls below 5 % of the expected size (about 17.5 million bytes),
                    // copying is taken to have begun.
                    if (!vacio && lleva < 350853722L * 0.05) vacio = true;
                    if (!vacio)
                    {
                        Progreso(0.06, 1, "Retirando la versión anterior…");
                        return;
                    }
                    // copiado only grows and is capped at 1, so the bar never moves back even if
                    // the folder size drops.
                    copiado = Math.Max(copiado, Math.Min(1.0, lleva / 350853722.0));
                    // Copying maps onto 6–94 %: half copied gives 0.06 + 0.5 × 0.88 = 0.50. From
                    // 98.5 % copied the display moves to the shortcuts stage at 96 %.
                    if (copiado < 0.985)
                        Progreso(0.06 + copiado * 0.88, 1, Mb(lleva) + " de " + Mb(350853722L));
                    else
                        Progreso(0.96, 2, "Creando el acceso en el escritorio y en Inicio");
                    return;
                }
                // The timer ends once the worker thread stops, and it is disposed here because
                // nothing else holds it.
                reloj.Stop();
                reloj.Dispose();
                string instalado = Path.Combine(carpeta, "WELVETIA Studio.exe");
                string pv = File.Exists(instalado) ? FileVersionInfo.GetVersionInfo(instalado).ProductVersion : null;
                // Success needs no exception, exit code 0, and an installed executable whose
                // product version begins with 1.2.35; exit code 0 alone isn't enough.
                if (error == null && codigo == 0 && pv != null && pv.StartsWith("1.2.35"))
                {
                    // The bar is filled with stage index 3, one past the last listed stage; a 900
                    // ms pause keeps it on screen before the finish screen.
                    Progreso(1, 3, null);
                    var pausa = new System.Windows.Forms.Timer { Interval = 900 };
                    pausa.Tick += (c, d) =>
                    {
                        pausa.Stop();
                        pausa.Dispose();
                        // instalando is cleared before Listo, so the window can close again.
                        instalando = false;
                        cerrar.Enabled = true;
                        Listo();
                    };
                    pausa.Start();
                }
                else
                {
                    etapasInst.Fallo = true;
                    etapasInst.Invalidate();
                    instalando = false;
                    cerrar.Enabled = true;
                    // A thrown message takes priority over the exit code; for example, exit code 2
                    // with no exception gives "El instalador terminó con el código 2."
                    Fallo(error ?? "El instalador terminó con el código " + codigo + ".");
                }
            };
            reloj.Start();
        }

        /// <returns>El código de salida del NSIS.</returns>
        private int EjecutarNsis()
        {
            // Runs on the worker thread; temporal is set here and read later by Listo, Fallo and
            // the closing handler.
            temporal = Seguro.TemporalPrivado("welvetia-instalador");
            string exe = Path.Combine(temporal, "instalar.exe");
            Assembly yo = Assembly.GetExecutingAssembly();
            using (Stream recurso = yo.GetManifestResourceStream("nsis.exe"))
            {
                // El instalador embebido se verifica con su huella antes de sacarlo.
                if (recurso == null)
                    throw new Exception("El paquete del instalador está incompleto.");
                // The hash is computed over the resource stream before anything is written to
                // disk.
                if (Seguro.Sha256(recurso) != Huellas.Nsis)
                    throw new Exception("El paquete del instalador no pasó la verificación (SHA-256). Descárgalo de nuevo desde welvetia.example.");
                // Hashing read the stream to its end, so it is rewound before copying.
                recurso.Position = 0;
                // CreateNew throws if the file already exists, so nothing already in the folder is
                // overwritten.
                using (var salida = new FileStream(exe, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    recurso.CopyTo(salida);
            }
            // Se verifica otra vez el ejecutable ya escrito, y sólo entonces se lanza.
            using (var f = new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The written file stays open with read-only sharing while it is checked and run,
                // so no other handle can write to it between the check and the launch; the same
                // open stream later feeds the cache copy.
                if (Seguro.Sha256(f) != Huellas.Nsis)
                    throw new Exception("El paquete del instalador no pasó la verificación (SHA-256).");
                // /S: sin asistente; /currentuser: sin administrador; /D: la carpeta elegida.
                var nsis = new ProcessStartInfo(exe, "/S /currentuser /D=" + carpeta)
                {
                    UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = temporal,
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
                // ejecutando turns true once the package runs and stays so, cache seeding included,
                // until Instalar clears it for the next attempt; the timer then tracks copying
                // instead of showing the hash stage.
                ejecutando = true;
                int codigo;
                using (Process p = Process.Start(nsis))
                {
                    // This blocks the worker thread, not the UI, until the package exits.
                    p.WaitForExit();
                    codigo = p.ExitCode;
                }
                // The cache is seeded only after exit code 0, using the still-open, verified file.
                if (codigo == 0)
                    SembrarCacheActualizador(f);
                return codigo;
            }
        }

        /// <summary>Deja en la caché del actualizador el instalador verificado y su blockmap, para que la app
        /// los encuentre. Si algo no cuadra, no se toca nada; fallar aquí no impide la instalación.</summary>
        private static void SembrarCacheActualizador(FileStream nsisVerificado)
        {
            try
            {
                string datos = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string dir = Path.Combine(datos, "welvetia-studio-desktop-updater");
                Directory.CreateDirectory(dir);
                // The folder is created first so its attributes can be read; a reparse point stops
                // the whole step.
                if ((new DirectoryInfo(dir).Attributes & FileAttributes.ReparsePoint) != 0)
                    return; // nunca se escribe a través de un atajo que alguien haya dejado ahí
                string ejecutable = Path.Combine(dir, "installer.exe");
                string mapa = Path.Combine(dir, "current.blockmap");
                // Primero el mapa: un blockmap de una compilación vieja empalmado con un ejecutable
                // nuevo haría inservible la caché en vez de mejorar nada.
                try { if (File.Exists(mapa)) File.Delete(mapa); } catch { return; }
                // bueno says whether the cached installer already matches the expected hash; an
                // unreadable file counts as not matching.
                bool bueno = false;
                try
                {
                    if (File.Exists(ejecutable))
                        using (var f = File.OpenRead(ejecutable))
                            bueno = Seguro.Sha256(f) == Huellas.Nsis;
                }
                catch { bueno = false; }
                // Only a missing or mismatching installer is replaced. The verified stream is
                // copied to a side file, hashed again, and only then moved over the old one; on a
                // mismatch the side file is deleted and nothing else changes.
                if (!bueno)
                {
                    string tmp = ejecutable + ".asc-tmp";
                    nsisVerificado.Position = 0;
                    using (var salida = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                        nsisVerificado.CopyTo(salida);
                    using (var f = File.OpenRead(tmp))
                        if (Seguro.Sha256(f) != Huellas.Nsis)
                        {
                            File.Delete(tmp);
                            return;
                        }
                    if (File.Exists(ejecutable)) File.Delete(ejecutable);
                    File.Move(tmp, ejecutable);
                }
                using (Stream r = Assembly.GetExecutingAssembly().GetManifestResourceStream("nsis.blockmap"))
                {
                    // The blockmap has its own expected hash; a missing or mismatching resource
                    // leaves the cache with the installer but no map.
                    if (r == null || Seguro.Sha256(r) != Huellas.Mapa)
                        return;
                    r.Position = 0;
                    string tmpMapa = mapa + ".asc-tmp";
                    using (var salida = new FileStream(tmpMapa, FileMode.Create, FileAccess.Write, FileShare.None))
                        r.CopyTo(salida);
                    // File.Move fails if the target exists, and the earlier delete has already
                    // cleared it.
                    File.Move(tmpMapa, mapa);
                }
            }
            catch { }
        }

        private void Listo()
        {
            // The temporary folder is removed before the finish screen is shown.
            Seguro.BorrarCarpeta(temporal);
            Paso(4);
            Pantalla(p =>
            {
                var marca = new Vineta(56) { Exito = true, Left = 0, Top = 30 };
                p.Controls.Add(marca);
                cursor = marca.Bottom;
                Linea(p, "¡Listo!", Tema.Titulo(34), Tema.Texto, 18);
                Linea(p, "WELVETIA Studio 1.2.35" + (versionInstalada != null ? " quedó actualizada." : " quedó instalada.") +
                         " Encontrarás su acceso en el escritorio y en el menú Inicio.", Tema.Cuerpo(16), Tema.Suave, 18);
                Linea(p, "Instalada en " + carpeta, Tema.Cuerpo(13), Tema.Suave, 14);
                abrir = new Casilla("Abrir WELVETIA Studio ahora", true)
                { Left = 0, Top = cursor + 30, Width = p.Width };
                p.Controls.Add(abrir);
                var terminar = new Boton("Terminar", true);
                terminar.Click += (a, b) =>
                {
                    if (abrir.Checked)
                    {
                        string exe = Path.Combine(carpeta, "WELVETIA Studio.exe");
                        // The app starts with the install folder as its working directory; a
                        // launch failure is ignored and the wizard still closes.
                        try { Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = carpeta }); }
                        catch { }
                    }
                    // instalando is already false here, so Close is not cancelled.
                    Close();
                };
                Botones(p, terminar);
                AcceptButton = terminar;
            });
        }

        private void Fallo(string motivo)
        {
            // The temporary folder is removed here as well, so a retry extracts the package
            // afresh.
            Seguro.BorrarCarpeta(temporal);
            Pantalla(p =>
            {
                Linea(p, "No se pudo terminar", Tema.Titulo(26), Tema.Texto, 32);
                Linea(p, motivo, Tema.Cuerpo(16), Tema.Error, 18);
                Linea(p, "No se cambió nada más en tu equipo. Puedes volver a intentarlo.", Tema.Cuerpo(15), Tema.Suave, 18);
                var reintentar = new Boton("Reintentar", true);
                // Retry returns to the folder screen, where the user can keep the folder or pick
                // another and run again.
                reintentar.Click += (a, b) => Carpeta();
                var salir = new Boton("Cerrar", false);
                salir.Click += (a, b) => Close();
                Botones(p, reintentar, salir);
            });
        }
    }
}
